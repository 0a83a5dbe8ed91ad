/*
 * Lookup list source for questionnaires that appends "create new" placeholder rows after the
 * normal items. Each placeholder wraps a fresh, unsaved instance of one target entity. Its display
 * text comes from a label that is built from the localized entity name on first read and then
 * cached.
 */
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Util;
using MobileCrm.UI.Hub;
using System.Collections;
using System.Collections.Generic;

namespace MobileCrm.UI.Questionnaire {
    public class NewLookupQuestionEntity: IItemWithTemplate {

        string? label;

        public string Label {
            get {
                if (string.IsNullOrEmpty(label)) {
                    label = $"[Create new {Localization.Get(EntityToCreate.EntityName)}]";
                }
                return label;
            }
        }

        public DynamicEntity EntityToCreate { get; private set; }

        public NewLookupQuestionEntity(DynamicEntity entity) {
            EntityToCreate = entity;
        }

        /// <summary>
        /// Fixed template slots: 0 for the normal row and 1 when the row is selected.
        /// </summary>
        public int TemplateIndex { get => 0; }
        public int SelectedTemplateIndex { get => 1; }
        public override string ToString() => Label;
    }

    public class QuestionnaireLookupListSource: MergedEntityController.LookupListSource {

        public QuestionnaireLookupListSource(IEnumerable source, string[]? newEntityPlaceholders) : base(source) {
            // A null array adds nothing. Target names with no metadata entity or no repository are
            // skipped, so there is one placeholder per resolved target, in array order.
            if (newEntityPlaceholders != null) {
                foreach (var plh in newEntityPlaceholders) {
                    var md = Metadata.FindEntity(plh, true);
                    if (md != null) {
                        var rep = DynamicRepository.GetInstance(md);
                        if (rep != null) {
                            var placeholder = new NewLookupQuestionEntity(rep.CreateNewInstance());
                            AddItem(placeholder);
                        }
                    }
                }
            }
        }
    }
}
