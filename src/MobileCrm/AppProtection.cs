/*
 * Lists the ways the app can be locked: off, password or PIN.
 */
namespace MobileCrm {
	public enum AppProtection {
		Off = 0,
		Password,
		PIN
	}
}
