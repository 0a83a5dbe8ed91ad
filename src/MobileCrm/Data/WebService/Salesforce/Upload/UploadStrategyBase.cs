/*
 * Shared machinery for the Salesforce upload strategies, which differ only in how request JSON is
 * framed, batched and sent. A batch from SplitToBatches becomes an UploadJob through
 * BuildUploadJobs and is sent by ExecuteUploadJob. ProcessUploadJobResults then matches the parsed
 * response list back to the records. Before a record is serialized, PreprocessRequest can skip it
 * or rewrite its fields in place, and ConvertEntityToJson maps the remaining fields to Salesforce
 * names and values. Each record keeps an UploadItem, so results line up with the input order even
 * when records fail or are skipped.
 */
namespace MobileCrm.Data.WebService.Salesforce.Upload
{
    using Renvaren.Common;
    using System;
    using System.Net;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Xrm;

    internal abstract class UploadStrategyBase : IUploadStrategy
    {
        protected readonly SalesforceUploader.IServiceContext Service;
        protected IdMapper IdMapper => Service.IdMapper;
        protected SalesforceOrganization SfOrganization => Service.SfOrganization;
        /// <summary>
        /// The single API version used in every URL the strategies build.
        /// </summary>
        protected string PartnerApiVersion => "52.0";
        /// <summary>
        /// The second delegate argument is always null here.
        /// </summary>
        protected void Log(string message) => Service.LogDelegate?.Invoke(message, null);

        protected UploadStrategyBase(SalesforceUploader.IServiceContext service)
        {
            Service = service;
        }

        protected virtual bool IsIndividualRequestSuccess(IDictionary<string, object> responseDictionary)
        {
            return IsSubRequestSuccess(responseDictionary);
        }

        /// <summary>
        /// Runs the subclass hooks in order. StartRequestBuilder comes first, then
        /// CreateIndividualRequest for each record, with a comma after each one that wrote
        /// something. A final comma trim and FinishRequestBuilder close the request. Every record
        /// gets an UploadItem whether or not it was built, and the list stays null when there are
        /// no records.
        /// </summary>
        public UploadJob BuildUploadJobs(ICollection<object> requestsToProcess)
        {
            List<UploadItem> uploadItems = null;
            var requestBuilder = new StringBuilder();

            StartRequestBuilder(requestBuilder);

            foreach (XrmEntity entity in requestsToProcess)
            {
                SalesforceEntityMetadata sfMetaEntity = SalesforceMetadata.GetEntityByRenvarenName(entity.LogicalName);
                Guid recordId = Guid.Empty;
                bool buildResult = false;
                Exception buildException = null;
                try
                {
                    // Reading the id inside the try turns a missing or non-Guid key into this
                    // record's build error instead of aborting the whole job.
                    recordId = (Guid)entity[sfMetaEntity.RenvarenMetaEntity.PrimaryKeyName];
                    buildResult = CreateIndividualRequest(sfMetaEntity, entity, requestBuilder);
                    if (buildResult) requestBuilder.Append(",");
                }
                catch (RenvarenSoapException ex)
                {
                    buildException = ex;
                }
                catch (Exception ex)
                {
                    // Other exceptions are wrapped with the entity's debug info; a
                    // RenvarenSoapException is kept as it is.
                    string errorMessage = "Create batch request failed for entity (" + entity.DebugInfo + "): " + ex.Message;
                    buildException = new RenvarenSoapException(errorMessage, ex);
                }

                uploadItems = uploadItems ?? new List<UploadItem>();
                uploadItems.Add(new UploadItem(entity, sfMetaEntity, recordId, buildResult, buildException));
            }

            RemoveTrailingComma(requestBuilder);
            FinishRequestBuilder(requestBuilder);
            return new UploadJob(requestBuilder.ToString(), uploadItems);
        }

