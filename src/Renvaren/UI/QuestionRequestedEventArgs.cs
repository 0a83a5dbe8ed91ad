using System;

namespace Renvaren.UI
{
    /// <summary>
    /// The watch asked for the previous, current or next question.
    /// </summary>
    public class QuestionRequestedEventArgs : EventArgs
    {
        public RequestedQuestionType Type { get; set; }
    }
}
