/*
 * Shows the process control web page for an entity form, building the page address from a process
 * name and making its document view fill the available width.
 */
using Renvaren.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI.Process
{
    class ProcessViewController : WebController
    {
		public ProcessViewController(BaseEntityForm entityForm)
		{
			AssociateEntityForm(entityForm);
		}

		public override void Initialize(string processName)
		{
			// The process name is appended unencoded to the query string.
			string url = MakeLocalOrContentUrl("/ProcessControl/index.html?name=" + processName);
			// The base initializer receives the full page address, not the process name.
			base.Initialize(url);
		}

		public override IView CreateView(IForm form, string name, string label)
        {
			IView view = base.CreateView(form, name, label);
			((IDocumentView)view).LoadSettings = WebDocumentLoadSettings.FillHorizontal;
			return view;
        }
	}
}
