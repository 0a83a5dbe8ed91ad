namespace Renvaren.UI
{
	/// <summary>
	/// The colour of a search button as the platform's colour type.
	/// </summary>
	public static class ListSearchButtonExtensions
	{
		public static AppColor<T> GetColor<T>(this IListSearchButton button)
		{
			return (AppColor<T>)button.Color;
		}
	}
}
