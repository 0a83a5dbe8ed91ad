/*
 * Holds one grid entry: its card panel, its grid position or span, and requested height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	internal class GridViewItem
	{
		public Control Control
		{
			get;
			set;
		}

		public Rectangle Bounds
		{
			get;
			set;
		}

		public GridUnit Height
		{
			get;
			set;
		}
	}
}
