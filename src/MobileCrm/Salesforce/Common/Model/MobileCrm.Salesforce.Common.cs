/*
 * Defines the Salesforce Lead, the shared activity base, Event and Task as dynamic entities whose
 * typed properties read and write named fields through TryGetValue and TrySetValue. Lead also
 * converts itself offline into an Account, a Contact and an optional Opportunity. Account and
 * Contact fields are filled only where they are still empty, new records come from the matching
 * dynamic repository, and the lead is stamped with references back to the results. The activity
 * base keeps the names of its date and relation fields in properties, which subclasses may change.
 * Task also installs a value converter that pins its activity date to a fixed time of day.
 */
namespace MobileCrm.Salesforce.Common.Model {
    using System;
    using System.CodeDom.Compiler;
    using Renvaren.Data;
    using MobileCrm.Data;
    using MobileCrm.Data.FetchXml;
    using Opportunity = MobileCrm.Salesforce.Sales.Model.Opportunity;

    /// <summary>
    /// Uses the logical entity name "sf_lead". Each property below maps directly to one lowercase
    /// field, so renaming a field string changes what is stored, not just what is displayed.
    /// </summary>
    public class Lead : MobileCrm.Salesforce.Common.Model.SalesforceEntity {

        public Lead()
            : base("sf_lead") {
        }

        /// <summary>
        /// Nullable decimal. On conversion it is copied to the account only when the account's
        /// value is still unset.
        /// </summary>
        public decimal? AnnualRevenue {
            get {
                return this.TryGetValue<decimal?>("annualrevenue");
            }
            set {
                this.TrySetValue("annualrevenue", value);
            }
        }

        /// <summary>
        /// City feeds both the account's billing city and the contact's mailing city during
        /// conversion.
        /// </summary>
        public string City {
            get {
                return this.TryGetValue<string>("city");
            }
            set {
                this.TrySetValue("city", value);
            }
        }

        /// <summary>
        /// Company becomes the account name on conversion and is also the opportunity name when
        /// none is supplied.
        /// </summary>
        public string Company {
            get {
                return this.TryGetValue<string>("company");
            }
            set {
                this.TrySetValue("company", value);
            }
        }

        public string CompanyDunsNumber {
            get {
                return this.TryGetValue<string>("companydunsnumber");
            }
            set {
                this.TrySetValue("companydunsnumber", value);
            }
        }

        /// <summary>
        /// ConvertOffline writes the target Account entity itself here as the reference.
        /// </summary>
        public IReference ConvertedAccountId {
            get {
                return this.TryGetValue<IReference>("convertedaccountid");
            }
            set {
                this.TrySetValue("convertedaccountid", value);
            }
        }

        public IReference ConvertedContactId {
            get {
                return this.TryGetValue<IReference>("convertedcontactid");
            }
            set {
                this.TrySetValue("convertedcontactid", value);
            }
        }

        /// <summary>
        /// ConvertOffline sets this to the UTC date of conversion with the time at midnight.
        /// </summary>
        public DateTime? ConvertedDate {
            get {
                return this.TryGetValue<DateTime?>("converteddate");
            }
            set {
                this.TrySetValue("converteddate", value);
            }
        }

        /// <summary>
        /// Stays null after a conversion that created no opportunity, because the null opportunity
        /// variable is assigned as is.
        /// </summary>
        public IReference ConvertedOpportunityId {
            get {
                return this.TryGetValue<IReference>("convertedopportunityid");
            }
            set {
                this.TrySetValue("convertedopportunityid", value);
            }
        }

        public string Country {
            get {
                return this.TryGetValue<string>("country");
            }
            set {
                this.TrySetValue("country", value);
            }
        }

        /// <summary>
        /// The field is stored under "createdon" and is typed as a string, not a DateTime, so
        /// callers must parse it themselves.
        /// </summary>
        public string CreatedDate {
            get {
                return this.TryGetValue<string>("createdon");
            }
            set {
                this.TrySetValue("createdon", value);
            }
        }

        public string CurrentGenerators__c {
            get {
                return this.TryGetValue<string>("currentgenerators__c");
            }
            set {
                this.TrySetValue("currentgenerators__c", value);
            }
        }

