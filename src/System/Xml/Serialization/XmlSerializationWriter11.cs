/*
 * Converts a FetchXml query object tree to XML text and back again. The writer walks a Fetch down
 * through its entity, recursively. For each entity and link-entity it writes the attributes, then
 * the filter, then the orders and then the nested links. Most XML attributes are written only when
 * non-null and not equal to a default. The reader matches element and attribute names by reference
 * against strings interned in the reader's name table. Those strings are prepared when the Reader
 * property is set, so that assignment must come before any Read call. Each Read method reads its
 * attributes, handles an empty element and loops over its children, skipping unknown elements. It
 * then consumes the end tag and leaves the reader just past the element.
 */
#pragma warning disable 1591

namespace System.Xml.Serialization {
    using System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Xml.Serialization.Configuration;
    using System.Globalization;
    using MobileCrm.Data.FetchXml;
    using FetchXml = MobileCrm.Data.FetchXml;


    /// <summary>
    /// Writes a Fetch tree as XML through Writer, which must be assigned before SerializeFetch is
    /// called.
    /// </summary>
    internal class XmlSerializationWriterFetch {
        /// <summary>
        /// Target writer. SerializeFetch starts with WriteStartDocument, so the writer should not
        /// have written anything yet.
        /// </summary>
        public System.Xml.XmlWriter Writer { get; set; }

        /// <summary>
        /// Produces one complete document with a single &lt;fetch&gt; root. The fetch-level
        /// attributes come first, then the entity subtree, then the root is closed and the document
        /// ended.
        /// </summary>
        public void SerializeFetch(Fetch fetch) {
            Writer.WriteStartDocument();
            Writer.WriteStartElement(@"fetch");
            // version, count, page, no-lock and distinct are written only when non-null, via the
            // two-argument WriteAttribute overload.
            WriteAttribute(@"version", fetch.Version);
            WriteAttribute(@"count", fetch.Count);
            WriteAttribute(@"page", fetch.Page);
            WriteAttribute(@"no-lock", fetch.NoLock);
            // latematerialize appears only when it is set, so its written value is always "true".
            // A false value is expressed by leaving the attribute out.
            if (fetch.LateMaterialize)
                WriteAttribute(@"latematerialize", fetch.LateMaterialize ? "true" : "false");
            if (!string.IsNullOrEmpty(fetch.Options))
                WriteAttribute(@"options", fetch.Options);
            WriteAttribute(@"distinct", fetch.Distinct);
            // aggregate is always written, as "true" or "false", unlike the other boolean flags.
            WriteAttribute(@"aggregate", fetch.IsAggregate ? "true" : "false");
            // With no entity the document is just a <fetch> element carrying attributes.
            if (fetch.Entity != null)
                SerializeEntity(fetch.Entity);
            Writer.WriteEndElement();
            Writer.WriteEndDocument();
        }

        private void WriteAttribute(string name, object value) {
            WriteAttribute(name, value, null);
        }

        /// <summary>
        /// Skips the attribute when value is null or is the very same object as omitValue. The test
        /// is object identity, not string equality. For example, link-type is left out only when it
        /// holds the same "inner" instance passed as omitValue.
        /// </summary>
        private void WriteAttribute(string name, object value, object omitValue) {
            if (value != null && value != omitValue)
                Writer.WriteAttributeString(name, ValueToString(value));
        }

        /// <summary>
        /// Formats a value for XML independently of the current culture. DateTime values (boxed or
        /// nullable) become round-trip "o" strings in UTC. Everything else goes through invariant
        /// string.Format, so 1.5 gives "1.5" even under a culture that uses a decimal comma, and
        /// true gives "True".
        /// </summary>
        public static string ValueToString(object value) {
            DateTime? timeValue = value as DateTime?;
            if (timeValue != null) {
                DateTime dateTime = timeValue.Value;
                // A DateTime with Unspecified or Local kind is treated as local time here. After
                // conversion the kind is Utc, so the "o" output ends with "Z".
                dateTime = dateTime.ToUniversalTime();
                return dateTime.ToString(@"o", System.Globalization.CultureInfo.InvariantCulture);
            }
            // A null value formats to an empty string. The attribute writers never pass null
            // because WriteAttribute filters it first, but condition values can reach here as
            // null.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
        }

