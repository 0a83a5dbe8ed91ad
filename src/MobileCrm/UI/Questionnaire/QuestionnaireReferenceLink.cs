/*
 * Opens a detail dialog for a clicked reference when its entity has a detail form, instead of the
 * default link behavior.
 */
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
    class QuestionnaireReferenceLink : ItemReferenceLink
    {
        public QuestionnaireReferenceLink(IDetailView view, IDetailItemLink item, bool isRequired, string[] targets, bool isDialogOnly = false)
            : base(view, item, isRequired, targets, isDialogOnly)
        {
        }

        public override void OnClick(object value, bool textClick)
        {
            // Only text clicks on an allowed link whose value is an IReference are handled here;
            // everything else, including non-reference values, goes to the base class.
            if (textClick && AllowLinkClick)
            {
                var reference = value as IReference;
                if (reference != null)
                {
                    if (ControllerFactory.Instance.HasDetail(reference.EntityName))
                    {
                        var relationship = CreateRelationship();
                        FormManager.Instance.ShowDetailDialog(reference, relationship, null);
                    }
                    else
                    {
                        // Without a detail controller for the entity, a localized message is shown
                        // and the base handling is still skipped.
                        this.View.Form.SayLocalizedText("NoDetailFormFound");
                    }

                    return;
                }
            }

            base.OnClick(value, textClick);
        }
    }
}