        /// <summary>
        /// Copied only to the contact during conversion, never to the account.
        /// </summary>
        public string Description {
            get {
                return this.TryGetValue<string>("description");
            }
            set {
                this.TrySetValue("description", value);
            }
        }

        /// <summary>
        /// Email is copied only to the contact during conversion.
        /// </summary>
        public string Email {
            get {
                return this.TryGetValue<string>("email");
            }
            set {
                this.TrySetValue("email", value);
            }
        }

        /// <summary>
        /// Fax is copied to both the account and the contact, each only when empty.
        /// </summary>
        public string Fax {
            get {
                return this.TryGetValue<string>("fax");
            }
            set {
                this.TrySetValue("fax", value);
            }
        }

        /// <summary>
        /// For a newly created contact this name is copied even if the contact already holds one.
        /// For an existing contact it is copied only when the contact's value is empty.
        /// </summary>
        public string FirstName {
            get {
                return this.TryGetValue<string>("firstname");
            }
            set {
                this.TrySetValue("firstname", value);
            }
        }

        public string Industry {
            get {
                return this.TryGetValue<string>("industry");
            }
            set {
                this.TrySetValue("industry", value);
            }
        }

        /// <summary>
        /// A non-nullable bool, so the getter yields a plain true or false rather than null.
        /// ConvertOffline sets it to true.
        /// </summary>
        public bool IsConverted {
            get {
                return this.TryGetValue<bool>("isconverted");
            }
            set {
                this.TrySetValue("isconverted", value);
            }
        }

        /// <summary>
        /// Typed as a string, not a bool, so comparisons must be made on its text form.
        /// </summary>
        public string IsDeleted {
            get {
                return this.TryGetValue<string>("isdeleted");
            }
            set {
                this.TrySetValue("isdeleted", value);
            }
        }

        public string IsUnreadByOwner {
            get {
                return this.TryGetValue<string>("isunreadbyowner");
            }
            set {
                this.TrySetValue("isunreadbyowner", value);
            }
        }

        public string LastName {
            get {
                return this.TryGetValue<string>("lastname");
            }
            set {
                this.TrySetValue("lastname", value);
            }
        }

        /// <summary>
        /// Latitude and Longitude go to the account's billing coordinates and the contact's mailing
        /// coordinates.
        /// </summary>
        public double? Latitude {
            get {
                return this.TryGetValue<double?>("latitude");
            }
            set {
                this.TrySetValue("latitude", value);
            }
        }

        /// <summary>
        /// Copied to the contact according to the overwriteLeadSource rule, and copied
        /// unconditionally to a new opportunity.
        /// </summary>
        public string LeadSource {
            get {
                return this.TryGetValue<string>("leadsource");
            }
            set {
                this.TrySetValue("leadsource", value);
            }
        }

        public double? Longitude {
            get {
                return this.TryGetValue<double?>("longitude");
            }
            set {
                this.TrySetValue("longitude", value);
            }
        }

        public string MasterRecordId {
            get {
                return this.TryGetValue<string>("masterrecordid");
            }
            set {
                this.TrySetValue("masterrecordid", value);
            }
        }

        public string MobilePhone {
            get {
                return this.TryGetValue<string>("mobilephone");
            }
            set {
                this.TrySetValue("mobilephone", value);
            }
        }

        /// <summary>
        /// Stored under "modifiedon" and, like CreatedDate, exposed as a string.
        /// </summary>
        public string LastModifiedDate {
            get {
                return this.TryGetValue<string>("modifiedon");
            }
            set {
                this.TrySetValue("modifiedon", value);
            }
        }

        /// <summary>
        /// Name is copied to the contact's Name, not to the account, whose name comes from Company.
        /// </summary>
        public string Name {
            get {
                return this.TryGetValue<string>("name");
            }
            set {
                this.TrySetValue("name", value);
            }
        }

        public int? NumberOfEmployees {
            get {
                return this.TryGetValue<int?>("numberofemployees");
            }
            set {
                this.TrySetValue("numberofemployees", value);
            }
        }

        public string NumberofLocations__c {
            get {
                return this.TryGetValue<string>("numberoflocations__c");
            }
            set {
                this.TrySetValue("numberoflocations__c", value);
            }
        }