        /// <summary>
        /// Opens &lt;entity&gt; and writes its name. EndSerializeEntity writes the children and
        /// closes the element, so the two always run as a pair.
        /// </summary>
        private void SerializeEntity(FetchXml.Entity entity) {
            Writer.WriteStartElement(@"entity");
            WriteAttribute(@"name", entity.Name);
            EndSerializeEntity(entity);
        }

        /// <summary>
        /// Shared by entities and link-entities (a LinkEntity is passed here as an Entity). It
        /// emits children in a fixed order: attributes, filter, orders, links. It then closes
        /// whichever element the caller opened.
        /// </summary>
        private void EndSerializeEntity(Entity entity) {
            var attributes = entity.Attributes;
            if (attributes != null) {
                foreach (var attr in attributes)
                {
                    SerializeAttribute(attr);
                }
            }
            var filter = entity.Filter;
            // A filter whose IsEmpty is true produces no <filter> element at all.
            if (filter != null && !filter.IsEmpty)
                SerializeFilter(filter);
            var orders = entity.Orders;
            if (orders != null) {
                foreach (var order in orders)
                {
                    SerializeOrder(order);
                }
            }
            var links = entity.Links;
            if (links != null) {
                foreach (LinkEntity link in links)
                {
                    SerializeLink(link);
                }
            }
            // Closes the <entity> or <link-entity> opened by the caller.
            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one &lt;link-entity&gt;, then recurses through EndSerializeEntity, so links
        /// nested inside links are written to any depth.
        /// </summary>
        private void SerializeLink(LinkEntity link) {
            Writer.WriteStartElement(@"link-entity");
            WriteAttribute(@"name", link.Name);
            WriteAttribute(@"from", link.From);
            WriteAttribute(@"to", link.To);
            // link-type is left out when it holds the "inner" instance, per the identity rule in
            // WriteAttribute.
            WriteAttribute(@"link-type", link.LinkType, @"inner");
            WriteAttribute(@"alias", link.Alias);
            EndSerializeEntity(link);
        }

        private void SerializeOrder(Order order) {
            Writer.WriteStartElement(@"order");
            WriteAttribute(@"attribute", order.Attribute);
            WriteAttribute(@"alias", order.Alias);
            // descending is left out only when it is the same "0" object passed as omitValue.
            WriteAttribute(@"descending", order.Descending, @"0");
            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a &lt;filter&gt; with its conditions first and its nested filters after,
        /// recursing for each nested filter.
        /// </summary>
        private void SerializeFilter(Filter filter) {
            Writer.WriteStartElement(@"filter");
            // type is left out when Operator is the "and" instance passed here.
            WriteAttribute(@"type", filter.Operator, @"and");
            if (filter.Conditions != null) {
                foreach (Condition cond in filter.Conditions)
                {
                    SerializeCondition(cond);
                }
            }
            if (filter.Filters != null) {
                foreach (Filter innerFilter in filter.Filters)
                {
                    SerializeFilter(innerFilter);
                }
            }
            Writer.WriteEndElement();
        }

        private void SerializeCondition(Condition cond) {
            Writer.WriteStartElement(@"condition");
            WriteAttribute(@"entityname", cond.EntityName);
            WriteAttribute(@"attribute", cond.Attribute);
            WriteAttribute(@"operator", cond.Operator);
            WriteAttribute(@"value", cond.Value);
            WriteAttribute(@"uitype", cond.RefTarget);
            WriteAttribute(@"uiname", cond.RefLabel);
            // Each entry of Values becomes its own <value> child element, formatted through
            // ValueToString. A null entry yields an empty <value/>.
            if (cond.Values != null) {
                foreach (object value in cond.Values)
                {
                    Writer.WriteElementString(@"value", ValueToString(value));
                }
            }
            Writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one &lt;attribute&gt; element with no children. Flag attributes are written only
        /// when their flag is set.
        /// </summary>
        private void SerializeAttribute(FetchXml.Attribute attr) {
            Writer.WriteStartElement(@"attribute");
            WriteAttribute(@"name", attr.Name);
            WriteAttribute(@"aggregate", attr.Aggregate);
            // distinct and groupby are written as "1", while latematerialize is written as "true".
            // The reader accepts either form for all three.
            if (attr.Distinct)
                WriteAttribute(@"distinct", @"1");
            if (attr.LateMaterialize)
                WriteAttribute(@"latematerialize", @"true");
            if (!string.IsNullOrEmpty(attr.Options))
                WriteAttribute(@"options", attr.Options);
            WriteAttribute(@"alias", attr.Alias);
            if (attr.GroupBy)
                WriteAttribute(@"groupby", @"1");
            WriteAttribute(@"dategrouping", attr.DateGrouping);
            Writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Builds a Fetch tree (or a collection of them) from an XmlReader positioned at or before the
    /// root element.
    /// </summary>
    public class XmlSerializationReaderFetch {
        /// <summary>
        /// The string fields below are filled by InitIDs with the name-table instances of element
        /// and attribute names. Every name test in this class compares against them by reference.
        /// </summary>
        private System.Xml.XmlReader m_reader;
        string id20_value;
        string id16_type;
        string id1_fetch;
        string id14_linktype;
        string id8_name;
        string id5_entity;
        string id22_uiname;
        string id10_filter;
        string id17_condition;
        string id21_uitype;
        string id13_to;
        string id4_version;
        string id19_operator;
        string id11_linkentity;
        string id9_attribute;
        string id12_from;
        string id24_order;
        string id25_descending;
        string id26_collection;
        string id27_alias;
        string id28_aggregate;
        string id29_groupby;
        string id30_dategrouping;
        string id31_count;
        string id_page;
        string id_resultformat;
        string id_nolock;
        string id_distinct;
        string id_latematerialize;
        string id_options;
        string id_entityname;

        /// <summary>
        /// Setting the reader re-interns all names in the new reader's name table, so later
        /// reference comparisons work for that reader.
        /// </summary>
        public System.Xml.XmlReader Reader {
            get { return m_reader; }
            set {
                m_reader = value;
                InitIDs();
            }
        }

        /// <summary>
        /// Returns null without consuming anything when the first content node is not a
        /// &lt;fetch&gt; element. Otherwise it reads the whole element.
        /// </summary>
        public Fetch ReadFetch() {
            Reader.MoveToContent();
            if (IsElement(id1_fetch))
                return Read7_Fetch();
            return null;
        }

        /// <summary>
        /// Reads a &lt;fetchcollection&gt; root into a list of Fetch objects. It returns null when
        /// the root has any other name.
        /// </summary>
        public FetchCollection ReadFetchCollection() {
            Reader.MoveToContent();
            if (IsElement(id26_collection)) {
                FetchCollection result = new FetchCollection();
                // The list assigned to result.Collection is the same instance filled below.
                System.Collections.Generic.List<Fetch> collection_list = result.Collection = new System.Collections.Generic.List<Fetch>();
                Reader.MoveToElement();
                // Moves inside the collection element so the loop sees its children.
                Reader.ReadStartElement();
                Reader.MoveToContent();
                while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                    // Children other than fetch are skipped whole; MoveToContent moves past only
                    // non-content nodes.
                    if (IsElement(id1_fetch)) {
                        collection_list.Add(Read7_Fetch());
                    }
                    else {
                        Reader.Skip();
                    }
                    Reader.MoveToContent();
                }
                // Consumes </fetchcollection>. ReadEndElement tolerates reaching the end of input
                // instead.
                ReadEndElement();
                return result;
            }
            return null;
        }

        /// <summary>
        /// True only for an element whose local name is the same interned string as localName.
        /// Namespaces are not checked, so a prefixed &lt;x:fetch&gt; matches as well.
        /// </summary>
        bool IsElement(string localName) {
            return Reader.NodeType == System.Xml.XmlNodeType.Element && ((object)Reader.LocalName == (object)localName);
        }

        /// <summary>
        /// Reads a &lt;fetch&gt; element with its attributes and at most one effective
        /// &lt;entity&gt;. If several &lt;entity&gt; children occur, the last one read replaces the
        /// earlier ones.
        /// </summary>
        Fetch Read7_Fetch() {
            Fetch result = new Fetch();
            while (Reader.MoveToNextAttribute()) {
                string value = Reader.Value;
                if ((object)Reader.LocalName == (object)id4_version) {
                    result.Version = value;
                }
                else if ((object)Reader.LocalName == (object)id31_count) {
                    result.Count = value;
                }
                else if ((object)Reader.LocalName == (object)id_page) {
                    result.Page = value;
                }
                else if ((object)Reader.LocalName == (object)id28_aggregate) {
                    // Boolean attributes accept exactly "1" or "true". For example, "True", "yes"
                    // or "" all give false.
                    result.IsAggregate = value == @"1" || value == @"true";
                }
                else if ((object)Reader.LocalName == (object)id_latematerialize) {
                    result.LateMaterialize = value == @"1" || value == @"true";
                }
                else if ((object)Reader.LocalName == (object)id_options) {
                    result.Options = value;
                }
                else if ((object)Reader.LocalName == (object)id_resultformat) {
                    // resultformat is read into the Fetch here, but the writer emits no such
                    // attribute.
                    result.ResultFormat = value;
                }
                else if ((object)Reader.LocalName == (object)id_nolock) {
                    result.NoLock = value;
                }
                else if ((object)Reader.LocalName == (object)id_distinct) {
                    result.Distinct = value;
                }
            }

            // MoveToNextAttribute leaves the reader on the last attribute. It must return to the
            // element before IsEmptyElement or ReadStartElement give the right answer.
            Reader.MoveToElement();
            // A self-closing <fetch/> has no end tag. Skip moves past it, and the later
            // ReadEndElement must not run.
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }

            Reader.ReadStartElement();
            Reader.MoveToContent();

            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                if (IsElement(id5_entity)) {
                    // Each child reader is entered on its start tag and returns positioned after
                    // its end tag. This loop then only needs MoveToContent before testing the next
                    // node.
                    result.Entity = Read6_Entity();
                }
                else {
                    Reader.Skip();
                }
                Reader.MoveToContent();
            }
            // Consumes </fetch> and leaves the reader after it.
            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Reads an &lt;entity&gt; element. Its attributes, orders and link-entities are appended
        /// to lists, while a &lt;filter&gt; child replaces any earlier one.
        /// </summary>
        Entity Read6_Entity() {
            Entity result = new Entity();
            // The lists start as whatever a new Entity holds. A list is created and stored on the
            // result only when its first child element appears, so a missing list stays as the
            // constructor left it.
            System.Collections.Generic.List<FetchXml.Attribute> attributes = result.Attributes;
            System.Collections.Generic.List<Order> orderbys = result.Orders;
            System.Collections.Generic.List<LinkEntity> links = result.Links;
            while (Reader.MoveToNextAttribute()) {
                if ((object)Reader.LocalName == (object)id8_name) {
                    result.Name = Reader.Value;
                }
            }

            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }

            Reader.ReadStartElement();
            Reader.MoveToContent();

            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                if (Reader.NodeType == System.Xml.XmlNodeType.Element) {
                    if ((object)Reader.LocalName == (object)id9_attribute) {
                        // The local variable and result property are assigned together, so later
                        // items go to the same list.
                        if ((object)attributes == null) {
                            result.Attributes = attributes = new System.Collections.Generic.List<FetchXml.Attribute>();
                        }
                        attributes.Add(Read2_Attribute());
                    }
                    else if ((object)Reader.LocalName == (object)id24_order) {
                        if ((object)orderbys == null) {
                            result.Orders = orderbys = new System.Collections.Generic.List<Order>();
                        }
                        orderbys.Add(Read9_Order());
                    }
                    else if ((object)Reader.LocalName == (object)id10_filter) {
                        // A second <filter> child overwrites the first rather than being merged
                        // with it.
                        result.Filter = Read4_Filter();
                    }
                    else if ((object)Reader.LocalName == (object)id11_linkentity) {
                        if ((object)links == null) {
                            result.Links = links = new System.Collections.Generic.List<LinkEntity>();
                        }
                        links.Add(Read5_LinkEntity());
                    }
                    else {
                        Reader.Skip();
                    }
                }

                Reader.MoveToContent();
            }
            // Consumes </entity>.
            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Reads a &lt;link-entity&gt;. Its child handling mirrors Read6_Entity, including
        /// recursion into nested &lt;link-entity&gt; elements.
        /// </summary>
        LinkEntity Read5_LinkEntity() {
            LinkEntity result = new LinkEntity();
            System.Collections.Generic.List<FetchXml.Attribute> attributes = result.Attributes;
            System.Collections.Generic.List<Order> orderbys = result.Orders;
            System.Collections.Generic.List<LinkEntity> links = result.Links;
            while (Reader.MoveToNextAttribute()) {
                // LocalName is read once into an object and compared by reference with each
                // interned name.
                object localName = Reader.LocalName;
                string value = Reader.Value;
                if (localName == (object)id8_name) {
                    result.Name = value;
                }
                else if (localName == (object)id12_from) {
                    result.From = value;
                }
                else if (localName == (object)id13_to) {
                    result.To = value;
                }
                else if (localName == (object)id14_linktype) {
                    result.LinkType = value;
                }
                else if (localName == (object)id27_alias) {
                    result.Alias = value;
                }
            }

            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }

            Reader.ReadStartElement();
            Reader.MoveToContent();

            // Same child rules as an entity: attributes and orders accumulate, the last filter
            // wins, and nested links recurse.
            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                if (Reader.NodeType == System.Xml.XmlNodeType.Element) {
                    if ((object)Reader.LocalName == (object)id9_attribute) {
                        if ((object)attributes == null) {
                            result.Attributes = attributes = new System.Collections.Generic.List<FetchXml.Attribute>();
                        }
                        attributes.Add(Read2_Attribute());
                    }
                    else if ((object)Reader.LocalName == (object)id24_order) {
                        if ((object)orderbys == null) {
                            result.Orders = orderbys = new System.Collections.Generic.List<Order>();
                        }
                        orderbys.Add(Read9_Order());
                    }
                    else if ((object)Reader.LocalName == (object)id10_filter) {
                        result.Filter = Read4_Filter();
                    }
                    else if ((object)Reader.LocalName == (object)id11_linkentity) {
                        if ((object)links == null) {
                            result.Links = links = new System.Collections.Generic.List<LinkEntity>();
                        }
                        links.Add(Read5_LinkEntity());
                    }
                    else {
                        Reader.Skip();
                    }
                }
                Reader.MoveToContent();
            }
            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Reads a &lt;filter&gt;, taking its type attribute as Operator. It collects
        /// &lt;condition&gt; children and nested &lt;filter&gt; children, recursing for the latter.
        /// </summary>
        Filter Read4_Filter() {
            Filter result = new Filter();
            System.Collections.Generic.List<Condition> conditions = result.Conditions;
            System.Collections.Generic.List<Filter> filters = result.Filters;
            while (Reader.MoveToNextAttribute()) {
                if ((object)Reader.LocalName == (object)id16_type) {
                    result.Operator = Reader.Value;
                }
            }

            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }

            Reader.ReadStartElement();
            Reader.MoveToContent();

            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                if (Reader.NodeType == System.Xml.XmlNodeType.Element) {
                    if ((object)Reader.LocalName == (object)id17_condition) {
                        if ((object)conditions == null) {
                            result.Conditions = conditions = new System.Collections.Generic.List<Condition>();
                        }
                        conditions.Add(Read3_Condition());
                    }
                    else if ((object)Reader.LocalName == (object)id10_filter) {
                        if ((object)filters == null) {
                            result.Filters = filters = new System.Collections.Generic.List<Filter>();
                        }
                        // Nested filters recurse to any depth, each one returning after its own
                        // end tag.
                        filters.Add(Read4_Filter());
                    }
                    else {
                        Reader.Skip();
                    }
                }

                Reader.MoveToContent();
            }
            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Reads a &lt;condition&gt; from its attributes and any &lt;value&gt; child elements, then
        /// calls ResolveMacros on the result whether or not it had children.
        /// </summary>
        Condition Read3_Condition() {
            Condition result = new Condition();
            System.Collections.Generic.List<object> values = result.Values;
            while (Reader.MoveToNextAttribute()) {
                object localName = Reader.LocalName;
                string value = Reader.Value;
                if (localName == (object)id9_attribute) {
                    result.Attribute = value;
                }
                else if (localName == (object)id19_operator) {
                    result.Operator = value;
                }
                else if (localName == (object)id20_value) {
                    result.Value = value;
                }
                else if (localName == (object)id21_uitype) {
                    result.RefTarget = value;
                }
                else if (localName == (object)id22_uiname) {
                    result.RefLabel = value;
                }
                else if ((object)Reader.LocalName == (object)id_entityname) {
                    result.EntityName = value;
                }
            }

            Reader.MoveToElement();
            // A self-closing <condition/> is passed over with Skip. Execution still falls through
            // to ResolveMacros below.
            if (Reader.IsEmptyElement) {
                Reader.Skip();
            }
            else {
                Reader.ReadStartElement();
                Reader.MoveToContent();

                while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                    if (Reader.NodeType == System.Xml.XmlNodeType.Element) {
                        if ((object)Reader.LocalName == (object)id20_value) {
                            if ((object)values == null) {
                                result.Values = values = new System.Collections.Generic.List<object>();
                            }
                            // ReadElementString returns the text of the <value> element and moves
                            // past its end tag. For example, <value>5</value> adds the string "5",
                            // so all list values are strings.
                            values.Add(Reader.ReadElementString());
                        }
                    }
                    Reader.MoveToContent();
                }

                ReadEndElement();
            }
            // Runs for every condition read, after all attributes and values are in place.
            result.ResolveMacros();
            return result;
        }