        /// <summary>
        /// An iterator, so nothing is matched or mapped until the caller enumerates it. Only items
        /// whose BuildResult is true consume a response, in order. Skipped items yield null, and
        /// failed builds yield their exception.
        /// </summary>
        public virtual IEnumerable ProcessUploadJobResults(IList<object> batchResponse, UploadJob uploadJob)
        {
            int serverResponseCounter = 0;
            int? serverResponseLength = batchResponse?.Count;

            List<UploadItem> uploadItems = uploadJob.UploadItems;
            bool hasDelayedItems = false;

            for (int i = 0; i < uploadItems.Count; i++)
            {
                UploadItem ui = uploadItems.ElementAt(i);

                if (ui.BuildException != null)
                {
                    ui.ExecuteResult = ui.BuildException;
                }
                else if (!ui.BuildResult)
                {
                    ui.ExecuteResult = null;
                }
                else
                {
                    // Example: with three built items but only two responses, the third item
                    // raises an error reporting 2 responses against an expected 3.
                    if (serverResponseCounter >= serverResponseLength)
                    {
                        XrmEntity[] sourceEntities = uploadJob.UploadItems
                            ?.Where(item => item.SourceEntity != null && item.BuildResult)
                            .Select(xe => xe.SourceEntity)
                            .ToArray() ?? Array.Empty<XrmEntity>();

                        string entityNames = string.Join(",", sourceEntities.Select(e => e.LogicalName).Distinct());
                        string actionNames = string.Join(",", sourceEntities.Select(e => e.Action).Distinct());
                        throw new InvalidOperationException($"{GetType().Name} for {entityNames} ({actionNames}): Number of server responses {serverResponseLength} is smaller than expected {serverResponseCounter + 1}.");
                    }

                    // Each response element must be a Dictionary<string, object>; otherwise the
                    // cast throws.
                    Dictionary<string, object> individualResponse = (Dictionary<string, object>)batchResponse[serverResponseCounter++];
                    bool individualRequestSuccess = IsIndividualRequestSuccess(individualResponse);
                    // A successful update or delete needs no further data, so its result is null.
                    if (individualRequestSuccess && (ui.IsUpdate() || ui.IsDelete()))
                    {
                        ui.ExecuteResult = null;
                    }
                    else if (individualRequestSuccess && ui.IsCreate())
                    {
                        // The new Salesforce id must come back as a non-empty string under "id".
                        // Otherwise the create is reported as an invalid response, even though the
                        // server marked it successful.
                        if (individualResponse.TryGetValue("id", out object salesforceId) && salesforceId is string convertedId && !string.IsNullOrEmpty(convertedId))
                        {
                            try
                            {
                                ui.NewSalesforceId = convertedId;
                                // Mapping and commit happen for each record. If either throws, the
                                // item's result becomes an exception, but the lookup check below
                                // still runs.
                                IdMapper.CreateMapPair(ui.RenvarenId, ui.NewSalesforceId, ui.SfMetaEntity.RenvarenName, false);
                                IdMapper.Commit();
                                ui.ExecuteResult = ui.RenvarenId;
                            }
                            catch (Exception ex)
                            {
                                ui.ExecuteResult = new RenvarenSoapException($"Failed to create IdMapper entry {convertedId}<>{ui.RenvarenId} for entity {ui.SfMetaEntity.SalesforceName}", ex);
                            }

                            // Once any created record has lookups to local records still to
                            // update, this item and every later one are marked delayed and are no
                            // longer yielded, because the flag is never reset.
                            if (SalesforceUploader.GetLookupsToLocalRecordForUpdate(ui.SourceEntity, ui.RenvarenId).Any())
                            {
                                hasDelayedItems = true;
                            }
                        }
                        else
                        {
                            ui.ExecuteResult = new RenvarenSoapException($"Invalid response. Create Request for record {ui.RenvarenId} was successful, but didn't return SalesforceId.");
                        }
                    }
                    else
                    {
                        // Any other outcome, including an unsuccessful create, is turned into an
                        // exception built from the response serialized back to JSON.
                        StringBuilder sb = new StringBuilder();
                        JsonFactory.StringifyDictionary(sb, individualResponse, new StringifyOptions(true, true, false));
                        ui.ExecuteResult = SalesforceService.BuildRenvarenSoapExceptionFromJsonResponse(sb.ToString(), null);
                    }
                }

                // The flag and the result are stored on the item even when it is not yielded.
                ui.IsDelayed = hasDelayedItems;
                if (!hasDelayedItems) yield return ui.ExecuteResult;
            }
        }

