// Stand-in for the Renvaren.Controls.MessageBox toolkit library (not served by any registry): the overlay
// that covers a window's client area while a message box is open over it.
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.Controls.MessageBox
{
	public class OverlayForm : Control
	{
		/// <summary>
		/// Covers the whole client area of parent and follows its size; a dimmed overlay is drawn
		/// half-transparent black, otherwise fully transparent. Either way it takes the clicks.
		/// </summary>
		public OverlayForm(Control parent, bool dimmed)
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor = dimmed ? Color.FromArgb(128, Color.Black) : Color.Transparent;
			Bounds = parent.ClientRectangle;
			Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
		}
	}
}