        /// <summary>
        /// Reads an &lt;attribute&gt; element. Its name is normalised, and distinct,
        /// latematerialize and groupby are taken as "1" or "true" flags.
        /// </summary>
        FetchXml.Attribute Read2_Attribute() {
            var result = new FetchXml.Attribute();

            while (Reader.MoveToNextAttribute()) {
                object localName = Reader.LocalName;
                string value = Reader.Value;
                if (localName == (object)id8_name) {
                    // avoid #statecode, ...
                    if (!string.IsNullOrEmpty(value) && value[0] == '#')
                        value = "statecode";
                    // Any name that begins with '#' is stored as "statecode". For example, "#x"
                    // becomes "statecode". Empty or null names are stored unchanged.
                    result.Name = value;
                }
                else if (localName == (object)id28_aggregate) {
                    result.Aggregate = value;
                }
                else if (localName == (object)id_distinct) {
                    result.Distinct = value == "1" || value == "true";
                }
                else if (localName == (object)id_latematerialize) {
                    result.LateMaterialize = value == "1" || value == "true";
                }
                else if (localName == (object)id_options) {
                    result.Options = value;
                }
                else if (localName == (object)id29_groupby) {
                    result.GroupBy = value == "1" || value == "true";
                }
                else if (localName == (object)id27_alias) {
                    result.Alias = value;
                }
                else if (localName == (object)id30_dategrouping) {
                    result.DateGrouping = value;
                }
            }

            // Return to the element node before testing IsEmptyElement, since the attribute loop
            // left the reader on an attribute.
            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }
            Reader.ReadStartElement();
            Reader.MoveToContent();

