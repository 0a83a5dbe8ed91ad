namespace MobileCrm.UI
{
	using System.Collections.Generic;
	using System.Linq;
	using Renvaren.UI;
	using Data;
	using System;
	using MobileCrm.Data.Logging.Usage;
	using MobileCrm.UI.Logging.Usage;

	public class LookupForm
	{
		private LookupController m_controller;
		IForm m_form;
		readonly ICommand cmdSelectNone;
		// Delegate to report a selection to the caller
		Action<IReference> CloseCallback;
		bool ReportCancel;

		// Indicates whether to dispose of UI form on close
		private bool DisposeOnClose;


		// If form should be reused - insertion to grids, parent etc.
		static LookupForm InstanceField;

		public LookupForm()
		{
			this.m_form = FormFactory.Create();

			m_controller = new LookupController(this.m_form.AddFilterListView());

			this.m_form.EndCreate();
			this.m_form.FormClosed += OnFormClosed;

			m_controller.EntitySelected = SelectAction;

			cmdSelectNone = Command.Create(this, "None",
				(f) => f.SelectNoneAction());
		}

		private void Controller_EntityChanged(string selectedEntity)
		{
			this.m_form.Caption = Localization.FormatParameters("FmtLookup", selectedEntity);
		}

		protected virtual void SelectAction(IReference entity)
		{
			if (CloseCallback != null && this.m_form != null)
			{
				// Cleared so the close handler does not also report null after a real selection.
				ReportCancel = false;

				// Since we use leaky form we have to call callback before we close
				var closeAction = CloseCallback;
				this.m_form.Close();

				closeAction(entity);
			}
		}

		void SelectNoneAction()
		{
			// Clears the highlighted row so a reused form does not open with a stale selection.
			m_controller.ListView.SelectedIndex = -1;
			ReportCancel = false;
			this.CloseCallback(null);
			this.m_form.Close();
		}

		void OnFormClosed(object sender, EventArgs args)
		{
			// Only when the caller asked for cancel reporting does closing without a choice
			// deliver null.
			if (ReportCancel)
			{
				CloseCallback(null);
			}
			CloseCallback = null;
			// Clear any custom commands that may have been set if form is still opened
			// The form can stay open after errors (for situation of passing selected entity to other forms)
			if (this.m_form != null)
			{
				m_controller.Clear();
				m_controller.LookupSource = null;

				this.m_form.PrimaryCommand = null;
				this.m_form.SecondaryCommand = null;

				if (DisposeOnClose)
				{
					// Make sure the form is really dismissed
					this.m_form.FormClosed -= OnFormClosed;
					this.m_form.Dispose();
					this.m_form = null;
				}
			}
		}

		// Dialog to select the specified entity
		public static void SelectEntityDialog(IReference entity, Action<IReference> selectCallback, bool bAllowNull, params string[] names)
		{
			SelectEntityDialog(null, entity, selectCallback, null, bAllowNull, names);
		}
		public static IForm SelectEntityDialog(Relationship source, IReference entity, Action<IReference> selectCallback, string allowedViews, bool bAllowNull, params string[] names)
		{
			return SelectEntityDialog(source, entity, selectCallback, allowedViews, bAllowNull, names, false);
		}
		public static IForm SelectEntityDialog(Relationship source, IReference entity, Action<IReference> selectCallback, string allowedViews, bool bAllowNull, string[] names, bool reportCancel)
		{
			if (names == null)
				return null;

			// A lookup over exactly team and systemuser with no explicit views gets a default view
			// string covering both types.
			if (string.IsNullOrEmpty(allowedViews) && names.Length == 2 && names.Contains("team") && names.Contains("systemuser"))
				allowedViews = "team.*:@systemuser.*";

			var entityList = (from n in names where Metadata.IsEntityEnabled( n ) select new KeyValuePair<string, object>(Localization.Get(n), n)).ToList();
			// Returns null without showing anything when no requested type is enabled, so callers
			// must handle a null form.
			if (entityList.Count <= 0)
				return null;

			// A single shared instance is reused across calls; if it is still visible (a lookup
			// opened from another lookup), a separate instance is built and disposed when it
			// closes.
			var form = LookupForm.InstanceField;
			if (LookupForm.InstanceField != null)
			{
				if (LookupForm.InstanceField.m_form?.Visible == true)
				{
					form = new LookupForm();
					form.DisposeOnClose = true;
				}
			}
			else
			{
				form = LookupForm.InstanceField = new LookupForm();
			}

			form.m_form.Caption = Localization.FormatParameters("FmtLookup", names[0]).Trim();

			form.CloseCallback = selectCallback;
			form.ReportCancel = reportCancel;
			var selectNoneCommand = bAllowNull ? form.cmdSelectNone : null;
			var controller = form.m_controller;
			controller.SelectNoneCommand = selectNoneCommand;
			controller.Setup(entityList, source, allowedViews);
			controller.Refresh();

			// Show the form
			var dialog = form.m_form;
			ICommand cmdPrimary = null;
			// With null allowed, the select-none command moves to the primary button and is
			// removed from the list and secondary slots so it appears only once.
			if (cmdPrimary == null && selectNoneCommand != null)
			{
				cmdPrimary = selectNoneCommand;
				controller.SelectNoneCommand = null;
				if (dialog.SecondaryCommand == selectNoneCommand)
					dialog.SecondaryCommand = null;
			}

			// These two types are shown without the primary command, so they never offer the
			// select-none button.
			if (names[0] == "resolutionsnippet" || names[0] == "locationcontact")
			{
				dialog.ShowModal();
			}
			else
			{
				dialog.PrimaryCommand = cmdPrimary;
				dialog.ShowModal();
			}
			return dialog;
		}
	}
}
