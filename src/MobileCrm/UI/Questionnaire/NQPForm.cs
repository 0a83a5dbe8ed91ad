/*
 * Hosts the questionnaire player inside a form. The constructor creates an NQPController, and the
 * form forwards its dirty state, load and save to that controller. Show builds the form, maximizes
 * it according to settings and opens it either modal or non-modal. Initialize then inserts the
 * controller's view and starts the controller with the entity id, and closing the form logs a
 * usage command.
 */
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using Renvaren.UI;
using System;

namespace MobileCrm.UI.Questionnaire
{
    public class NQPForm : FormController
    {
        private NQPController m_questionnaireController;
        private Relationship m_relationship = null;
        private IForm m_parentForm = null;

        public IReference EntityId { get; set; }

        /// <summary>
        /// Reports dirty only when a controller exists and reports itself dirty; setting the flag
        /// when there is no controller does nothing.
        /// </summary>
        protected override bool IsDirty
        {
            get
            {
                return m_questionnaireController != null && m_questionnaireController.IsDirty;
            }
            set
            {
                if (m_questionnaireController != null)
                {
                    m_questionnaireController.IsDirty = value;
                }
            }
        }

        public bool IsVisible
        {
            get { return m_form != null && m_form.Visible; }
        }

        public NQPForm(IReference entity, Relationship relationship, IForm parent)
        {
            EntityId = entity;
            m_relationship = relationship;
            m_parentForm = parent;
            m_questionnaireController = new NQPController { Relationship = relationship };
        }

        public static NQPForm Show(IReference entity, IForm parent, Relationship relationship, bool modal = false)
        {
            NQPForm formController = new NQPForm(entity, relationship, parent);
            formController.Form.Maximize(Configuration.Instance.Settings.FullScreenForms, false);
            formController.DisposeOnClose = true;

            if (modal)
            {
                formController.ShowModal(parent);
            }
            else
            {
                // A non-modal player locks the form manager while it is open, and the FormClosed
                // handler releases the lock, so the lock lasts exactly as long as this form.
                FormManager.Instance.IsLocked = true;
                formController.Form.FormClosed += (a, b) =>
                {
                    FormManager.Instance.IsLocked = false;
                };
                formController.Show();
            }

            return formController;
        }

        protected override void Load()
        {
            base.Load();
            // The controller is flagged as loaded only after the base load has completed.
            m_questionnaireController.IsLoaded = true;
        }

        protected override void TrySave(bool willClose, Action continueWith)
        {
            m_questionnaireController.TrySave(willClose, continueWith);
        }

        protected override void Initialize()
        {
            UsageLogger.LogUiNavigation("NewQuestionnairePlayer", (string)null, "renvaren_questionnaire");

            m_form.CanMaximize = true;
            m_form.PlacementPolicy = FormPlacementPolicy.FillRectangle;

            IView view = this.m_questionnaireController.CreateView(m_form, "general", "general");
            m_form.InsertView(-1, view);

            // EntityId must be set before this point, because its Id is turned into the string the
            // controller initializes with; a null EntityId would throw here. The view is inserted
            // before initialization starts.
            m_questionnaireController.EntityId = EntityId;
            m_questionnaireController.Initialize(EntityId.Id.ToString());
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            base.OnFormClosed(sender, e);

            UsageLogger.LogUiCommand("NewQuestionnairePlayer.Close", (string)null, "renvaren_questionnaire", null);
        }
    }
}