        public string Phone {
            get {
                return this.TryGetValue<string>("phone");
            }
            set {
                this.TrySetValue("phone", value);
            }
        }

        public string PhotoUrl {
            get {
                return this.TryGetValue<string>("photourl");
            }
            set {
                this.TrySetValue("photourl", value);
            }
        }

        public string PostalCode {
            get {
                return this.TryGetValue<string>("postalcode");
            }
            set {
                this.TrySetValue("postalcode", value);
            }
        }

        public string Primary__c {
            get {
                return this.TryGetValue<string>("primary__c");
            }
            set {
                this.TrySetValue("primary__c", value);
            }
        }

        public string ProductInterest__c {
            get {
                return this.TryGetValue<string>("productinterest__c");
            }
            set {
                this.TrySetValue("productinterest__c", value);
            }
        }

        public string Rating {
            get {
                return this.TryGetValue<string>("rating");
            }
            set {
                this.TrySetValue("rating", value);
            }
        }

        public string Salutation {
            get {
                return this.TryGetValue<string>("salutation");
            }
            set {
                this.TrySetValue("salutation", value);
            }
        }

        public string SICCode__c {
            get {
                return this.TryGetValue<string>("siccode__c");
            }
            set {
                this.TrySetValue("siccode__c", value);
            }
        }

        /// <summary>
        /// Maps to the field "state". It becomes the account's BillingState and the contact's
        /// MailingState.
        /// </summary>
        public string StateSF {
            get {
                return this.TryGetValue<string>("state");
            }
            set {
                this.TrySetValue("state", value);
            }
        }

        /// <summary>
        /// Maps to the field "status". ConvertOffline overwrites it with convertedLeadStatus
        /// regardless of its current value.
        /// </summary>
        public string StatusSF {
            get {
                return this.TryGetValue<string>("status");
            }
            set {
                this.TrySetValue("status", value);
            }
        }

        public string Street {
            get {
                return this.TryGetValue<string>("street");
            }
            set {
                this.TrySetValue("street", value);
            }
        }

        /// <summary>
        /// Title is copied only to the contact.
        /// </summary>
        public string Title {
            get {
                return this.TryGetValue<string>("title");
            }
            set {
                this.TrySetValue("title", value);
            }
        }

        /// <summary>
        /// Website is copied only to the account.
        /// </summary>
        public string Website {
            get {
                return this.TryGetValue<string>("website");
            }
            set {
                this.TrySetValue("website", value);
            }
        }

