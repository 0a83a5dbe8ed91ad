using Renvaren.Common;

namespace MobileCrm.UI.Questionnaire
{
    /// <summary>
    /// Stored values of a question's kind (renvaren_kind): the option-set base plus the answer's CrmType.
    /// </summary>
    public enum CrmQuestionKind
    {
        Decimal = 473220000 + (int)CrmType.Decimal,
        Integer = 473220000 + (int)CrmType.Integer,
        Double = 473220000 + (int)CrmType.Double,
        Image = 473220000 + (int)CrmType.Binary,
    }
}
