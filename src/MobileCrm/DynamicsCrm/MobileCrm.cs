/*
 * Converts between typed .NET values and the CRM web-service property XML objects, so one record
 * can be built, serialized and read back without fixed fields. DynamicEntity keeps two views of
 * its properties: the Properties array that XmlSerializer reads and writes, and a List built
 * lazily from it on first access. Add, Remove and the readers work on the List, and Update copies
 * the List back into Properties, so Update must run after edits and before serializing. Enumerate,
 * GetName and GetValue read the backing list directly, so List, Count, Add or Remove must have
 * been used first. Property is the abstract base for every typed property, and CrmFloat and
 * activityparty are plain serializable data holders.
 */
namespace MobileCrm.DynamicsCrm {
    using System.Linq;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// An entity whose attributes are a free list of named, typed Property objects rather than
    /// fixed fields, serialized in the 2006 web-service namespace.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/WebServices")]
    public class DynamicEntity : BusinessEntity, MobileCrm.Data.WebService.ICrmWritableEntity {
        
        /// <summary>
        /// The array seen by XmlSerializer; after edits through List it stays stale until Update is
        /// called.
        /// </summary>
        private Property[] propertiesField;
        
        private string nameField;

        /// <summary>
        /// The working list, copied from Properties on first access; setting Properties later does
        /// not reset it, so the two can differ.
        /// </summary>
        private System.Collections.Generic.List<Property> m_list;

        public Property[] Properties {
            get {
                return this.propertiesField;
            }
            set {
                this.propertiesField = value;
            }
        }
        
        /// <summary>
        /// Written as an XML attribute holding the entity's logical name, such as the
        /// "activityparty" used for nested parties in Add.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public DynamicEntity() 
        {
        }

        public DynamicEntity(string logicalName)
        {
            Name = logicalName;
        }

        /// <summary>
        /// Built once: if Properties holds three entries, the first get copies them into a new list
        /// and later gets return that same list. XmlIgnore keeps the serializer from writing the
        /// properties a second time.
        /// </summary>
        [XmlIgnore]
        public System.Collections.Generic.List<Property> List
        {
            get
            {
                if (m_list == null)
                {
                    m_list = new System.Collections.Generic.List<Property>();
                    if (Properties != null)
                        m_list.AddRange(Properties);
                }
                return m_list;
            }
        }

        /// <summary>
        /// Takes a snapshot array, so any later change to List needs another Update before it
        /// reaches the serialized form.
        /// </summary>
        public void Update()
        {
            Properties = List.ToArray();
        }

        /// <summary>
        /// Reading Count also creates the list, which is enough to make Enumerate and GetValue
        /// usable.
        /// </summary>
        [XmlIgnore]
        public int Count
        {
            get
            {
                return List.Count;
            }
        }

        /// <summary>
        /// Removes every entry with that exact name, duplicates included, using ordinal,
        /// case-sensitive string equality. It returns true when at least one entry was removed.
        /// Properties is unchanged until Update.
        /// </summary>
        public bool Remove(string name)
        {
            return List.RemoveAll(delegate(Property p) { return p.Name == name; }) > 0;
        }

        /// <summary>
        /// Fills a lookup-style value from an IReference. A null reference or an empty Guid marks
        /// the value as null and also sets IsNullSpecified so the IsNull attribute is written. A
        /// non-empty id without an entity name returns false, so the caller drops the property. A
        /// value that is not an IReference fails the cast with InvalidCastException.
        /// </summary>
        static bool WriteReference(CrmReference prop, object value)
        {
            var reference = (Data.IReference)value;
            if (reference == null || reference.Id == System.Guid.Empty)
                prop.IsNull = prop.IsNullSpecified = true;
            else
            {
                var entityName = reference.EntityName;
                if (string.IsNullOrEmpty(entityName))
                    return false;
                prop.type = entityName;
                prop.Value = reference.Id;
            }

            return true;
        }


