/*
 * Exposes a questionnaire's localized strings as a workflow variable. The second path segment
 * names the string. It is looked up first in the questionnaire's current language and then in
 * "custom". When neither has it, the name itself is returned, so ["x","Title"] gives "Title" if
 * untranslated. Every valid path has type String.
 */
using System;
using System.Linq;
using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;

namespace MobileCrm.UI.Workflow
{
    public class QuestionnaireLocalization : EntityVariable
    {
        Questionnaire.Questionnaire m_questionnaire;

        public QuestionnaireLocalization(Questionnaire.Questionnaire questionnaire) : base(questionnaire)
        {
            this.m_questionnaire = questionnaire;
        }

        public override object GetValue(string[] path)
		{
            // GetValue accepts two or more segments and ignores any after the second.
            if (path.Length < 2)
                throw new InvalidOperationException("Invalid questionnaire localization property '" + string.Join(".", path));

            string propertyName = path[1];

            string localizedString = m_questionnaire.GetLocalizedString(m_questionnaire.LanguageID, propertyName);
            if (localizedString == null)
                localizedString = m_questionnaire.GetLocalizedString("custom", propertyName);

            return localizedString ?? propertyName;
        }

        public override Renvaren.Common.CrmType GetValueType(string[] path)
        {
            // The type query is stricter than GetValue and rejects any path that is not exactly
            // two segments long.
            if (path.Length != 2)
                throw new InvalidOperationException("Invalid questionnaire localization property '" + string.Join(".", path));

            return Renvaren.Common.CrmType.String;
        }
    }
}
