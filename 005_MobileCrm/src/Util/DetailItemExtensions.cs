using Renvaren.UI;

namespace MobileCrm.Util
{
	/// <summary>
	/// Helpers of the field service forms for their detail items.
	/// </summary>
	public static class DetailItemExtensions
	{
		/// <summary>
		/// The field must be filled before saving: not nullable and validated.
		/// </summary>
		public static void MakeFieldRequired(this IDetailItem item)
		{
			item.IsNullable = false;
			item.Validate = true;
		}

		/// <summary>
		/// The field may stay empty.
		/// </summary>
		public static void MakeFieldNotRequired(this IDetailItem item)
		{
			item.IsNullable = true;
		}

		/// <summary>
		/// The item as its specific kind (text box, numeric, ...).
		/// </summary>
		public static T As<T>(this IDetailItem item) where T : class, IDetailItem
		{
			return (T)item;
		}
	}
}