        /// <summary>
        /// This method performs the offline converting logic of a Salesforce Lead to the <paramref name="account"/> and the <paramref name="contact"/>
        /// with a possibility to create a <paramref name="createOppty">new</paramref> <see cref="Opportunity"/>.<br/>
        /// Specifically, this methods will try to (re)assign some properties of the source Lead <paramref name="sourceLead"/> to
        /// the <paramref name="account">Account</paramref> and <paramref name="contact">Contact</paramref> entities
        /// based on the Salesforce Lead [conversion behavior](https://help.salesforce.com/s/articleView?id=sf.customize_convertmapping.htm).
        /// When the input entities do not exist (equal to <c>null</c>), new ones are created.
        /// </summary>
        /// <param name="convertedLeadStatus">The new status of the source lead. Possible values are defined in the <see href="https://help.salesforce.com/s/articleView?id=sf.opp_stages_and_probabilities.htm&amp;type=5">Salesforce documentation</see>.</param>
        /// <param name="overwriteLeadSource">When <c>true</c>, does not maintain the Contact's existing lead source value if one already exists. Instead, it overwrites that value with the new value from the lead if there is a corresponding one.</param>
        /// <param name="createOppty"><c>true</c> when a new opportunity should be created.</param>
        /// <param name="opptyName">Name of the new opportunity, corresponds to the label Opportunity Name in Salesforce.</param>
        /// <param name="opptyInitialStage">Initial stage of the new opportunity.</param>
        /// <param name="opptyInitialProbability">Initial probability of the new opportunity.</param>
        /// <param name="account">The destination Account the data from the <paramref name="sourceLead"/> is supposed to be converted to. When <c>null</c>, a new instance of the Account entity will be created.</param>
        /// <param name="contact">The destination Contact the data from the <paramref name="sourceLead"/> is supposed to be converted to. When <c>null</c>, a new instance of the Contact entity will be created.</param>
        /// <param name="sourceLead">The Lead to convert.</param>
        /// <returns>The updated <see cref="Account"/>, <see cref="Contact"/> and new <see cref="Opportunity">Opty</see> when <paramref name="createOppty"/> is <c>true</c>, <c>null</c> otherwise.</returns>
        public static Tuple<Account, Contact, Opportunity> ConvertOffline(
            string convertedLeadStatus, bool overwriteLeadSource, bool createOppty, string opptyName, string opptyInitialStage, double? opptyInitialProbability,
            Account account, Contact contact,
            Lead sourceLead) {
            // A null account is replaced by a new instance from the "sf_account" repository, so
            // the returned account is never null.
            if (account == null) {
                account = CreateEntity<Account>();
            }
            // Owner is always overwritten with the lead's owner, unlike the fields below, which
            // are filled only when empty.
            account.OwnerId = sourceLead.OwnerId;
            // Each account field takes the lead's value only when ShouldUpdate finds it empty. For
            // example, an account already named "Acme" keeps that name even if the lead's Company
            // differs.
            if (ShouldUpdate(account.Name)) {
                account.Name = sourceLead.Company;
            }
            if (ShouldUpdate(account.AnnualRevenue)) {
                account.AnnualRevenue = sourceLead.AnnualRevenue;
            }
            if (ShouldUpdate(account.BillingCity)) {
                account.BillingCity = sourceLead.City;
            }
            if (ShouldUpdate(account.BillingCountry)) {
                account.BillingCountry = sourceLead.Country;
            }
            if (ShouldUpdate(account.Fax)) {
                account.Fax = sourceLead.Fax;
            }
            if (ShouldUpdate(account.Industry)) {
                account.Industry = sourceLead.Industry;
            }
            if (ShouldUpdate(account.BillingLatitude)) {
                account.BillingLatitude = sourceLead.Latitude;
            }
            if (ShouldUpdate(account.BillingLongitude)) {
                account.BillingLongitude = sourceLead.Longitude;
            }
            if (ShouldUpdate(account.NumberOfEmployees)) {
                account.NumberOfEmployees = sourceLead.NumberOfEmployees;
            }
            if (ShouldUpdate(account.Phone)) {
                account.Phone = sourceLead.Phone;
            }
            if (ShouldUpdate(account.BillingPostalCode)) {
                account.BillingPostalCode = sourceLead.PostalCode;
            }
            if (ShouldUpdate(account.Rating)) {
                account.Rating = sourceLead.Rating;
            }
            if (ShouldUpdate(account.BillingState)) {
                account.BillingState = sourceLead.StateSF;
            }
            if (ShouldUpdate(account.BillingStreet)) {
                account.BillingStreet = sourceLead.Street;
            }
            if (ShouldUpdate(account.Website)) {
                account.Website = sourceLead.Website;
            }

            // A null contact is replaced by a new "sf_contact" instance, which makes contact.IsNew
            // true for the name checks below.
            if (contact == null) {
                contact = CreateEntity<Contact>();
            }
            // The contact follows the account's owner, which at this point is always the lead's
            // owner.
            contact.OwnerId = account.OwnerId;
            // A new contact takes the lead's names unconditionally; an existing contact is changed
            // only where a name is empty.
            if (contact.IsNew || ShouldUpdate(contact.Name)) {
                contact.Name = sourceLead.Name;
            }
            if (contact.IsNew || ShouldUpdate(contact.FirstName)) {
                contact.FirstName = sourceLead.FirstName;
            }
            if (contact.IsNew || ShouldUpdate(contact.LastName)) {
                contact.LastName = sourceLead.LastName;
            }
            // The contact is linked to the converted account only if it has no account yet; a
            // contact already tied to another account keeps that link.
            if (ShouldUpdate(contact.AccountId)) {
                contact.AccountId = account;
            }
            if (ShouldUpdate(contact.MailingCity)) {
                contact.MailingCity = sourceLead.City;
            }
            if (ShouldUpdate(contact.MailingCountry)) {
                contact.MailingCountry = sourceLead.Country;
            }
            if (ShouldUpdate(contact.Description)) {
                contact.Description = sourceLead.Description;
            }
            if (ShouldUpdate(contact.Email)) {
                contact.Email = sourceLead.Email;
            }
            if (ShouldUpdate(contact.Fax)) {
                contact.Fax = sourceLead.Fax;
            }
            if (ShouldUpdate(contact.MailingLatitude)) {
                contact.MailingLatitude = sourceLead.Latitude;
            }
            if (ShouldUpdate(contact.MailingLongitude)) {
                contact.MailingLongitude = sourceLead.Longitude;
            }
            if (ShouldUpdate(contact.MobilePhone)) {
                contact.MobilePhone = sourceLead.MobilePhone;
            }
            if (ShouldUpdate(contact.Phone)) {
                contact.Phone = sourceLead.Phone;
            }
            if (ShouldUpdate(contact.MailingPostalCode)) {
                contact.MailingPostalCode = sourceLead.PostalCode;
            }
            if (ShouldUpdate(contact.Salutation)) {
                contact.Salutation = sourceLead.Salutation;
            }
            if (ShouldUpdate(contact.MailingState)) {
                contact.MailingState = sourceLead.StateSF;
            }
            if (ShouldUpdate(contact.MailingStreet)) {
                contact.MailingStreet = sourceLead.Street;
            }
            if (ShouldUpdate(contact.Title)) {
                contact.Title = sourceLead.Title;
            }
            // With overwriteLeadSource and a non-empty lead source, the contact's source is
            // replaced: "Web" becomes "Phone" when the lead has "Phone". If the lead's source is
            // empty, only an empty contact source is filled, so "Web" stays.
            if ((overwriteLeadSource && !string.IsNullOrEmpty(sourceLead.LeadSource))
                || ShouldUpdate(contact.LeadSource))
            {
                contact.LeadSource = sourceLead.LeadSource;
            }

            // The opportunity stays null unless createOppty is true, and that null flows into the
            // tuple and into ConvertedOpportunityId.
            Opportunity opty = null;
            if (createOppty) {
                opty = CreateEntity<Opportunity>();
                opty.OwnerId = account.OwnerId;
                // An empty or null name falls back to the lead's Company.
                if (string.IsNullOrEmpty(opptyName)) {
                    opptyName = sourceLead.Company;
                }
                opty.PrimaryName = opptyName;
                opty.AccountId = account;
                opty.StageName = opptyInitialStage;
                opty.Probability = opptyInitialProbability;
                // The close date is one month after today's UTC date. AddMonths clamps to the
                // month's end, so a 31st becomes the last day of a shorter month.
                opty.CloseDate = DateTime.UtcNow.Date.AddMonths(1);
                opty.LeadSource = sourceLead.LeadSource;
            }

            // The lead gets references back to the results. These writes happen after all target
            // fields are filled, and no save call is made in this method.
            sourceLead.ConvertedAccountId = account;
            sourceLead.ConvertedContactId = contact;
            sourceLead.ConvertedOpportunityId = opty;
            sourceLead.IsConverted = true;
            sourceLead.StatusSF = convertedLeadStatus;
            sourceLead.ConvertedDate = DateTime.UtcNow.Date;

            // Tuple order is account, contact, opportunity; the third item is null when no
            // opportunity was requested.
            return new Tuple<Account, Contact, Opportunity>(account, contact, opty);
        }