        /// <summary>
        /// Unknown actions fall back to PATCH, the same verb as Update.
        /// </summary>
        protected static string GetHttpVerbForRequestAction(string action)
        {
            switch (action)
            {
                case "Create": return "POST";
                case "Update": return "PATCH";
                case "Delete": return "DELETE";
                default: return "PATCH";
            }
        }

        protected static bool IsStatusCodeSuccess(string statusCode) => statusCode is "200" or "201" or "204";

        /// <summary>
        /// Only a "success" entry holding the string "true" counts; a missing key or any other
        /// value type is failure.
        /// </summary>
        internal static bool IsSubRequestSuccess(IDictionary<string, object> responseDictionary)
        {
            if (responseDictionary.TryGetValue("success", out object success) && success is string s)
            {
                return s == "true";
            }

            return false;
        }

        /// <summary>
        /// Returns false to skip the record without an error; otherwise it may alter the entity in
        /// place before serialization. Local records are always skipped, and so are Salesforce
        /// attachment records whose parent is not a Salesforce record.
        /// </summary>
        internal bool PreprocessRequest(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, string action)
        {
            if (StatusInfo.IsLocalRecord(entity)) return false;

            if (entity.Meta.IsSalesforce)
            {
                string parentReferenceProperty = null;
                // Content document links name their parent in linkedentityid; other entities with
                // binary content use the attachment parent property from metadata.
                if (entity.LogicalName == "sf_contentdocumentlink")
                    parentReferenceProperty = "linkedentityid";
                else if (Metadata.EntityHasBinaryContent(entity.Meta))
                    parentReferenceProperty = Metadata.GetAttachmentParentProperty(entity.Meta);

                if (parentReferenceProperty != null)
                {
                    IReference parentReference = entity.TryGetValue<IReference>(parentReferenceProperty);
                    if (parentReference != null && !parentReference.Meta.IsSalesforce)
                    {
                        Log($"WARN: The attachment entity '{entity.TryGetValue<string>(entity.Meta.PrimaryFieldName)}' ({entity.LogicalName}) will not be uploaded to Salesforce because its parent entity ({parentReference.EntityName}) is stored on Renvaren Cloud.\n");
                        return false;
                    }
                }
            }

            if (action != "Delete")
            {
                // Removes local-only fields, virtual fields and fields the action may not write.
                // The primary key is kept because later steps read it.
                PropertyPermission checkedPermission = action == "Create" ? PropertyPermission.Create : (action == "Update" ? PropertyPermission.Update : PropertyPermission.None);
                if (checkedPermission != PropertyPermission.None)
                {
                    foreach (MetaProperty p in sfMetaEntity.RenvarenMetaEntity.Properties.Where(
                              p => p.Type != CrmType.PrimaryKey && (p.IsLocalOnly || p.IsVirtual || !p.Permission.HasFlag(checkedPermission))))
                    {
                        entity.Remove(p.Name);
                    }
                }

                if (entity.LogicalName == "sf_opportunitylineitem")
                {
                    // When both prices are present, only unitprice is sent.
                    if (entity.ContainsKey("totalprice") && entity.ContainsKey("unitprice")) entity.Remove("totalprice");
                }
                else if (entity.LogicalName == "sf_event")
                {
                    // A null isalldayevent leaves the event untouched.
                    switch (entity.TryGetValue<bool?>("isalldayevent"))
                    {
                        case true:
                            // Example: a startdatetime of 14:30 on some day gives an activitydate
                            // of that day at 00:00 UTC. The duration is then set to a full day, 24
                            // × 60 = 1440 minutes.
                            if (!entity.ContainsKey("activitydate") && entity.TryGetValue("startdatetime", out object startDateObject) && startDateObject is DateTime startDate)
                                entity["activitydate"] = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0, DateTimeKind.Utc);
                            entity.Remove("startdatetime");
                            entity.Remove("enddatetime");
                            entity["durationinminutes"] = 1440;
                            break;
                        case false:
                            // For timed events, activitydate is overwritten with startdatetime
                            // only when both exist, and the duration is dropped.
                            if (entity.ContainsKey("activitydate") && entity.ContainsKey("startdatetime")) entity["activitydate"] = entity["startdatetime"];
                            entity.Remove("durationinminutes");
                            break;
                    }
                }
                else if (entity.LogicalName == "renvaren_question")
                {
                    SalesforceService.LookupQuestionSyncProcessor.ChangeIdForSalesforce(entity, IdMapper, Service.LogDelegate);
                }
                else if (entity.LogicalName == "renvaren_questionnaire")
                {
                    SalesforceService.LookupQuestionSyncProcessor.ChangeRegardingIdForSalesforce(entity, IdMapper, Service.LogDelegate);
                    SalesforceService.LookupQuestionSyncProcessor.ChangeIdsInJsonForSalesforce(entity, IdMapper, Service.LogDelegate);
                }

                // When the metadata has a property with this suffix, new records carry their local
                // primary key in it.
                if (action == "Create" && !string.IsNullOrEmpty(entity.Meta.FindPropertyBySuffix("renvaren_origin_guid__c", "")))
                {
                    entity["renvaren_origin_guid__c"] = entity[entity.Meta.PrimaryKeyName];
                }

                if (action == "Update")
                {
                    // An update left with no fields, or with only an "id" entry, after the
                    // removals above is skipped.
                    if (entity.Count == 0 || (entity.Count == 1 && entity.TryGetValue("id", out object id)))
                        return false;
                }
            }

