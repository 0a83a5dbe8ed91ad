/*
 * Pulls contacts from a Microsoft 365 contact folder through Microsoft Graph delta queries and
 * maps each one onto a CRM entity. The base class drives the sync: it calls FetchPageAsync with
 * the stored delta link, then applies the returned changes, using CopyFields to fill entities. A
 * first run, with no link, starts a delta over the folder; later runs replay the saved link so
 * only changes since then come back. ConvertItems turns each page into change records and marks
 * items that Graph tagged as removed as deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data.Exchange;
using MobileCrm.Data.Integration;
using Contact = Microsoft.Graph.Models.Contact;
using EmailAddress = Microsoft.Graph.Models.EmailAddress;

namespace MobileCrm.Data.Exchange
{
    /// <summary>
    /// Syncs Microsoft 365 contacts (contactFolder/contacts) into CRM contacts
    /// using Microsoft Graph API delta queries,
    /// which retrieve only changes since the last sync — avoiding full re-fetch each run.
    /// </summary>
    internal class GraphContactService : GraphServiceBase<Contact>
    {
        public GraphContactService(GraphApiSyncContext context)
            : base(context, 500)
        {
            this.SyncTitle = "Graph: Contacts";
            this.Meta = Metadata.Entities["renvaren_contact"];
            FolderClass = "IPF.Contact";
        }

        /// <summary>
        /// Entry point: records usage of the feature, then runs one sync pass on a new service
        /// instance, so no instance state carries over between calls.
        /// </summary>
        public static void Sync(GraphApiSyncContext context)
        {
            MobileCrm.Data.Logging.Usage.UsageLogger.LogFeature("GraphContactSync", null, null);
            (new GraphContactService(context)).SyncInternal();
        }


        protected override async Task<DeltaPageResult<Contact>> FetchPageAsync(
            Microsoft.Graph.GraphServiceClient client, MobileCrm.Data.Integration.Folder folder, string deltaLink, int pageSize)
        {
            GraphServiceBase<Contact>.DeltaPageResult<Contact> result;

            // No stored link means no earlier sync for this folder, so the delta starts from
            // scratch and its pages return every current contact in the folder.
            if (string.IsNullOrEmpty(deltaLink))
            {
                var response = await client.Me.ContactFolders[folder.Id].Contacts.Delta
                    .GetAsDeltaGetResponseAsync(config =>
                    {
                        // Request the page size to reduce round-trips
                        config.Headers.Add("Prefer", "odata.maxpagesize=" + pageSize.ToString());
                    });
                // Graph returns a nextLink while pages remain and a deltaLink on the last page.
                // Whichever is present is kept so the next call resumes from it, and HasMorePages
                // is true only while a nextLink came back. A null Value yields an empty change
                // list.
                result = new DeltaPageResult<Contact>
                {
                    Changes = ConvertItems(response.Value ?? new List<Contact>()),
                    DeltaLink = response.OdataDeltaLink ?? response.OdataNextLink,
                    HasMorePages = response.OdataNextLink != null
                };
            }
            else
            {
                // With a link, the request is built directly from the saved URL rather than from
                // the folder id, and no Prefer header is added on this path.
                var response = await new Microsoft.Graph.Me.Contacts.Delta.DeltaRequestBuilder(deltaLink, client.RequestAdapter)
                    .GetAsDeltaGetResponseAsync();
                result = new DeltaPageResult<Contact>
                {
                    Changes = ConvertItems(response.Value ?? new List<Contact>()),
                    DeltaLink = response.OdataDeltaLink ?? response.OdataNextLink,
                    HasMorePages = response.OdataNextLink != null
                };
            }

            return result;
        }

        private static List<GraphItemChange<Contact>> ConvertItems(IList<Contact> items)
        {
            var changes = new List<GraphItemChange<Contact>>();
            foreach (var item in items)
            {
                // Graph marks deleted contacts with an @removed annotation in AdditionalData.
                // Those become id-only removal changes, while every other item, new or edited, is
                // reported as a Create carrying the full contact.
                bool isRemoved = item.AdditionalData?.ContainsKey("@removed") == true;
                changes.Add(isRemoved
                    ? new GraphItemChange<Contact>(item.Id)
                    : new GraphItemChange<Contact>(item, GraphChangeType.Create));
            }
            return changes;
        }

        /// <summary>
        /// Name, title, company and id are passed through even when null, while email, address and
        /// phone fields are set only when a value is found.
        /// </summary>
        protected override void CopyFields(DynamicEntity entity, Contact contact)
        {
            entity.TrySetValue("firstname",     contact.GivenName);
            entity.TrySetValue("lastname",      contact.Surname);
            entity.TrySetValue("jobtitle",      contact.JobTitle);
            entity.TrySetValue("companyname",   contact.CompanyName);

            // Primary email
            string email = GetEmail(contact.EmailAddresses);
            if (email != null)
                entity.TrySetValue("emailaddress1", email);

            // Address: prefer business address, then home, then other address
            var addr = GetAddress(contact);
            if (addr != null)
            {
                entity.TrySetValue("address1_city",           addr.City);
                entity.TrySetValue("address1_country",        addr.CountryOrRegion);
                entity.TrySetValue("address1_line1",          addr.Street);
                entity.TrySetValue("address1_postalcode",     addr.PostalCode);
                entity.TrySetValue("address1_stateorprovince",addr.State);
            }

            // Phone: mobile phone, then business phone falling back to home phone
            if (!string.IsNullOrEmpty(contact.MobilePhone))
                entity.TrySetValue("mobilephone", contact.MobilePhone);
            string phone = GetPhone(contact);
            if (phone != null)
                entity.TrySetValue("telephone1", phone);

            // Full name
            string fullName = contact.DisplayName;
            if (string.IsNullOrEmpty(fullName))
                fullName = contact.CompanyName;
            if (string.IsNullOrEmpty(fullName))
                fullName = email;
            entity.TrySetValue("fullname", fullName);

            // Stores the Graph id, the only value a removal change carries.
            entity.TrySetValue("renvaren_externalid", contact.Id);
        }

        // Helpers

        private static string GetEmail(IList<EmailAddress> emails)
        {
            // Skips null entries and empty addresses. With a null list or no usable address, the
            // result is null.
            return emails?.Select(e => e?.Address).FirstOrDefault(a => !string.IsNullOrEmpty(a));
        }

        private static Microsoft.Graph.Models.PhysicalAddress GetAddress(Contact contact)
        {
            if (HasAddress(contact.BusinessAddress))
                return contact.BusinessAddress;
            if (HasAddress(contact.HomeAddress))
                return contact.HomeAddress;
            if (HasAddress(contact.OtherAddress))
                return contact.OtherAddress;
            return null;
        }

        /// <summary>
        /// An address counts only if it has a street, city or postal code. One holding just a state
        /// or country is ignored, so GetAddress moves on to the next kind.
        /// </summary>
        private static bool HasAddress(Microsoft.Graph.Models.PhysicalAddress address)
        {
            return address != null &&
                   (!string.IsNullOrEmpty(address.Street) ||
                    !string.IsNullOrEmpty(address.City) ||
                    !string.IsNullOrEmpty(address.PostalCode));
        }

        private static string GetPhone(Contact contact)
        {
            // Returns null when both lists are null or hold only empty strings.
            return contact.BusinessPhones?.FirstOrDefault(p => !string.IsNullOrEmpty(p))
                ?? contact.HomePhones?.FirstOrDefault(p => !string.IsNullOrEmpty(p));
        }
    }
}
