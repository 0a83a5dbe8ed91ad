/*
 * Wraps an entity as a workflow variable and keeps the question controller passed in next to it;
 * only code in the same assembly can construct it.
 */
using Renvaren.Workflow;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using Renvaren.Common;


namespace MobileCrm.UI.Workflow
{
    public class QuestionnaireVariable : EntityVariable
    {
        private Questionnaire.QuestionController _questionnaireCtrl;

		internal QuestionnaireVariable(QuestionController ctrl, MobileCrm.Data.DynamicEntity entity)
			: base(entity)
		{
			_questionnaireCtrl = ctrl;
		}
    }
}
