/*
 * Exposes one Salesforce account record as typed properties over the dynamic entity named
 * sf_account. Each getter calls SalesforceEntity.TryGetValue, which reads the framework's stored
 * value first and falls back to a private local dictionary when that value is null. Each setter
 * calls SalesforceEntity.TrySetValue, which writes to that dictionary only when the framework's
 * set reports failure, so a value can still round-trip under a name the framework rejects. No
 * property holds a field of its own; all state lives in the entity's value stores, keyed by the
 * lowercase strings shown.
 */
using MobileCrm.Data;

namespace MobileCrm.Salesforce.Common.Model
{
    public class Account : SalesforceEntity
    {
        /// <summary>
        /// Passes the entity name sf_account to the base, which ties every key below to that
        /// entity; the parameterless SalesforceEntity constructor would leave the name empty.
        /// </summary>
        public Account() : base("sf_account")
        {
        }

        public string AccountNumber
        {
            // Reading an unset field does not throw: the wrapper returns default(TValue), here
            // null, when neither the framework store nor the local dictionary has a value.
            get { return this.TryGetValue<string>("accountnumber"); }
            set { this.TrySetValue("accountnumber", value); }
        }
        /// <summary>
        /// Kept as a string, so whatever text the store holds comes back unparsed; keys ending in
        /// __c follow the same lowercase mapping as the other fields.
        /// </summary>
        public string Active__c
        {
            get { return this.TryGetValue<string>("active__c"); }
            set { this.TrySetValue("active__c", value); }
        }
        /// <summary>
        /// Nullable so that an unset revenue reads as null instead of 0; the wrapper's null check
        /// works on decimal? because an empty Nullable compares equal to null, which lets the read
        /// fall through to the local dictionary.
        /// </summary>
        public decimal? AnnualRevenue
        {
            get { return this.TryGetValue<decimal?>("annualrevenue"); }
            set { this.TrySetValue("annualrevenue", value); }
        }
        public string BillingCity
        {
            get { return this.TryGetValue<string>("billingcity"); }
            set { this.TrySetValue("billingcity", value); }
        }
        public string BillingCountry
        {
            get { return this.TryGetValue<string>("billingcountry"); }
            set { this.TrySetValue("billingcountry", value); }
        }
        public string BillingGeocodeAccuracy
        {
            get { return this.TryGetValue<string>("billinggeocodeaccuracy"); }
            set { this.TrySetValue("billinggeocodeaccuracy", value); }
        }
        /// <summary>
        /// Each coordinate is a separate double? under its own key, so either one can be null while
        /// the other is set.
        /// </summary>
        public double? BillingLatitude
        {
            get { return this.TryGetValue<double?>("billinglatitude"); }
            set { this.TrySetValue("billinglatitude", value); }
        }
        public double? BillingLongitude
        {
            get { return this.TryGetValue<double?>("billinglongitude"); }
            set { this.TrySetValue("billinglongitude", value); }
        }
        public string BillingPostalCode
        {
            get { return this.TryGetValue<string>("billingpostalcode"); }
            set { this.TrySetValue("billingpostalcode", value); }
        }
        public string BillingState
        {
            get { return this.TryGetValue<string>("billingstate"); }
            set { this.TrySetValue("billingstate", value); }
        }
        public string BillingStreet
        {
            get { return this.TryGetValue<string>("billingstreet"); }
            set { this.TrySetValue("billingstreet", value); }
        }
        /// <summary>
        /// The key is createdon, not createddate, so raw lookups and filters must use createdon;
        /// the value is a string, not a DateTime.
        /// </summary>
        public string CreatedDate
        {
            get { return this.TryGetValue<string>("createdon"); }
            set { this.TrySetValue("createdon", value); }
        }
        public string Description
        {
            get { return this.TryGetValue<string>("description"); }
            set { this.TrySetValue("description", value); }
        }
        public string Fax
        {
            get { return this.TryGetValue<string>("fax"); }
            set { this.TrySetValue("fax", value); }
        }
        public string Industry
        {
            get { return this.TryGetValue<string>("industry"); }
            set { this.TrySetValue("industry", value); }
        }
        /// <summary>
        /// Read as a string, not a bool, so callers compare text rather than test a flag.
        /// </summary>
        public string IsDeleted
        {
            get { return this.TryGetValue<string>("isdeleted"); }
            set { this.TrySetValue("isdeleted", value); }
        }
        public string LastModifiedById
        {
            get { return this.TryGetValue<string>("lastmodifiedbyid"); }
            set { this.TrySetValue("lastmodifiedbyid", value); }
        }
        /// <summary>
        /// Mapped to modifiedon, matching the createdon pattern of CreatedDate; renaming either key
        /// would break reads of values already stored under it.
        /// </summary>
        public string LastModifiedDate
        {
            get { return this.TryGetValue<string>("modifiedon"); }
            set { this.TrySetValue("modifiedon", value); }
        }
        public string Name
        {
            get { return this.TryGetValue<string>("name"); }
            set { this.TrySetValue("name", value); }
        }
        /// <summary>
        /// Read as int?, while NumberofLocations__c is a string, so the two counts need different
        /// handling when they are compared or summed.
        /// </summary>
        public int? NumberOfEmployees
        {
            get { return this.TryGetValue<int?>("numberofemployees"); }
            set { this.TrySetValue("numberofemployees", value); }
        }
        public string NumberofLocations__c
        {
            get { return this.TryGetValue<string>("numberoflocations__c"); }
            set { this.TrySetValue("numberoflocations__c", value); }
        }
        /// <summary>
        /// Held as a plain string id, unlike Contact.AccountId, which is an IReference, so no
        /// entity type travels with it.
        /// </summary>
        public string ParentId
        {
            get { return this.TryGetValue<string>("parentid"); }
            set { this.TrySetValue("parentid", value); }
        }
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
        public string Rating
        {
            get { return this.TryGetValue<string>("rating"); }
            set { this.TrySetValue("rating", value); }
        }
        public string ShippingCity
        {
            get { return this.TryGetValue<string>("shippingcity"); }
            set { this.TrySetValue("shippingcity", value); }
        }
        public string ShippingCountry
        {
            get { return this.TryGetValue<string>("shippingcountry"); }
            set { this.TrySetValue("shippingcountry", value); }
        }
        public string ShippingGeocodeAccuracy
        {
            get { return this.TryGetValue<string>("shippinggeocodeaccuracy"); }
            set { this.TrySetValue("shippinggeocodeaccuracy", value); }
        }
        public double? ShippingLatitude
        {
            get { return this.TryGetValue<double?>("shippinglatitude"); }
            set { this.TrySetValue("shippinglatitude", value); }
        }
        public double? ShippingLongitude
        {
            get { return this.TryGetValue<double?>("shippinglongitude"); }
            set { this.TrySetValue("shippinglongitude", value); }
        }
        public string ShippingPostalCode
        {
            get { return this.TryGetValue<string>("shippingpostalcode"); }
            set { this.TrySetValue("shippingpostalcode", value); }
        }
        public string ShippingState
        {
            get { return this.TryGetValue<string>("shippingstate"); }
            set { this.TrySetValue("shippingstate", value); }
        }
        public string ShippingStreet
        {
            get { return this.TryGetValue<string>("shippingstreet"); }
            set { this.TrySetValue("shippingstreet", value); }
        }
        public string Site
        {
            get { return this.TryGetValue<string>("site"); }
            set { this.TrySetValue("site", value); }
        }
        /// <summary>
        /// Uses its own key, separate from modifiedon, so setting LastModifiedDate leaves this
        /// value unchanged.
        /// </summary>
        public string SystemModstamp
        {
            get { return this.TryGetValue<string>("systemmodstamp"); }
            set { this.TrySetValue("systemmodstamp", value); }
        }
        public string TickerSymbol
        {
            get { return this.TryGetValue<string>("tickersymbol"); }
            set { this.TrySetValue("tickersymbol", value); }
        }
        public string Tradestyle
        {
            get { return this.TryGetValue<string>("tradestyle"); }
            set { this.TrySetValue("tradestyle", value); }
        }
        public string Type
        {
            get { return this.TryGetValue<string>("type"); }
            set { this.TrySetValue("type", value); }
        }
        public string UpsellOpportunity__c
        {
            get { return this.TryGetValue<string>("upsellopportunity__c"); }
            set { this.TrySetValue("upsellopportunity__c", value); }
        }
        public string Website
        {
            get { return this.TryGetValue<string>("website"); }
            set { this.TrySetValue("website", value); }
        }
        /// <summary>
        /// Stored as text: for example, "1998" comes back as that string and must be parsed before
        /// any arithmetic.
        /// </summary>
        public string YearStarted
        {
            get { return this.TryGetValue<string>("yearstarted"); }
            set { this.TrySetValue("yearstarted", value); }
        }

    }
}