        /// <summary>
        /// A string counts as empty when it is null or "". Whitespace such as " " counts as filled
        /// and is kept.
        /// </summary>
        private static bool ShouldUpdate(string existingValue) {
            return string.IsNullOrEmpty(existingValue);
        }

        /// <summary>
        /// Used for non-string values: only null counts as empty. A boxed 0 or false is a real
        /// value and is not overwritten, so an account with 0 employees keeps 0.
        /// </summary>
        private static bool ShouldUpdate(object value) {
            return value == null;
        }

        /// <summary>
        /// Only Account, Contact and Opportunity are mapped to a repository name; any other type
        /// leaves rep null and throws NotSupportedException.
        /// </summary>
        private static TEntity CreateEntity<TEntity>() where TEntity : DynamicEntity {
            DynamicRepository rep = null;
            var entityType = typeof(TEntity);
            if (entityType == typeof(Account)) {
                rep = DynamicRepository.GetInstance("sf_account", entityType, false);
            } else if (entityType == typeof(Contact)) {
                rep = DynamicRepository.GetInstance("sf_contact", entityType, false);
            } else if (entityType == typeof(Opportunity)) {
                rep = DynamicRepository.GetInstance("sf_opportunity", entityType, false);
            }
            if (rep == null) {
                throw new NotSupportedException("Creation of entity of type " + entityType + " for offline ConvertLead.");
            }
            // The new instance comes from the repository chosen above and is cast to the requested
            // type.
            return (TEntity)rep.CreateNewInstance();
        }
    }
}

