namespace MobileCrm;

/// <summary>
/// Defines what happens when a form is saved
/// </summary>
public enum SaveBehavior
{
	/// <summary>
	/// Default is 0, the value an unset field takes.
	/// </summary>
	Default,
	SaveOnly,
	SaveAndClose
}
