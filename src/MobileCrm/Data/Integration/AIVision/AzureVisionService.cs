/*
 * Sends raw image bytes to a classification endpoint and turns the JSON reply into a list of tags
 * with probabilities. AzureVisionService keeps the endpoint URL and prediction key from its
 * constructor. ClassifyImage builds a request through the base class, attaches the bytes, reads
 * the whole response and parses each entry of its "predictions" list into a ClassifyResult.
 * ClassifyResult can also write a tag and probability back out as JSON.
 */
using MobileCrm.Data.WebService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace MobileCrm.Data.Integration.AIVision
{
	public class AzureVisionService : WebServiceBase
	{
		/// <summary>
		/// Sent as the Prediction-Key header on every ClassifyImage call.
		/// </summary>
		private string _predictionKey;

		public AzureVisionService(string url, string predictionKey)
		{
			this.Url = url;
			this._predictionKey = predictionKey;
		}

		public List<ClassifyResult> ClassifyImage(byte[] imageData, string imageType = null)
		{
			HttpWebRequestSync request = this.CreateRequest();

			// With no image type given, the bytes are labelled as generic binary data.
			request.ContentType = imageType ?? "application/octet-stream";
			request.Headers["Prediction-Key"] = _predictionKey;

			SetRequestData(request, imageData);
			using (WebResponse response = request.GetResponse())
			{
				using (Stream responseStream = response.GetResponseStream())
				{
					using (StreamReader reader = new StreamReader(responseStream))
					{
						var json = reader.ReadToEnd();
						var result = new List<ClassifyResult>();

						var responseData = MobileCrm.Data.JsonFactory.ParseAsDictionary(json);
						// Each prediction entry is expected to carry probability, tagId and
						// tagName.
						var predictionscol = (System.Collections.IList)responseData["predictions"];

						foreach (IDictionary<String, Object> o in predictionscol)
						{
							var n = new ClassifyResult();
							// Probability arrives as a string and is parsed with the invariant
							// culture, so "0.87" becomes 0.87 even where the comma is the decimal
							// separator.
							n.Probability = Double.Parse((String)o["probability"], System.Globalization.CultureInfo.InvariantCulture);
							n.TagId = Guid.Parse((String)o["tagId"]);
							n.TagName = (String)o["tagName"];
							result.Add(n);
						}
						return result;
					}
				}
			}
		}
	}

	public class ClassifyResult
	{
		public double Probability { get; set; }
		public string TagName { get; set; }
		public Guid TagId { get; set; }

        public string ToJson()
        {
            // Probability is formatted with the invariant culture and written as a string, so it
            // appears as "0.87" in every locale. TagName is escaped for JSON.
            return "{\"tag\" : " + JsonFactory.StringifyText(TagName ?? "", '"') + ", \"probability\": \"" + Probability.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" }";
        }
    }

}