        /// <summary>
        /// Maps a CrmType to the matching Property subclass, fills it from propValue and appends it
        /// to List under the given name. Existing entries are not checked, so adding a name twice
        /// leaves two entries. The casts unbox, so the boxed type must match exactly: a boxed int
        /// passed as Float throws InvalidCastException, because the (double) unboxing needs a
        /// double. The property is skipped on a null key, a reference with no entity name, or an
        /// unknown type.
        /// </summary>
        public void Add(string name, Renvaren.Common.CrmType propType, object propValue)
        {
            var list = List;
            Property prop = null;

            // Most branches keep a null as a wrapper with IsNull set rather than omitting the
            // property.
            bool isnull = propValue == null;

            switch (propType)
            {
                // A key cannot be null, so a null id adds nothing.
                case Renvaren.Common.CrmType.UniqueIdentifier:
                    if (isnull)
                        return;
                    var id = (System.Guid)propValue;
                    var kp = new KeyProperty
                    {
                        Value = new Key()
                        {
                            Value = id
                        }
                    };
                    prop = kp;
                    break;
                case Renvaren.Common.CrmType.String:
                case Renvaren.Common.CrmType.EntityName:
                    // A null or non-string value becomes an empty string, so a string property
                    // never carries null.
                    var sprop = new StringProperty() { Value = propValue as string ?? string.Empty };
                    prop = sprop;
                    break;
                case Renvaren.Common.CrmType.Boolean:
                    var bv = new CrmBooleanProperty() { Value = new CrmBoolean() };
                    prop = bv;
                    if (isnull)
                        bv.Value.IsNull = bv.Value.IsNullSpecified = true;
                    else
                        bv.Value.Value = (bool)propValue;
                    break;
                case Renvaren.Common.CrmType.Float:
                    var fv = new CrmFloatProperty() { Value = new CrmFloat() };
                    prop = fv;
                    if (isnull)
                        fv.Value.IsNull = fv.Value.IsNullSpecified = true;
                    else
                        fv.Value.Value = (double)propValue;
                    break;
                case Renvaren.Common.CrmType.Decimal:
                    var dv = new CrmDecimalProperty() { Value = new CrmDecimal() };
                    prop = dv;
                    if (isnull)
                        dv.Value.IsNull = dv.Value.IsNullSpecified = true;
                    else
                        dv.Value.Value = (decimal)propValue;
                    break;
                // Money unboxes a decimal, the same as Decimal.
                case Renvaren.Common.CrmType.Money:
                    var cv = new CrmMoneyProperty() { Value = new CrmMoney() };
                    prop = cv;
                    if (isnull)
                        cv.Value.IsNull = cv.Value.IsNullSpecified = true;
                    else
                        cv.Value.Value = (decimal)propValue;
                    break;
                // Integer and Picklist both expect a boxed int.
                case Renvaren.Common.CrmType.Integer:
                    var iv = new CrmNumberProperty() { Value = new CrmNumber() };
                    prop = iv;
                    if (isnull)
                        iv.Value.IsNull = iv.Value.IsNullSpecified = true;
                    else
                        iv.Value.Value = (int)propValue;
                    break;
                case Renvaren.Common.CrmType.Picklist:
                    var sv = new PicklistProperty() { Value = new Picklist() };
                    prop = sv;
                    if (isnull)
                        sv.Value.IsNull = sv.Value.IsNullSpecified = true;
                    else
                        sv.Value.Value = (int)propValue;
                    break;
                case Renvaren.Common.CrmType.DateTime:
                    var dtv = new CrmDateTimeProperty() { Value = new CrmDateTime() };
                    prop = dtv;

                    if (isnull)
                        dtv.Value.IsNull = dtv.Value.IsNullSpecified = true;
                    else
                    {
                        // The value is converted to UTC first: a Local 10:00 in a UTC+2 zone
                        // becomes 08:00. Under .NET rules, a value of Unspecified kind is treated
                        // as local here.
                        var utcTime = ((System.DateTime)propValue).ToUniversalTime();
                        dtv.Value.Value = Data.WebService.ICrmServiceHelper.SerializeTime(utcTime);
                    }
                    break;
                case Renvaren.Common.CrmType.Lookup:
                    var lookup = new LookupProperty() { Value = new Lookup() };
                    prop = lookup;
                    // When the reference has an id but no entity name, the whole property is
                    // skipped.
                    if (WriteReference(lookup.Value, propValue) == false)
                        return;
                    break;
                case Renvaren.Common.CrmType.Customer:
                    var customer = new CustomerProperty() { Value = new Customer() };
                    prop = customer;
                    if (WriteReference(customer.Value, propValue) == false)
                        return;
                    break;
                case Renvaren.Common.CrmType.PartyList:
                    // The value must be an IList of IReference. Each reference becomes a nested
                    // "activityparty" DynamicEntity.
                    var referencs = (System.Collections.Generic.IList<Data.IReference>)propValue;
                    var aparties = new System.Collections.Generic.List<DynamicEntity>();
                    foreach (var r in referencs)
                    {
                        var ap = r as Data.ActivityParty;

                        // Each party starts with one property slot, which may stay null.
                        bool isDirect = false;
                        var nodes = new Property[1];

                        // Only ActivityParty references carry the direct-party flag and the
                        // address used; plain references count as non-direct with no address.
                        if (ap != null)
                        {
                            isDirect = ap.IsDirectParty;
                            if (!string.IsNullOrEmpty(ap.AddressUsed))
                                nodes[0] = new StringProperty("addressused", ap.AddressUsed);
                        }

                        // Non-direct parties get a partyid lookup in the last slot. The
                        // combinations work out as: address and non-direct gives [addressused,
                        // partyid]; non-direct only gives [partyid]; address and direct gives
                        // [addressused]; direct with no address gives [null].
                        if (!isDirect)
                        {
                            if (nodes[0] != null)
                                System.Array.Resize(ref nodes, 2);

                            nodes[nodes.Length - 1] = new LookupProperty()
                            {
                                Name = "partyid",
                                Value = new Lookup() { type = r.EntityName, Value = r.Id }
                            };
                        }
                        // Properties is set directly on the nested entity, and its List is only
                        // built when GetValue later reads it.
                        var aeoad = new DynamicEntity("activityparty");
                        aeoad.Properties = nodes;
                        aparties.Add(aeoad);
                    }
                    // Parties keep the order of the input list.
                    prop = new DynamicEntityArrayProperty()
                    {
                        Value = aparties.ToArray()
                    };
                    break;
                default:
                    // An unknown type is reported through the Trace listeners, and the method then
                    // returns without adding anything.
                    global::System.Diagnostics.Trace.Assert(false, "Unknown property type.");
                    return;
            }

            // The name is set here once for every branch, because each branch builds its property
            // without one.
            prop.Name = name;
            list.Add(prop);
        }

