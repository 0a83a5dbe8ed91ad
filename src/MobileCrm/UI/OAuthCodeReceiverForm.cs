/*
 * Shows an authorization URL in a document view. Subclasses watch page loads through
 * OnDocumentLoaded and call SetCodeAndClose once they have the code. Closing with neither a code
 * nor an error sets Error to "access_denied".
 */
using System;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public class OAuthCodeReceiverForm : FormController
	{
		const string cmdLogin = "Sync.Connect";

		public OAuthCodeReceiverForm(string authorizationUrl)
		{
			AuthorizationUrl = authorizationUrl;
		}

		protected string ExplicitUserAgent { get; set; }

		public string Code { get; private set; }
		public string Error { get; protected set; }

		public string AuthorizationUrl { get; protected set; }

		IDocumentView m_view;

		protected override void Initialize()
		{
			base.Initialize();

			m_form.Caption = Localization.Get(cmdLogin);

			m_view = m_form.AddView<IDocumentView>("Google", "Google");

			var view2 = m_view as IDocumentView2;
			// The user agent is applied only when the view supports IDocumentView2.
			if(!string.IsNullOrEmpty(ExplicitUserAgent) && view2 != null) {
				view2.ExplicitUserAgent = ExplicitUserAgent;
			}

			m_view.CreateJavascriptBridge().DocumentLoaded += OnDocumentLoaded;
			m_view.Load(AuthorizationUrl);
		}

		protected virtual void OnDocumentLoaded(object sender, DocumentLoadedEventArgs e)
		{	
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			if(Code == null && Error == null)
				Error = "access_denied";

			base.OnFormClosed(sender, e);
		}

		protected void SetCodeAndClose(string code) {
			Code = code;

			// The close runs on the UI thread, so SetCodeAndClose can be called from a load
			// callback.
			m_form.InvokeOnUIThread(delegate(object _) {
				m_form.Close();
			});
		}
	}
}
