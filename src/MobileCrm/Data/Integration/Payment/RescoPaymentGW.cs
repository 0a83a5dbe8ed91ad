/*
 * Builds a payment request for a remote payment gateway as hand-built JSON, then starts the
 * payment and queries its status over HTTP. A caller creates an instance with
 * CreateStripePaymentGW and sets the backend update request with CreateMSDynRequest, using action
 * strings from the CreateMSDyn*Action helpers. It then adds line items with AddProduct and calls
 * InitiatePayment. InitiatePayment stores the gateway's instance id, which GetPaymentStatus sends,
 * so both must run in that order on the same object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Integration.Payment
{
    public class RenvarenPaymentGW
    {
        private const string DefaultPaymentGatewayUrl = "https://payment-gateway.example";
        private const string InitiatePaymentPath = "/api/PaymentGW_InitiatePayment";
        private const string GetPaymentStatusPath = "/api/PaymentGW_GetPaymentStatus";

        private string _paymentGatewayUrl;
        /// <summary>
        /// JSON object text that describes the provider, spliced unquoted into the initial request.
        /// </summary>
        private string _paymentProviderConfig;
        /// <summary>
        /// JSON text set by CreateMSDynRequest and embedded as it is in the initial request.
        /// </summary>
        private string _updateRequest;
        /// <summary>
        /// Each entry is one product's JSON object; the entries are joined into the products array.
        /// </summary>
        private readonly List<string> _products = new List<string>();
        /// <summary>
        /// Set by InitiatePayment from the gateway's reply and read by GetPaymentStatus.
        /// </summary>
        private string _instanceId;

        /// <summary>
        /// A null or empty gateway URL falls back to the default address; the API key becomes the
        /// provider's "config" string.
        /// </summary>
        public static RenvarenPaymentGW CreateStripePaymentGW(string apiKey, string paymentGatewayURL)
        {
            if (string.IsNullOrEmpty(paymentGatewayURL))
            {
                paymentGatewayURL = DefaultPaymentGatewayUrl;
            }

            var paymentGW = new RenvarenPaymentGW();
            paymentGW._paymentGatewayUrl = paymentGatewayURL;

            paymentGW._paymentProviderConfig = MakeJson(
                new KeyValuePair<string, string>("name", JsonFactory.StringifyText("Stripe", '"', true, true)),
                new KeyValuePair<string, string>("config", JsonFactory.StringifyText(apiKey, '"', true, true))
            );

            return paymentGW;
        }

        /// <summary>
        /// Each element of actions must already be JSON object text, such as the output of the
        /// CreateMSDyn*Action methods, because the elements are joined into an array without
        /// further quoting. The expiration is written in the round-trip "o" format.
        /// </summary>
        public void CreateMSDynRequest(string organizationUrl, string accessToken, DateTime accessExpiration, IEnumerable<string> actions)
        {
            _updateRequest = MakeJson(
                new KeyValuePair<string, string>("backendType", JsonFactory.StringifyText("MSDyn", '"', true, true)),
                new KeyValuePair<string, string>("organizationUrl", JsonFactory.StringifyText(organizationUrl, '"', true, true)),
                new KeyValuePair<string, string>("accessToken", JsonFactory.StringifyText(accessToken, '"', true, true)),
                new KeyValuePair<string, string>("accessExpiration", JsonFactory.StringifyText(accessExpiration.ToString("o"), '"', true, true)),
                new KeyValuePair<string, string>("actions", $"[{string.Join(",", actions)}]")
            );
        }

        /// <summary>
        /// Config packs state and status as invariant numbers separated by a semicolon, so state 1
        /// and status 2 give "1;2".
        /// </summary>
        public string CreateMSDynSetStateAction(string entityName, Guid id,int state, int status)
        {
            var invariantCulture =  CultureInfo.InvariantCulture;
            return MakeJson(new KeyValuePair<string, string>("type", JsonFactory.StringifyText("SetState", '"', true, true)),
                new KeyValuePair<string, string>("config", JsonFactory.StringifyText($"{state.ToString(invariantCulture)};{status.ToString(invariantCulture)}", '"', true, true)),
                new KeyValuePair<string, string>("targetEntity", JsonFactory.StringifyText(entityName, '"', true, true)),
                new KeyValuePair<string, string>("targetId", JsonFactory.StringifyText(id.ToString(), '"', true, true)));
        }

        /// <summary>
        /// A missing customer, work order or currency leaves an empty slot, so no work order gives
        /// "c;;m" for customer c and currency m. The invoice is required because its members are
        /// read directly.
        /// </summary>
        public string CreateMSDynCreatePaymentAction(IReference invoice, IReference customer, IReference workOrder, IReference currency)
        {
            string customerIdStr = customer?.Id.ToString() ?? string.Empty;
            string workOrderIdStr = workOrder?.Id.ToString() ?? string.Empty;
            string currencyIdStr = currency?.Id.ToString() ?? string.Empty;

            return MakeJson(new KeyValuePair<string, string>("type", JsonFactory.StringifyText("CreatePayment", '"', true, true)),
                new KeyValuePair<string, string>("config", JsonFactory.StringifyText($"{customerIdStr};{workOrderIdStr};{currencyIdStr}", '"', true, true)),
                new KeyValuePair<string, string>("targetEntity", JsonFactory.StringifyText(invoice.EntityName, '"', true, true)),
                new KeyValuePair<string, string>("targetId", JsonFactory.StringifyText(invoice.Id.ToString(), '"', true, true)),
                new KeyValuePair<string, string>("targetName", JsonFactory.StringifyText(invoice.PrimaryName, '"', true, true)));
        }

        /// <summary>
        /// Quantity is truncated to a whole number and price is rounded to cents with banker's
        /// rounding before the returned total is computed; the product JSON keeps the unrounded
        /// price. Price 19.999 and quantity 2.9 give quantity 2 and 2000 cents, so the total is
        /// 2000 × 2 / 100 = 40.
        /// </summary>
        public decimal AddProduct(string name, string currency, decimal price, decimal quantity)
        {
            var iQuan = (long) quantity;
            var wantedTotal = (decimal)(long)Math.Round(price * 100) * iQuan / 100;
            var invariantCulture =  CultureInfo.InvariantCulture;
            _products.Add(MakeJson(
                new KeyValuePair<string, string>("name", JsonFactory.StringifyText(name, '"', true, true)),
                new KeyValuePair<string, string>("currency", JsonFactory.StringifyText(currency, '"', true, true)),
                new KeyValuePair<string, string>("price", price.ToString(invariantCulture)),
                new KeyValuePair<string, string>("quantity", iQuan.ToString(invariantCulture))));

            return wantedTotal;
        }

        public void ClearProducts()
        {
            _products.Clear();
        }

        private string MakePaymentGwUrl(string endPoint)
        {
            var uriBuilder = new UriBuilder(_paymentGatewayUrl);
            uriBuilder.Path = endPoint;
            return uriBuilder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Runs the blocking POST on a thread-pool task, keeps the returned instanceId and returns
        /// the gateway's paymentCheckout string.
        /// </summary>
        public async Task<string> InitiatePayment()
        {
            return await Task.Run(() =>
            {
                var request = MakeInitialRequest();

                var wsb = new WebServiceBase();
                var gwUrl = MakePaymentGwUrl(InitiatePaymentPath);
                var httpWebRequest = wsb.CreateRequest(gwUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.SetBody(Encoding.UTF8.GetBytes(request));


                using (var response = httpWebRequest.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var responseString = reader.ReadToEnd();
                            var innerDict = JsonFactory.ParseAsDictionary(responseString);
                            _instanceId = JsonFactory.GetStringProperty(innerDict, "instanceId");
                            return JsonFactory.GetStringProperty(innerDict, "paymentCheckout");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Any exception, whether from the network, HTTP or parsing, becomes a result with status
        /// Unknown and the exception message instead of being thrown.
        /// </summary>
        public async Task<PaymentStatusDetails> GetPaymentStatus()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var wsb = new WebServiceBase();
                    var gwUrl = MakePaymentGwUrl(GetPaymentStatusPath)+"?instance="+_instanceId;
                    var httpWebRequest = wsb.CreateRequest(gwUrl);
                    httpWebRequest.Method = "GET";

                    using (var response = httpWebRequest.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                var responseString = reader.ReadToEnd();
                                return PaymentStatusDetails.FromJson(responseString);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    return new PaymentStatusDetails { Status = PaymentStatus.Unknown, Error = e.Message };
                }
            });
        }

        private string MakeInitialRequest()
        {
            return MakeJson(
                new KeyValuePair<string, string>("paymentProvider", _paymentProviderConfig),
                new KeyValuePair<string, string>("updateRequest", _updateRequest),
                new KeyValuePair<string, string>("products", $"[{string.Join(",", _products)}]")
            );
        }

        /// <summary>
        /// Keys are passed through StringifyText but values are inserted verbatim, so each value
        /// must already be a JSON literal, object or array.
        /// </summary>
        private static string MakeJson(params KeyValuePair<string, string>[] pairs)
        {
            return $"{{{string.Join(",", pairs.Select(p => $"{JsonFactory.StringifyText(p.Key, '"', true, true)}:{p.Value}"))}}}";
        }
    }
}
