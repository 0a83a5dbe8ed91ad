namespace Renvaren.UI
{
    /// <summary>
    /// One alternative from speech recognition with the recognizer's confidence score.
    /// </summary>
    public class RecognizedResult
    {
        public RecognizedResult(string text, float probability)
        {
            Text = text;
            Probability = probability;
        }

        public string Text { get; private set; }
        public float Probability { get; private set; }
    }
}
