/*
 * Saves a lead, then creates from it the account, contact and opportunity chosen by CreateMask,
 * linking the new records to each other and back to the lead. Each new record comes from the
 * server's InitializeFrom or, when an XrmService lacks it, from local copying in MapLeadFields.
 * Result gathers references during the loop and is replaced at the end with only the records
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.Offline;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.DynamicsCrm;
using Renvaren.Common;

namespace MobileCrm.Data.Online
{
    public class QualifyLeadRequest : SaveRequest
    {
        public IReference CurrencyId { get; set; }

        public IReference CustomerId { get; set; }

        /// <summary>
        /// Bit 0 creates an account, bit 1 a contact and bit 2 an opportunity. For example, 5
        /// creates an account and an opportunity but no contact.
        /// </summary>
        public int CreateMask { get; set; }

        /// <summary>
        /// Must already hold a list when Execute runs, because Execute reads Result.Count.
        /// </summary>
        public List<IReference> Result { get; set; }

        public bool OpenForms { get; set; }

        public override void Execute(ICrmService service)
        {
            var result = new List<IReference>();
            var lead = (DynamicEntity)Entity;

            base.Execute(service);

            var qualifyEntities = new[]
            {
                "account",
                "contact",
                "opportunity"
            };

            var convertedLeadFields = service.CreateWritableEntity("lead");
            var meta = lead.Meta;
            // The primary key is always added first, so the closing update at the end is sent only
            // when Count exceeds one, meaning at least one lookup was added.
            convertedLeadFields.Add(meta.PrimaryKeyName, CrmType.UniqueIdentifier, lead.Id);
            for (int i = 0; i < 3; i++)
            {
                var entityName = qualifyEntities[i];
                if ((CreateMask & (1 << i)) != 0)
                {
                    var xrmService = service as XrmService;
                    ICrmWritableEntity newEntity;

                    if (xrmService != null && !xrmService.SupportsInitializeFrom)
                    {
                        DynamicEntity newDynamicEntity = DynamicRepository.GetInstance(entityName, null, false).CreateNewInstance();
                        MapLeadFields(lead, newDynamicEntity);
                        newEntity = ICrmServiceHelper.CreateWritableEntity(service, newDynamicEntity);
                        // The lookup to the lead is removed and added again so the new record
                        // points at this lead, whatever the mapping put there.
                        newEntity.Remove("originatingleadid");
                        newEntity.Add("originatingleadid", CrmType.Lookup, lead);
                    }
                    else
                        newEntity = service.InitializeFrom(lead.Id, lead.EntityName, entityName);

                    if (i == 1)
                    {
                        // If the first pass added an account reference, it is Result[0] and
                        // becomes the contact's parentcustomerid.
                        if (Result.Count > 0)
                            newEntity.Add("parentcustomerid", CrmType.EntityName, Result[0]);
                    }
                    else if (i == 2)
                    {
                        if (CurrencyId != null)
                        {
                            newEntity.Remove("transactioncurrencyid");
                            newEntity.Add("transactioncurrencyid", CrmType.Lookup, CurrencyId);
                        }

                        var customerId = CustomerId;

                        // A reference already in Result, such as the account, takes precedence
                        // over CustomerId. With nothing in Result, CustomerId is used as given.
                        if (Result.Count > 0)
                            customerId = Result[0];

                        if (customerId != null)
                        {
                            newEntity.Remove("customerid");
                            newEntity.Add("customerid", CrmType.EntityName, customerId);

                            var metaO = Metadata.TryGetEntity("opportunity");
                            if (metaO != null)
                            {
                                // parentaccountid and parentcontactid are set only when the
                                // opportunity metadata has those fields. The contact is the first
                                // contact in Result, whether new or taken from the lead.
                                if (customerId.EntityName == "account")
                                {
                                    if (metaO["parentaccountid"] != null)
                                        newEntity.Add("parentaccountid", CrmType.Lookup, customerId);
                                }

                                var cont = Result.FirstOrDefault(f => f.EntityName == "contact");
                                if (cont != null)
                                {
                                    if (metaO["parentcontactid"] != null)
                                        newEntity.Add("parentcontactid", CrmType.Lookup, cont);
                                }
                            }
                        }
                    }

                    var createdEntity = new Reference(ICrmServiceHelper.Create(service, newEntity), entityName, null);
                    Result.Add(createdEntity);
                    result.Add(createdEntity);

                    var usedRef = createdEntity;

                    var originalField = MapLeadLookupField(usedRef);
                    if (meta[originalField] != null)
                        convertedLeadFields.Add(originalField, CrmType.Lookup, usedRef);
                    // Result.Count is 2 when an account entry and the new contact are both
                    // present, so the account's primarycontactid is set to the new contact.
                    if (i == 1 && Result.Count == 2)
                    {
                        //set contact as primary contact for account
                        var acctEntity = service.CreateWritableEntity("account");
                        acctEntity.Add(Metadata.Entities["account"].PrimaryKeyName, CrmType.UniqueIdentifier, Result[0].Id);
                        acctEntity.Add("primarycontactid", CrmType.Lookup, Result[1]);
                        ICrmServiceHelper.Update(service, acctEntity);
                    }
                }
                else
                {
                    // For a target that is not created, the lead's own parent lookup is added to
                    // Result. For example, with CreateMask 6 the lead's parentaccountid becomes
                    // Result[0]. It then serves as the contact's parentcustomerid and the
                    // opportunity's customerid.
                    var parentRef = lead.TryGetValue<IReference>("parent" + entityName + "id");
                    if (parentRef != null)
                        Result.Add(parentRef);
                }
            }

            if (convertedLeadFields.Count > 1)
                ICrmServiceHelper.Update(service, convertedLeadFields);

            Result = result;
        }

        /// <summary>
        /// Maps contact to parentcontactid, opportunity to qualifyingopportunityid, and any other
        /// entity, account included, to parentaccountid.
        /// </summary>
        private static string MapLeadLookupField(IReference lookup)
        {
            var entityName = lookup.EntityName;
            string field = "parentaccountid";
            if (entityName == "contact")
                field = "parentcontactid";
            else if (entityName == "opportunity")
                field = "qualifyingopportunityid";
            return field;
        }

        public static void UpdateLead(DynamicEntity lead, IReference lookup)
        {
            var field = MapLeadLookupField(lookup);
            lead.TrySetValue(field, lookup);
        }

        public static void MapLeadFields(DynamicEntity lead, DynamicEntity target)
        {
           
            string targetEntityName = target.EntityName;
            string[] mapping = null;
            
            // With entity mapping on and an offline lead, the repository's InitializeFrom fills
            // the target. Otherwise the standard mapping is required, and a missing one throws.
            if (Configuration.Instance.Settings.UseEntityMapping && !lead.IsOnline)
            {
                DynamicRepository.InitializeFrom(target, lead, null, null);
            }
            else
            {
                mapping = DatabaseService.GetStandardEntityFieldMapping(lead.EntityName, targetEntityName);
                if (mapping == null)
                    throw new InvalidOperationException("Cannot convert lead to:" + targetEntityName);
            }

            if (mapping != null)
            {
                // mapping holds pairs of lead field and target field. An empty target name copies
                // into a field with the same name, and lead fields with no value are skipped.
                for (int j = 0; j < mapping.Length; j += 2)
                {
                    var name1 = mapping[j];
                    var name2 = mapping[j + 1];
                    if (string.IsNullOrEmpty(name2))
                        name2 = name1;

                    object value;
                    if (lead.TryGetValue(name1, out value))
                    {
                        target.TrySetValue(name2, value);
                    }
                }
            }
            if (targetEntityName == "contact")
            {
                // For a contact, the primary field is set from Metadata.MakeFullName of the
                // filled-in target.
                var fullName = Metadata.MakeFullName(target);
                target.TrySetValue(target.Meta.PrimaryFieldName, fullName);
            }
           
            target.TrySetValue("originatingleadid", lead);
            target.IsOnline = lead.IsOnline;
        }
    }
}
