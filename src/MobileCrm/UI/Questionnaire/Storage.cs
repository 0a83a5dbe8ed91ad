namespace MobileCrm.UI.Questionnaire
{
    /// <summary>
    /// Where a question's answer is kept (Question.Storage).
    /// </summary>
    public enum Storage
    {
        /// <summary>As its own question record.</summary>
        Disabled = 0,
        /// <summary>In the questionnaire's serialized answers.</summary>
        Rules = 1,
        /// <summary>In the serialized answers, compressed.</summary>
        PackedValues = 2,
    }
}
