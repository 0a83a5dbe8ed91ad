/*
 * Inline lookup for questionnaire questions that always uses the merged list. When inline creation
 * is allowed, it passes the link targets to the list source so that "create new" rows appear, and
 * it registers an extra row template after the base ones. Without that permission the source gets
 * null and no extra template is added.
 */
using Renvaren.UI;
using System.Collections;
using System.Collections.Generic;

namespace MobileCrm.UI.Questionnaire {
    public class QuestionnaireLookupController : InlineLookupController {

        bool m_allowCreateNewInline;

        public QuestionnaireLookupController(ItemReferenceLink linkHandler, bool allowCreateNewInline) : base(linkHandler) {
            m_forceMerged = true;
            m_allowCreateNewInline = allowCreateNewInline;
        }

        protected override MergedEntityController.LookupListSource CreateLookupListSource(IEnumerable source) {
            return new QuestionnaireLookupListSource(source, m_allowCreateNewInline ? m_linkHandler.Targets : null);
        }

        protected override void InitializeTemplates(IListView listView) {
            base.InitializeTemplates(listView);
            if (m_allowCreateNewInline) {
                AddNewRecordTemplate(listView);
            }
        }

        void AddNewRecordTemplate(IListView listView) {
            var listStyles = ControllerFactory.Instance.ListStyles;
            // Deserializes a fixed one-row layout and registers it as a normal template, then
            // registers the same row as its selected variant, tied to the returned index.
            var rowInfos = ListTemplateManager.Deserialize("T;;320;18;320;18\r\nS;Label;0;primary;8;4;304;10;13", false);
            var templateIndex = ListTemplateManager.AddTemplate(listView, listStyles, rowInfos[0]);
            ListTemplateManager.AddSelectedTemplate(listView, listStyles, rowInfos[0], templateIndex);
        }
    }

}
