/*
 * Builds one Salesforce batch request of the form {"batchRequests":[ ... ]}, where each record
 * becomes a subrequest object holding an HTTP method, a REST URL and, unless it is a delete, a
 * richInput body. StartRequestBuilder opens the array and CreateIndividualRequest appends one
 * subrequest per record. The shared BuildUploadJobs adds the comma between subrequests, and
 * FinishRequestBuilder closes the array. A null or empty per-record response counts as success.
 */
namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Xrm;

    internal sealed partial class BatchApiStrategy : UploadStrategyBase
    {
        public BatchApiStrategy(SalesforceUploader.IServiceContext service) : base(service)
        {
        }

        public override void StartRequestBuilder(StringBuilder requestBuilder)
        {
            requestBuilder.Append("{\"batchRequests\":[");
        }

        public override void FinishRequestBuilder(StringBuilder requestBuilder)
        {
            requestBuilder.Append("]}");
        }

        public override bool CreateIndividualRequest(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, StringBuilder requestBuilder)
        {
            string action = entity.Action;
            // Preprocessing comes first, so a record it skips needs no server id mapping.
            if (!PreprocessRequest(sfMetaEntity, entity, action))
                return false;

            string url;
            switch (action)
            {
                case "Create":
                    url = SfOrganization.GetRestCreateUrl(sfMetaEntity.SalesforceName, PartnerApiVersion, true);
                    break;
                case "Delete":
                    string extId = GetExternalIdOrFail(sfMetaEntity, entity);
                    url = SfOrganization.GetRestDeleteUrl(sfMetaEntity.SalesforceName, PartnerApiVersion, extId, true);
                    break;
                // Update and any other action land here. Both this branch and Delete need the
                // record's mapped Salesforce id, and GetExternalIdOrFail throws when none exists;
                // BuildUploadJobs then stores that exception as the item's build error.
                default:
                    extId = GetExternalIdOrFail(sfMetaEntity, entity);
                    url = SfOrganization.GetRestUpdateUrl(sfMetaEntity.SalesforceName, PartnerApiVersion, extId, true);
                    break;
            }

            string httpVerb = GetHttpVerbForRequestAction(action);

            // Delete does not include a request body e.g. "{ \"method\": \"DELETE\"}"
            if (action == "Delete")
            {
                requestBuilder.Append("{ \"method\": \"" + httpVerb + "\",\"url\": \"" + url + "\"}");
            }
            else
            {
                // ConvertEntityToJson is called with its default of leaving the primary key out.
                string json = ConvertEntityToJson(sfMetaEntity, entity, IdMapper);
                requestBuilder.Append("{ \"method\": \"" + httpVerb + "\",\"url\": \"" + url + "\",\"richInput\": " + json + "}");
            }
            // Returning true makes BuildUploadJobs append the comma that separates this subrequest
            // from the next.
            return true;
        }

        public override IList<object[]> SplitToBatches(ICollection<object> requests)
        {
            return SalesforceService.SplitToBatches(requests, 25);
        }

        protected override bool IsIndividualRequestSuccess(IDictionary<string, object> responseDictionary)
        {
            // Otherwise the "success" entry must hold the string "true".
            return responseDictionary == null ||
                   responseDictionary.Count == 0 ||
                   IsSubRequestSuccess(responseDictionary);
        }
    }
}
