namespace MobileCrm.UI.Questionnaire
{
    /// <summary>
    /// Defines outcome value which is applied in case numeric answer falls into range.
    /// </summary>
    public class QuestionnaireResultRange
    {
        /// <summary>
        /// Range bounds for the numeric answer that selects Result.
        /// </summary>
        public decimal From { get; set; }
        public decimal To { get; set; }
        public string Result { get; set; }
    }
}
