namespace MobileCrm;

/// <summary>
/// Determines when the form is reloaded after saving
/// </summary>
public enum AfterSaveReload
{
	/// <summary>
	/// Values are implicit: None is 0, New 1, Always 2. Reordering members changes them.
	/// </summary>
	None,
	New,
	Always
}
