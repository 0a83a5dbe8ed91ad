/*
 * Packs several Collections API calls into one Salesforce composite request, {"allOrNone" : false,
 * "collateSubrequests" : false, "compositeRequest" : [ ... ]}, and hands each record's JSON to the
 * CollectionsApiStrategy for its action. SplitToBatches has to tag the records first. It marks the
 * first record of each composite batch with FirstRequestStart and the first record of each further
 * subrequest with NextRequestStart. CreateIndividualRequest reads those tags to open and close
 * subrequest headers as records stream in. FinalizeLastJsonRequest closes the open subrequest by
 * looking at the last character written, which also lets it drop a header whose records were all
 * skipped.
 */
namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Xrm;

    internal sealed partial class CompositeCollectionsApiStrategy : UploadStrategyBase
    {
        private const int FirstRequestStart = 1;
        private const int NextRequestStart = 2;

        /// <summary>
        /// Supplies the CollectionsApiStrategy for an action name; its UploadAction decides the
        /// subrequest verb and whether ids go into the URL.
        /// </summary>
        private readonly Func<string, CollectionsApiStrategy> _getCollectionStrategyByAction;

        public CompositeCollectionsApiStrategy(SalesforceUploader.IServiceContext service, Func<string, CollectionsApiStrategy> getCollectionStrategyByAction) : base(service)
        {
            _getCollectionStrategyByAction = getCollectionStrategyByAction;
        }

        public override void StartRequestBuilder(StringBuilder requestBuilder)
        {
            requestBuilder.Append("{\"allOrNone\" : false, ")
                          .Append("\"collateSubrequests\" : false, ")
                          .Append("\"compositeRequest\" : [");
        }

        public override void FinishRequestBuilder(StringBuilder requestBuilder)
        {
            FinalizeLastJsonRequest(requestBuilder);
            RemoveTrailingComma(requestBuilder);
            requestBuilder.Append("]}");
        }

        public override bool CreateIndividualRequest(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, StringBuilder builder)
        {
            string action = entity.Action;
            CollectionsApiStrategy colStrategy = _getCollectionStrategyByAction(action);
            // Untagged records continue the current subrequest; only the two start tags are
            // accepted.
            if (entity.Tag is int tag)
            {
                // A NextRequestStart record closes the previous subrequest before opening its own,
                // so the header is written even if this record is then skipped.
                if (tag == NextRequestStart)
                {
                    FinalizeLastJsonRequest(builder);
                    CreateFirstJsonRequest(builder, colStrategy);
                }
                else if (tag == FirstRequestStart)
                {
                    CreateFirstJsonRequest(builder, colStrategy);
                }
                else
                {
                    throw new InvalidOperationException("Invalid tag on request entity: " + tag);
                }
            }
            return colStrategy.CreateIndividualRequest(sfMetaEntity, entity, builder);
        }

        private void CreateFirstJsonRequest(StringBuilder builder, CollectionsApiStrategy colStrategy)
        {
            string url = Service.SfOrganization.GetCollectionsUrl(PartnerApiVersion, true);
            string action = colStrategy.UploadAction;
            string httpVerb = GetHttpVerbForRequestAction(action);
            // The url string is left open here. For a delete the ids are appended inside it;
            // otherwise it is closed and followed by the body. The referenceId is the first 8
            // characters of a new Guid.
            builder.Append("{\"method\":\"").Append(httpVerb)
                   .Append("\",").Append("\"referenceId\":\"").Append(Guid.NewGuid().ToString().Substring(0, 8))
                   .Append("\",").Append("\"url\":\"").Append(url);

            if (action == "Delete")
            {
                builder.Append("?ids=");
            }
            else
            {
                builder.Append("\",\"body\":");
            }

            colStrategy.StartRequestBuilder(builder);
        }

        private void FinalizeLastJsonRequest(StringBuilder builder)
        {
            RemoveTrailingComma(builder);
            // After the comma is trimmed, the last character gives the state: '}' ends a record,
            // '[' or '=' means a header with no records, and anything else ends a delete id inside
            // the url.
            char last = builder[builder.Length - 1];
            if (last == '}') //the request is not empty
            {
                _getCollectionStrategyByAction("Create").FinishRequestBuilder(builder); //the FinishRequestBuilder is the same for all of Collections API strategies
                builder.Append("},"); //finalization of the 'body' content
            }
            else if (last == '[' || last == '=') //this can happen when all of the requests can't succeed
            {
                if (last == '=')
                {
                    // A delete header has no body, so its own '{' is the last one written.
                    int start = builder.ToString().LastIndexOf('{');
                    builder.Remove(start, builder.Length - start);
                }
                else
                {
                    RemoveLastEmptyJsonRequest(builder);
                }
            }
            else //the request was ok but it is a 'Delete' so 'body' subrequest has no content - only '"url":"https:\/\/xxx.salesforce.com"'
            {
                _getCollectionStrategyByAction("Delete").FinishRequestBuilder(builder);
                builder.Append("\"},"); //ending of 'url' subrequest and finalize with coma
            }
        }

        private static void RemoveLastEmptyJsonRequest(StringBuilder builder)
        {
            // Scans back from before the trailing '['. The first '{' found opens the empty body
            // and the second opens the subrequest itself, so everything from there on is removed.
            int i = builder.Length - 2;
            char current = builder[i];
            int openingBracketsCounter = 0;
            while (i >= 0)
            {
                if (current == '{')
                {
                    openingBracketsCounter++;
                    if (openingBracketsCounter == 2) break;
                }
                current = builder[--i];
            }

            if (i == -1) throw new InvalidOperationException("Failed to find start of empty json request.");

            builder.Remove(i, builder.Length - i);
        }

        public override IList<object[]> SplitToBatches(ICollection<object> requests)
        {
            List<object[]> batches = new List<object[]>();

            List<object> currentCollectionsApiBatch = new List<object>();
            string lastAction = null;
            int currentSubrequestNumber = 0;
            int batchSize = 0;
            foreach (XrmEntity request in requests)
            {
                // Tags left from an earlier split are cleared so that TagRecord's guard does not
                // fire.
                ClearTag(request);

                string action = lastAction;
                lastAction = request.Action;

                // The split points match CollectionsApiStrategy, but each one only starts a new
                // subrequest until five are reached, and then the composite batch is emitted.
                // Example: 1100 Creates give subrequests starting at records 1, 201, 401, 601 and
                // 801 in a batch of 1000, followed by a second batch of 100.
                if (batchSize == 200 || (action != null && action != lastAction))
                {
                    batchSize = 0;
                    currentSubrequestNumber++;
                    if (currentSubrequestNumber == 5)
                    {
                        batches.Add(currentCollectionsApiBatch.ToArray());
                        currentCollectionsApiBatch.Clear();
                        currentSubrequestNumber = 0;
                    }
                    else
                    {
                        TagRecord(request, NextRequestStart);
                    }
                }

                // True only for the very first record of a composite batch, including the record
                // that has just caused a batch to be emitted.
                if (batchSize == 0 && currentCollectionsApiBatch.Count == 0)
                {
                    TagRecord(request, FirstRequestStart);
                }

                currentCollectionsApiBatch.Add(request);
                batchSize++;
            }

            if (currentCollectionsApiBatch.Count > 0)
                batches.Add(currentCollectionsApiBatch.ToArray());

            return batches;
        }

        private static void TagRecord(XrmEntity entity, int value)
        {
            // Ensures a record gets at most one start tag per split.
            if (entity.Tag != null)
                throw new InvalidOperationException("Cannot add tag to already tagged record.");

            entity.Tag = value;
        }

        private static void ClearTag(XrmEntity entity)
        {
            entity.Tag = null;
        }
    }
}
