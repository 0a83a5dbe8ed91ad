/*
 * Shows text in a modal document window whose page starts blank and then loads the text as a
 * plain-text document.
 */
using Renvaren.Controls.CommonControls;
using MobileCrm.UI;
using Renvaren.UI;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace MobileCrm.Controllers
{
	public class TextWindow : IFrameForm
	{
		string _text;

		/// <summary>
		/// Private, so instances come only from ShowText.
		/// </summary>
		TextWindow(string text, string caption, FormPlacementPolicy placement) : base(caption, "about:blank", placement, true)
		{
			this._text = text;
		}

		protected override void Load()
		{
			base.Load();
			using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(_text)))
				base.DocumentView.Load("str.txt", "text/plain", ms);
		}

		public static void ShowText(IForm parent, string text)
		{
			// A maximized parent opens a normal-sized window; any other placement opens a
			// full-screen one.
			FormPlacementPolicy placement = parent.PlacementPolicy == FormPlacementPolicy.Maximized ? FormPlacementPolicy.Normal : FormPlacementPolicy.FullScreen;
			new TextWindow(text, parent.Caption, placement).ShowModal(parent);
		}

	}
}
