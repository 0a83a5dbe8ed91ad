namespace Renvaren.Report
{
	/// <summary>
	/// A top-level piece of report content (a grid or a repeater).
	/// </summary>
	public interface IContentObject
	{
		string StyleName { get; }

		/// <summary>
		/// Name of the visibility condition checked by DataProvider.CheckVisible.
		/// </summary>
		string VisibleFunction { get; }

		/// <summary>
		/// Start the object on a new page.
		/// </summary>
		bool PageBreak { get; }
	}
}
