/*
 * Holds one parsed process step and writes it as a JSON object for the process page.
 */
using Renvaren.Data;

namespace MobileCrm.UI.Process
{
    class ProcessStep
    {
        public string TextValue;
        public string ShortDescription;
        public string LongDescription;
        public string DescriptionUrl;
        public string Label;
        public bool IsFinal;
        public bool IsHidden;

        public ProcessStep(string textValue)
        {
            this.TextValue = textValue;
        }

        /// <summary>
        /// Create JSON string
        /// </summary>
        public string GetJsonString()
        {
            // Text values pass through HttpUtility.UrlEncode before they are quoted. isFinal is
            // written as the quoted string "True" or "False", and IsHidden is not emitted.
            string header = $"\"value\":\"{HttpUtility.UrlEncode(TextValue)}\", \"label\":\"{HttpUtility.UrlEncode(Label)}\",\"description\":\"{HttpUtility.UrlEncode(ShortDescription)}\", \"longDescription\":\"{HttpUtility.UrlEncode(LongDescription)}\",\"descriptionUrl\":\"{HttpUtility.UrlEncode(DescriptionUrl)}\",\"isFinal\":\"{IsFinal}\"";
            return "{" + header + "}";

        }
    }
}
