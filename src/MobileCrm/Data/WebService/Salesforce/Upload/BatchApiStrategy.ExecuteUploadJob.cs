namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using System.Collections.Generic;

    internal sealed partial class BatchApiStrategy
    {
        /// <summary>
        /// Posts the batch to the Composite Batch API and returns one entry per subrequest: its
        /// result object, or null for a successful subrequest without a body (delete, update). A
        /// failed subrequest returns a list of errors, which becomes an entry with "errors".
        /// </summary>
        public override IList<object> ExecuteUploadJob(UploadJob uploadJob)
        {
            var request = Service.CreateRequestForRest(SfOrganization.GetCompositeBatchUrl(PartnerApiVersion), "POST", () => uploadJob.RequestBody);
            var response = JsonFactory.ParseAsDictionary(Service.ExecuteRequest(request));
            var results = new List<object>();
            foreach (IDictionary<string, object> subResponse in response.GetValue<object[]>("results"))
            {
                string statusCode = System.Convert.ToString(subResponse.GetValue<object>("statusCode"), System.Globalization.CultureInfo.InvariantCulture);
                object result = subResponse.GetValue<object>("result");
                if (IsStatusCodeSuccess(statusCode))
                    results.Add(result as Dictionary<string, object> ?? new Dictionary<string, object> { { "success", "true" } });
                else
                    results.Add(new Dictionary<string, object> { { "success", "false" }, { "errors", result } });
            }
            return results;
        }
    }
}
