/*
 * Theme choices with explicit values from 0 to 2.
 */
namespace MobileCrm
{
	public enum ThemeType
	{
		Light = 0,
		Dark = 1,
		System = 2
	}
}
