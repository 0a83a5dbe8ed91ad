namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using System.Collections.Generic;

    internal sealed partial class CompositeCollectionsApiStrategy
    {
        /// <summary>
        /// Posts the composite request and joins the per-record results of its collections
        /// subrequests in order. A subrequest that failed as a whole gives one failed entry carrying
        /// its errors.
        /// </summary>
        public override IList<object> ExecuteUploadJob(UploadJob uploadJob)
        {
            var request = Service.CreateRequestForRest(SfOrganization.GetCompositeUrl(PartnerApiVersion), "POST", () => uploadJob.RequestBody);
            var response = JsonFactory.ParseAsDictionary(Service.ExecuteRequest(request));
            var results = new List<object>();
            foreach (IDictionary<string, object> subResponse in response.GetValue<object[]>("compositeResponse"))
            {
                object[] body = subResponse.GetValue<object>("body") as object[];
                string statusCode = System.Convert.ToString(subResponse.GetValue<object>("httpStatusCode"), System.Globalization.CultureInfo.InvariantCulture);
                if (body != null && IsStatusCodeSuccess(statusCode))
                    results.AddRange(body);
                else
                    results.Add(new Dictionary<string, object> { { "success", "false" }, { "errors", subResponse.GetValue<object>("body") } });
            }
            return results;
        }
    }
}
