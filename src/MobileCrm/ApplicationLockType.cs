namespace MobileCrm;

/// <summary>
/// Type of the application lock
/// </summary>
public enum ApplicationLockType
{
	/// <summary>
	/// None is 0, so a field that is never set means no lock.
	/// </summary>
	None,
	Soft,
	Permanent
}