        /// <summary>
        /// A lazy iterator over the backing list that yields name and value pairs in list order.
        /// Count is read on each step, so changing the list while enumerating changes what is
        /// yielded.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> Enumerate()
        {
            for (int i = 0; i < m_list.Count; i++)
            {
                var value = GetValue(i);
                yield return new System.Collections.Generic.KeyValuePair<string, object>(m_list[i].Name, value);
            }
        }

        /// <summary>
        /// An index outside the list throws ArgumentOutOfRangeException from the List indexer.
        /// </summary>
        public string GetName(int index)
        {
            return m_list[index].Name;
        }

        /// <summary>
        /// The reverse of Add: the type tests run in a fixed order, the first match supplies the
        /// value, and a property matching none of them yields null. A date string is parsed with
        /// DateTime.Parse and passed to DateTimeExt.SpecifyKind with DateTimeKind.Utc, and a null
        /// date string gives null.
        /// </summary>
        public object GetValue(int index)
        {
            var prop = m_list[index];
            object value = null;

            if (prop is KeyProperty)
                value = ((KeyProperty)prop).Value.Value;
            else if (prop is StringProperty)
                value = ((StringProperty)prop).Value;
            else if (prop is CrmBooleanProperty)
                value = ((CrmBooleanProperty)prop).Value.Value;
            else if (prop is CrmDateTimeProperty)
                value = ((CrmDateTimeProperty)prop).Value.Value == null ? null : (object)Renvaren.Data.DateTimeExt.SpecifyKind(System.DateTime.Parse(((CrmDateTimeProperty)prop).Value.Value), System.DateTimeKind.Utc);
            else if (prop is PicklistProperty)
                value = ((PicklistProperty)prop).Value.Value;
            else if (prop is CrmFloatProperty)
                value = ((CrmFloatProperty)prop).Value.Value;
            else if (prop is CrmDecimalProperty)
                value = ((CrmDecimalProperty)prop).Value.Value;
            else if (prop is CrmMoneyProperty)
                value = ((CrmMoneyProperty)prop).Value.Value;
            else if (prop is CrmNumberProperty)
                value = ((CrmNumberProperty)prop).Value.Value;
            else if (prop is UniqueIdentifierProperty)
                value = ((UniqueIdentifierProperty)prop).Value.Value;
            else if (prop is EntityNameReferenceProperty)
                value = ((EntityNameReferenceProperty)prop).Value.Value;
            else if (prop is LookupProperty)
            {
                // The lookup's id and entity type go into a Reference, and the other two arguments
                // are passed as null and false.
                var lookup = ((LookupProperty)prop).Value;
                value = new Data.Reference(lookup.Value, lookup.type, null, false);
            }
            else if (prop is CustomerProperty)
            {
                var customer = ((CustomerProperty)prop).Value;
                value = new Data.Reference(customer.Value, customer.type, null, false);
            }
            else if (prop is DynamicEntityArrayProperty)
            {
                // For each nested party, only the first non-null "partyid" lookup is read. The
                // null test is needed because Add can leave an empty slot for direct parties.
                // Parties without partyid are dropped: three parties written with one direct party
                // read back as two references.
                var list = new System.Collections.Generic.List<Data.IReference>();
                foreach (var party in ((DynamicEntityArrayProperty)prop).Value)
                {
                    var p = party.List.FirstOrDefault(delegate(Property x) { return x != null && x.Name == "partyid"; }) as LookupProperty;
                    if (p != null)
                    {
                        var r = p.Value;
                        list.Add(new Data.Reference(r.Value, r.type, null, false));
                    }
                }
                value = list;
            }

            return value;
        }

        public void SetLoadedVersion(string name, object value)
        {
        }

