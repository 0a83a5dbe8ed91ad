using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.Common;

namespace MobileCrm.Data
{
	/// <summary>
	/// Binding list subalss wrapping ActivityParty items.
	/// </summary>
	public class ActivityPartyList : BindingListEx<IReference>
    {
        /// <summary>
        /// Set once in the constructor and never changed, so an email party list stays one for its
        /// whole life.
        /// </summary>
        private bool m_isEmailParty;

        /// <summary>
        /// Initializes a new instance of the ActivityPartyList class using the specified <see cref="ActivityParty"/> values.
        /// </summary>
        /// <param name="source">A collection containing the <see cref="ActivityParty"/> objects to add.</param>
        /// <param name="metaProperty">The actual property metadata.</param>
        public ActivityPartyList(IList<ActivityParty> source, MetaProperty metaProperty)
        {
            this.ParticipationType = metaProperty.ActivityPartyType;
            if (source != null)
            {
                foreach (ActivityParty item in source)
                {
                    // Only parties of this list's participation type are kept, so one shared
                    // source list can feed separate to, cc and bcc lists.
                    if (this.ParticipationType.Equals(item.ParticipationType))
                        this.Add(item);
                }
            }
            // The Add calls above went through InsertItem and marked the list dirty; a freshly
            // loaded list starts clean.
            this.IsDirty = false;

            MetaEntity meta = metaProperty.Entity;
            string propertyName = metaProperty.Name;
            // True only for the to, from, cc and bcc properties of the email entity; ConvertItem
            // then tries to fill AddressUsed for newly added records.
            m_isEmailParty = meta != null && meta.Name == MobileCrm.Data.Integration.EmailModel.Schema.EntityName &&
                (propertyName == MobileCrm.Data.Integration.EmailModel.Schema.to ||
                propertyName == MobileCrm.Data.Integration.EmailModel.Schema.from ||
                propertyName == MobileCrm.Data.Integration.EmailModel.Schema.cc ||
                propertyName == MobileCrm.Data.Integration.EmailModel.Schema.bcc);
        }

        /// <summary>
        /// Copies all item from the source list to this list.
        /// </summary>
        /// <param name="source">The list to copy items from.</param>
        public void InitializeFrom(ActivityPartyList source)
        {
            // Goes through InsertItem, so each item is converted and the list is marked dirty, and
            // items are inserted ahead of any existing ones.
            for (int i = 0; i < source.Count; i++)
                this.InsertItem(i, source[i]);
        }

        public bool IsEmailParty
        {
            get { return m_isEmailParty; }
        }

