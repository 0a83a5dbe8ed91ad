/*
 * Edits an advanced-find view: the view's serialized fetch filter is loaded into an
 * EditConditionList, the user edits the conditions and the view name, and the result is written
 * back into View. Save and Execute both end in Close, which validates, serializes the condition
 * tree and calls SaveCallback with true for save or false for execute. FormManager stays locked
 * from Initialize until OnFormClosed.
 */
using System.ComponentModel;
using System;

using Renvaren.UI;
using MobileCrm.Data.FetchXml;
using System.Text;

namespace MobileCrm.UI.FilterEditor {

	public class EditViewForm: FormController, IEntityController {
		ICommand m_addCmd;
		ICommand m_executeCmd;
		ICommand m_saveCmd;
		EditConditionList m_list;

		public EditViewForm() { ShowDetails = true; ShowExecute = true; }

		protected override void Initialize() {
			base.Initialize();
			IGridView gridView = null;
			// With gridView left null, AddView inserts this view straight into the form at index
			// 0.
			IFilterListView filterView = (IFilterListView)m_form.CreateView(typeof(IFilterListView), "Condition", Localization.Get("AdvancedFind.Condition"));
			AddView(gridView, filterView, 0);
			m_list = new EditConditionList(filterView);
			// An empty filter starts a fresh condition group for Meta. Otherwise the fetch is
			// parsed, any errors collected in errorLog are shown, and the partly loaded tree is
			// still used.
			if(string.IsNullOrEmpty(View.SerializedFilter)) {
				m_list.Root = new EntityConditionGroup(Meta);
			} else {
				StringBuilder errorLog = new StringBuilder();
				Fetch fetch = Fetch.Deserialize(View.SerializedFilter);
				m_list.Root = Serialize.DeserializeFetch(fetch, errorLog);
				if(errorLog.Length > 0) m_form.SayText("Error loading fetch\n" + errorLog.ToString());
			}
			m_list.IsLoaded = true;
			m_list.Name = View.Name;
			m_saveCmd = Command.Create(this, "Save", f => f.TrySave());
			m_executeCmd = Command.Create(this, "Execute", f => f.Close(false));
			m_addCmd = Command.Create(this, "New", f => f.m_list.AddCondition());
			m_form.Caption = Localization.Get("View.AdvancedFind");
			m_form.SelectedViewChanged += m_form_SelectedViewChanged;
			// Called once directly so the commands are set before any selection change.
			m_form_SelectedViewChanged(m_form, EventArgs.Empty);
			FormManager.Instance.IsLocked = true;
		}
		void m_form_SelectedViewChanged(object sender, EventArgs e) {
			if(m_form.SelectedViewIndex == 1) {
				m_form.PrimaryCommand = null;
				m_form.SecondaryCommand = m_saveCmd;
			} else {
				// With ShowExecute set, Execute is primary and Save is secondary; otherwise Save
				// is the only command.
				m_form.PrimaryCommand = ShowExecute ? m_executeCmd : m_saveCmd;
				m_form.SecondaryCommand = ShowExecute ? m_saveCmd : null;
			}
		}
		void AddView(IGridView grid, IView view, int index) {
			if(grid != null) {
				grid.InsertView(0, index, 1, 1, view);
				grid.ShowHeader(view, false);
			} else {
				m_form.InsertView(index, view);
			}
		}

		protected override void OnFormClosing(object sender, CancelEventArgs e) {
			if(m_list.IsDirty) {
				m_form.MessageBox(DoDiscard, m_form.Caption, false, Localization.Get("Cmd.ContinueEdit"), Localization.Get("Cmd.Discard"));
				// The close is cancelled while the prompt is open. DoDiscard clears IsDirty and
				// closes again, so the second pass gets through.
				e.Cancel = true;
			}
			base.OnFormClosing(sender, e);
		}
		void DoDiscard(int unused) {
			m_list.IsDirty = false;
			CloseForm();
		}
		protected override void OnFormClosed(object sender, EventArgs e) {
			m_list.CloseEditors(false);
			m_list.SetupView(null);
			m_list = null;
			base.OnFormClosed(sender, e);
			FormManager.Instance.IsLocked = false;
		}

		public Action<EditViewForm, bool> SaveCallback { get; set; }
		public MobileCrm.Data.MetaEntity Meta { get; set; }
		public EntityViewDefinition View { get; set; }
		public bool ShowDetails { get; set; }
		public bool ShowExecute { get; set; }

		string Validate() {
			if(!m_list.CanClose()) return "Please save the Condition";
			if(string.IsNullOrEmpty(m_list.Name)) return "Please provide a name for the View";
			return null;
		}
		public bool IsNew { get; set; }
		void TrySave() {
			//if view name changed, give option to save as new view
			string name = View.Name;
			// The prompt appears only for an existing view whose non-empty name was edited. A
			// result of 0 marks the view as new, and either way it then closes with saving.
			if(!IsNew && !string.IsNullOrEmpty(name) && name != m_list.Name) {
				Form.MessageBox(r => { IsNew = (r == 0); Close(true); }, Localization.Get("Cmd.Save"), false, Localization.Get("Cmd.ContinueEdit"), Localization.Get("View.NewView"), Localization.Get("PrivateDashboard.DesignerContextMenuRenameCmd"));
				return;
			}
			Close(true);
		}
		void Close(bool saveOrExecute) {
			string err = Validate();
			if(!string.IsNullOrEmpty(err)) { m_form.SayText(err); return; }
			// Execute passes false, so the stored name is kept, but the edited filter is still
			// written into View.
			if(saveOrExecute) View.Name = m_list.Name;
			m_list.CloseEditors(true);
			Fetch fetch = Serialize.SerializeFetch(m_list.Root);
			View.SerializedFilter = fetch.Serialize();
			// Cleared before m_form.Close so OnFormClosing does not prompt; SaveCallback is nulled
			// afterwards so it runs only once.
			m_list.IsDirty = false;
			SaveCallback?.Invoke(this, saveOrExecute);
			SaveCallback = null;
			m_form.Close();
		}


		//IEntityController
		public string EntityName { get { return Meta == null ? null : Meta.Name; } }
	}
}
