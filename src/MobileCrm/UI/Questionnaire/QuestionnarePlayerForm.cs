/*
 * The code hosts a questionnaire editor in a full-screen form and lets a questionnaire list open
 * it. QuestionnarePlayerForm wraps a QuestionController: Initialize builds the grid view and wires
 * the controller's events, and Load hands the entity reference and relationship to the controller.
 * The command bar is rebuilt once during Initialize and again whenever the controller raises
 * CommandChanged. Completing or canceling goes through a yes/no message box, then saves with the
 * chosen status before closing the form and, for one command, running a mobile report.
 * QuestionnaireList keeps one reusable player form, blocks opening another questionnaire while
 * that form is visible, and folds the form's unsaved state into its own IsDirty, ValidateAndSave
 * and Clear.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.UI.Report;
using Renvaren.UI;

namespace MobileCrm.UI.Questionnaire
{
    public class QuestionnarePlayerForm : FormController
    {
        /// <summary>
        /// Created in Initialize; Dispose, IsDirty, TrySave and Load all dereference it, so they
        /// rely on Initialize having run first.
        /// </summary>
        private QuestionController m_controller;

        public QuestionnarePlayerForm()
        {
            // A form made with this constructor survives closing, so QuestionnaireList can reuse
            // and later dispose it; Show instead builds a one-shot instance with DisposeOnClose
            // set to true.
            DisposeOnClose = false;
        }

        public static QuestionnarePlayerForm Show(IReference entity, IForm parent, bool modal = false, Relationship relationship = null)
        {
            var form = new QuestionnarePlayerForm() { DisposeOnClose = true };
            form.EntityId = entity;
            form.Relationship = relationship;
            if (modal)
            {
                form.ShowModal(parent);
            }
            else
            {
                // The lock is set before showing and released only by the FormClosed handler
                // below, so it stays on for as long as the non-modal player is open.
                FormManager.Instance.IsLocked = true;
                form.Form.FormClosed += (a, b) => { FormManager.Instance.IsLocked = false; };
                form.Show();
            }
            return form;
        }
        public Relationship Relationship { get; set; }

        public event EventHandler<QuestionnaireEventArgs> Saved;

        protected override void Initialize()
        {
            base.Initialize();
            var view = (IFlexiGridView)Form.CreateView(typeof(IFlexiGridView), null, null);
            view.IsFlexible = true;
            view.BackgroundColor = (int)Renvaren.UI.Platform.Instance.AppStyle.FormBackground;

            m_form.PlacementPolicy = FormPlacementPolicy.FullScreen;
            m_form.CanMaximize = true;
            m_form.Caption = Localization.Get("renvaren_questionnaire");
            m_form.InsertView(0, view);

            m_controller = new QuestionController();
            m_controller.Initialize(view);
            m_controller.CommandChanged += this.M_controller_CommandChanged;
            m_controller.Saved += (s, e) => Saved?.Invoke(this, e);
            // Calling the handler directly installs the Save command and the initial primary
            // command before any controller event has fired.
            this.M_controller_CommandChanged(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_controller.CommandChanged -= this.M_controller_CommandChanged;
            }
            base.Dispose(disposing);
        }

        protected override bool IsDirty { get { return m_controller.IsDirty; } set { m_controller.IsDirty = value; } }
        /// <summary>
        /// willClose is not used: every save goes through the controller, which receives
        /// continueWith to run afterwards.
        /// </summary>
        protected override void TrySave(bool willClose, Action continueWith) { m_controller.SaveAndContinueWith(continueWith); }
        public IReference EntityId { get; set; }

        /// <summary>
        /// Save is always the secondary command. The primary command is null until the controller
        /// is loaded. An unfinished questionnaire gets a menu with three actions, and a
        /// questionnaire completed with status Completed gets RunMobileReport, but only if the
        /// report entity is enabled. Any other finished status, such as Canceled, leaves no primary
        /// command.
        /// </summary>
        private void M_controller_CommandChanged(object sender, EventArgs e)
        {
            Form.SecondaryCommand = Command.Create(this, "Save", f => f.m_controller.SaveAndContinueWith(null));
            ICommand command = null;
            const string CmdCompleteAndClose = "QuestionnaireCompleteAndClose";
            const string CmdCompleteWithReport = "QuestionnaireCompleteWithReport";
            const string CmdMarkCanceled = "QuestionnaireCancel";

            if (m_controller.IsLoaded)
            {
                if (!m_controller.Questionnaire.IsCompleted)
                {
                    // The adapter shows DefaultText on the button and routes the chosen
                    // FormCommand to OnExecuteCommand.
                    command = new FormCommandAdapter(Form, OnExecuteCommand, new[] 
                    { 
                        new FormCommand { Name = CmdCompleteAndClose, Label = Localization.Get("Cmd", CmdCompleteAndClose) },
                        new FormCommand { Name = CmdCompleteWithReport, Label = Localization.Get("Cmd", CmdCompleteWithReport)},
                        new FormCommand { Name = CmdMarkCanceled, Label = Localization.Get("Cmd", CmdMarkCanceled) }
                    })
                    {
                        DefaultText = Localization.Get("Cmd.ContinueEdit"),
                    };
                }
                else
                {
                    if (m_controller.Questionnaire.CompletionStatus == QuestionnaireStatus.Completed)
                    {
                        if (Metadata.IsEntityEnabled("renvaren_mobilereport"))
                        {
                            command = Command.Create(this, "RunMobileReport", f => f.RunReport());
                        }
                    }
                }
            }

            Form.PrimaryCommand = command;
        }

        private void OnExecuteCommand(FormCommand command)
        {
            const string CmdMarkCanceled = "QuestionnaireCancel";
            string message = "Alert.QuestionnaireComplete";
            // Only the cancel command gets its own alert text; both complete commands share the
            // completion prompt.
            if (command.Name == CmdMarkCanceled)
            {
                message = "Alert.QuestionnaireCancel";
            }

            Form.MessageBox(_ =>
            {
                switch (command.Name)
                {
                    case "QuestionnaireCompleteAndClose":
                        m_controller.SaveAndContinueWith(CloseForm, QuestionnaireStatus.Completed);
                        break;
                    case "QuestionnaireCompleteWithReport":
                        // The report is run after the form closes and the save finishes, with
                        // autoRun set to true so the report starts without user selection.
                        m_controller.SaveAndContinueWith(() =>
                        {
                            CloseForm();
                            RunReport(true);
                        }, QuestionnaireStatus.Completed);
                        break;
                    case CmdMarkCanceled:
                        m_controller.SaveAndContinueWith(CloseForm, QuestionnaireStatus.Canceled);
                        break;
                }
            }, Localization.Get(message),
                true, Localization.Get("Cmd.No"), Localization.Get("Cmd.Yes"));
        }

        private void RunReport(bool autoRun = false)
        {
            var questionnaire = m_controller.Questionnaire;
            // The format string starts with an underscore, so the name and timestamp are separated
            // by two underscores, for example Name__yyyyMMdd_HHmmss filled in from the local
            // clock.
            var fileName = questionnaire.PrimaryName + "_" + DateTime.Now.ToString("_yyyyMMdd_HHmmss");
            // The report covers a single reference, the questionnaire itself, using its entity
            // name.
            var controller = new MobileReportController(questionnaire.EntityName, new List<IReference> { questionnaire }, null, true, null, fileName);
            controller.InitialReportName = "AutomaticReport";
            controller.AutoRun = autoRun;
            controller.ShowModal(Form);
        }

        protected override void Load()
        {
            // With no EntityId the controller is left untouched. Relationship is assigned before
            // LoadEntity so it is in place while the entity loads.
            if (EntityId != null)
            {
                m_controller.Relationship = Relationship;
                m_controller.LoadEntity(EntityId);
            }
            base.Load();
        }

        private void Reload()
        {
            Clear();
            Load();
        }
        private void Clear()
        {
            // Resetting IsLoaded is the whole of clearing; it is what makes
            // M_controller_CommandChanged drop the primary command.
            m_controller.IsLoaded = false;
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            // A reused form starts without an entity, so the next caller must set EntityId again
            // before Show.
            EntityId = null;
            Clear();
            base.OnFormClosed(sender, e);
        }

        public bool IsVisible
        {
            // False both before the underlying form exists and while it is hidden.
            get { return m_form != null && m_form.Visible; }
        }
    }

    public class QuestionnaireList : DynamicEntityList
    {
        /// <summary>
        /// A shared array is returned for every row that gets the default button.
        /// </summary>
        private static readonly string[] ExecuteButton = new string[] { "Execute" };
        private QuestionnarePlayerForm m_form;

        protected override void SetupCommand()
        {
            base.SetupCommand();

            // The New action is added only when creation is allowed, the list is in Lookup or
            // Relationship mode and a lookup views configuration is set.
            if (AllowCreateNew)
            {
                if (ListMode == ViewMode.Lookup || ListMode == ViewMode.Relationship)
                {
                    if (!string.IsNullOrEmpty(LookupViewsConfiguration))
                        Command = UI.Command.CreateNewAction(this, InternalName, f => f.OnCommand());
                }
            }
        }

        protected override void OnCommand()
        {
            // The lookup is limited to renvaren_questionnaire, and the picked entity is opened in
            // the player.
            LookupForm.SelectEntityDialog(Relationship, null, e => { ShowPlayerForm(e); }, LookupViewsConfiguration, false, new[] { "renvaren_questionnaire" });
        }

        protected override System.Collections.Generic.IList<string> GetRowButtons(ListTemplateManager.RowInfo row)
        {
            if (HasModeButtons(ListMode) && ControllerFactory.Instance.HasEditor("renvaren_questionnaire"))
            {
                // The Execute button is supplied only when the row defines no buttons of its own;
                // otherwise the base buttons apply.
                if (row.Buttons == null || row.Buttons.Count == 0)
                    return ExecuteButton;
            }
            return base.GetRowButtons(row);
        }

        protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            // More opens the player when no questionnaire editor exists or when
            // renvaren_istemplate is explicitly false. A null value compares unequal to false, so
            // such rows fall through to the base handling.
            if (buttonName == "Execute" || (buttonName == "More" && (!ControllerFactory.Instance.HasEditor("renvaren_questionnaire") || entity.TryGetValue<bool?>("renvaren_istemplate") == false)))
            {
                ShowPlayerForm(entity);
                return;
            }
            base.OnButtonClick(view, buttonName, entity, row);
        }

        private void ShowPlayerForm(IReference entity)
        {
            // Only one player exists per list, so a visible player must be closed before another
            // questionnaire is opened.
            if (m_form != null && m_form.IsVisible)
            {
                SayText(true, "Alert.SaveQuestionnaireFirst");
                return;
            }

            if (m_form == null)
            {
                m_form = new QuestionnarePlayerForm();
            }
            // Properties are set before Show because Load reads Relationship and EntityId when the
            // form loads.
            m_form.Relationship = this.Relationship;
            m_form.EntityId = entity;
            m_form.Show();
        }

        protected override void SetupTemplates(IFilterListView listView)
        {
            HasMoreButton = true;
            base.SetupTemplates(listView);
        }

        protected override bool HasEntityDialog(IReference entity)
        {
            return true;
        }

        public override bool IsDirty
        {
            // The list counts as dirty while the player form still refuses to close.
            get { return base.IsDirty || (m_form != null && !m_form.CanClose()); }
            set
            {
                base.IsDirty = value;
                // Clearing the flag also calls SaveOrDiscard(false, null) on a player that cannot
                // close, so both parts are reset together.
                if (!value && m_form != null && !m_form.CanClose())
                {
                    m_form.SaveOrDiscard(false, null);
                }
            }
        }

        public override void ValidateAndSave(Action continueWith)
        {
            if (m_form != null && !m_form.CanClose())
            {
                // The player is handled first. If the list itself is dirty, its base save runs as
                // the continuation and then calls continueWith; otherwise continueWith runs
                // directly after the player.
                Action wrapWith = base.IsDirty ?
                                  () => { base.ValidateAndSave(continueWith); }
                                  : continueWith;
                m_form.SaveOrDiscard(true, wrapWith);
            }
            else
            {
                base.ValidateAndSave(continueWith);
            }
        }

        public override void Clear()
        {
            base.Clear();
            if (m_form != null)
            {
                // The list owns the player, because that form does not dispose itself on close;
                // the next ShowPlayerForm creates a fresh one.
                m_form.Dispose();
                m_form = null;
            }
        }
    }
}