namespace MobileCrm.Salesforce.Common.Model {
    using System;
    using System.CodeDom.Compiler;
    using MobileCrm.Data;
    using MobileCrm.Data.FetchXml;

    /// <summary>
    /// Activity base whose date and relation properties look up their field by name at each access,
    /// so a subclass that assigns different names through the protected setters changes which
    /// fields these properties read and write.
    /// </summary>
    public abstract class SalesforceActivityEntity : MobileCrm.Salesforce.Common.Model.SalesforceEntity {
        /// <summary>
        ///  The name of the activity date field for the entity. This field is used to 
        ///  indicate the date during the user’s day that the activity is scheduled for.</summary>
        public string ActivityDateFieldName {
            get;
            protected set;
        }

        /// <summary>The name of the field that refers to 'what' the activity was related to. </summary>
        public string WhatIdFieldName {
            get;
            protected set;
        }

        /// <summary>The name of the field that refers to 'who' the activity was related to. </summary>
        public string WhoIdFieldName {
            get;
            protected set;
        }
        
        /// <summary>
        /// The name of the field that refers to 'account' the activity was related to.
        /// </summary>
        public string AccountIdFieldName {
            get;
            protected set;
        }

        /// <summary>
        /// Sets the default field names. A subclass may reassign them after this base constructor
        /// runs.
        /// </summary>
        protected SalesforceActivityEntity(string entityName)
            : base(entityName) {
            this.ActivityDateFieldName = "activitydate";
            this.WhatIdFieldName = "whatid";
            this.WhoIdFieldName = "whoid";
            this.AccountIdFieldName = "accountid";
        }

        /// <summary>
        /// The field name is read on every get and set, so changing ActivityDateFieldName redirects
        /// this property immediately.
        /// </summary>
        public DateTime? ActivityDate {
            get {
                return this.TryGetValue<DateTime?>(this.ActivityDateFieldName);
            }
            set {
                this.TrySetValue(this.ActivityDateFieldName, value);
            }
        }

        public IReference WhatId {
            get {
                return this.TryGetValue<IReference>(this.WhatIdFieldName);
            }
            set {
                this.TrySetValue(this.WhatIdFieldName, value);
            }
        }
        public IReference WhoId {
            get {
                return this.TryGetValue<IReference>(this.WhoIdFieldName);
            }
            set {
                this.TrySetValue(this.WhoIdFieldName, value);
            }
        }
        public IReference AccountId {
            get {
                return this.TryGetValue<IReference>(this.AccountIdFieldName);
            }
            set {
                this.TrySetValue(this.AccountIdFieldName, value);
            }
        }
    }
}

namespace MobileCrm.Salesforce.Common.Model {
    using System;
    using System.CodeDom.Compiler;
    using MobileCrm.Data;
    using MobileCrm.Data.FetchXml;

    /// <summary>
    /// Uses the logical name "sf_event" and the base's default activity field names.
    /// </summary>
    public class Event : MobileCrm.Salesforce.Common.Model.SalesforceActivityEntity {
        public Event()
            : base("sf_event") {
        }

        public bool IsAllDayEvent {
            get {
                return this.TryGetValue<bool>("isalldayevent");
            }
            set {
                this.TrySetValue("isalldayevent", value);
            }
        }

        /// <summary>
        /// StartDateTime and EndDateTime have no setters, so they can only be read here.
        /// </summary>
        public DateTime? StartDateTime {
            get {
                return this.TryGetValue<DateTime?>("startdatetime");
            }
        }

        public DateTime? EndDateTime {
            get {
                return this.TryGetValue<DateTime?>("enddatetime");
            }
        }
    }
}

