using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Asks for the text to find in a multi-line text box; OK returns the entered SearchText.
	/// </summary>
	internal class SearchDialog : Form
	{
		readonly TextBox m_text;

		public SearchDialog()
		{
			// Without a localizer, or when it returns null, the title falls back to "Search".
			Text = Platform.GetLocalizedString?.Invoke("Cmd.Search") ?? "Search";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(BaseForm.ScaleCoord(320), BaseForm.ScaleCoord(72));
			m_text = new TextBox { Left = BaseForm.ScaleCoord(8), Top = BaseForm.ScaleCoord(8), Width = BaseForm.ScaleCoord(304), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = BaseForm.ScaleCoord(156), Top = BaseForm.ScaleCoord(40) };
			var cancel = new Button { Text = Platform.GetLocalizedString?.Invoke("Cmd.Cancel") ?? "Cancel", DialogResult = DialogResult.Cancel, Left = BaseForm.ScaleCoord(238), Top = BaseForm.ScaleCoord(40) };
			Controls.AddRange(new Control[] { m_text, ok, cancel });
			// Enter and Esc press these buttons, and their DialogResult closes the dialog.
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public string SearchText
		{
			get { return m_text.Text; }
			// Selecting all lets new typing replace a prefilled search at once.
			set { m_text.Text = value; m_text.SelectAll(); }
		}
	}
}
