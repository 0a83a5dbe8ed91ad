/*
 * Turns raw entities from a query into contact list items and merges duplicate contacts.
 * ExchangeContactEnumerable copies each entity's values into a new item from its repository and
 * yields only items the evaluator accepts. BaseContactListItem picks a one-character source icon
 * for display. ContactItemEnumerable compares neighbouring items and, for a pair the comparer
 * calls equal, keeps the one without an address-book record.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Controllers.Activity;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.AddressBook;

namespace MobileCrm.Controllers.Common
{
    public class ExchangeContactEnumerable : Data.AsyncWrappedEnumerable<Data.DynamicEntity>, System.Collections.Generic.IEnumerable<BaseContactListItem>
    {
        private Data.DynamicRepository m_repo;
        private Data.FetchXml.Evaluator m_eval;

        public ExchangeContactEnumerable(DynamicRepository repo, Evaluator eval, System.Collections.Generic.IEnumerable<DynamicEntity> query)
        : base(query)
        {
            m_repo = repo;
            m_eval = eval;
        }

        /// <summary>
        /// Returns the contact-item iterator, which fits the DynamicEntity signature because
        /// IEnumerator&lt;T&gt; is covariant and BaseContactListItem derives from DynamicEntity.
        /// </summary>
        public override System.Collections.Generic.IEnumerator<Data.DynamicEntity> GetEnumerator()
        {
            return ((IEnumerable<BaseContactListItem>)this).GetEnumerator();
        }
		
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<BaseContactListItem>)this).GetEnumerator();
        }
        System.Collections.Generic.IEnumerator<BaseContactListItem> IEnumerable<BaseContactListItem>.GetEnumerator()
        {
            foreach (var baseE in m_internal)
            {
                // Null entries are passed through as null without being checked by the evaluator.
                if (baseE == null) yield return null;
                else 
                {
                    var entity = baseE;
                    var item = (BaseContactListItem)m_repo.CreateNewInstance();
					
                    var props = entity.Repository.Properties;
                    // Values are copied by position, using the source entity's repository property
                    // names, so the source and target repositories need not share a layout.
                    for (int i = 0; i < props.Count; i++)
                    {
                        var val = entity[i];
                        item.TrySetValue(props[i].Name, val);
                    }

                    // Applied after the copy loop, so a non-empty fullname overwrites whatever the
                    // loop put in the primary field.
                    var fullname = entity.TryGetValue<string>("fullname");
                    if (!string.IsNullOrEmpty(fullname))
                    {
                        item.TrySetValue(item.Meta.PrimaryFieldName, fullname);
                    }

                    // Reset only after every value has been set.
                    item.IsDirty = false;
                    item.ExternalContact = ContactHelper.InitializeExternalFromContact(entity);
                    item.SourceType = entity.TryGetValue<int?>("renvaren_source");

                    // Filtering happens last, on the fully populated item.
                    if (m_eval.IsMatch(item))
                        yield return item;
                }
            }

            // Runs only when the loop finishes, so a consumer that stops enumerating early never
            // reaches it.
            OnQueryCompleted();
        }
    }
	
    public class ContactListItem : BaseContactListItem
    {
        public ContactListItem() : base("contact") { }
    }

    public abstract class BaseContactListItem : Data.DynamicEntity
    {
        public AddressBookRecord ExternalContact { get; set; }
        public string ExternalIcon
        {
            get
            {
                var icon = String.Empty;
                // SourceType takes priority: Google gets one symbol and any other value gets the
                // other, even when ExternalContact is also set.
                if (SourceType.HasValue)
                {
                    if (SourceType.Value == (int)Data.Integration.Source.Google)
                        icon = "Ⓖ";
                    else
                        icon = "Ⓔ";
                }
                else if (ExternalContact != null)
                    icon = "☎";
                else
                    icon = SourceLabel;
                return icon;
            }
        }
        public int? SourceType { get; set; }
		
        protected BaseContactListItem(string entityName) : base(entityName) { }
    }
	
    public class ContactItemEnumerable : AsyncFilterEnumerable<BaseContactListItem>
    {
        private System.Collections.Generic.IComparer<BaseContactListItem> m_comparer;
		
        public ContactItemEnumerable(System.Collections.Generic.IEnumerable<BaseContactListItem> query, System.Collections.Generic.IComparer<BaseContactListItem> comparer) : base(query)
        {
            m_comparer = comparer;
        }
        /// <summary>
        /// When the comparer reports a tie, prev is kept unless it has an ExternalContact, in which
        /// case next is kept; otherwise it returns null.
        /// </summary>
        protected override BaseContactListItem Filter(BaseContactListItem prev, BaseContactListItem next)
        {
            if (m_comparer.Compare(prev, next) == 0)
            {
                if (prev.ExternalContact == null)
                    return prev;
                return next;
            }
            return null;
        }
    }
}
