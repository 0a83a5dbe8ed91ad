namespace MobileCrm.UI.FilterEditor
{
	/// <summary>
	/// Result of editing filter condition
	/// </summary>
	public enum ConditionFormResult
	{
		/// <summary>
		/// No changes
		/// </summary>
		None,
		/// <summary>
		/// Condition was edited
		/// </summary>
		Save,
		/// <summary>
		/// Condition should be removed
		/// </summary>
		Delete
	}
}
