using System;
using MobileCrm.Data.WebService.Oracle;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data.WebService.Salesforce
{
    /// <summary>
    /// Extension methods for SalesForce entities.
    /// </summary>
    public static class DynamicEntityExtensions
    {
        // must, must, must start with 'Cloned_' because of the way we filter out entities when uploading them
        // see: SyncDbContext.GetEntitiesToUpload(string entityName)
        const string ExcludeFromSyncId = "Cloned_";

        /// <summary>
        /// Returns true if entity could not be synced with WS because it is a dummy entity used only for data display
        /// in a WS list.
        /// </summary>
        public static bool IsExcludedFromSync(this DynamicEntity entity)
        {
            var salesforceId = entity.TryGetValue<string>("id2");
            return IsExcludedFromSync(salesforceId);
        }
        public static bool IsExcludedFromSync(this XrmEntity entity)
        {
            object value;
            // A missing id2 attribute, or a value that is not a string, reads as not excluded.
            return entity.TryGetValue("id2", out value) &&
                IsExcludedFromSync(value as string);
        }
        public static void MarkExcludedFromSync(this DynamicEntity entity)
        {
            // The "Cloned_" prefix plus the entity's own Id is what the upload filter matches on,
            // so the marked record is skipped while its id2 stays unique per record.
            entity.TrySetValue("id2", ExcludeFromSyncId + entity.Id);
        }
        private static bool IsExcludedFromSync(string salesforceId)
        {
            // A null id2 means no external id is known yet, which counts as not excluded. The
            // prefix check is case-sensitive and culture-aware.
            return salesforceId != null && salesforceId.StartsWith(ExcludeFromSyncId);
        }

        // Use these methods to retrieve the alternate-id of an entity that we need so that WS 
        // doesn't execute multiple identical queries when it downloads chunks of results (each chunk in
        // a separate WS request).
        // These extension methods encapsulate finding and setting the alternateId value so that needs
        // to be edited only once if we decide to change the implementation.

        /// <summary>
        /// Returns alternate_id of the entity (if set), null otherwise.
        /// </summary>
        public static string GetAlternateId(this XrmEntity entity)
        {
            if (entity == null)
                return null;

            // This cast throws if the "id" attribute is missing or is not a Guid.
            return GetAlternateId((Guid)entity["id"]);
        }
        public static string GetAlternateId(this DynamicEntity entity)
        {
            if (entity == null)
                return null;
            return GetAlternateId(entity.Id);
        }

        public static void SetAlternateId(this DynamicEntity entity, string value)
        {
            IdMapper mapper = null;
            try
            {
                // The mapper is taken by ref so that the finally block only releases an instance
                // that was actually obtained.
                IdMapper.GetInstance(ref mapper);

                // we need the ExternalId (=SalesforceId) to be known and also available as an attribute
                string externalId = null;
                var sfEntity = SalesforceMetadata.GetEntityByRenvarenName(entity.Meta.Name);
                if (sfEntity != null)
                {
                    externalId = entity.TryGetValue<string>(sfEntity.RenvarenPrimaryKeyName);
                }
                // The alternate id is stored against the external id, so setting it first would
                // leave an orphan mapping. This throws instead.
                if (externalId == null)
                    throw new InvalidOperationException("Cannot set AlternateId before ExternalId (=SalesforceId) is known.");

                // FindRenvarenId is called here only to store the alternate id alongside the Id and
                // external id pair. Its return value is not used.
                mapper.FindRenvarenId(entity.Id, externalId, alternateId: value);
            }
            finally
            {
                if (mapper != null)
                    mapper.ReleaseInstance();
            }
        }

        static string GetAlternateId(Guid renvarenId)
        {
            IdMapper mapper = null;
            string externalId;
            string alternateId;
            try
            {
                IdMapper.GetInstance(ref mapper);
                // The external id is looked up but discarded. Only the alternate id, possibly
                // null, is returned.
                mapper.FindExternalId(renvarenId, out externalId, out alternateId);
                return alternateId;
            }
            finally
            {
                if (mapper != null)
                    mapper.ReleaseInstance();
            }
        }
    }
}
