namespace Renvaren.Report
{
	/// <summary>
	/// Report text uses placeholders of the form {Name}, with Start and End as the delimiters, for
	/// example "{PageNumber}".
	/// </summary>
	public static class Placeholders
	{
		/// <summary>
		/// Start of placeholder
		/// </summary>
		public const char Start = '{';
		/// <summary>
		/// End of placehoder
		/// </summary>
		public const char End = '}';

		/// <summary>
		/// Attribute name for page number
		/// </summary>
		public const string PageNumber = "PageNumber";
		/// <summary>
		/// Attribute name for page count
		/// </summary>
		public const string PageCount = "PageCount";
		/// <summary>
		/// Attribute name for current date
		/// </summary>
		public const string CurrentDate = "CurrentDate";
	}
}