        /// <summary>
        /// XmlIgnore keeps this dictionary out of the serialized entity.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.Dictionary<string, object> ExtendedStatusInfo { get; set; }
    }
    
    // The XmlInclude list lets XmlSerializer read and write each listed subclass wherever a
    // Property is declared, tagging it with its type. A new subclass needs its own XmlInclude here
    // to serialize.
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(UniqueIdentifierProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(StringProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(StatusProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(StateProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(PicklistProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(OwnerProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(LookupProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(KeyProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(EntityNameReferenceProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DynamicEntityArrayProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CustomerProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmNumberProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmMoneyProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmFloatProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmDecimalProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmDateTimeProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CrmBooleanProperty))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/WebServices")]
    public abstract class Property {
        
        private string nameField;
        
        // Serialized as an attribute on each property element; GetValue, Remove and the party
        // lookup all match on it.
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        public Property()
        {
        }

        public Property(string propertyName)
        {
            Name = propertyName;
        }
    }

    /// <summary>
    /// A nullable double in the CRM format. The number is element text, IsNull is an attribute, and
    /// IsNullSpecified follows XmlSerializer's Specified naming rule to decide whether IsNull is
    /// written, which is why Add sets both.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2006/WebServices")]
    public class CrmFloat {
        
        private bool isNullField;
        
        private bool isNullFieldSpecified;
        
        /// <summary>
        /// An optional attribute that Add never sets.
        /// </summary>
        private string formattedvalueField;
        
        private double valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool IsNull {
            get {
                return this.isNullField;
            }
            set {
                this.isNullField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsNullSpecified {
            get {
                return this.isNullFieldSpecified;
            }
            set {
                this.isNullFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string formattedvalue {
            get {
                return this.formattedvalueField;
            }
            set {
                this.formattedvalueField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public double Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }

        public CrmFloat() { }
    }

    /// <summary>
    /// A fixed-field activity party type in the 2007 namespace. The dynamic parties built by Add
    /// carry only two of its fields, addressused and partyid.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public class activityparty : BusinessEntity {
        
        private Lookup activityidField;
        
        private Key activitypartyidField;
        
        private string addressusedField;
        
        private CrmBoolean donotemailField;
        
        private CrmBoolean donotfaxField;
        
        private CrmBoolean donotphoneField;
        
        private CrmBoolean donotpostalmailField;
        
        private CrmFloat effortField;
        
        private string exchangeentryidField;
        
        private Picklist participationtypemaskField;
        
        /// <summary>
        /// The field matched by name as "partyid" when GetValue reads parties in their dynamic
        /// form.
        /// </summary>
        private Lookup partyidField;
        
        private Lookup resourcespecidField;
        
        private CrmDateTime scheduledendField;
        
        private CrmDateTime scheduledstartField;
        
        public Lookup activityid {
            get {
                return this.activityidField;
            }
            set {
                this.activityidField = value;
            }
        }
        
        public Key activitypartyid {
            get {
                return this.activitypartyidField;
            }
            set {
                this.activitypartyidField = value;
            }
        }
        
        public string addressused {
            get {
                return this.addressusedField;
            }
            set {
                this.addressusedField = value;
            }
        }
        
        public CrmBoolean donotemail {
            get {
                return this.donotemailField;
            }
            set {
                this.donotemailField = value;
            }
        }
        
        public CrmBoolean donotfax {
            get {
                return this.donotfaxField;
            }
            set {
                this.donotfaxField = value;
            }
        }
        
        public CrmBoolean donotphone {
            get {
                return this.donotphoneField;
            }
            set {
                this.donotphoneField = value;
            }
        }
        
        public CrmBoolean donotpostalmail {
            get {
                return this.donotpostalmailField;
            }
            set {
                this.donotpostalmailField = value;
            }
        }
        
        public CrmFloat effort {
            get {
                return this.effortField;
            }
            set {
                this.effortField = value;
            }
        }
        
        public string exchangeentryid {
            get {
                return this.exchangeentryidField;
            }
            set {
                this.exchangeentryidField = value;
            }
        }
        
        public Picklist participationtypemask {
            get {
                return this.participationtypemaskField;
            }
            set {
                this.participationtypemaskField = value;
            }
        }
        
        public Lookup partyid {
            get {
                return this.partyidField;
            }
            set {
                this.partyidField = value;
            }
        }
        
        public Lookup resourcespecid {
            get {
                return this.resourcespecidField;
            }
            set {
                this.resourcespecidField = value;
            }
        }
        
        public CrmDateTime scheduledend {
            get {
                return this.scheduledendField;
            }
            set {
                this.scheduledendField = value;
            }
        }
        
        public CrmDateTime scheduledstart {
            get {
                return this.scheduledstartField;
            }
            set {
                this.scheduledstartField = value;
            }
        }

        public activityparty() { }
    }
}
