/*
 * Keeps at most one help form alive and loads into it a help document chosen by the running
 * assembly's version. Show builds the instance on first use and reuses it after that. Close and
 * the closed handler both clear it, so a later Show builds a fresh form.
 */
using System;
using Renvaren.Controls.CommonControls;

using Renvaren.UI;
using Renvaren.Controls.OutlookControls;
using Renvaren.Data;

using MobileCrm.Controllers;
using System.Reflection;

namespace MobileCrm.Controllers
{
    public class HelpForm : UI.FormController
    {
		private static HelpForm InstanceField;

		public static void Close()
		{
			if (InstanceField != null)
			{
				InstanceField.CloseForm();
				InstanceField = null;
			}
		}

        public static void Show()
        {
			if (InstanceField == null)
			{
				InstanceField = new HelpForm();
			}
            ((UI.FormController)InstanceField).Show();
        }

        protected override void OnFormClosed(Object sender, EventArgs e)
		{
			// The form may be closed without going through Close, so the instance is cleared here
			// as well.
			InstanceField = null;
			base.OnFormClosed(sender, e);
		}

		protected override void Initialize()
		{
			bool minor = false;
			var version = GetAssemblyVersion();
			m_form.Caption = Localization.Get("Help");

			IDocumentView view = m_form.AddView<IDocumentView>("Help", "Help");
			// Below 4.0 a "b" suffix is added to the path: 3.5 gives "3.5b", 4.2 gives "4.2".
			if (version < new System.Version(4, 0))
			{
				minor = true;
			}
			view.Load(string.Format("http://help.example/help/MobileTech/{0}.{1}{2}/windows/table_of_contents.htm", version.Major, version.Minor, (minor ? "b" : string.Empty)), "text/html", null);

			base.Initialize();
		}

		private static System.Version GetAssemblyVersion()
		{
			// The second comma-separated part of FullName is "Version=x.y.z.w", so splitting it on
			// '=' yields the number. Any other shape falls back to 1.0.
			var name = Assembly.GetExecutingAssembly().FullName.Split(',');
			if (name.Length > 1)
			{
				var values = name[1].Split('=');
				if (values.Length > 1)
				{
					return new System.Version(values[1]);
				}
			}
			return new System.Version(1, 0);
		}
    }
}