            // Child content of <attribute> carries nothing that is read. This loop only calls
            // MoveToContent until an end tag or the end of input is reached.
            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                Reader.MoveToContent();
            }
            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Reads an &lt;order&gt; element. The descending value is kept as the raw attribute text
        /// rather than being converted to a flag.
        /// </summary>
        Order Read9_Order() {
            var result = new Order();
            while (Reader.MoveToNextAttribute()) {
                if ((object)Reader.LocalName == (object)id9_attribute) {
                    result.Attribute = Reader.Value;
                }
                else if ((object)Reader.LocalName == (object)id25_descending) {
                    // The raw text is stored, so "0", "1", "true" or "false" are all kept as
                    // written.
                    result.Descending = Reader.Value;
                }
                else if ((object)Reader.LocalName == (object)id27_alias) {
                    result.Alias = Reader.Value;
                }
            }

            Reader.MoveToElement();
            if (Reader.IsEmptyElement) {
                Reader.Skip();
                return result;
            }

            Reader.ReadStartElement();
            Reader.MoveToContent();

            while (Reader.NodeType != System.Xml.XmlNodeType.EndElement && Reader.NodeType != System.Xml.XmlNodeType.None) {
                Reader.MoveToContent();
            }

            ReadEndElement();
            return result;
        }

        /// <summary>
        /// Finishes an element by consuming its end tag. It passes over whitespace first and
        /// returns quietly if the input has already ended.
        /// </summary>
        void ReadEndElement() {
            System.Xml.XmlReader r = Reader;
            // Whitespace nodes before the end tag are passed over one at a time.
            while (r.NodeType == System.Xml.XmlNodeType.Whitespace)
                r.Skip();
            // At end of input there is no end tag to read, so the method stops here instead of
            // letting XmlReader.ReadEndElement throw.
            if (r.NodeType == System.Xml.XmlNodeType.None) {
                r.Skip();
                return;
            }
            // XmlReader.ReadEndElement throws an XmlException if the current node is not an end
            // tag.
            r.ReadEndElement();
        }

        /// <summary>
        /// NameTable.Add returns the single stored instance for each name. The reader hands back
        /// that same instance from LocalName, which is what makes the reference comparisons in
        /// IsElement and the Read methods succeed.
        /// </summary>
        private void InitIDs() {
            var nt = Reader.NameTable;
            id20_value = nt.Add(@"value");
            id16_type = nt.Add(@"type");
            id1_fetch = nt.Add(@"fetch");
            id14_linktype = nt.Add(@"link-type");
            id8_name = nt.Add(@"name");
            id5_entity = nt.Add(@"entity");
            id22_uiname = nt.Add(@"uiname");
            id10_filter = nt.Add(@"filter");
            id17_condition = nt.Add(@"condition");
            id21_uitype = nt.Add(@"uitype");
            id13_to = nt.Add(@"to");
            id4_version = nt.Add(@"version");
            id19_operator = nt.Add(@"operator");
            id11_linkentity = nt.Add(@"link-entity");
            id9_attribute = nt.Add(@"attribute");
            id12_from = nt.Add(@"from");
            id24_order = nt.Add(@"order");
            id25_descending = nt.Add(@"descending");
            id26_collection = nt.Add(@"fetchcollection");
            id27_alias = nt.Add(@"alias");
            id28_aggregate = nt.Add(@"aggregate");
            id29_groupby = nt.Add(@"groupby");
            id30_dategrouping = nt.Add(@"dategrouping");
            id31_count = nt.Add(@"count");
            id_page = nt.Add(@"page");
            id_resultformat = nt.Add(@"resultformat");
            id_nolock = nt.Add(@"no-lock");
            id_distinct = nt.Add(@"distinct");
            id_latematerialize = nt.Add(@"latematerialize");
            id_options = nt.Add(@"options");
            id_entityname = nt.Add(@"entityname");
        }
    }
}
#pragma warning restore 1591