        /// <summary>
        /// Gets the participation type for new parties.
        /// </summary>
        public object ParticipationType { get; private set; }
        /// <summary>
        /// Gets or sets a value indicating whether the list was modified.
        /// </summary>
        /// <remarks>
        /// The value is set to true when the list is changed and should be set to false manually after saving the list.
        /// </remarks>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Adds direct party based on text and adds it to the list.
        /// </summary>
        /// <param name="text">The text entered by the user. It is passed to the CreatePartyDirect method.</param>
        /// <returns>True if party was added to list, false if it does not look like a valid email address.</returns>
        public bool AddDirectParty(string text)
        {
            // A party whose text fails the email check comes back null and is rejected here.
            ActivityParty party = this.CreateDirectFromEmail(text);
            if (party != null)
            {
                // Direct parties compare by address, ignoring case, so entering the same address
                // twice keeps one entry yet still returns true.
                if (!this.Contains(party))
                    this.Add(party);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Creates a new ActivityParty item for current <see cref="ParticipationType"/>
        /// Tries parsing text to get GUID value, otherwise stores text as AddressUsed and empty GUID as Id.
        /// </summary>
        /// <param name="text">The string to parse.</param>
        /// <returns>A new item for party list or null if text is not a valid email address.</returns>
        public ActivityParty CreateDirectFromEmail(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                int pos = text.IndexOf('@');
                if (pos > 0 && text.IndexOf('@', pos + 1) < 0 && text.IndexOf('.', pos) > 0)
                    return ActivityParty.Create(null, null, this.ParticipationType, null, text);
            }
            return null;
        }

        private IReference ConvertItem(IReference entity)
        {
            if (entity == null) return null;
            ActivityParty ap = entity as ActivityParty;
            // Items that are already ActivityParty with this list's participation type are kept as
            // they are; anything else is rebuilt for this list.
            if (ap == null || !this.ParticipationType.Equals(ap.ParticipationType))
            {
                //ExternalContact recipient
                ExternalContact ec = entity as ExternalContact;
                if (ec != null)
                {
                    // The "Name <email>" text lets Create split off the address and keep the whole
                    // text as the label.
                    ActivityParty party = ActivityParty.Create(null, null, this.ParticipationType, null, ec.NameAndEmail);
                    party.ExternalId = ec.ExternalId;
                    return party;
                }

                //CRM entity
                ActivityParty apNew = new ActivityParty(entity.Id, entity.EntityName, this.ParticipationType, entity.PrimaryName);
                // An ActivityParty from another participation type keeps its address and direct
                // flag when moved into this list.
                if (ap != null)
                {
                    apNew.IsDirectParty = ap.IsDirectParty;
                    apNew.AddressUsed = ap.AddressUsed;
                }
                else if (m_isEmailParty)
                {
                    // Plain records added to an email field get an address looked up from their
                    // fields, so the party carries one.
                    string address = TryResolveEmailAddress(entity, entity as DynamicEntity);
                    if (!string.IsNullOrEmpty(address))
                        apNew.AddressUsed = address;
                }
                return apNew;
            }

            return ap;
        }

        private static readonly string[] EmailFields = { "emailaddress1", "emailaddress2", "emailaddress3" };
        /// <summary>
        /// Returns null when no address is found; d may be null, and then only a null result is
        /// possible.
        /// </summary>
        public static string TryResolveEmailAddress(IReference entity, DynamicEntity d)
        {
            PartyLookupListItem pe = d as PartyLookupListItem;
            // An address picked in the lookup wins over any field on the record.
            if (pe != null) return pe.Email;

            string entityName = entity.EntityName;
            string email = null;
            if (d != null)
            {
                if (entityName == "systemuser")
                    email = d.TryGetValue<string>("internalemailaddress");
                else if (entityName == "queue")
                    email = d.TryGetValue<string>("emailaddress");
                else 
                {
                    // Custom attributes formatted as email whose names end in emailaddress1..3 are
                    // tried first, in metadata order.
                    foreach (MetaProperty meta in entity.Meta.Properties)
                    {
                        if (meta.Format == CrmDisplayFormat.Email)
                        {
                            foreach (string emailField in EmailFields)
                            {
                                if (meta.Name.EndsWith(emailField, StringComparison.OrdinalIgnoreCase))
                                {
                                    email = d.TryGetValue<string>(meta.Name);
                                    if (!string.IsNullOrEmpty(email)) return email;
                                }
                            }
                        }
                    }

                    // Fallback to the plain field names; email stays null or empty if all three
                    // are blank.
                    foreach (string emailField in EmailFields)
                    {
                        email = d.TryGetValue<string>(emailField);
                        if (!string.IsNullOrEmpty(email)) break;
                    }
                }
            }
            return email;
        }

        #region IList
        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index.</param>
        protected override void SetItem(int index, IReference item)
        {
            // Each list mutation sets IsDirty; callers reset it after saving.
            this.IsDirty = true;
            base.SetItem(index, ConvertItem(item));
        }
        /// <summary>
        /// Inserts an element into the list at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index where the new item should be inserted.</param>
        /// <param name="item">The item to insert into the list.</param>
        protected override void InsertItem(int index, IReference item)
        {
            this.IsDirty = true;
            base.InsertItem(index, ConvertItem(item));
        }
        /// <summary>
        /// Removes the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        protected override void RemoveItem(int index)
        {
            this.IsDirty = true;
            base.RemoveItem(index);
        }
        /// <summary>
        /// Removes all elements from the list.
        /// </summary>
        protected override void ClearItems()
        {
            this.IsDirty = true;
            base.ClearItems();
        }
        #endregion

        /// <summary>
        /// Returns a String that represents the current Object.
        /// </summary>
        /// <returns>A String that represents the current Object</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IReference entity in this)
            {
                // Separator goes only between names, so an empty list gives an empty string.
                if (sb.Length > 0) 
                    sb.Append("; ");
                sb.Append(entity.PrimaryName);
            }
            return sb.ToString();
        }
	}
}
