/*
 * Models a fetch query as an XML-serializable tree: a Fetch root holds one Entity, which carries
 * attributes, orders, a filter and nested LinkEntity joins that are entities themselves. Most
 * editing operations (search text, macros, merging, ordering, distinct detection) start at the
 * root entity and recurse through Links, so one call on the root affects the whole join tree.
 * Fetch converts to and from XML through the generated XmlSerializationWriterFetch and
 * XmlSerializationReaderFetch classes, and it exposes JavaScript callbacks that parse JSON or XML
 * and run the query either through the online request queue or synchronously against the local
 * repository. PicklistFetchAdjuster walks every condition in the tree and passes each one, with
 * the entity it refers to, to FetchXmlToSql.PicklistLikeQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MobileCrm.Data.FetchXml
{
    /// <summary>
    /// Entity element of a fetch, used both as the root entity and as the base of LinkEntity, so
    /// every member here also works on each joined entity.
    /// </summary>
    public class Entity
    {
        private string m_name;
        /// <summary>
        /// Cached metadata, resolved lazily by Meta or TryGetPrimaryKeyName and kept consistent
        /// with m_name by both property setters.
        /// </summary>
        private MetaEntity m_meta;
        /// <summary>
        /// Stays null until the Filter getter is read, which lets HasEmptyFilter and
        /// ApplySearchText tell whether a filter was ever set without creating one.
        /// </summary>
        private Filter m_filter;

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                // Dropping stale metadata makes the next Meta read resolve it again for the new
                // name; for example, Meta for "account" followed by Name = "contact" clears
                // m_meta.
                if (m_meta != null && m_meta.Name != value)
                    m_meta = null;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("attribute")]
        public List<Attribute> Attributes { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public MetaEntity Meta
        {
            // The lazy lookup assigns through the Meta setter, so m_name is replaced by the
            // resolved metadata's Name and the two stay in step.
            get { return m_meta ?? (Meta = Metadata.FindEntity(Name, true)); }
            set
            {
                m_meta = value;
                // Assigning null leaves the current name unchanged.
                if (m_meta != null)
                    m_name = m_meta.Name;
            }
        }

        /// <summary>
        /// If attribute already existed, just updates its lazy flag and returns it
        /// </summary>
        public Attribute AddAttribute(string attribute, bool isLazy = false)
        {
            // Names are matched case-insensitively, so AddAttribute("Name") returns an existing
            // "name" entry instead of adding a second one; a newly created list needs no search.
            Attribute ret = null;
            if (Attributes == null)
                Attributes = new List<Attribute>();
            else
                ret = Attributes.FirstOrDefault(a => string.Compare(a.Name, attribute, StringComparison.OrdinalIgnoreCase) == 0);

            if (ret == null)
            {
                ret = new Attribute { Name = attribute };
                Attributes.Add(ret);
            }
            // The lazy flag is overwritten even for an existing attribute, so the most recent call
            // decides it.
            ret.LazyLookup = isLazy;
            return ret;
        }

        public void AddLateAttribute(string attribute)
        {
            // The count comparison tells whether AddAttribute appended a new entry; only a newly
            // created attribute is marked IsLate, while an existing one keeps its IsLate value but
            // still gets LazyLookup set to true.
            int oldAttCount = Attributes != null ? Attributes.Count : 0;
            var att = AddAttribute(attribute, true);
            if (oldAttCount < Attributes.Count)
                att.IsLate = true;
        }

        /// <summary>
        /// Appends one attribute per metadata property that passes the filter (all of them when
        /// filter is null) without checking for duplicates, so calling it twice lists every
        /// property twice.
        /// </summary>
        public void AddAttributes(MetaEntity meta, Func<MetaProperty, bool> filter, bool isLazy = true)
        {
            if (Attributes == null)
                Attributes = new List<Attribute>();
            foreach (var property in meta.Properties)
            {
                if (filter == null || filter(property))
                    Attributes.Add(new Attribute { Name = property.Name, MetaProperty = property, LazyLookup = isLazy });
            }
        }

        public void AddAttributes()
        {
            // Reading Meta here triggers the lazy metadata lookup when none is cached.
            AddAttributes(Meta, null, true);
        }

        /// <summary>
        /// Unlike AddAttribute, names are matched with case-sensitive ordinal comparison; names
        /// that match no attribute are ignored, and nothing happens while Attributes is null.
        /// </summary>
        public void SetLookupLazy(bool lazy, params string[] names)
        {
            if (Attributes != null)
            {
                foreach (var att in Attributes)
                {
                    string attName = att.Name;
                    foreach (string name in names)
                    {
                        if (string.Compare(attName, name, StringComparison.Ordinal) == 0)
                        {
                            att.LazyLookup = lazy;
                            break;
                        }
                    }
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("order", typeof(Order))]
        public List<Order> Orders { get; set; }

        public void OrderBy(string attribute, bool descending = false)
        {
            if (Orders == null)
                Orders = new List<Order>();
            // New orders are appended after any existing ones, which are kept.
            Orders.Add(new Order { Attribute = attribute, IsDescending = descending });
        }

        [System.Xml.Serialization.XmlElementAttribute("filter", typeof(Filter))]
        public Filter Filter
        {
            get
            {
                // The getter never returns null: its first read creates an empty "and" filter and
                // stores it.
                if (m_filter == null)
                    m_filter = new Filter { Operator = "and" };
                return m_filter;
            }
            set { m_filter = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool HasEmptyFilter
        {
            // Reads the field rather than the Filter property so that checking emptiness does not
            // create a filter.
            get { return m_filter == null || m_filter.IsEmpty; }
        }

        /// <summary>
        /// Checks whether fetch xml contains any conditions with time-dependent values
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsTimeDependent
        {
            get
            {
                // Checks this entity's own filter, then asks each link, which runs this same
                // property and so descends through the whole join tree.
                if (m_filter != null && m_filter.IsTimeDependent)
                    return true;
                if (Links != null)
                {
                    foreach (var link in Links)
                    {
                        if (link.IsTimeDependent)
                            return true;
                    }
                }
                return false;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("link-entity", typeof(LinkEntity))]
        public List<LinkEntity> Links
        {
            get;
            set;
        }

        public LinkEntity AddLink(string target, string from, string to, string linkType = "inner")
        {
            // This overload always reuses a matching link when it can.
            return AddLink(target, from, to, linkType, true);
        }

        /// <summary>
        /// When reuse is set, an existing link counts as a match if its target, from and to match
        /// case-insensitively. It is returned unless an inner link is requested and the existing
        /// one is outer: an existing outer link plus a request for inner adds a new inner link,
        /// while an existing inner link plus a request for outer returns the inner one. With reuse
        /// false, a new link is always appended.
        /// </summary>
        public LinkEntity AddLink(string target, string from, string to, string linkType, bool reuse)
        {
            LinkEntity link;
            if (Links != null)
            {
                if (reuse)
                {
                    foreach (LinkEntity l in Links)
                    {
                        if (string.Compare(l.Name, target, StringComparison.OrdinalIgnoreCase) == 0 &&
                            string.Compare(l.From, from, StringComparison.OrdinalIgnoreCase) == 0 &&
                            string.Compare(l.To, to, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (linkType != "inner" || l.LinkType != "outer")
                                return l;
                        }
                    }
                }
            }
            else
                Links = new List<LinkEntity>();
            link = new LinkEntity { Name = target, From = from, To = to, LinkType = linkType };
            Links.Add(link);
            return link;
        }
        /// <summary>
        /// Uses the same matching rule as AddLink with reuse, but returns null instead of creating
        /// a link.
        /// </summary>
        public LinkEntity FindLink(string target, string from, string to, string linkType)
        {
            if (Links != null)
            {
                foreach (LinkEntity l in Links)
                {
                    if (string.Compare(l.Name, target, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(l.From, from, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(l.To, to, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (linkType != "inner" || l.LinkType != "outer")
                            return l;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches level by level: it first checks the direct links' Name or Alias with
        /// case-sensitive equality, and only then recurses into each link in order. It never
        /// matches this entity itself and returns null when nothing is found.
        /// </summary>
        public LinkEntity FindLinkByAliasRecursive(string nameOrAlias)
        {
            var links = Links;
            if (links != null)
            {
                foreach (var link in links)
                {
                    if (link.Name == nameOrAlias || link.Alias == nameOrAlias)
                        return link;
                }

                foreach (var link in links)
                {
                    var res = link.FindLinkByAliasRecursive(nameOrAlias);
                    if (res != null) 
                        return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches in the same order as FindLinkByAliasRecursive; the label is looked up with the
        /// name of the entity that owns the matching link and that link's To attribute.
        /// </summary>
        public string BuildLinkAttributeLabel(string nameOrAlias)
        {
            var links = Links;
            if (links != null)
            {
                foreach (var link in links)
                {
                    if (link.Name == nameOrAlias || link.Alias == nameOrAlias)
                        return Localization.Get(Name, link.To);
                }

                foreach (var link in links)
                {
                    var res = link.BuildLinkAttributeLabel(nameOrAlias);
                    if (res != null)
                        return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Merges e2's filter and joins into this entity, and e2 is changed on the way: its
        /// conditions' EntityName values get the prefix.
        /// </summary>
        public void MergeFilter(Entity e2)
        {
            string linkAliasPrefix = "merged_";
            Filter f2 = e2.Filter;
            // Conditions that reference a link alias are renamed in step with the link aliases
            // below; for example, condition entity "a1" becomes "merged_a1", matching link alias
            // "a1" renamed to "merged_a1".
            AddPrefixForConditionAlias(f2, linkAliasPrefix);
            // The current filter and e2's filter become the two children of a new filter that
            // replaces the current one.
            Filter = new Filter
            {
                Filters = new List<Filter>(2) { Filter, f2 },
            };

            if (e2.Links != null)
            {
                foreach (var l in e2.Links)
                {
                    // Links from e2 are always appended, never reused, so joins that e2's
                    // conditions refer to are not confused with existing ones.
                    var ll = AddLink(l.Name, l.From, l.To, l.LinkType, false);
                    if (!string.IsNullOrEmpty(l.Alias))
                    {
                        string newLinkAlias = linkAliasPrefix + l.Alias;
                        ll.Alias = newLinkAlias;
                    }
                    // The recursive merge wraps the new link's empty filter together with the
                    // source link's filter and copies that link's own sub-links with prefixed
                    // aliases.
                    ll.MergeFilter(l);
                }
            }
        }

        /// <summary>
        /// Walks conditions and nested filters recursively; conditions with an empty EntityName
        /// refer to the owning entity and keep their value.
        /// </summary>
        private static void AddPrefixForConditionAlias(Filter f, string prefix)
        {
            if (f.Conditions != null)
            {
                foreach (var c in f.Conditions)
                {
                    if (!string.IsNullOrEmpty(c.EntityName))
                    {
                        c.EntityName = prefix + c.EntityName;
                    }
                }
            }
            if (f.Filters != null)
            {
                foreach (var cf in f.Filters)
                {
                    AddPrefixForConditionAlias(cf, prefix);
                }
            }
        }

        /// <summary>
        /// Deep-copies attributes, filter, links and orders through their Clone methods, while the
        /// metadata object is shared by reference.
        /// </summary>
        public Entity Clone()
        {
            var clone = new Entity();
            Clone(clone);
            return clone;
        }

        protected void Clone(Entity clone)
        {
            // The metadata is set before Name, and since the names are equal the Name setter keeps
            // it instead of clearing it.
            clone.m_meta = m_meta;
            clone.Name = Name;
            if (Attributes != null)
            {
                clone.Attributes = (from a in Attributes
                                    select a.Clone()).ToList();
            }

            // Reading this.Filter creates an empty filter on the source when it had none, so both
            // the source and the clone end up with one.
            clone.Filter = this.Filter.Clone();
            if (Links != null)
            {
                // Each element is typed as LinkEntity, so this calls LinkEntity.Clone, which keeps
                // From, To, LinkType and Alias.
                clone.Links = (from l in Links
                               select l.Clone()).ToList();
            }

            if (Orders != null)
            {
                clone.Orders = (from l in Orders
                                select l.Clone()).ToList();
            }
        }

        /// <summary>
        /// True when the query can return fewer rows than the entity holds: its filter has
        /// conditions, or a link is not outer (a link with a null LinkType counts as not outer).
        /// Reading Filter here creates an empty one if none existed.
        /// </summary>
        public bool IsSubset
        {
            get
            {
                return
                    !Filter.IsEmpty || 
                    (Links != null && Links.Any(l => l.LinkType != "outer"));
            }
        }

        /// <summary>
        /// Returns whether this entity's filter or any link's filter accepted the search text; this
        /// entity's own filter is only searched when one was already set.
        /// </summary>
        public bool ApplySearchText(string text)
        {
            bool found = false;
            if (m_filter != null)
            {
                List<string> words;
                if (SplitSearchText(ref text, out words))
                {
                    Filter filter = null;
                    // Reading the search filter before the first word is applied lets each further
                    // word and the full text be applied to fresh copies.
                    var a_primarySearchAttributeFilter = m_filter.DuplicateSearchFilter();
                    if (a_primarySearchAttributeFilter != null)
                        filter = m_filter.Clone();
                        
                    // For multi-word input the original filter receives the first word; when no
                    // search filter can be duplicated, the remaining words are not applied.
                    found = m_filter.ApplySearchText(words[0]);
                    if (a_primarySearchAttributeFilter != null)
                    {
                        var orFilter = new Filter();
                        orFilter.Filters = new List<Filter>();
                        orFilter.Filters.Add(m_filter);
                        for (int i = 1; i < words.Count; i++)
                        {
                            var ff = a_primarySearchAttributeFilter.Clone();
                            ff.ApplySearchText(words[i]);
                            orFilter.Filters.Add(ff);
                        }
                        // For input `john smith` the result is or(copy searched for "john smith",
                        // group(original searched for "john", search-filter copy searched for
                        // "smith")), wrapped in a new top-level filter.
                        filter.ApplySearchText(text);
                        var orandFilter = new Filter() { Operator = "or" };
                        orandFilter.Filters = new List<Filter>();
                        orandFilter.Filters.Add(filter);
                        orandFilter.Filters.Add(orFilter);
                        m_filter = new Filter()
                        {
                            Filters = new List<Filter>() { orandFilter }
                        };
                    }
                }
                else
                    found = m_filter.ApplySearchText(text);
            }
            if (Links != null)
            {
                // Links receive the original text for multi-word input and the unquoted word
                // otherwise; their results are ORed into found.
                foreach (var l in Links)
                    found |= l.ApplySearchText(text);
            }
            return found;
        }

        /// <summary>
        /// Splits on spaces outside double quotes, with quoted phrases kept as single words; for
        /// example, `ab "c d" e` gives ["ab", "c d", "e"]. Returns true only for two or more words;
        /// for exactly one word text is replaced by it, and for none (only spaces, or `""`) text is
        /// left unchanged.
        /// </summary>
        private bool SplitSearchText(ref string text, out List<string> words)
        {
            words = null;
            if (!string.IsNullOrEmpty(text))
            {
                StringBuilder sb = new StringBuilder();
                int quotes = -1;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (quotes < 0 && c == ' ')
                    {
                        if (sb.Length > 0)
                            AddWord(sb, ref words);
                        continue;
                    }
                    if (c == '\"')
                    {
                        if (quotes < 0)
                        {
                            // The opening quote is kept in the builder so that AddWord can
                            // recognise and strip it, and so that the builder is never empty when
                            // a closing quote calls AddWord.
                            quotes = i;
                            sb.Append(c);
                        }
                        else
                        {
                            // A closing quote ends the word even without a following space, and
                            // the quote itself is not appended.
                            AddWord(sb, ref words);
                            quotes = -1;
                        }
                    }
                    else
                        sb.Append(c);
                }
                // Flushes the last word, which also covers an unclosed quote such as `"abc`, which
                // becomes "abc".
                if (sb.Length > 0)
                    AddWord(sb, ref words);
                if (words != null)
                {
                    if (words.Count > 1)
                        return true;
                    if (words.Count > 0)
                        text = words[0];
                }
            }
            return false;
        }

        /// <summary>
        /// Requires a non-empty builder because it reads sb[0]; it strips one leading quote, skips
        /// words that end up empty, and always clears the builder for the next word.
        /// </summary>
        private void AddWord(StringBuilder sb, ref List<string> words)
        {
            if (sb[0] == '\"')
                sb.Remove(0, 1);
            if (sb.Length > 0)
            {
                if (words == null)
                    words = new List<string>();
                words.Add(sb.ToString());
            }
            sb.Length = 0;
        }

        public void ApplyMacros(DynamicEntity related)
        {
            // The macro name "self" resolves to the related record's Id; any other name is read as
            // a property value of that record.
            Func<string, object> resolveMacro = (propertyName) => 
                {
                    if (propertyName == "self")
                        return related.Id;
                    return related.TryGetValue<object>(propertyName);
                };
            ApplyMacros(resolveMacro);
        }

        public void ApplyMacros(Func<string, object> resolveMacro)
        {
            // Reading Filter creates an empty filter when none exists; each link then runs the
            // same method and recurses into its own links.
            ApplyMacros(Filter, resolveMacro);

            if (Links != null)
            {
                foreach (var l in Links)
                {
                    l.ApplyMacros(resolveMacro);
                }
            }
        }

        /// <summary>
        /// Visits every condition in this filter and all nested filters, depth first.
        /// </summary>
        private static void ApplyMacros(Filter filter, Func<string, object> resolveMacro)
        {
            if (filter.Conditions != null)
            {
                foreach (var c in filter.Conditions)
                {
                    UpdateValue(c, resolveMacro);
                }
            }
            if (filter.Filters != null)
            {
                foreach (var f in filter.Filters)
                {
                    ApplyMacros(f, resolveMacro);
                }
            }
        }

        /// <summary>
        /// Only string values are scanned, and only for the first "{{" and the first "}}" after it,
        /// so at most one macro per value is replaced.
        /// </summary>
        private static void UpdateValue(Condition c, Func<string, object> resolveMacro)
        {
            if (c.Value != null)
            {
                var text = c.Value as string;
                if (text != null)
                {
                    int ix = text.IndexOf("{{", StringComparison.Ordinal);
                    int lx = text.IndexOf("}}", StringComparison.Ordinal);
                    if (ix >= 0 && lx > ix)
                    {
                        string name = text.Substring(ix + 2, lx - ix - 2);
                        object value = resolveMacro(name);
                        if (value != null)
                        {
                            // References are reduced to their Id before they are used or
                            // formatted.
                            var id = value as IReference;
                            if (id != null)
                                value = id.Id;
                            // When the macro fills the whole string the resolved object is stored
                            // as is, keeping its type; otherwise it is spliced into the text with
                            // ToString, so "x{{name}}%" with name "Smith" gives "xSmith%".
                            if (ix > 0 || lx + 2 != text.Length)
                            {
                                StringBuilder sb = new StringBuilder(text);
                                sb.Remove(ix, lx + 2 - ix);
                                sb.Insert(ix, value.ToString());
                                value = sb.ToString();
                            }
                        }
                        c.Value = value;
                        // An unresolved macro clears the value and turns the condition into a null
                        // test: "ne" becomes "not-null" and every other operator becomes "null",
                        // even when the macro was embedded in longer text.
                        if (value == null)
                            c.Operator = (c.Operator == "ne") ? "not-null" : "null";
                    }
                }
            }
        }

        public bool CheckNeedsDistinct()
        {
            // if link is to primary key of previous entity, it requires distinct flag unless it is special case
            if (Links != null)
            {
                // A link whose To attribute is this entity's primary key joins rows that point at
                // this record, which can repeat parent rows; the link's own CheckNeedsDistinct
                // then checks deeper levels against the link entity's key.
                string pkName = TryGetPrimaryKeyName();
                foreach (var lnk in Links)
                {
                    if (lnk.To == pkName)
                    {
                        bool isSpecialCase = false;
                        // The excepted case is an inner link to "systemuser" with an "and" filter
                        // holding an "eq-userid" condition; such a link alone does not require
                        // distinct, but its sub-links are still checked.
                        if (lnk.Name == "systemuser" && lnk.LinkType == "inner" && !lnk.HasEmptyFilter
                            && lnk.Filter.Conditions != null && lnk.Filter.Operator == "and")
                        {
                            foreach (var c in lnk.Filter.Conditions)
                            {
                                if (c.Operator == "eq-userid")
                                {
                                    isSpecialCase = true;
                                    break;
                                }
                            }
                        }
                        if (!isSpecialCase)
                            return true;
                    }
                    if (lnk.CheckNeedsDistinct())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the cached metadata, or looks the name up in Metadata.Entities, whose out parameter
        /// also caches the result in m_meta; when the entity is unknown it falls back to "id".
        /// </summary>
        private string TryGetPrimaryKeyName()
        {
            if (m_meta != null || Metadata.Entities.TryGetValue(this.Name, out m_meta))
                return m_meta.PrimaryKeyName;
            return "id";
        }

        public bool HasLinks
        {
            get { return Links != null && Links.Any(); }
        }

        /// <summary>
        /// Returns whether this entity or any link has orders and, when a list is given, collects
        /// them into it; pass null only to test whether any exist.
        /// </summary>
        public bool FindOrderRecursive(List<Order> orders = null, string alias = null, string entityName = null)
        {
            bool found = false;

            var existingOrders = Orders;
            if (existingOrders != null && existingOrders.Count > 0)
            {
                if (orders != null)
                {
                    foreach (var order in existingOrders)
                    {
                        // Without an alias the original Order instance is added, so its
                        // ParentEntity is overwritten on the entity's own order as well.
                        var ordCopy = order;
                        if (!string.IsNullOrEmpty(alias))
                        {
                            // need clone to prefix attribute with alias
                            ordCopy = ordCopy.Clone();
                            // Linked orders are prefixed with the link alias, so order "fullname"
                            // under alias "c" becomes "c.fullname", and ParentEntity gets the
                            // link's entity name (null at the root).
                            ordCopy.Attribute = alias + '.' + ordCopy.Attribute;
                        }
                        ordCopy.ParentEntity = entityName;
                        orders.Add(ordCopy);
                    }
                }
                found = true;
            }

            if (Links != null)
            {
                foreach (var link in Links)
                {
                    found |= link.FindOrderRecursive(orders, link.Alias, link.Name);
                }
            }

            return found;
        }

        public void ClearOrderRecursive()
        {
            RecursiveVisit(this, e => e.Orders = null);
        }

        public void ClearAttributesRecursive()
        {
            RecursiveVisit(this, e => e.Attributes = null);
        }

        public int CountAttributesRecursive()
        {
            int count = 0;
            // The lambda adds into the captured local, so the total includes this entity and every
            // link at any depth.
            RecursiveVisit(this, e => count += (e.Attributes != null) ? e.Attributes.Count : 0);
            return count;
        }

        /// <summary>
        /// Pre-order traversal: the entity itself first, then each link and its sub-links in list
        /// order.
        /// </summary>
        private static void RecursiveVisit(Entity e, Action<Entity> visit)
        {
            visit(e);
            if (e.Links != null)
            {
                foreach (var link in e.Links)
                    RecursiveVisit(link, visit);
            }
        }

        /// <summary>
        /// Replaces all orders in the tree with the single given order; passing null only clears
        /// them.
        /// </summary>
        public void SetOrderRecursive(Order o)
        {
            ClearOrderRecursive();
            if (o != null)
            {
                var e = this;
                string name = o.Attribute;
                string parentEntity = o.ParentEntity;
                // After Order.ParseAttribute adjusts the attribute name and parent entity, a
                // non-empty parent selects the link found by name or alias; when no link matches,
                // the order is dropped.
                Order.ParseAttribute(ref name, ref parentEntity);
                if (!string.IsNullOrEmpty(parentEntity))
                    e = FindLinkByAliasRecursive(parentEntity);
                if (e != null)
                    e.OrderBy(name, o.IsDescending);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Joined entity; From and To name the join attributes and Alias is what conditions, orders and
    /// FindLinkByAliasRecursive refer to.
    /// </summary>
    public class LinkEntity : Entity
    {
        [System.Xml.Serialization.XmlAttributeAttribute("from")]
        public string From { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("to")]
        public string To { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("link-type")]
        public string LinkType { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Hides Entity.Clone with `new`, so only calls made through a LinkEntity reference also
        /// copy the join fields.
        /// </summary>
        public new LinkEntity Clone()
        {
            var clone = new LinkEntity();
            Clone(clone);
            clone.From = From;
            clone.To = To;
            clone.LinkType = LinkType;
            clone.Alias = Alias;
            return clone;
        }

        public override string ToString()
        {
            return this.Name + " " + From + "->" + To + " (" + LinkType + ")";
        }
    }

    [System.Xml.Serialization.XmlRootAttribute("fetch")]
    public class Fetch
    {
        /// <summary>
        /// Parameterless constructor for deserialization; it leaves Entity null.
        /// </summary>
        public Fetch() { }
        public Fetch(string entityName)
        {
            Version = "1.0";
            Entity = new Entity { Name = entityName };
        }

        public Fetch(MetaEntity meta)
        {
            Version = "1.0";
            Entity = new Entity { Name = meta.Name, Meta = meta };
        }

        /// <summary>
        /// The getter always returns "1.0" and the setter discards its value, so the constructors'
        /// assignments have no effect.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("version")]
        public string Version { get { return "1.0"; } set { } }

        [System.Xml.Serialization.XmlAttributeAttribute("count")]
        public string Count { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("page")]
        public string Page { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string ResultFormat { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("no-lock")]
        public string NoLock { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("aggregate")]
        public bool IsAggregate { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("latematerialize")]
        public bool LateMaterialize { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("options")]
        public string Options { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("entity")]
        public Entity Entity { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("distinct")]
        public string Distinct { get; set; }

        /// <summary>
        /// Accepts only "true", "True" or "1"; any other value, including "TRUE", counts as not
        /// distinct.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsDistinct { get { return "true".Equals(Distinct) || "True".Equals(Distinct) || "1".Equals(Distinct); } }

        /// <summary>
        /// Checks whether fetch xml contains any conditions with time-dependent values
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsTimeDependent
        {
            get { return this.Entity.IsTimeDependent; }
        }

        #region Serialization
        /// <summary>
        /// Writes compact XML on one line without an XML declaration, through the generated writer.
        /// </summary>
        public string Serialize()
        {
            StringBuilder stringBuilder = new StringBuilder();

            var xmlSettings = new XmlWriterSettings();
            xmlSettings.OmitXmlDeclaration = true;
            xmlSettings.NewLineHandling = NewLineHandling.None;
            xmlSettings.Indent = false;
            xmlSettings.NewLineOnAttributes = false;
            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, xmlSettings))
            {
                new System.Xml.Serialization.XmlSerializationWriterFetch { Writer = xmlWriter }
                    .SerializeFetch(this);
            }

            return stringBuilder.ToString();
        }

        [JavascriptInvoke(true)]
        public static Fetch Deserialize(string xmlText)
        {
            // The XML reader throws an XmlException on malformed input; ExecuteXML passes such
            // errors to its failure callback.
            using (System.IO.StringReader stringReader = new System.IO.StringReader(xmlText))
            using (XmlReader xmlReader = XmlReader.Create(stringReader))
                return new System.Xml.Serialization.XmlSerializationReaderFetch { Reader = xmlReader }.ReadFetch();
        }

        /// <summary>
        /// Returns a clone whose condition values are converted to the strings the XML writer would
        /// produce and whose macros are resolved, without writing any text.
        /// </summary>
        public static Fetch SerializeDeserialize(Fetch fetch)
        {
            Fetch f2 = fetch;
            fetch = fetch.Clone();
            // Fetch.Clone does not carry over these root attributes, so they are copied here
            // explicitly.
            fetch.Count = f2.Count;
            fetch.Distinct = f2.Distinct;
            fetch.NoLock = f2.NoLock;
            fetch.Page = f2.Page;
            fetch.ResultFormat = f2.ResultFormat;
            fetch.Version = f2.Version;
            fetch.LateMaterialize = f2.LateMaterialize;
            fetch.Options = f2.Options;
            var mainEntity = fetch.Entity;
            // Only the main entity's filter and its direct links' filters are processed; links
            // nested deeper are not visited.
            if (!mainEntity.HasEmptyFilter)
                _SerializeDeserialize(mainEntity.Filter);
            if (mainEntity.HasLinks)
            {
                foreach (var l in mainEntity.Links)
                    _SerializeDeserialize(l.Filter);
            }
            return fetch;
        }

        private static void _SerializeDeserialize(Filter filter)
        {
            if (filter.Conditions != null)
            {
                foreach (var f in filter.Conditions)
                {
                    // Value lists are converted only when they hold more than one item; a
                    // single-item list keeps its original objects.
                    if (f.Values != null && f.Values.Count > 1)
                    {
                        for (int i = 0; i < f.Values.Count; i++)
                            f.Values[i] = System.Xml.Serialization.XmlSerializationWriterFetch.ValueToString(f.Values[i]);
                    }
                    if (f.Value != null)
                        f.Value = System.Xml.Serialization.XmlSerializationWriterFetch.ValueToString(f.Value);
                    f.ResolveMacros();
                }
            }
            if (filter.Filters != null)
            {
                foreach (var f in filter.Filters)
                    _SerializeDeserialize(f);
            }
        }

        /// <summary>
        /// Reads a "fetchcollection" root and returns its list of fetch elements.
        /// </summary>
        public static List<Fetch> DeserializeCollection(System.IO.TextReader reader)
        {
            using (XmlReader xmlReader = XmlReader.Create(reader))
                return new System.Xml.Serialization.XmlSerializationReaderFetch { Reader = xmlReader }.ReadFetchCollection().Collection;
        }
        #endregion

        [JavascriptCallback("fetchToXml")]
        private static void FetchToXml(string jsonData, Action<string> successCallback, Action<string> failureCallback)
        {
            // Converts a JSON fetch to XML and returns it to the JavaScript caller as a quoted
            // string literal built by StringifyText.
            var fetch = FetchJsonSerializer.DeserializeJSON(jsonData);
            string json = fetch.Serialize();
            successCallback(JsonFactory.StringifyText(json, '"', true, true));
        }

        [JavascriptCallback("fetch")]
        public static void ExecuteJSON(string jsonData, Action<string> successCallback, Action<string> failureCallback)
        {
            try
            {
                var fetch = FetchJsonSerializer.DeserializeJSON(jsonData);
                fetch.ExecuteAsync(successCallback, failureCallback);
            }
            catch (Exception ex)
            {
                // Errors raised while parsing or queueing are reported through failureCallback
                // instead of reaching the JavaScript bridge.
                failureCallback(ex.GetExtendedMessage());
            }
        }

        [JavascriptCallback("fetchXML")]
        public static void ExecuteXML(string xmlData, Action<string> successCallback, Action<string> failureCallback)
        {
            try
            {
                var fetch = Deserialize(xmlData);
                fetch.ExecuteAsync(successCallback, failureCallback);
            }
            catch (Exception ex)
            {
                failureCallback(ex.GetExtendedMessage());
            }
        }

        /// <summary>
        /// Runs the query and returns results serialized in the requested format; callbacks may
        /// fire later, on the online queue's callback, or before this method returns on the
        /// synchronous path.
        /// </summary>
        void ExecuteAsync(Action<string> successCallback, Action<string> failureCallback)
        {
            bool isOnline = Configuration.Instance.IsOnline;
            string format = this.ResultFormat;
            const string ONLINE_PFX = "Online.";
            const string OFFLINE_PFX = "Offline.";
            // A "Online." or "Offline." prefix (any case) on ResultFormat overrides the configured
            // mode and is removed before formatting; for example, "Offline.X" forces offline
            // execution with format "X".
            if (!string.IsNullOrEmpty(format))
            {
                if (format.StartsWith(ONLINE_PFX, StringComparison.OrdinalIgnoreCase))
                {
                    isOnline = true;
                    format = format.Substring(ONLINE_PFX.Length);
                }
                else if (format.StartsWith(OFFLINE_PFX, StringComparison.OrdinalIgnoreCase))
                {
                    isOnline = false;
                    format = format.Substring(OFFLINE_PFX.Length);
                }
            }

            // async offline or explicit online
            if (Configuration.AsyncOffline || isOnline)
            {
                var lr = new Online.LoadRequest()
                {
                    IsOnline = isOnline,
                    Repository = new DynamicRepository(this, null, false),
                };
                int val;
                // Count and Page are only applied when they parse as integers; other values keep
                // the request's defaults.
                if (NumberParser.IntTryParse(this.Count, out val))
                    lr.PageSize = val;
                if (NumberParser.IntTryParse(this.Page, out val))
                    lr.Page = val;
                lr.Fetch = this;
                // An explicit Distinct value wins; without one, non-aggregate queries compute it
                // from the join tree, and aggregate queries keep the request's default.
                if (string.IsNullOrEmpty(this.Distinct))
                {
                    if (!this.IsAggregate)
                        lr.IsDistinct = this.CheckNeedsDistinct();
                }
                else
                    lr.IsDistinct = "true".Equals(this.Distinct) || "True".Equals(this.Distinct) || "1".Equals(this.Distinct);
                lr.Callback = ctx =>
                {
                    var l = (Online.LoadRequest)ctx;
                    if (l.Exception != null)
                    {
                        failureCallback(l.Exception.GetExtendedMessage());
                    }
                    else
                    {
                        try
                        {
                            // Serialization errors are caught here because this runs on the
                            // request callback, outside the caller's try block.
                            string json = DynamicEntityJsonSerializer.SerializeEntityQuery(lr.Result, format, false);
                            successCallback(json);
                        }
                        catch (Exception ex)
                        {
                            failureCallback(ex.GetExtendedMessage());
                        }
                    }
                };
                Online.OnlineRepository.AddRequest(lr, lr.IsOnline);
            }
            else
            {
                // Exceptions on this path reach the caller; ExecuteJSON and ExecuteXML catch them
                // and call failureCallback.
                var r = DynamicRepository.ExecuteFetch(this, false);
                string json = DynamicEntityJsonSerializer.SerializeEntityQuery(r, format, false);
                successCallback(json);
            }
        }

        /// <summary>
        /// Copies only aggregate, late-materialize, options, tag and a deep copy of the entity;
        /// Count, Page, Distinct, NoLock and ResultFormat are not copied, and Tag is shared by
        /// reference.
        /// </summary>
        public Fetch Clone()
        {
            var clone = new Fetch { IsAggregate = this.IsAggregate, Entity = this.Entity.Clone(), Tag = this.Tag, LateMaterialize = this.LateMaterialize, Options = this.Options };
            return clone;
        }

        public void MergeFilter(Fetch source)
        {
            // The source fetch's entity is changed by the merge, since its condition entity names
            // receive the "merged_" prefix.
            this.Entity.MergeFilter(source.Entity);
        }

        public bool CheckNeedsDistinct()
        {
            return this.Entity != null && this.Entity.CheckNeedsDistinct();
        }

        public void ApplySearchText(string filterText)
        {
            // '*' wildcards become SQL-style '%', so "jo*n" is searched as "jo%n".
            if (!string.IsNullOrEmpty(filterText) && (filterText.IndexOf('*') >= 0))
                filterText = filterText.Replace('*', '%');
            // When neither the entity nor any link accepted the text, it falls back to a
            // starts-with condition on the primary field from the entity's metadata, read lazily
            // through Meta.
            if (!this.Entity.ApplySearchText(filterText))
            {
                var search = this.Entity.Meta.PrimaryFieldName;
                if (!string.IsNullOrEmpty(search))
                    this.Entity.Filter.StartsWith(search, filterText);
            }
        }

        /// <summary>
        /// Helper user property.
        /// </summary>
        public object Tag { get; set; }
    }

    /// <summary>
    /// Root wrapper for reading several fetch elements from one document.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("fetchcollection")]
    public class FetchCollection
    {
        [System.Xml.Serialization.XmlElementAttribute("fetch")]
        public List<Fetch> Collection { get; set; }
    }

    /// <summary>
    /// Passes every condition in the fetch's filter tree, including those of nested filters and all
    /// links at any depth, to FetchXmlToSql.PicklistLikeQuery, together with the entity the
    /// condition refers to.
    /// </summary>
    public class PicklistFetchAdjuster
    {
        public virtual void Adjust(Fetch fetch)
        {
            if (fetch == null)
            {
                // Null input is rejected here; the private overloads below only skip null filters,
                // condition lists and link lists.
                throw new ArgumentNullException("fetch");
            }

            Adjust(fetch.Entity);
        }

        private void Adjust(Entity entity)
        {
            // Reading entity.Filter creates an empty filter on any entity that had none, so every
            // visited entity ends up with a filter.
            Adjust(entity, entity.Filter);
            Adjust(entity.Links);
        }

        private void Adjust(List<LinkEntity> links)
        {
            if (links == null)
            {
                return;
            }

            foreach (LinkEntity link in links)
                Adjust(link);
        }

        private static void Adjust(Entity entity, Filter filter)
        {
            if (filter == null)
            {
                return;
            }

            Adjust(entity, filter.Conditions);
            Adjust(entity, filter.Filters);
        }

        private static void Adjust(Entity entity, List<Filter> filters)
        {
            if (filters == null)
            {
                return;
            }

            foreach (var filter in filters)
                Adjust(entity, filter);
        }

        private static void Adjust(Entity entity, List<Condition> conditions)
        {
            if (conditions == null)
            {
                return;
            }

            foreach (var condition in conditions)
            {
                // A condition with an EntityName is resolved against the links below the entity
                // being walked; conditions whose alias cannot be found there are skipped.
                Entity conditionEntity = GetConditionEntity(entity, condition);
                if (conditionEntity == null)
                {
                    continue;
                }

                FetchXmlToSql.PicklistLikeQuery(null, null, conditionEntity, condition, true);
            }
        }

        private static Entity GetConditionEntity(Entity entity, Condition condition)
        {
            if (string.IsNullOrEmpty(condition.EntityName))
            {
                return entity;
            }
            return entity.FindLinkByAliasRecursive(condition.EntityName);
        }
    }
}
