/*
 * Form that hosts a web page loaded from a URL, exposed to the page's JavaScript as "IFrameForm".
 * Initialize builds the WebController and its view and sets up the bridge. The page can call
 * InstallSaveCommand to take over saving, after which TrySave runs its onSave handlers and
 * continues only on success. A non-empty PreventCloseMessage blocks closing and is shown instead.
 * Load and OnFormClosed add the form to and remove it from FormManager's running list and toggle
 * the web controller's loaded flag.
 */
using System;
using System.ComponentModel;
using Renvaren.UI;
using System.Collections.Generic;
using MobileCrm.UI.Controllers;
using System.IO;
using MobileCrm.Data;

namespace MobileCrm.UI
{
	public class IFrameForm : FormController
	{
		string m_preventCloseMessage;
		bool _handlesSave;

		[JsonProperty]
		public object Options { get; set; }
	
		public IFrameForm (string caption, string url, FormPlacementPolicy placement = FormPlacementPolicy.Default, bool canMaximize = true)
		{
			m_caption = caption;
			m_url = url;
			m_form.PlacementPolicy = placement;
			m_form.CanMaximize = canMaximize;
			// The controller is not disposed when its form closes.
			DisposeOnClose = false;
			SaveBehavior = Configuration.Instance.Settings.SaveBehavior;
		}
		
		string m_url;
		string m_caption;

		protected WebController m_web;

		protected bool m_registerCommands;

		protected override void Initialize ()
		{
			m_form.Caption = Localization.GetTextOrDefault (m_caption, m_caption);	

			m_web = new WebController ();
			var docView = (IDocumentView)m_web.CreateView (m_form, null, null);
			DocumentView = docView;
			if (docView is IWebDocumentView webView)
				webView.LoadSettings |= DocumentLoadSettings;

			InsertView (docView);
			m_web.Initialize (m_url);

			var js = docView.CreateJavascriptBridge();
			JavascriptBridgeExtension.ExposeObject (js, "IFrameForm", this);
			InitializeJsBridge(js);
			// The page calls this to take over saving.
			js.RegisterCallback ("InstallSaveCommand", (obj, callback, ignore) => InstallSaveCommand());
			if (m_registerCommands)
				js.RegisterCommandsForObject(this);
			base.Initialize ();
		}

		/// <summary>
		/// The form's web view.
		/// </summary>
		public IDocumentView DocumentView { get; private set; }

		/// <summary>
		/// Load settings added to the web view when Initialize creates it.
		/// </summary>
		public WebDocumentLoadSettings DocumentLoadSettings { get; set; }

		protected virtual void InitializeJsBridge(IJavascriptBridge jsBridge)
		{
		}

		protected virtual void InsertView (IDocumentView docView)
		{
			m_form.InsertView (-1, docView);
		}

		[JsonProperty]
		public string PreventCloseMessage {
			get {
				return m_preventCloseMessage;
			}
			set {
				m_preventCloseMessage = value;
			}
		}

		[JsonProperty]
		public SaveBehavior SaveBehavior { get; set; }

		public override bool CanClose ()
		{
			// Closing also requires an empty PreventCloseMessage.
			return base.CanClose () && string.IsNullOrEmpty (m_preventCloseMessage);
		}

		protected override void OnFormClosing (object sender, CancelEventArgs e)
		{
			if (!string.IsNullOrEmpty (m_preventCloseMessage)) {
				e.Cancel = true;
				Form.SayText (m_preventCloseMessage);
			} else {
				base.OnFormClosing (sender, e);
			}
		}

		protected override void OnFormClosed (object sender, EventArgs e)
		{
			// Cleared first so save callbacks still pending see the page as gone.
			m_web.IsLoaded = false;
			WebController.RaiseGlobalEvent ("IFrameFormClosed", this);
			FormManager.Instance.m_iframeRunning.Remove (this);
			base.OnFormClosed (sender, e);
		}

		protected override void Load ()
		{
			base.Load ();
			FormManager.Instance.m_iframeRunning.Add (this);
			m_web.IsLoaded = true;
		}

		public override void AskSave (Action continueWith = null)
		{
			if (string.IsNullOrEmpty (m_preventCloseMessage)) {
				// Offers continue-editing or discard instead of the base class's save prompt; the
				// prompt's callback calls SaveOrDiscard with save false.
				Form.MessageBox (r => SaveOrDiscard (false, continueWith), Form.Caption, false, Localization.Get ("Cmd.ContinueEdit"), Localization.Get ("Cmd.Discard"));
			} else {
				Form.SayText (m_preventCloseMessage);
			}
		}

		protected override void TrySave (bool willClose, Action continueWith)
		{
			// Does nothing until the page has installed the save command and while the page is not
			// loaded. The script passes this form as JSON and an object for errorMessage and
			// pendingSaveCommand. The returned JSON is parsed back into this form before the
			// result is checked.
			if (_handlesSave && m_web.IsLoaded) {
				IJavascriptBridge js;

				if ((js = m_web.View.CreateJavascriptBridge ()) == null)
					return;

				string scr = "MobileCRM.UI.IFrameForm._callHandlers('onSave'," + Json.Stringify (this) + ",new MobileCRM.ObservableObject({errorMessage:null,pendingSaveCommand:null}))";
				js.InvokeScript (scr, obj => {
					if (obj != null) {
						string txt = obj.ToString ();
						Json.Parse (txt, this);
						m_web.HandleOnSaveResult (txt, "iFrame validation exception: ", err => {
							// Checked again because the form may close while the script runs. An
							// empty error clears IsDirty and continues; otherwise the error is
							// shown.
							if (m_web.IsLoaded) {
								if (string.IsNullOrEmpty (err)) {
									IsDirty = false;
									if (continueWith != null)
										continueWith ();
								} else {
									Form.SayText (err);
								}
							}
						});
					}
				});
			}
		}

		void InstallSaveCommand ()
		{
			if (!_handlesSave) {
				_handlesSave = true;
				// Installed only once. After saving it closes the form only when SaveBehavior is
				// SaveAndClose.
				var cmd = Command.Create(this, "Save", f => f.TrySave (true, SaveBehavior == SaveBehavior.SaveAndClose ? f.CloseForm : (Action)null));
				Form.PrimaryCommand = cmd;
			}
		}
	}
}