            return true;
        }

        internal string GetExternalIdOrFail(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity)
        {
            Guid recordId = (Guid)entity[sfMetaEntity.RenvarenMetaEntity.PrimaryKeyName];
            string externalId = IdMapper.FindExternalId(recordId);
            if (string.IsNullOrEmpty(externalId))
            {
                // The strategies let this propagate to BuildUploadJobs, which stores it as the
                // record's build error.
                throw new RenvarenSoapException($"Failed to find external id for entity {sfMetaEntity.RenvarenName} with id {recordId}.") { Source = "missingLookup" };
            }
            return externalId;
        }

        /// <summary>
        /// Additional fields are added first with Add, so duplicate keys among them throw; entity
        /// fields then overwrite entries by Salesforce name. Fields with no metadata or no
        /// Salesforce mapping are dropped, and so is the primary key when ignorePrimaryKey is true.
        /// </summary>
        internal string ConvertEntityToJson(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, IdMapper idMapper, KeyValuePair<string, object>[] additionalFields = null, bool ignorePrimaryKey = true)
        {
            try
            {
                MetaEntity entityMetaData = sfMetaEntity.RenvarenMetaEntity;

                Dictionary<string, object> jsonActualFields = new Dictionary<string, object>();
                if (additionalFields?.Length > 0)
                {
                    foreach (KeyValuePair<string, object> kvp in additionalFields)
                        jsonActualFields.Add(kvp.Key, kvp.Value);
                }

                foreach (KeyValuePair<string, object> kvp in entity)
                {
                    MetaProperty renvarenProperty = entityMetaData[kvp.Key];
                    if (renvarenProperty == null) continue;

                    object value = kvp.Value;
                    CrmType crmType = renvarenProperty.Type;
                    string name = null;
                    if (crmType == CrmType.PrimaryKey && ignorePrimaryKey)
                        continue;

                    SalesforcePropertyMetadata sfProperty = sfMetaEntity.GetPropertyByRenvarenName(kvp.Key);
                    if (sfProperty != null)
                    {
                        name = sfProperty.SalesforceName;
                        try
                        {
                            value = sfProperty.GetSalesforceValue(value, idMapper, false);
                        }
                        catch (InvalidOperationException ex)
                        {
                            // A missing-lookup failure is tolerated only when the lookup appears
                            // in LookupsToLocalRecords and its activating record is this entity
                            // itself; in that case the field is left out. Every other failure is
                            // rethrown.
                            if (ex.Source == "missingLookup")
                            {
                                bool activatedByRecord = false;
                                if (value is IReference && entity.LookupsToLocalRecords != null)
                                {
                                    foreach (KeyValuePair<string, Dictionary<string, object>> pair in entity.LookupsToLocalRecords)
                                    {
                                        if (pair.Key == sfProperty.RenvarenName)
                                        {
                                            IReference activatingRecord = StatusInfo.TryGetActivatingRecord(pair.Value);
                                            if (activatingRecord != null && activatingRecord.Id == entity.TryGetValue<Guid>(entityMetaData.PrimaryKeyName))
                                            {
                                                activatedByRecord = true;
                                            }
                                        }
                                    }
                                }

                                if (activatedByRecord)
                                {
                                    continue;
                                }

                                throw;
                            }

                            throw;
                        }
                    }

                    // A field that is still unnamed here had no Salesforce mapping and is skipped.
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (sfMetaEntity.RenvarenName == "renvaren_questionnaire" && kvp.Key == "renvaren_serializedanswers")
                        {
                            // Answers longer than one text field are split into consecutive chunks
                            // across SerializeAnswersFields. With a field limit L and a string of
                            // length 2.5L, the three fields get [0, L), [L, 2L) and [2L, 2.5L).
                            if (value is string s && s.Length > SalesforceLimits.MaxTextFieldLength)
                            {
                                // A string that is too long overall, or a chunk with no matching
                                // Salesforce field, raises ArgumentOutOfRangeException, which the
                                // outer catch wraps.
                                if (s.Length > SalesforceSchema.Questionnaire.MaxSerializeAnswersLength)
                                    throw new ArgumentOutOfRangeException("renvaren_serializedanswers", Localization.Get("Alert.SalesforceMaxTextFieldLengthExceeded"));

                                // try split the json to more fields - renvaren_SerializedAnswers, renvaren_SerializedAnswers_2, ...
                                int serializeAnswersFieldIndex = 0;
                                for (int srcIndex = 0; srcIndex < s.Length; srcIndex += SalesforceLimits.MaxTextFieldLength)
                                {
                                    string serializeAnswersFieldName = SalesforceSchema.Questionnaire.SerializeAnswersFields[serializeAnswersFieldIndex];
                                    string serializeAnswersFieldIdentifier = SalesforcePropertyMetadata.GetNameWithCustomSuffix(SalesforcePropertyMetadata.GetNameWithNamespace(sfMetaEntity.ManagedPackageNamespace, serializeAnswersFieldName));
                                    SalesforcePropertyMetadata serializeAnswersSalesforceProperty = sfMetaEntity.GetPropertyBySalesforceName(serializeAnswersFieldIdentifier);
                                    if (serializeAnswersSalesforceProperty != null)
                                    {
                                        jsonActualFields[serializeAnswersSalesforceProperty.SalesforceName] = s.Substring(srcIndex, Math.Min(SalesforceLimits.MaxTextFieldLength, s.Length - srcIndex));
                                    }
                                    else
                                    {
                                        throw new ArgumentOutOfRangeException("renvaren_serializedanswers", Localization.Get("Alert.SalesforceMaxTextFieldLengthExceeded"));
                                    }
                                    serializeAnswersFieldIndex++;
                                }
                                continue;
                            }
                        }
                        jsonActualFields[name] = value;
                    }
                }

                StringBuilder sb = new StringBuilder();
                JsonFactory.StringifyDictionary(sb, jsonActualFields, new StringifyOptions(true, false, false));
                return sb.ToString();
            }
            catch (RenvarenSoapException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure is wrapped so callers only need to handle
                // RenvarenSoapException.
                throw new RenvarenSoapException(ex.Message, ex);
            }
        }

        public abstract void StartRequestBuilder(StringBuilder requestBuilder);
        public abstract void FinishRequestBuilder(StringBuilder requestBuilder);
        public abstract IList<object[]> SplitToBatches(ICollection<object> requests);
        public abstract bool CreateIndividualRequest(SalesforceEntityMetadata sfMetaEntity, XrmEntity entity, StringBuilder requestBuilder);
        public abstract IList<object> ExecuteUploadJob(UploadJob uploadJob);

        /// <summary>
        /// Removes at most one comma, and only when it is the last character; an empty builder is
        /// left alone.
        /// </summary>
        protected static void RemoveTrailingComma(StringBuilder sb)
        {
            int last = sb.Length - 1;
            if (last >= 0 && sb[last] == ',') sb.Remove(last, 1);
        }
    }
}