namespace MobileCrm.Salesforce.Common.Model {
    using System;
    using System.CodeDom.Compiler;
    using Renvaren.Data;
    using MobileCrm.Data;
    using MobileCrm.Data.FetchXml;

    /// <summary>
    /// Uses the logical name "sf_task". New tasks also get the activity date converter below.
    /// </summary>
    public class Task : MobileCrm.Salesforce.Common.Model.SalesforceActivityEntity {
        public Task()
            : base("sf_task") {
        }

        /// <summary>
        /// The converter is installed after base initialization, and only on the path that
        /// initializes a new entity.
        /// </summary>
        public override void InitializeNewEntity(Guid? id = default(Guid?)) {
            base.InitializeNewEntity(id);
            Repository.ValueConverter = ActivityDateValueConverter;
        }

        /// <summary>
        /// Receives the field index and raw value. Nulls pass straight through, and any field other
        /// than the activity date is returned unchanged.
        /// </summary>
        private static object ActivityDateValueConverter(DynamicEntity entity, int i, object value)
        {
            if (value == null) {
                return null;
            }

            // The activity date's index is looked up by its fixed name "activitydate", not through
            // ActivityDateFieldName.
            entity.Repository.Properties.TryGetIndex("activitydate", out int activityDateIdx);
            // Only a DateTime at the activity date index is rewritten, keeping the day and forcing
            // the time to 08:00; a value at 23:30 becomes 08:00 of that same day.
            if (i == activityDateIdx && value is DateTime activityDate) {
                // Adjust the activity date to prevent a case when the task falls on to the previous day when timezone shifting is applied in the easysync.
                // The value is set to 8 hours, which is maximum negative shift we suppose (-12:00 TZ).
                return activityDate.Date.AddHours(8);
            }
            return value;
        }

        public string CallDisposition {
            get {
                return this.TryGetValue<string>("calldisposition");
            }
            set {
                this.TrySetValue("calldisposition", value);
            }
        }

        /// <summary>
        /// Nullable, so an unset duration reads as null rather than 0.
        /// </summary>
        public int? CallDurationInSeconds {
            get {
                return this.TryGetValue<int?>("calldurationinseconds");
            }
            set {
                this.TrySetValue("calldurationinseconds", value);
            }
        }

        public string CallObject {
            get {
                return this.TryGetValue<string>("callobject");
            }
            set {
                this.TrySetValue("callobject", value);
            }
        }

        public string CallType {
            get {
                return this.TryGetValue<string>("calltype");
            }
            set {
                this.TrySetValue("calltype", value);
            }
        }

        public string Description {
            get {
                return this.TryGetValue<string>("description");
            }
            set {
                this.TrySetValue("description", value);
            }
        }

        /// <summary>
        /// Typed as a string, as on Lead, not as a bool.
        /// </summary>
        public string IsDeleted {
            get {
                return this.TryGetValue<string>("isdeleted");
            }
            set {
                this.TrySetValue("isdeleted", value);
            }
        }

        /// <summary>
        /// A non-nullable bool, so the getter returns a plain true or false.
        /// </summary>
        public bool IsHighPriority {
            get {
                return this.TryGetValue<bool>("ishighpriority");
            }
            set {
                this.TrySetValue("ishighpriority", value);
            }
        }

        public string Priority {
            get {
                return this.TryGetValue<string>("priority");
            }
            set {
                this.TrySetValue("priority", value);
            }
        }

        public DateTime? ReminderDateTime {
            get {
                return this.TryGetValue<DateTime?>("reminderdatetime");
            }
            set {
                this.TrySetValue("reminderdatetime", value);
            }
        }

        /// <summary>
        /// Maps to the field "status", the same field name Lead uses.
        /// </summary>
        public string StatusSF {
            get {
                return this.TryGetValue<string>("status");
            }
            set {
                this.TrySetValue("status", value);
            }
        }

        public string Subject {
            get {
                return this.TryGetValue<string>("subject");
            }
            set {
                this.TrySetValue("subject", value);
            }
        }

        public string TaskSubtype {
            get {
                return this.TryGetValue<string>("tasksubtype");
            }
            set {
                this.TrySetValue("tasksubtype", value);
            }
        }
    }
}
