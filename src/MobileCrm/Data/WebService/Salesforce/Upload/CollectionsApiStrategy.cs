/*
 * Uploads records through the Salesforce sObject Collections endpoint, with one instance per
 * action given at construction. For create and update, the body is {"allOrNone" : false, "records"
 * : [ ... ]}, and each record's JSON is tagged with its object type. For delete there is no body:
 * the comma-separated external ids built here are appended to the URL after ?ids=. SplitToBatches
 * keeps each batch to a single action so that one verb per call fits every record.
 */
namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using System;
    using System.Net;
    using System.Collections.Generic;
    using System.Text;
    using Xrm;

    internal sealed class CollectionsApiStrategy : UploadStrategyBase
    {
        public string UploadAction { get; }
        /// <summary>
        /// Cached because delete changes both the body framing and how ExecuteUploadJob sends the
        /// request.
        /// </summary>
        private readonly bool _isDelete;

        public CollectionsApiStrategy(SalesforceUploader.IServiceContext service, string uploadAction) : base(service)
        {
            UploadAction = uploadAction;
            _isDelete = UploadAction == "Delete";
        }

        public override void StartRequestBuilder(StringBuilder requestBuilder)
        {
            if (!_isDelete)
            {
                requestBuilder.Append("{\"allOrNone\" : false, ");
                requestBuilder.Append("\"records\" : [");
            }
        }

        public override void FinishRequestBuilder(StringBuilder requestBuilder)
        {
            if (!_isDelete)
            {
                requestBuilder.Append("]\n}");
            }
        }

        public override bool CreateIndividualRequest(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, StringBuilder requestBuilder)
        {
            string action = entity.Action;
            if (!PreprocessRequest(sfMetaEntity, entity, action))
                return false;

            string json;

            // A delete contributes only the bare external id. If the lookup returns null, nothing
            // is written, and false tells BuildUploadJobs to skip the comma and not expect a
            // server response for this record.
            if (action == "Delete")
            {
                json = IdMapper.FindExternalId((Guid)entity[sfMetaEntity.RenvarenMetaEntity.PrimaryKeyName]);
            }
            else
            {
                var jsonAttributesPart = new KeyValuePair<string, object>("attributes", new Dictionary<string, object> { { "type", sfMetaEntity.SalesforceName } });
                // Only Update keeps the primary key in the record JSON; other actions leave it
                // out.
                json = ConvertEntityToJson(sfMetaEntity, entity, IdMapper, new[] { jsonAttributesPart }, action != "Update");
            }

            if (json != null) requestBuilder.Append(json);
            return json != null;
        }

        public override IList<object[]> SplitToBatches(ICollection<object> requests)
        {
            List<object[]> batches = new List<object[]>();

            List<object> currentBatch = new List<object>();
            string lastAction = null;
            foreach (XrmEntity request in requests)
            {
                string action = lastAction;
                lastAction = request.Action;

                // A new batch starts at 200 records or when the action changes; the record type is
                // not considered. Example: 450 Creates followed by 2 Deletes give batches of 200,
                // 200, 50 and 2.
                if (currentBatch.Count == 200 || (action != null && action != lastAction))
                {
                    batches.Add(currentBatch.ToArray());
                    currentBatch.Clear();
                }

                currentBatch.Add(request);
            }
            if (currentBatch.Count > 0) batches.Add(currentBatch.ToArray());
            return batches;
        }

        public override IList<object> ExecuteUploadJob(UploadJob uploadJob)
        {
            string url = SfOrganization.GetCollectionsUrl(PartnerApiVersion, false);
            string httpVerb = GetHttpVerbForRequestAction(UploadAction);
            // A delete sends no body and carries the ids in the URL; other actions supply the
            // built JSON through the body delegate.
            HttpWebRequestSync request = _isDelete
                ? Service.CreateRequestForRest(url + "?ids=" + uploadJob.RequestBody, httpVerb, null)
                : Service.CreateRequestForRest(url, httpVerb, () => uploadJob.RequestBody);

            string response = Service.ExecuteRequest(request);
            // Each element of the parsed array is later matched, in order, to a record whose
            // request was built.
            return JsonFactory.ParseAsArray(response);
        }
    }
}
