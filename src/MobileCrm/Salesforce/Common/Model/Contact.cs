/*
 * Exposes one Salesforce contact record as typed properties over the dynamic entity named
 * sf_contact. Reads and writes go through SalesforceEntity's wrappers, which fall back to a
 * private dictionary for names the framework store does not accept. Beyond the field accessors, a
 * static helper serializes a fetch query for contacts, optionally narrowed to one account. An
 * instance method picks the first filled phone number from five phone properties in a fixed order.
 * The query helper needs no instance, while the phone lookup reads only this record's values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Salesforce.Common.Model
{
    public class Contact : SalesforceEntity
    {
        /// <summary>
        /// Binds the contact to sf_contact; GetFetchAllForAccount queries the same entity name, so
        /// the two must change together.
        /// </summary>
        public Contact() : base("sf_contact")
        {
        }

        /// <summary>
        /// AccountId is an IReference rather than a bare string; GetFetchAllForAccount filters on
        /// its Id against this same accountid key.
        /// </summary>
        public IReference AccountId
        {
            get { return this.TryGetValue<IReference>("accountid"); }
            set { this.TrySetValue("accountid", value); }
        }
        public string AssistantName
        {
            get { return this.TryGetValue<string>("assistantname"); }
            set { this.TrySetValue("assistantname", value); }
        }
        /// <summary>
        /// AssistantPhone is the last fallback FindPrimaryPhoneNumber consults.
        /// </summary>
        public string AssistantPhone
        {
            get { return this.TryGetValue<string>("assistantphone"); }
            set { this.TrySetValue("assistantphone", value); }
        }
        /// <summary>
        /// Returned as a string, not a DateTime, so any date math needs parsing by the caller.
        /// </summary>
        public string Birthdate
        {
            get { return this.TryGetValue<string>("birthdate"); }
            set { this.TrySetValue("birthdate", value); }
        }
        /// <summary>
        /// Stored under createdon, so queries must use that key rather than createddate.
        /// </summary>
        public string CreatedDate
        {
            get { return this.TryGetValue<string>("createdon"); }
            set { this.TrySetValue("createdon", value); }
        }
        public string Department
        {
            get { return this.TryGetValue<string>("department"); }
            set { this.TrySetValue("department", value); }
        }
        public string Description
        {
            get { return this.TryGetValue<string>("description"); }
            set { this.TrySetValue("description", value); }
        }
        public string Email
        {
            get { return this.TryGetValue<string>("email"); }
            set { this.TrySetValue("email", value); }
        }
        public string Fax
        {
            get { return this.TryGetValue<string>("fax"); }
            set { this.TrySetValue("fax", value); }
        }
        public string FirstName
        {
            get { return this.TryGetValue<string>("firstname"); }
            set { this.TrySetValue("firstname", value); }
        }
        public string HomePhone
        {
            get { return this.TryGetValue<string>("homephone"); }
            set { this.TrySetValue("homephone", value); }
        }
        /// <summary>
        /// IsDeleted is text here, so a check must compare strings rather than test a bool.
        /// </summary>
        public string IsDeleted
        {
            get { return this.TryGetValue<string>("isdeleted"); }
            set { this.TrySetValue("isdeleted", value); }
        }
        public string Languages__c
        {
            get { return this.TryGetValue<string>("languages__c"); }
            set { this.TrySetValue("languages__c", value); }
        }
        public string LastModifiedById
        {
            get { return this.TryGetValue<string>("lastmodifiedbyid"); }
            set { this.TrySetValue("lastmodifiedbyid", value); }
        }
        public string LastName
        {
            get { return this.TryGetValue<string>("lastname"); }
            set { this.TrySetValue("lastname", value); }
        }
        public string LeadSource
        {
            get { return this.TryGetValue<string>("leadsource"); }
            set { this.TrySetValue("leadsource", value); }
        }
        public string Level__c
        {
            get { return this.TryGetValue<string>("level__c"); }
            set { this.TrySetValue("level__c", value); }
        }
        public string MailingCity
        {
            get { return this.TryGetValue<string>("mailingcity"); }
            set { this.TrySetValue("mailingcity", value); }
        }
        public string MailingCountry
        {
            get { return this.TryGetValue<string>("mailingcountry"); }
            set { this.TrySetValue("mailingcountry", value); }
        }
        public string MailingGeocodeAccuracy
        {
            get { return this.TryGetValue<string>("mailinggeocodeaccuracy"); }
            set { this.TrySetValue("mailinggeocodeaccuracy", value); }
        }
        /// <summary>
        /// Mailing coordinates are double?, so an unset value reads as null, not 0.
        /// </summary>
        public double? MailingLatitude
        {
            get { return this.TryGetValue<double?>("mailinglatitude"); }
            set { this.TrySetValue("mailinglatitude", value); }
        }
        public double? MailingLongitude
        {
            get { return this.TryGetValue<double?>("mailinglongitude"); }
            set { this.TrySetValue("mailinglongitude", value); }
        }
        public string MailingPostalCode
        {
            get { return this.TryGetValue<string>("mailingpostalcode"); }
            set { this.TrySetValue("mailingpostalcode", value); }
        }
        public string MailingState
        {
            get { return this.TryGetValue<string>("mailingstate"); }
            set { this.TrySetValue("mailingstate", value); }
        }
        public string MailingStreet
        {
            get { return this.TryGetValue<string>("mailingstreet"); }
            set { this.TrySetValue("mailingstreet", value); }
        }
        public string MasterRecordId
        {
            get { return this.TryGetValue<string>("masterrecordid"); }
            set { this.TrySetValue("masterrecordid", value); }
        }
        /// <summary>
        /// MobilePhone is the second choice in FindPrimaryPhoneNumber, used only when Phone is null
        /// or empty.
        /// </summary>
        public string MobilePhone
        {
            get { return this.TryGetValue<string>("mobilephone"); }
            set { this.TrySetValue("mobilephone", value); }
        }
        /// <summary>
        /// Reads modifiedon, the same key Account uses for its LastModifiedDate.
        /// </summary>
        public string LastModifiedDate
        {
            get { return this.TryGetValue<string>("modifiedon"); }
            set { this.TrySetValue("modifiedon", value); }
        }
        /// <summary>
        /// Name has its own key, separate from FirstName and LastName; nothing here builds it from
        /// them, so setting the parts leaves Name unchanged.
        /// </summary>
        public string Name
        {
            get { return this.TryGetValue<string>("name"); }
            set { this.TrySetValue("name", value); }
        }
        public string OtherCity
        {
            get { return this.TryGetValue<string>("othercity"); }
            set { this.TrySetValue("othercity", value); }
        }
        public string OtherCountry
        {
            get { return this.TryGetValue<string>("othercountry"); }
            set { this.TrySetValue("othercountry", value); }
        }
        public string OtherGeocodeAccuracy
        {
            get { return this.TryGetValue<string>("othergeocodeaccuracy"); }
            set { this.TrySetValue("othergeocodeaccuracy", value); }
        }
        /// <summary>
        /// OtherLatitude and OtherLongitude are read as strings, unlike the double? Mailing
        /// coordinates, so the two address blocks need different conversions.
        /// </summary>
        public string OtherLatitude
        {
            get { return this.TryGetValue<string>("otherlatitude"); }
            set { this.TrySetValue("otherlatitude", value); }
        }
        public string OtherLongitude
        {
            get { return this.TryGetValue<string>("otherlongitude"); }
            set { this.TrySetValue("otherlongitude", value); }
        }
        public string OtherPhone
        {
            get { return this.TryGetValue<string>("otherphone"); }
            set { this.TrySetValue("otherphone", value); }
        }
        public string OtherPostalCode
        {
            get { return this.TryGetValue<string>("otherpostalcode"); }
            set { this.TrySetValue("otherpostalcode", value); }
        }
        public string OtherState
        {
            get { return this.TryGetValue<string>("otherstate"); }
            set { this.TrySetValue("otherstate", value); }
        }
        public string OtherStreet
        {
            get { return this.TryGetValue<string>("otherstreet"); }
            set { this.TrySetValue("otherstreet", value); }
        }
        /// <summary>
        /// Phone is the first and preferred number in FindPrimaryPhoneNumber.
        /// </summary>
        public string Phone
        {
            get { return this.TryGetValue<string>("phone"); }
            set { this.TrySetValue("phone", value); }
        }
        public string PhotoUrl
        {
            get { return this.TryGetValue<string>("photourl"); }
            set { this.TrySetValue("photourl", value); }
        }
        /// <summary>
        /// ReportsToId is a plain string id, while AccountId is an IReference.
        /// </summary>
        public string ReportsToId
        {
            get { return this.TryGetValue<string>("reportstoid"); }
            set { this.TrySetValue("reportstoid", value); }
        }
        public string Salutation
        {
            get { return this.TryGetValue<string>("salutation"); }
            set { this.TrySetValue("salutation", value); }
        }
        public string SystemModstamp
        {
            get { return this.TryGetValue<string>("systemmodstamp"); }
            set { this.TrySetValue("systemmodstamp", value); }
        }
        public string Title
        {
            get { return this.TryGetValue<string>("title"); }
            set { this.TrySetValue("title", value); }
        }

        /// <summary>
        /// Gets a fetch to retrieve all Salesforce Contacts or optionally a filtered list by an accountId.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public static string GetFetchAllForAccount(IReference accountId)
        {
            // A fetch on sf_contact with no filter matches every contact; the accountid condition
            // is added only when an account is given.
            var fetch = new Fetch("sf_contact");
            // A null accountId skips the filter, so GetFetchAllForAccount(null) returns the
            // unfiltered query rather than throwing.
            if (accountId != null)
                fetch.Entity.Filter.Where("accountid", accountId.Id);

            // Returns the fetch serialized to a string, so callers pass text, not the Fetch
            // object, to whatever runs the query.
            return fetch.Serialize();
        }

        /// <summary>
        /// Finds the first non-empty phone number on the current contact.
        /// </summary>
        /// <returns>The first non-empty phone number or null if none is set.</returns>
        public string FindPrimaryPhoneNumber()
        {
            // Checks Phone, MobilePhone, HomePhone, OtherPhone and then AssistantPhone, and
            // returns the first one that is neither null nor empty. For example, Phone "",
            // MobilePhone null and HomePhone "555" returns "555" without reading the last two. A
            // whitespace-only value counts as filled because only IsNullOrEmpty is tested, and
            // null comes back only when all five are null or empty.
            if (string.IsNullOrEmpty(Phone))
                if (string.IsNullOrEmpty(MobilePhone))
                    if (string.IsNullOrEmpty(HomePhone))
                        return string.IsNullOrEmpty(OtherPhone) ? string.IsNullOrEmpty(AssistantPhone) ? null : AssistantPhone : OtherPhone;
                    else
                        return HomePhone;
                else
                    return MobilePhone;
            else
                return Phone;
        }
    }
}
