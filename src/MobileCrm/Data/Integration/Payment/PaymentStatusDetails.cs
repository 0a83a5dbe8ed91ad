/*
 * Carries the outcome of a payment-gateway status query and converts it to and from JSON through
 * JsonFactory.
 */
using System.Collections.Generic;
using System.Text;

namespace MobileCrm.Data.Integration.Payment
{
    public class PaymentStatusDetails
    {
        public PaymentStatus Status { get; set; }

        public string Error { get; set; }

        public string PaymentSession { get; set; }

        /// <summary>
        /// Casts the integer "result" property straight to PaymentStatus, so a number outside the
        /// enum still becomes a PaymentStatus value; the other two properties are read as strings.
        /// </summary>
        public static PaymentStatusDetails FromJson(string json)
        {
            var dict = JsonFactory.ParseAsDictionary(json);

            return new PaymentStatusDetails
            {
                Status = (PaymentStatus) JsonFactory.GetPropertyValue<int>(dict, "result"),
                Error = JsonFactory.GetStringProperty(dict, "error"),
                PaymentSession = JsonFactory.GetStringProperty(dict, "paymentSession"),
            };
        }

        /// <summary>
        /// Writes the three properties into one JSON object and uses the key "status" for the
        /// status.
        /// </summary>
        public string ToJson()
        {
            var sb = new StringBuilder();

            JsonFactory.StringifyDictionary(sb, new Dictionary<string, object>
            {
                {"status", Status},
                {"error", Error},
                {"paymentSession", PaymentSession}
                }, true);

            return sb.ToString();
        }
    }
}
