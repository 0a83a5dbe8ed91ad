using Renvaren.Workflow;
using MobileCrm.Data.Workflow;
using Renvaren.Data;
using MobileCrm.Data;
using Renvaren.Statements;
using MobileCrm.UI.Questionnaire;
using Renvaren.Common;
using Renvaren.Extensions;


namespace MobileCrm.UI.Workflow
{
    /// <summary>
    /// Workflow variable over a questionnaire entity that also keeps the question controller it was
    /// created from.
    /// </summary>
    public class QuestionnaireVariable : EntityVariable
    {
        private Questionnaire.QuestionController _questionnaireCtrl;

		public QuestionnaireVariable(QuestionController ctrl, MobileCrm.Data.DynamicEntity entity)
			: base(entity)
		{
			_questionnaireCtrl = ctrl;
		}
    }
}
