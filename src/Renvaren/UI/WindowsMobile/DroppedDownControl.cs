/*
 * Pairs a closable popup with its host, which exposes binding members, drop-down state, selected
 * index, and scaled and unscaled heights.
 */
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	public interface IPopupControl
	{
		void Close();
	}

	public interface IPopupListHost
	{
		object DataSource {	get;	}
		string DisplayMember {	get;	}
		string ValueMember {	get;	}
		bool IsDroppedDown { get; set; }
		int  SelectedIndex { get; set; }
		void UpdateAndFocus();
		int Height { get; }
		int UnscaledHeight { get; }
	}
}
