/*
 * Wraps the questionnaire answer record as a dynamic entity and maps it to and from a
 * Questionnaire. CreateNew builds a blank answer from metadata. TryConvertToQuestionnaire builds a
 * questionnaire that carries the answer's fields and links back to this answer, while
 * TryLoadFromQuestionnaire copies a questionnaire's values into its linked answer entity. The
 * regarding record is stored both as an optional lookup and as separate id, entity name and label
 * text fields, and RegardingId keeps a cached reference over them.
 */
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
    public class QuestionnaireAnswer : DynamicEntity
    {
        public const string LogicalName = "renvaren_questionnaireanswer";

        public static QuestionnaireAnswer CreateNew(string name, bool isOnline)
        {
            // Throws when metadata has no answer entity; the name goes into whichever field
            // metadata marks as the primary field.
            var entityMetaInfo = Metadata.FindEntity(QuestionnaireAnswer.LogicalName, false);
            if (entityMetaInfo == null)
                throw new System.InvalidOperationException($"Entity not found: '{LogicalName}'.");
            var repository = DynamicRepository.GetInstance(entityMetaInfo, typeof(QuestionnaireAnswer));
            var newEntity = (QuestionnaireAnswer)repository.CreateNewInstance();
            newEntity.TrySetValue(entityMetaInfo.PrimaryFieldName, name);
            newEntity.IsOnline = isOnline;
            return newEntity;
        }

        /// <summary>
        /// Cache behind RegardingId, filled either lazily from the stored fields or directly by the
        /// setter.
        /// </summary>
        private IReference m_regardingId = null;

        public QuestionnaireAnswer() : base(LogicalName)
        {
        }

        public bool TryLoadFromQuestionnaire(Questionnaire questionnaire)
        {
            // Writes into the questionnaire's AnswerEntity, not into this instance, and stops at
            // the first value that cannot be set, returning false with the earlier values already
            // written. Score and result are copied only when scoring is enabled.
            var metainfo = Metadata.FindEntity(QuestionnaireAnswer.LogicalName, false);
            var answerEntity = questionnaire.AnswerEntity;
            if (metainfo != null && answerEntity != null)
            {
                int index;
                if (!(questionnaire.TryGetPropertyIndex("renvaren_serializedanswers", out index)
                    && answerEntity.TrySetValue("renvaren_serializedanswers", (string)questionnaire[index]))) return false;
                if (!answerEntity.TrySetValue("renvaren_templateid", questionnaire.TemplateId)) return false;
                if (!answerEntity.TrySetValue("renvaren_completionstatus", questionnaire.CompletionStatus)) return false;
                if (!answerEntity.TrySetValue("renvaren_duration", questionnaire.Duration)) return false;
                if (questionnaire.ScoringEnabled)
                {
                    if (!answerEntity.TrySetValue("renvaren_score", questionnaire.Score)) return false;
                    if (!answerEntity.TrySetValue("renvaren_result", questionnaire.Result)) return false;
                }
                answerEntity.RegardingId = questionnaire.RegardingId;
                return true;
            }
            return false;
        }

        public Questionnaire TryConvertToQuestionnaire()
        {
            var metaInfo = Metadata.FindEntity("renvaren_questionnaire", false);
            if (metaInfo == null) return null;
            var questionnaire = DynamicRepository.GetInstance(metaInfo, typeof(Questionnaire)).CreateEntityInstance() as Questionnaire;
            // Serialized answers and template id are required, and the method returns null when
            // either is missing or cannot be set; the remaining fields are copied only when
            // present.
            if (!(TryGetValue("renvaren_serializedanswers", out object serializedAnswers)
                && questionnaire.TrySetValue("renvaren_serializedanswers", serializedAnswers)))
                return null;
            if (!(TryGetValue("renvaren_templateid", out object templateId)
                && questionnaire.TrySetValue("renvaren_templateid", templateId)))
                return null;
            if (TryGetValue("renvaren_completionstatus", out object statusValue))
                questionnaire.TrySetValue("renvaren_completionstatus", statusValue);
            if (TryGetValue("renvaren_duration", out object durationValue))
                questionnaire.TrySetValue("renvaren_duration", durationValue);
            if (TryGetValue("renvaren_score", out object scoreValue))
                questionnaire.TrySetValue("renvaren_score", scoreValue);
            if (TryGetValue("renvaren_result", out object resultValue))
                questionnaire.TrySetValue("renvaren_result", resultValue);
            // copy also the name value
            if (TryGetValue(Meta?.PrimaryFieldName ?? "name", out object nameValue))
                questionnaire.TrySetValue(metaInfo.PrimaryFieldName, nameValue);
            questionnaire.RegardingId = RegardingId;
            // The result is marked as a template-dependent questionnaire that is not itself a
            // template, and it reuses this answer's Id as its primary key. AnswerEntity links back
            // to this answer so TryLoadFromQuestionnaire can later write into it.
            questionnaire.TrySetValue("renvaren_istemplate", false);
            questionnaire.TrySetValue("renvaren_templatedependent", true);
            questionnaire.TrySetValue(metaInfo.PrimaryKeyName, Id);
            if (TryGetValue("statecode", out object stateCode))
                questionnaire.TrySetValue("statecode", stateCode);
            if (TryGetValue(metaInfo.StatusFieldName, out object statusCode))
                questionnaire.TrySetValue(metaInfo.StatusFieldName, statusCode);
            questionnaire.AnswerEntity = this;
            return questionnaire;
        }


        public IReference RegardingId
        {
            get
            {
                // The first read caches the result, including a reference rebuilt from the text
                // fields. A null result is not cached, so the lookup runs again on the next read.
                return m_regardingId ?? (m_regardingId = TryGetRegardingId(this));
            }
            set
            {
                var metaProp = this.Meta.FindProperty("renvaren_regardingobjectid");
                m_regardingId = value;

                string stringId = null, entityName = null, primaryName = null;
                IReference regardingObject = null;
                if (m_regardingId != null)
                {
                    if (metaProp != null)
                    {
                        // The lookup field is filled only when metadata has it and lists the
                        // reference's entity among its targets; otherwise the lookup is cleared.
                        // The text fields record the id, entity name and label either way.
                        if (metaProp.Targets?.Contains(m_regardingId.EntityName) == true)
                            regardingObject = m_regardingId;
                    }
                    stringId = m_regardingId.Id.ToString();
                    entityName = m_regardingId.EntityName;
                    primaryName = m_regardingId.PrimaryName;
                }

                // Setting RegardingId to null writes null into all of these fields.
                if (metaProp != null)
                    this.TrySetValue("renvaren_regardingobjectid", regardingObject);

                this.TrySetValue("renvaren_regardingid", stringId);
                this.TrySetValue("renvaren_regardingidname", entityName);
                this.TrySetValue("renvaren_regardingidlabel", primaryName);
            }
        }

        public static IReference TryGetRegardingId(DynamicEntity questionnaireAnswer)
        {
            // Applies only to answer entities; any other entity, or null, returns null.
            if (questionnaireAnswer?.EntityName == QuestionnaireAnswer.LogicalName)
            {
                // get explicitly stored IReference value
                var explicitReference = questionnaireAnswer.TryGetValue<IReference>("renvaren_regardingobjectid");
                if (explicitReference != null)
                    return explicitReference;

                // When there is no stored lookup, the reference is rebuilt from the text fields;
                // Guid.Parse throws when the stored id is not a valid GUID.
                var regardingId = questionnaireAnswer.TryGetValue<string>("renvaren_regardingid");
                if (!string.IsNullOrEmpty(regardingId))
                {
                    var regardingName = questionnaireAnswer.TryGetValue<string>("renvaren_regardingidname");
                    var regardingDisplayValue = questionnaireAnswer.TryGetValue<string>("renvaren_regardingidlabel");

                    return new Reference(System.Guid.Parse(regardingId), regardingName, regardingDisplayValue, false);
                }
            }
            return null;
        }

    }
}
