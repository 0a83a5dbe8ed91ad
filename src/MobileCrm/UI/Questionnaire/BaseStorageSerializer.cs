/*
 * Base for questionnaire serializers, sharing conversion of record ids between local and
 * Salesforce form. The id mapper is acquired lazily by the first conversion, and only when working
 * against Salesforce. It must be released with ReleaseIdMapper after each pass, which also drops
 * localGuids. Subclasses assign a new set to localGuids to collect ids that had no Salesforce
 * counterpart; while it is null nothing is collected.
 */
using MobileCrm.Data;
using System;

namespace MobileCrm.UI.Questionnaire
{
    abstract class BaseStorageSerializer
    {
        protected Questionnaire m_questionnaire;
        protected bool m_isOnSalesforce;
        MobileCrm.Data.WebService.Salesforce.IdMapper m_idMapper;

        protected System.Collections.Generic.HashSet<string> localGuids;

        public abstract string Serialize();
        public abstract void Deserialize(string data);

        public BaseStorageSerializer(Questionnaire q, bool isOnSalesforce)
        {
            m_questionnaire = q;
            m_isOnSalesforce = isOnSalesforce;
        }

        protected void InitIdMapper()
        {
            // Off Salesforce the mapper stays null, so every conversion below returns its input
            // unchanged.
            if (m_idMapper == null && m_isOnSalesforce)
                MobileCrm.Data.WebService.Salesforce.IdMapper.GetInstance(ref m_idMapper);
        }
        protected void ReleaseIdMapper()
        {
            // Calling this twice is harmless, because the mapper field is cleared after the first
            // release.
            if (m_idMapper != null)
            {
                m_idMapper.ReleaseInstance();
                m_idMapper = null;
            }
            localGuids = null;
        }

        protected string ConvertLookupIdToSF(string val)
        {
            InitIdMapper();
            if (m_idMapper != null)
            {
                IReference localRef = Reference.ParseText(val);
                string sfLookup = MobileCrm.Data.WebService.Salesforce.SalesforceService.LookupQuestionSyncProcessor.ToSalesforceReferenceText(localRef, m_idMapper);
                // if the record being referenced by the question has not yet been synced to SF, use the ID from the mapper, otherwise use the Id of the record
                if (sfLookup != null)
                {
                    val = sfLookup;
                }
                else
                    localGuids?.Add(localRef.Id.ToString());
            }

            return val;
        }

        /// <summary>
        /// Returns the mapped external id when one exists; otherwise it returns the local Guid
        /// text, which is also recorded in localGuids.
        /// </summary>
        protected string ConvertId(IReference aRef)
        {
            string id = aRef.Id.ToString();
            InitIdMapper();
            if (m_idMapper != null)
            {
                var externalId = m_idMapper.FindExternalId(aRef.Id);
                if (!String.IsNullOrEmpty(externalId))
                {
                    id = externalId;
                }
                else
                    localGuids?.Add(id);
            }
            return id;
        }

        protected string ConvertLookupIdFromSF(string strRef)
        {
            InitIdMapper();
            // The mapper's result is returned as is, even when null; LegacyJsonSerializer falls
            // back to the raw id in that case.
            if (m_idMapper != null)
                return MobileCrm.Data.WebService.Salesforce.SalesforceService.LookupQuestionSyncProcessor.ToRenvarenReferenceText(strRef, m_idMapper);
            return strRef;
        }
    }
}
