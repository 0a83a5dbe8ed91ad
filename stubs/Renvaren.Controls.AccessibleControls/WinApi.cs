// Stand-in for the Renvaren.Controls.AccessibleControls toolkit library (not served by any registry):
// the Windows message constants its callers use.
namespace Renvaren.Controls.AccessibleControls
{
	public static class WinApi
	{
		public const int WM_LBUTTONDOWN = 0x0201;
		public const int WM_LBUTTONUP = 0x0202;
	}
}
