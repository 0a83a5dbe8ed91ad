/*
 * Base controller around a form created by FormFactory. Show and ShowModal run Initialize once
 * through DoInit, then Load, before displaying. Closing is vetoed while IsDirty and turned into a
 * prompt whose answer goes through SaveOrDiscard, to TrySave or to a discard. After the form
 * closes, the controller disposes itself when DisposeOnClose is set.
 */
using System;
using System.ComponentModel;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Logging;
using MobileCrm.UI.Logging.Usage;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.UI
{
	public class FormController : Disposable
	{
		protected IForm m_form;

		[JsonProperty]
		public IForm Form {
			get {
				return m_form;
			}
		}

		private bool m_bInitialized;
		private bool m_isLoaded;

		/// <summary>
		/// Creation time; DoInit sends load times above 100 ms to usage logging.
		/// </summary>
		int m_t0 = Environment.TickCount;

		public FormController ()
		{
			m_form = FormFactory.Create();
			m_form.FormClosed += OnInternalFormClosed;
			m_form.FormClosing += OnFormClosing;
			DisposeOnClose = true;
		}

		/// <summary>
		/// Runs once per controller: Initialize first, then the form's EndCreate.
		/// </summary>
		protected void DoInit() {
			if (!m_bInitialized) {
				Initialize ();
				m_bInitialized = true;

				m_form.EndCreate ();

				int t1 = Environment.TickCount - m_t0;
				if (t1 > 100) {
					string control = GetType ().Name;
					UsageLogger.LogServiceOperation (UsageEventCategory.Screen, control + ".Load", t1, null, UsageLoggerHelper.GetEntityName (this));
				}
			}
		}

		public virtual void Show ()
		{
			DoInit ();
			OnInternalFormOpen ();

			m_form.Show ();
		}

		public void BringToFront()
		{
			// A visible form is only shown again; a hidden one goes through the full Show,
			// including Load.
			if (m_form.Visible)
				m_form.Show ();				
			else
				Show();
		}

		public virtual void ShowModal (IForm owner = null)
		{
			DoInit ();
			OnInternalFormOpen ();
			m_form.ShowModal (owner);
		}

		public virtual void CloseForm ()
		{
			m_form.Close ();
		}

		protected virtual void OnFormClosing (object sender, CancelEventArgs e)
		{
			if (IsDirty) {
				e.Cancel = true;
				// Answer 0 means save.
				Form.AskSave(r => SaveOrDiscard (r == 0));
			} 
		}

		void OnInternalFormOpen () {
			m_isLoaded = true;
			Load ();
		}

		void OnInternalFormClosed (object sender, EventArgs e)
		{
			// m_isLoaded makes OnFormClosed run only once per open, even when Dispose calls this
			// after the form has already closed.
			if (m_isLoaded) {
				m_isLoaded = false;
				OnFormClosed (sender, e);	
			}
		}

		protected virtual void OnFormClosed (object sender, EventArgs e)
		{
			if (!IsDisposed && DisposeOnClose) {
				Dispose ();
			}
		}

		protected virtual void Initialize () {}

		protected virtual void Load ()
		{			
		}

		public virtual bool CanClose ()
		{
			return IsDisposed || !IsDirty;
		}

		[JsonProperty]
		protected virtual bool IsDirty { 
			get;
			set;
		}

		/// <summary>
		/// The default continuation closes the form. A discard clears IsDirty first so
		/// OnFormClosing does not veto that close again.
		/// </summary>
		public virtual void SaveOrDiscard (bool save, Action continueWith = null)
		{
			if (continueWith == null) {
				continueWith = CloseForm;
			}

			if (save) {
				TrySave (true, continueWith);
			} else {
				IsDirty = false;
				continueWith ();
			}
		}

		public virtual void AskSave (Action continueWith = null)
		{
			if (IsDirty) {
				Form.AskSave(r => SaveOrDiscard (r == 0, continueWith));
			} 
		}

		protected virtual void TrySave (bool willClose, Action continueWith)
		{
		}

		public virtual void OnApplicationEvent (ApplicationEvent e)
		{
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && m_form != null) {
				m_form.FormClosed -= OnFormClosed;
				m_form.FormClosing -= OnFormClosing;
				OnInternalFormClosed (m_form, EventArgs.Empty);
				m_form.Dispose ();
				m_form = null;
			}

			base.Dispose (disposing);
		}

		public bool DisposeOnClose {
			get;
			set;
		}
	}
}
