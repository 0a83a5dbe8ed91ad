using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile.Controls {
	
	/// <summary>
	/// Interface for the title panel.
	/// </summary>
	internal interface ITitlePanel {
		/// <summary>
		/// Asks the panel to grow or shrink to fit the given height.
		/// </summary>
		void ResizeHeader(int requiredHeight);
	}
}
