/*
 * Converts queries in both directions between JSON text and FetchXml objects. DeserializeJSON
 * reads the JSON through the platform's JSON-to-XML reader and hands it to the nested
 * FetchJsonReader, which walks fetch, entity, link entity, attribute, order, filter and condition
 * objects and fills FetchXml objects member by member. The ToJson extension methods go the other
 * way, writing a script expression made of nested function calls that are invoked at once and
 * construct MobileCRM.FetchXml objects. All writers append to one StringBuilder in a fixed order,
 * so each nested Serialize call must leave a complete expression before its caller adds the next
 * separator. The Read methods share one XmlDictionaryReader, and each must stop on its own
 * object's end tag so that the caller's ReadEndElement stays in step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;
using Renvaren.Data;
using System.Globalization;

namespace MobileCrm.Data
{
    /// <summary>
    /// Converts query descriptions from JSON into FetchXml.Fetch, and writes a Fetch back as script
    /// code that rebuilds it.
    /// </summary>
    public static class FetchJsonSerializer
    {
        /// <summary>
        /// Turns the text into UTF-8 bytes because the JSON reader works on bytes.
        /// XmlDictionaryReaderQuotas.Max lifts the reader's size and depth limits, so large or
        /// deeply nested queries are not rejected for their size. A null jsonData makes
        /// Encoding.GetBytes throw before any reading starts.
        /// </summary>
        public static FetchXml.Fetch DeserializeJSON(string jsonData)
        {
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsonData), XmlDictionaryReaderQuotas.Max))
            {
                // The outer object's start and end tags are consumed here; FetchJsonReader sees
                // only its members.
                reader.ReadStartElement();
                // ReadFetch starts on the first member of the outer object and returns on its end
                // tag, which is what the following ReadEndElement expects to find.
                FetchJsonReader fetchReader = new FetchJsonReader(reader);
                FetchXml.Fetch fetch = fetchReader.ReadFetch();
                reader.ReadEndElement();
                return fetch;
            }
        }

        /// <summary>
        /// Builds the script expression into a new builder and returns it as a string; the
        /// StringBuilder overload describes its shape.
        /// </summary>
        public static string ToJson(this FetchXml.Fetch fetch)
        {
            StringBuilder sb = new StringBuilder();
            fetch.ToJson(sb);
            return sb.ToString();
        }
        
        /// <summary>
        /// Produces a script expression that evaluates to a MobileCRM.FetchXml.Fetch; Count and
        /// Page go in without quotes when they are numeric text, otherwise as quoted text.
        /// </summary>
        public static void ToJson(this FetchXml.Fetch fetch, StringBuilder sb)
        {
            // The function is invoked as soon as it is defined, so the whole result is one
            // expression that can sit wherever a value is expected, such as in an argument or an
            // assignment.
            sb.Append("(function(){var f=new MobileCRM.FetchXml.Fetch(");
            Serialize(fetch.Entity, sb);
            // Example: Count "10" and Page null append ",10,null);". A Count of "abc" does not
            // parse, so it is written as quoted text.
            sb.AppendFormat(",{0},{1});", StringifyNumber(fetch.Count), StringifyNumber(fetch.Page));
            // Braces are doubled because AppendFormat reads single braces as placeholders. With
            // IsAggregate false this appends "f.aggregate=false;return f;})()".
            sb.AppendFormat("f.aggregate={0};return f;}})()", Stringify(fetch.IsAggregate));
        }

        /// <summary>
        /// When the text parses, the original text is returned rather than a reformatted double, so
        /// "1e3" stays "1e3" in the script. The allowed styles exclude surrounding white space and
        /// thousands separators, so " 5" or "1,000" fail the parse and are written as double-quoted
        /// text.
        /// </summary>
        private static string StringifyNumber(string text)
        {
            if (text == null)
                return "null";
            double d;
            // The invariant culture fixes '.' as the decimal point, so "2,5" is never read as a
            // number, whatever the current locale.
            if (double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d))
                return text;
            return JsonFactory.StringifyText(text, '"', true, true);
        }

        /// <summary>
        /// PrvSerializeEntity leaves the builder function open; this call closes it so the caller
        /// sees a complete expression.
        /// </summary>
        private static void Serialize(FetchXml.Entity entity, StringBuilder sb)
        {
            PrvSerializeEntity(entity, sb);
            sb.Append(";return e;})()");
        }

        /// <summary>
        /// Writes the shared parts of an entity or link entity and leaves the function body open so
        /// link entities can add their own fields before returning.
        /// </summary>
        private static void PrvSerializeEntity(FetchXml.Entity entity, StringBuilder sb)
        {
            sb.AppendFormat("(function(){{var e=new MobileCRM.FetchXml.Entity({0});", JsonFactory.StringifyText(entity.Name, '"', true, true));
            
            // Each list goes through the shared Stringify helper with the Serialize overload for
            // its element type. Attributes, orders and link entities therefore each become an
            // array of self-contained builder expressions, or the literal null when the list is
            // null.
            sb.Append("e.attributes=");
            Stringify(entity.Attributes, sb, Serialize);
            sb.Append(";e.order=");
            Stringify(entity.Orders, sb, Serialize);
            sb.Append(";e.linkentities=");
            // Link entities are written by Serialize(LinkEntity), which calls back into this
            // method. The nesting of the output therefore follows the nesting of the object graph.
            Stringify(entity.Links, sb, Serialize);
            sb.Append(";e.filter=");
            // Passing a null filter to this call would throw, because Serialize(Filter) reads its
            // members without checking.
            Serialize(entity.Filter, sb);
        }

        /// <summary>
        /// Reuses the shared entity writer and then appends the join fields plus the closing that
        /// Serialize(Entity) would otherwise add. The result is one complete expression for the
        /// link entity.
        /// </summary>
        public static void Serialize(FetchXml.LinkEntity entity, StringBuilder sb)
        {
            PrvSerializeEntity(entity, sb);
            // The doubled braces are format escapes, emitted as single braces.
            sb.AppendFormat(";e.from={0};e.to={1};e.alias={2};e.linktype={3};return e;}})()",
                JsonFactory.StringifyText(entity.From, '"', true, true),
                JsonFactory.StringifyText(entity.To, '"', true, true),
                JsonFactory.StringifyText(entity.Alias, '"', true, true),
                JsonFactory.StringifyText(entity.LinkType, '"', true, true));
        }

        /// <summary>
        /// Writes one self-contained builder expression. GroupBy is a bool, so it becomes a bare
        /// true or false through Stringify(bool), while the other fields are double-quoted text.
        /// </summary>
        private static void Serialize(FetchXml.Attribute attr, StringBuilder sb)
        {
            sb.AppendFormat("(function(){{var e=new MobileCRM.FetchXml.Attribute({0});e.aggregate={1};e.groupby={2};e.alias={3};e.dategrouping={4};return e;}})()",
                JsonFactory.StringifyText(attr.Name, '"', true, true),
                JsonFactory.StringifyText(attr.Aggregate, '"', true, true),
                Stringify(attr.GroupBy),
                JsonFactory.StringifyText(attr.Alias, '"', true, true),
                JsonFactory.StringifyText(attr.DateGrouping, '"', true, true));
        }

        /// <summary>
        /// IsDescending becomes the second constructor argument as a bare true or false. The alias
        /// is assigned after construction.
        /// </summary>
        public static void Serialize(FetchXml.Order order, StringBuilder sb)
        {
            sb.AppendFormat("(function(){{var e=new MobileCRM.FetchXml.Order({0},{1});e.alias={2};return e;}})()",
                            JsonFactory.StringifyText(order.Attribute, '"', true, true),
                            Stringify(order.IsDescending),
                            JsonFactory.StringifyText(order.Alias, '"', true, true));
        }

        /// <summary>
        /// The filter's Operator text goes into e.type. Conditions and child filters are arrays
        /// written through Stringify, so a filter tree is written depth first, with each child
        /// filter as its own nested expression.
        /// </summary>
        public static void Serialize(FetchXml.Filter filter, StringBuilder sb)
        {
            sb.Append("(function(){var e=new MobileCRM.FetchXml.Filter();e.type=");
            sb.Append(JsonFactory.StringifyText(filter.Operator, '"', true, true));
            sb.Append(";e.conditions=");
            Stringify(filter.Conditions, sb, Serialize);
            sb.Append(";e.filters=");
            Stringify(filter.Filters, sb, Serialize);
            sb.Append(";return e;})()");
        }

        /// <summary>
        /// The five fixed fields are written unconditionally. RefTarget and RefLabel go out under
        /// the names uitype and uiname, the same names ReadCondition reads them from.
        /// </summary>
        public static void Serialize(FetchXml.Condition c, StringBuilder sb)
        {
            sb.AppendFormat("(function(){{var e=new MobileCRM.FetchXml.Condition();e.attribute={0};e.operator={1};" +
                            "e.uitype={2};e.uiname={3};e.entityname={4};",
                JsonFactory.StringifyText(c.Attribute, '"', true, true),
                JsonFactory.StringifyText(c.Operator, '"', true, true),
                JsonFactory.StringifyText(c.RefTarget, '"', true, true),
                JsonFactory.StringifyText(c.RefLabel, '"', true, true),
                JsonFactory.StringifyText(c.EntityName, '"', true, true));

            // Value and values are emitted only when set, so the script object keeps its own
            // defaults otherwise.
            if (c.Value != null)
            {
                sb.Append("e.value=");
                // The value goes through StringifyValue, so its runtime type decides whether it is
                // quoted.
                StringifyValue(c.Value, sb);
                sb.Append(';');
            }

            if (c.Values != null)
            {
                sb.Append("e.values=");
                // Each item goes through StringifyValue, so a list holding a Guid and an int gives
                // a quoted entry and a bare entry side by side.
                Stringify(c.Values, sb, StringifyValue);
                sb.Append(';');
            }

            sb.Append("return e;})()");
        }

        /// <summary>
        /// Writes a list as a JS array, or null for a null list; null items become null entries.
        /// </summary>
        private static void Stringify<T>(IEnumerable<T> list, StringBuilder sb, Action<T, StringBuilder> serialize)
        {
            if (list == null)
            {
                sb.Append("null");
                return;
            }

            // The first flag puts commas only between items. Two items give "[a,b]", and an empty
            // list gives "[]" rather than null.
            bool first = true;
            sb.Append('[');

            foreach (T t in list)
            {
                if (first)
                    first = false;
                else
                    sb.Append(',');

                if (t == null)
                    sb.Append("null");
                else 
                    serialize(t, sb);
            }

            sb.Append(']');
        }

        /// <summary>
        /// Writes the lowercase literals that script code expects; bool.ToString would give "True"
        /// or "False".
        /// </summary>
        private static string Stringify(bool b)
        {
            return b ? "true" : "false";
        }

        /// <summary>
        /// Strings, chars and Guids become single-quoted text, dates go through ToJson, enums
        /// become their integer value, and the rest use invariant-culture text, so 1.5 is written
        /// as "1.5" in any locale.
        /// </summary>
        private static void StringifyValue(object value, StringBuilder sb)
        {
            if (value == null)
            {
                sb.Append("null");
                return;
            }

            // Types are matched exactly, so DateTimeOffset, for instance, is not taken as DateTime
            // and ends up in the final branch as unquoted invariant text.
            Type type = value.GetType();

            if (type == typeof(String) || type == typeof(Char) || type == typeof(Guid))
                JsonFactory.StringifyText(sb, value.ToString(), '\'', true, false);
            else if (type == typeof(bool))
                sb.Append(Stringify((bool)value));
            else if (type == typeof(DateTime))
                sb.Append(((DateTime)value).ToJson());
            else
            {
                // Boxed enums are unboxed to int here, so an enum whose underlying type is not int
                // would throw.
                if (type.IsEnum)
                    value = (int)value;

                // Example: a double 1.5 becomes 1.5, and an enum whose integer value is 3 becomes
                // 3. Both are appended without quotes, so they stay numbers in the script.
                object o = Convert.ChangeType(value, typeof(String), CultureInfo.InvariantCulture);
                sb.Append(o);
            }
        }
        
        /// <summary>
        /// Streaming reader over the JSON-as-XML view; each Read method is entered just after its
        /// object's start tag and returns at that object's end tag.
        /// </summary>
        private class FetchJsonReader
        {
            /// <summary>
            /// The single reader that every Read method advances. None of them rewinds, so they
            /// must be called in the order the members appear.
            /// </summary>
            XmlDictionaryReader _Reader;
            /// <summary>
            /// These fields hold the member names, taken from the reader's name table in the
            /// constructor. The Read methods compare LocalName against them with ordinal,
            /// case-sensitive string equality, so a key such as "Name" matches none of them.
            /// </summary>
            private string entityNodeName;
            private string countNodeName;
            private string pageNodeName;
            private string aggregateNodeName;
            private string resultformatNodeName;
            private string distinctNodeName;
            private string nameNodeName;
            private string attributeNodeName;
            private string attributesNodeName;
            private string allAttributesNodeName;
            private string orderNodeName;
            private string filterNodeName;
            private string filtersNodeName;
            private string linkEntitiesNodeName;
            private string fromNodeName;
            private string toNodeName;
            private string linktypeNodeName;
            private string aliasNodeName;
            private string groupbyNodeName;
            private string dategroupingNodeName;
            private string descendingNodeName;
            private string typeNodeName;
            private string conditionsNodeName;
            private string operatorNodeName;
            private string uitypeNodeName;
            private string uinameNodeName;
            private string valueNodeName;
            private string valuesNodeName;
            private string entityNameNodeName;

            /// <summary>
            /// Registers each key once for this reader. Supporting a new JSON key needs a field, an
            /// Add call here and a branch in the matching Read method.
            /// </summary>
            public FetchJsonReader(XmlDictionaryReader reader)
            {
                _Reader = reader;

                XmlNameTable nt = _Reader.NameTable;

                entityNodeName = nt.Add("entity");
                countNodeName = nt.Add("count");
                pageNodeName = nt.Add("page");
                aggregateNodeName = nt.Add("aggregate");
                resultformatNodeName = nt.Add("resultformat");
                distinctNodeName = nt.Add("distinct");
                nameNodeName = nt.Add("name");
                attributeNodeName = nt.Add("attribute");
                attributesNodeName = nt.Add("attributes");
                allAttributesNodeName = nt.Add("allattributes");
                orderNodeName = nt.Add("order");
                filterNodeName = nt.Add("filter");
                filtersNodeName = nt.Add("filters");
                linkEntitiesNodeName = nt.Add("linkentities");
                fromNodeName = nt.Add("from");
                toNodeName = nt.Add("to");
                linktypeNodeName = nt.Add("linktype");
                aliasNodeName = nt.Add("alias");
                groupbyNodeName = nt.Add("groupby");
                dategroupingNodeName = nt.Add("dategrouping");
                descendingNodeName = nt.Add("descending");
                typeNodeName = nt.Add("type");
                conditionsNodeName = nt.Add("conditions");
                operatorNodeName = nt.Add("operator");
                uitypeNodeName = nt.Add("uitype");
                uinameNodeName = nt.Add("uiname");
                valuesNodeName = nt.Add("values");
                valueNodeName = nt.Add("value");
                entityNameNodeName = nt.Add("entityname");
            }

            /// <summary>
            /// Reads array items until the array's end tag, calling readFrom inside each item.
            /// </summary>
            private List<T> LoadList<T>(Func<T> readFrom) where T : new()
            {
                List<T> output = new List<T>();

                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    // Entering the item here and leaving it after readFrom puts the reader on
                    // either the next item or the array's end tag, which ends the loop.
                    _Reader.ReadStartElement();
                    T entity = readFrom();
                    output.Add(entity);
                    _Reader.ReadEndElement();
                }

                return output;
            }

            /// <summary>
            /// Used for condition values. Each array item is read as whatever ReadContentAsObject
            /// returns, with no mapping to FetchXml types.
            /// </summary>
            private List<object> LoadList()
            {
                List<object> output = new List<object>();

                while (_Reader.NodeType != XmlNodeType.EndElement) {

                    _Reader.ReadStartElement();
                    // Items with no content become null entries, so item positions are kept.
                    object value = _Reader.HasValue ? _Reader.ReadContentAsObject() : null;
                    output.Add(value);
                    _Reader.ReadEndElement();
                }

                return output;
            }

            /// <summary>
            /// Keys may come in any order, and a repeated key overwrites the earlier one. For
            /// {"count":50,"entity":{...}}, Count becomes the text "50" and Entity is read from the
            /// nested object.
            /// </summary>
            public FetchXml.Fetch ReadFetch()
            {
                FetchXml.Fetch fetch = new FetchXml.Fetch();

                // A member is either a value, read as text, or a nested object; empty members are
                // skipped, but ReadEndElement still runs so the loop keeps its place.
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    // The name is taken before ReadStartElement because afterwards the reader
                    // stands on the member's content or first child, and LocalName no longer names
                    // the member.
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        // Count, Page, ResultFormat and Distinct are kept as text, whether the
                        // JSON holds a number or a string. The aggregate value has to be readable
                        // by ReadContentAsBoolean.
                        if (name == countNodeName)
                            fetch.Count = _Reader.ReadContentAsString();
                        else if (name == pageNodeName)
                            fetch.Page = _Reader.ReadContentAsString();
                        else if (name == aggregateNodeName)
                            fetch.IsAggregate = _Reader.ReadContentAsBoolean();
                        else if (name == resultformatNodeName)
                            fetch.ResultFormat = _Reader.ReadContentAsString();
                        else if (name == distinctNodeName)
                            fetch.Distinct = _Reader.ReadContentAsString();
                    }
                    else if (!_Reader.IsEmptyElement)
                    {
                        // ReadEntity starts on the entity's first member and returns on its end
                        // tag, which the ReadEndElement after this block then consumes.
                        if (name == entityNodeName)
                            fetch.Entity = ReadEntity();
                    }
                    _Reader.ReadEndElement();
                }

                return fetch;
            }

            /// <summary>
            /// Builds the root entity. ReadLinkEntity repeats these branches and adds from, to,
            /// linktype and alias, so a change to the shared keys usually belongs in both methods.
            /// </summary>
            private FetchXml.Entity ReadEntity()
            {
                FetchXml.Entity source = new FetchXml.Entity();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        if (name == nameNodeName)
                            source.Name = _Reader.ReadContentAsString();
                        else if (name == allAttributesNodeName)
                        {
                            // allattributes:true drops any attributes listed so far and lets
                            // AddAttributes choose the set; an attributes array that comes later
                            // replaces it again.
                            if (_Reader.ReadContentAsBoolean())
                            {
                                if (source.Attributes != null)
                                    source.Attributes.Clear();

                                source.AddAttributes();
                            }
                        }
                    }
                    else if (!_Reader.IsEmptyElement)
                    {
                        // Lists and the filter are read recursively. Link entities go through
                        // ReadLinkEntity, which can hold its own link entities, so nesting depth
                        // follows the JSON.
                        if (name == attributesNodeName)
                            source.Attributes = LoadList(ReadAttribute);
                        else if (name == orderNodeName)
                            source.Orders = LoadList(ReadOrder);
                        else if (name == filterNodeName)
                            source.Filter = ReadFilter();
                        else if (name == linkEntitiesNodeName)
                            source.Links = LoadList(ReadLinkEntity);
                    }
                    _Reader.ReadEndElement();
                }
                return source;
            }

            /// <summary>
            /// Same layout as ReadEntity plus the join keys, which are stored as the text given.
            /// </summary>
            private FetchXml.LinkEntity ReadLinkEntity()
            {
                FetchXml.LinkEntity source = new FetchXml.LinkEntity();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        if (name == nameNodeName)
                            source.Name = _Reader.ReadContentAsString();
                        else if (name == fromNodeName)
                            source.From = _Reader.ReadContentAsString();
                        else if (name == toNodeName)
                            source.To = _Reader.ReadContentAsString();
                        else if (name == linktypeNodeName)
                            source.LinkType = _Reader.ReadContentAsString();
                        else if (name == aliasNodeName)
                            source.Alias = _Reader.ReadContentAsString();
                        else if (name == allAttributesNodeName)
                        {
                            // As in ReadEntity, allattributes set to false leaves the attribute
                            // list as it is.
                            if (_Reader.ReadContentAsBoolean())
                            {
                                if (source.Attributes != null)
                                    source.Attributes.Clear();

                                source.AddAttributes();
                            }
                        }
                    }
                    else
                    {
                        if (!_Reader.IsEmptyElement)
                        {
                            if (name == attributesNodeName)
                                source.Attributes = LoadList(ReadAttribute);
                            else if (name == orderNodeName)
                                source.Orders = LoadList(ReadOrder);
                            else if (name == filterNodeName)
                                source.Filter = ReadFilter();
                            else if (name == linkEntitiesNodeName)
                                source.Links = LoadList(ReadLinkEntity);
                        }
                    }
                    _Reader.ReadEndElement();
                }
                return source;
            }

            /// <summary>
            /// Each recognised key sets one property.
            /// {"name":"revenue","aggregate":"sum","alias":"total"} fills Name, Aggregate and Alias
            /// and leaves GroupBy at its default.
            /// </summary>
            private FetchXml.Attribute ReadAttribute()
            {
                FetchXml.Attribute attribute = new FetchXml.Attribute();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        if (name == nameNodeName)
                            attribute.Name = _Reader.ReadContentAsString();
                        else if (name == aggregateNodeName)
                            attribute.Aggregate = _Reader.ReadContentAsString();
                        else if (name == groupbyNodeName)
                            attribute.GroupBy = _Reader.ReadContentAsBoolean();
                        else if (name == aliasNodeName)
                            attribute.Alias = _Reader.ReadContentAsString();
                        else if (name == dategroupingNodeName)
                            attribute.DateGrouping = _Reader.ReadContentAsString();
                    }
                    _Reader.ReadEndElement();
                }
                return attribute;
            }

            /// <summary>
            /// The descending key is stored as text in Descending and is not parsed here, unlike
            /// groupby in ReadAttribute.
            /// </summary>
            private FetchXml.Order ReadOrder()
            {
                FetchXml.Order order = new FetchXml.Order();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        if (name == attributeNodeName)
                            order.Attribute = _Reader.ReadContentAsString();
                        else if (name == aliasNodeName)
                            order.Alias = _Reader.ReadContentAsString();
                        else if (name == descendingNodeName)
                            order.Descending = _Reader.ReadContentAsString();
                    }
                    _Reader.ReadEndElement();
                }
                return order;
            }

            /// <summary>
            /// The type key fills Operator. The filters key recurses into ReadFilter through
            /// LoadList, so nested filter groups of any depth come back as a tree.
            /// </summary>
            private FetchXml.Filter ReadFilter()
            {
                FetchXml.Filter filter = new FetchXml.Filter();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        if (name == typeNodeName)
                            filter.Operator = _Reader.ReadContentAsString();
                    }
                    else if (!_Reader.IsEmptyElement)
                    {
                        if (name == conditionsNodeName)
                            filter.Conditions = LoadList(ReadCondition);
                        else if (name == filtersNodeName)
                            filter.Filters = LoadList(ReadFilter);
                    }
                    _Reader.ReadEndElement();
                }
                return filter;
            }

            /// <summary>
            /// A single value is kept as text in SerializedValue, while values is read item by item
            /// into Values. uitype and uiname land in RefTarget and RefLabel.
            /// </summary>
            private FetchXml.Condition ReadCondition()
            {
                FetchXml.Condition condition = new FetchXml.Condition();
                while (_Reader.NodeType != XmlNodeType.EndElement)
                {
                    string name = _Reader.LocalName;
                    _Reader.ReadStartElement();
                    if (_Reader.HasValue)
                    {
                        // The last branch reads and discards the content of an unknown key. This
                        // moves the reader past the text, so the ReadEndElement below finds the
                        // end tag.
                        if (name == attributeNodeName)
                            condition.Attribute = _Reader.ReadContentAsString();
                        else if (name == operatorNodeName)
                            condition.Operator = _Reader.ReadContentAsString();
                        else if (name == uitypeNodeName)
                            condition.RefTarget = _Reader.ReadContentAsString();
                        else if (name == uinameNodeName)
                            condition.RefLabel = _Reader.ReadContentAsString();
                        else if (name == valueNodeName)
                            condition.SerializedValue = _Reader.ReadContentAsString();
                        else if (name == entityNameNodeName)
                            condition.EntityName = _Reader.ReadContentAsString();
                        else
                            _Reader.ReadContentAsString();
                    }
                    else if (!_Reader.IsEmptyElement)
                    {
                        // Uses the untyped LoadList, so each entry is a raw content value, or null
                        // for an item with no content.
                        if (name == valuesNodeName)
                            condition.Values = LoadList();
                    }
                    _Reader.ReadEndElement();
                }
                return condition;
            }
        }
    }
}
