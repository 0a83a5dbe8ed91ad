using Renvaren.UI;
using System;
using System.Threading.Tasks;
using MobileCrm.Data;

namespace MobileCrm.UI.Questionnaire
{
    /// <summary>
    /// Resolves the feature version of a questionnaire entity, synchronously from a
    /// loaded entity when possible or by loading it (plus its template for answer records)
    /// asynchronously otherwise, and dispatches to the matching player form.
    /// </summary>
    public static class QuestionnairePlayerLauncher
    {
        /// <summary>
        /// Feature versions at or above this value open the newer player; lower ones open the older
        /// one.
        /// </summary>
        private const int NQPFeatureVersionBase = 1000;

        public static async void Show(IReference entity, IForm parent, bool modal = false, Relationship relationship = null)
        {
            // Errors are shown on the parent, or else on the application form; when neither exists
            // they are rethrown.
            var messageForm = parent ?? FormManager.GetApplicationFormDelegate?.Invoke();
            try
            {
                if (!TryGetLoadedFeatureVersion(entity, out int featureVersion))
                {
                    // Loads from the store only when the in-memory entity does not already carry a
                    // version, and shows a wait message during the load.
                    using (messageForm?.ShowLocalizedWait("Msg.Loading"))
                        featureVersion = await LoadFeatureVersion(entity);
                }

                if (featureVersion >= NQPFeatureVersionBase)
                    NQPForm.Show(entity, parent, relationship, modal);
                else
                    QuestionnarePlayerForm.Show(entity, parent, modal, relationship);
            }
            catch (Exception ex)
            {
                if (messageForm != null)
                    messageForm.SayError(ex);
                else
                    throw;
            }
        }

        /// <summary>
        /// Gets the feature version of a loaded questionnaire entity (an answer record checks its loaded template).
        /// Returns false when the entity is not loaded yet.
        /// </summary>
        private static bool TryGetLoadedFeatureVersion(IReference entity, out int featureVersion)
        {
            featureVersion = 0;
            if (entity is DynamicEntity dynEntity)
            {
                if (TryGetLoadedFeatureVersion(dynEntity, out featureVersion))
                    return true;
                // When the record has no version of its own, the version of its already-loaded
                // template entity is used.
                if (dynEntity is Questionnaire template &&
                    template.TemplateEntity is Questionnaire templateEntity)
                    return TryGetLoadedFeatureVersion(templateEntity, out featureVersion);
            }
            return false;
        }

        private static bool TryGetLoadedFeatureVersion(DynamicEntity entity, out int featureVersion)
        {
            if (entity.TryGetValue("renvaren_featureversion", out object value) && value is int version)
            {
                featureVersion = version;
                return true;
            }
            featureVersion = 0;
            return false;
        }

        /// <summary>
        /// Loads the questionnaire entity and returns its feature version, loading its template as well for answer records;
        /// throws when the entity cannot be found.
        /// </summary>
        private static async Task<int> LoadFeatureVersion(IReference entity)
        {
            var questionnaire = await QuestionController.LoadQuestionnaire(entity, false);
            if (questionnaire == null)
                throw new Exception("The questionnaire could not be found.");

            // A stored version wins; otherwise the template is loaded only for answer records or
            // new questionnaires (status -1) that have a template id.
            if (questionnaire.TryGetValue("renvaren_featureversion", out object value) && value is int featureVersion)
                return featureVersion;

            bool hasTemplateId = questionnaire.TemplateId != null;
            bool isQuestionnaireAnswer = entity.EntityName == QuestionnaireAnswer.LogicalName;
            bool isNew = questionnaire.CompletionStatus == -1;
            if (hasTemplateId && (isQuestionnaireAnswer || isNew))
                await QuestionController.LoadQuestionnaireTemplate(questionnaire);

            // Read after the template load, which FeatureVersion may draw on.
            return questionnaire.FeatureVersion;
        }
    }
}
