/*
 * Converts the filter editor's tree of entity groups, condition groups and conditions into the
 * FetchXml object model and back again. On the way out, SerializeFetch recurses through linked
 * groups. Each linked group becomes a LinkEntity, each condition group becomes a nested Filter,
 * and string-matching operators turn into like/not-like patterns with % wildcards. On the way in,
 * DeserializeFetch first records every link alias already in the fetch, then gives generated
 * aliases to links that lack one, and only then rebuilds the groups. Problems such as unknown
 * entities, fields or sort attributes are appended to the caller's StringBuilder instead of being
 * thrown. Two switch tables translate operators between the enum and fetch strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using MobileCrm.Data;
using System.Text;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;
using FetchXml = MobileCrm.Data.FetchXml;

namespace MobileCrm.UI.FilterEditor
{
    /// <summary>
    /// Holds only static methods and no state, so calls can be made in any order.
    /// </summary>
    class Serialize
    {

        /// <summary>
        /// The single order-by comes from the group's SortDescriptor, so at most one sort column is
        /// written even though a fetch can hold several orders.
        /// </summary>
        public static Fetch SerializeFetch(EntityConditionGroup group)
        {
            FetchXml.Fetch fetch = new Fetch(group.Link.LogicalName) { Count = group.Count };
            var entity = fetch.Entity;
            // The entity is filled before the order is added, so the filter, attributes and links
            // are in place when OrderBy is called.
            SerializeEntity(entity, group);
            var sort = group.SortDescriptor;
            if (sort != null)
            {
                entity.OrderBy(group.SortDescriptor.Property.Name, group.SortDescriptor.IsDescending);
            }
            return fetch;
        }

        /// <summary>
        /// Recursive; the entity parameter also receives LinkEntity instances, because each child
        /// group is serialized into its own LinkEntity with the same method. The link's
        /// SourceColumn becomes From and TargetColumn becomes To, and IsOuter selects "outer",
        /// otherwise "inner".
        /// </summary>
        static void SerializeEntity(FetchXml.Entity entity, EntityConditionGroup group)
        {
            entity.Filter = SerializeFilter(group);
            entity.Attributes = group.Attributes;
            foreach (EntityConditionGroup link in group.Links)
            {
                var fetchLink = new LinkEntity();
                var l = link.Link;
                fetchLink.Name = l.LogicalName;
                fetchLink.From = l.SourceColumn;
                fetchLink.To = l.TargetColumn;
                fetchLink.Alias = link.Alias;
                fetchLink.LinkType = link.IsOuter ? "outer" : "inner";

                // Links is created only when there is a first link, so an entity without links
                // keeps Links null; GetUsedAliases, EnsureAlias and DeserializeEntity all check
                // for null.
                if (entity.Links == null)
                    entity.Links = new List<LinkEntity>();

                entity.Links.Add(fetchLink);
                // Recursing after the link is attached preserves nesting depth: a group linked
                // under a linked group ends up as a LinkEntity inside that LinkEntity.
                SerializeEntity(fetchLink, link);
            }
        }

        /// <summary>
        /// The Conditions and Filters lists stay null when the group has none, so an empty group
        /// yields a Filter carrying only its operator. Child groups recurse into nested filters.
        /// </summary>
        static FetchXml.Filter SerializeFilter(ConditionGroup group)
        {
            var filter = new FetchXml.Filter();
            filter.Operator = group.Operator;

            foreach (var c in group.Conditions)
            {
                var cond = SerializeCondition(c);

                if (filter.Conditions == null)
                    filter.Conditions = new List<FetchXml.Condition>();
                filter.Conditions.Add(cond);
            }

            foreach (var g in group.Children)
            {
                var fg = SerializeFilter(g);

                if (filter.Filters == null)
                    filter.Filters = new List<FetchXml.Filter>();
                filter.Filters.Add(fg);
            }

            return filter;
        }

        /// <summary>
        /// The value is chosen before the operator is mapped. The string-operator branch below then
        /// reads fc.Value back and wraps it, so this order matters.
        /// </summary>
        public static FetchXml.Condition SerializeCondition(Condition condition)
        {
            var p = condition.Property;
            var fc = new FetchXml.Condition();
            fc.Attribute = p.Name;

            // A property carrying an alias belongs to a linked entity, and the alias goes into
            // EntityName. DeserializeCondtion later looks such conditions up as "alias.attribute".
            if (!string.IsNullOrEmpty(p.Alias))
                fc.EntityName = p.Alias;

            // Value precedence: an option list for In/NotIn, then a reference, then two-value
            // operators (Operators.Arity == 2, written as a two-item Values list), otherwise a
            // single ValueString.
            if (condition.HasValue)
            {
                // SelectedValues is one ';'-separated string that is split into string items, e.g.
                // "1;3;7" becomes ["1", "3", "7"]. An empty selection leaves Values unset.
                // DeserializeCondtion joins them back with ';'.
                if (condition.HasOptions && (condition.Operator == ConditionOperator.In || condition.Operator == ConditionOperator.NotIn))
                {
                    var selected = condition.SelectedValues;
                    if (!String.IsNullOrEmpty(selected))
                        fc.Values = selected.Split(';').Select(s => (object)s).ToList();
                }
                else if (condition.ValueType == typeof(IReference))
                {
                    // A reference is stored as its Id text plus the target entity and label, which
                    // is exactly what DeserializeCondtion needs to rebuild a Reference. A null
                    // reference leaves Value, RefTarget and RefLabel unset.
                    var r = (IReference)condition.Value;
                    if (r != null)
                    {
                        fc.Value = r.Id.ToString();
                        fc.RefTarget = r.EntityName;
                        fc.RefLabel = r.PrimaryName;
                    }

                }
                else if (Operators.Arity(condition.Operator) == 2)
                    fc.Values = new List<object>() { condition.ValueString, condition.ValueString2 };
                else
                    fc.Value = condition.ValueString;
            }

            var fetchOperator = condition.Operator;

            if (Operators.StringOps.Contains(fetchOperator))
            {
                // Wildcards go on both sides by default and one is dropped for begin/end
                // operators. For value "abc": BeginWith gives "abc%", EndWith gives "%abc",
                // Contain gives "%abc%". When fc.Value is null the concatenation treats it as
                // empty, giving "%%" for Contain.
                var left = "%";
                var right = "%";

                if (fetchOperator == ConditionOperator.NotBeginWith || fetchOperator == ConditionOperator.BeginWith)
                    left = string.Empty;
                else if (fetchOperator == ConditionOperator.NotEndWith || fetchOperator == ConditionOperator.EndWith)
                    right = string.Empty;

                fc.Value = left + fc.Value + right;

                // Only Contain, BeginWith and EndWith map to "like"; every other operator in
                // StringOps becomes "not-like", and the wildcard placement carries the
                // begin/end/contain distinction.
                if (fetchOperator == ConditionOperator.Contain || fetchOperator == ConditionOperator.BeginWith || fetchOperator == ConditionOperator.EndWith)
                    fc.Operator = "like";
                else
                    fc.Operator = "not-like";

                // On reference and picklist properties, text matching targets the attribute with
                // "name" appended, e.g. "ownerid" becomes "owneridname". DeserializeCondtion
                // strips that suffix again when the base field is a reference or picklist.
                if (condition.Property.IsReference || condition.Property.IsPicklist)
                {
                    var suffix = "name";
                    fc.Attribute = fc.Attribute + suffix;
                }
            }
            else fc.Operator = OperatorToFetchXml(fetchOperator);

            return fc;
        }

        /// <summary>
        /// Note that EnsureAlias writes generated aliases into the passed fetch's link entities, so
        /// the input object is modified. The generator is kept on the group so aliases created
        /// later by the editor avoid the ones already taken.
        /// </summary>
        public static EntityConditionGroup DeserializeFetch(Fetch fetch, StringBuilder errors)
        {
            var entity = fetch.Entity;
            var m = entity.Meta;
            var group = new EntityConditionGroup(m);
            group.Count = fetch.Count;
            var al = new AliasGenerator();
            group.AliasGenerator = al;
            // Existing aliases must be collected over the whole tree before any are generated.
            // Otherwise a generated "L0" could duplicate a link already aliased "L0" deeper in the
            // fetch.
            GetUsedAliases(entity, al);
            EnsureAlias(entity, al);
            DeserializeEntity(group, fetch.Entity, errors);

            // Only the first order is read and any further orders are ignored. An unknown sort
            // attribute is reported and leaves SortDescriptor as it was.
            var orders = fetch.Entity.Orders;
            if (orders != null && orders.Count > 0)
            {
                var p = m[orders[0].Attribute];
                if (p != null)
                {
                    group.SortDescriptor.Property = p;
                    group.SortDescriptor.IsDescending = orders[0].IsDescending;
                }
                else
                    errors.AppendLine("Sort Field not found:" + orders[0].Attribute);
            }

            return group;
        }

        /// <summary>
        /// The filter's conditions, nested filters included, mapped onto the group's fields, each
        /// with the group as its parent. Conditions on unknown fields are left out.
        /// </summary>
        public static List<Condition> ExtractConditions(FetchXml.Filter filter, EntityConditionGroup group)
        {
            // ToDictionary throws ArgumentException if two fields share a LogicalName.
            var dict = group.Fields.ToDictionary(f => f.LogicalName);
            var result = new List<Condition>();
            // Breadth-first walk over a list that grows while it is read. The index loop is used
            // because a foreach over a List that is modified during the loop throws. Nested filter
            // operators are flattened away, so only the conditions survive.
            var filters = new List<FetchXml.Filter> { filter };
            for (int i = 0; i < filters.Count; i++)
            {
                if (filters[i].Filters != null)
                    filters.AddRange(filters[i].Filters);
                if (filters[i].Conditions != null)
                    foreach (var c in filters[i].Conditions)
                    {
                        // Errors go to a throwaway StringBuilder, so conditions on unknown fields
                        // are silently dropped here.
                        var condition = DeserializeCondtion(c, group.Link.Entity, new StringBuilder(), dict);
                        if (condition != null)
                        {
                            condition.Parent = group;
                            result.Add(condition);
                        }
                    }
            }
            return result;
        }

        /// <summary>
        /// Links are handled first. A link is skipped, together with its whole subtree, if its
        /// entity is not enabled, if its From field is missing on the linked entity, or if its To
        /// field is missing on this entity; each case adds one error line. A link for which
        /// FindChildLink returns null is skipped without an error.
        /// </summary>
        static void DeserializeEntity(EntityConditionGroup group, FetchXml.Entity e, StringBuilder errors)
        {
            if (e.Links != null)
            {
                foreach (var l in e.Links)
                {
                    // LinkEntity is cast to Entity to read Name and Meta; the same object is
                    // passed on as the entity for the recursive call.
                    var le = (FetchXml.Entity)l;
                    if (!MobileCrm.Data.Metadata.IsEntityEnabled(le.Name))
                    {
                        errors.AppendLine("Linked Entity not found:" + le.Name);
                        continue;
                    }
                    if (le.Meta[l.From] == null)
                    {
                        errors.AppendLine("Linked Field not found:" + le.Name + "." + l.From);
                        continue;
                    }
                    if (e.Meta[l.To] == null)
                    {
                        errors.AppendLine("Linked Field not found:" + e.Name + "." + l.To);
                        continue;
                    }
                    var link = group.FindChildLink(le.Meta, l.From, l.To);
                    if (link != null)
                    {
                        var linkGroup = new EntityConditionGroup(link, group);
                        linkGroup.IsOuter = l.LinkType == "outer";
                        linkGroup.Alias = l.Alias;
                        DeserializeEntity(linkGroup, l, errors);
                    }
                }
            }

            // Conditions are resolved through this dictionary by LogicalName, or by
            // "alias.attribute" when the condition names an entity (see DeserializeCondtion).
            var dict = group.Fields.ToDictionary(f => f.LogicalName);
            DeserializeFilter(group, e.Filter, e.Meta, errors, dict);
            group.Attributes = e.Attributes;
        }

        /// <summary>
        /// Each nested filter gets a new ConditionGroup built with the parent filter's operator.
        /// The recursive call then overwrites Operator with the nested filter's own operator at its
        /// first step.
        /// </summary>
        static void DeserializeFilter(ConditionGroup group, FetchXml.Filter filter, MetaEntity meta, StringBuilder errors, Dictionary<string, ConditionProperty> dict)
        {
            group.Operator = filter.Operator;

            if (filter.Conditions != null)
            {
                foreach (var c in filter.Conditions)
                {
                    // A null result means the field was not found; the error is already recorded
                    // and the condition is skipped.
                    var condition = DeserializeCondtion(c, meta, errors, dict);
                    if (condition != null)
                        group.AddCondition(condition);
                }
            }

            if (filter.Filters != null)
            {
                foreach (var cg in filter.Filters)
                    DeserializeFilter(new ConditionGroup(group, filter.Operator), cg, meta, errors, dict);
            }
        }

        /// <summary>
        /// Resolves the field key, then the operator, then the value. Returns null with an error
        /// line when no field matches.
        /// </summary>
        static Condition DeserializeCondtion(FetchXml.Condition c, MetaEntity meta, StringBuilder errors, Dictionary<string, ConditionProperty> dict)
        {
            ConditionProperty p;
            var key = c.Attribute;

            if (!string.IsNullOrEmpty(c.EntityName))
                key = c.EntityName + "." + key;

            // Reverses the "name" suffix added by SerializeCondition, including a "/name" form.
            // For "ownerid/name": length 12, l = 8, key[7] is '/', so l = 7 and baseKey =
            // "ownerid". The key is replaced only when baseKey is a reference or picklist, so a
            // plain field such as "fullname" is kept as is.
            if (key.Length > 4 && key.EndsWith("name", StringComparison.Ordinal))
            {
                int l = key.Length - 4;
                if (l > 1 && key[l - 1] == '/')
                    l--;
                string baseKey = key.Substring(0, l);
                if (dict.TryGetValue(baseKey, out p))
                {
                    if (p.IsReference || p.IsPicklist)
                        key = baseKey;
                }
            }

            if (!dict.TryGetValue(key, out p))
            {
                errors.AppendLine("Condition Field not found:" + meta.Name + "." + key);
                return null;
            }

            var condition = new Condition();
            condition.Property = p;

            // The cast requires c.Value to be a string or null; any other object type throws
            // InvalidCastException.
            var text = (string)c.Value;
            // Pattern decoding: "%abc%" gives Contain/NotContain, "%abc" gives EndWith/NotEndWith,
            // and "abc%" gives BeginWith/NotBeginWith. Text without a % at either end, or empty
            // text, stays Contain even for "not-like". Trim('%') then removes all leading and
            // trailing % characters.
            if (c.Operator == "like" || c.Operator == "not-like")
            {
                condition.Operator = ConditionOperator.Contain;

                if (!string.IsNullOrEmpty(text))
                {
                    bool isAffirmative = c.Operator == "like";
                    bool startPercent = text.StartsWith("%");
                    bool endPercent = text.EndsWith("%");

                    if (startPercent)
                    {
                        if (endPercent)
                            condition.Operator = isAffirmative ? ConditionOperator.Contain : ConditionOperator.NotContain;
                        else
                            condition.Operator = isAffirmative ? ConditionOperator.EndWith : ConditionOperator.NotEndWith;
                    }
                    else if (endPercent)
                        condition.Operator = isAffirmative ? ConditionOperator.BeginWith : ConditionOperator.NotBeginWith;

                    text = text.Trim('%');
                }
            }
            else
                condition.Operator = OperatorFromFetchXml(c.Operator);

            // Mirrors the serializer's split: a Values list is joined with ';', e.g. ["1", "3"]
            // becomes "1;3". Otherwise a single Value text is taken as it is.
            if (condition.HasOptions && (condition.Operator == ConditionOperator.In || condition.Operator == ConditionOperator.NotIn))
            {
                if (c.Values != null && c.Values.Count > 0)
                    condition.SelectedValues = string.Join(";", c.Values.ToArray());
                else if (!string.IsNullOrEmpty(text))
                    condition.SelectedValues = text;
            }
            else if (condition.HasValue)
            {
                // new Guid throws FormatException when the text is not a GUID; null text gives a
                // null reference.
                if (condition.ValueType == typeof(IReference))
                    condition.Value = text == null ? null : new MobileCrm.Data.Reference(new Guid(text), c.RefTarget, c.RefLabel);
                else if (Operators.Arity(condition.Operator) == 2 && c.Values != null)
                {
                    // ElementAtOrDefault tolerates lists with fewer than two items, and "as
                    // string" turns items that are not strings into null instead of throwing.
                    condition.ValueString = c.Values.ElementAtOrDefault(0) as string;
                    condition.ValueString2 = c.Values.ElementAtOrDefault(1) as string;
                }
                else
                    condition.ValueString = text;
            }

            return condition;
        }

        /// <summary>
        /// Collects every non-empty link alias at every depth into the generator before any new
        /// alias is made.
        /// </summary>
        static void GetUsedAliases(FetchXml.Entity group, AliasGenerator ag)
        {
            if (group.Links != null)
            {
                foreach (var ce in group.Links)
                {
                    if (!string.IsNullOrEmpty(ce.Alias))
                        ag.AddExisting(ce.Alias);
                    GetUsedAliases(ce, ag);
                }
            }
        }

        /// <summary>
        /// Assigns aliases depth-first in link order, parents before their children. With links
        /// aliased "L0" and unnamed, the unnamed one receives "L1".
        /// </summary>
        static void EnsureAlias(FetchXml.Entity group, AliasGenerator ag)
        {
            if (group.Links != null)
            {
                foreach (var ce in group.Links)
                {
                    if (string.IsNullOrEmpty(ce.Alias))
                        ce.Alias = ag.Generate();
                    EnsureAlias(ce, ag);
                }
            }
        }

        /// <summary>
        /// Enum values without a case here return the initial "is null".
        /// </summary>
        public static string OperatorToFetchXml(ConditionOperator conditionOperator)
        {
            string fetchOperator = "is null";
            switch (conditionOperator)
            {
                case ConditionOperator.Equal:
                    fetchOperator = "eq";
                    break;
                case ConditionOperator.NotEqual:
                    fetchOperator = "ne";
                    break;
                case ConditionOperator.LessEqual:
                    fetchOperator = "le";
                    break;
                case ConditionOperator.LessThan:
                    fetchOperator = "lt";
                    break;
                case ConditionOperator.GreaterEqual:
                    fetchOperator = "ge";
                    break;
                case ConditionOperator.GreaterThan:
                    fetchOperator = "gt";
                    break;
                case ConditionOperator.DateOn:
                    fetchOperator = "on";
                    break;
                case ConditionOperator.DateOnOrAfter:
                    fetchOperator = "on-or-after";
                    break;
                case ConditionOperator.DateOnOrBefore:
                    fetchOperator = "on-or-before";
                    break;
                case ConditionOperator.DateToday:
                    fetchOperator = "today";
                    break;
                case ConditionOperator.DateYesterday:
                    fetchOperator = "yesterday";
                    break;
                case ConditionOperator.DateTomorrow:
                    fetchOperator = "tomorrow";
                    break;
                case ConditionOperator.DateThisWeek:
                    fetchOperator = "this-week";
                    break;
                case ConditionOperator.DateNextWeek:
                    fetchOperator = "next-week";
                    break;
                case ConditionOperator.DateLastWeek:
                    fetchOperator = "last-week";
                    break;
                case ConditionOperator.DateThisMonth:
                    fetchOperator = "this-month";
                    break;
                case ConditionOperator.DateLastMonth:
                    fetchOperator = "last-month";
                    break;
                case ConditionOperator.DateNextMonth:
                    fetchOperator = "next-month";
                    break;
                case ConditionOperator.DateThisYear:
                    fetchOperator = "this-year";
                    break;
                case ConditionOperator.DateLastYear:
                    fetchOperator = "last-year";
                    break;
                case ConditionOperator.DateNextYear:
                    fetchOperator = "next-year";
                    break;
                case ConditionOperator.OlderThanXHours:
                    fetchOperator = "olderthan-x-hours";
                    break;
                case ConditionOperator.OlderThanXDays:
                    fetchOperator = "olderthan-x-days";
                    break;
                case ConditionOperator.OlderThanXWeeks:
                    fetchOperator = "olderthan-x-weeks";
                    break;
                case ConditionOperator.OlderThanXMonths:
                    fetchOperator = "olderthan-x-months";
                    break;
                case ConditionOperator.OlderThanXYears:
                    fetchOperator = "olderthan-x-years";
                    break;
                case ConditionOperator.Null:
                    fetchOperator = "null";
                    break;
                case ConditionOperator.NotNull:
                    fetchOperator = "not-null";
                    break;
                case ConditionOperator.LastXDays:
                    fetchOperator = "last-x-days";
                    break;
                case ConditionOperator.LastXHours:
                    fetchOperator = "last-x-hours";
                    break;
                case ConditionOperator.LastXWeeks:
                    fetchOperator = "last-x-weeks";
                    break;
                case ConditionOperator.LastXMonths:
                    fetchOperator = "last-x-months";
                    break;
                case ConditionOperator.LastXYears:
                    fetchOperator = "last-x-years";
                    break;
                case ConditionOperator.NextXWeeks:
                    fetchOperator = "next-x-weeks";
                    break;
                case ConditionOperator.NextXMonths:
                    fetchOperator = "next-x-months";
                    break;
                case ConditionOperator.NextXYears:
                    fetchOperator = "next-x-years";
                    break;
                case ConditionOperator.NextXDays:
                    fetchOperator = "next-x-days";
                    break;
                case ConditionOperator.NextXHours:
                    fetchOperator = "next-x-hours";
                    break;
                case ConditionOperator.EqualUser:
                    fetchOperator = "eq-userid";
                    break;
                case ConditionOperator.NotEqualUser:
                    fetchOperator = "ne-userid";
                    break;
                case ConditionOperator.EqualUserTeam:
                    fetchOperator = "eq-userteams";
                    break;
                case ConditionOperator.EqualUserOrUserTeam:
                    fetchOperator = "eq-useroruserteams";
                    break;
                case ConditionOperator.In:
                    fetchOperator = "in";
                    break;
                case ConditionOperator.NotIn:
                    fetchOperator = "not-in";
                    break;
                case ConditionOperator.EqualBusinessUnit:
                    fetchOperator = "eq-businessid";
                    break;
                case ConditionOperator.NotEqualBusinessUnit:
                    fetchOperator = "ne-businessid";
                    break;
                case ConditionOperator.Between:
                    fetchOperator = "between";
                    break;
                case ConditionOperator.NotBetween:
                    fetchOperator = "not-between";
                    break;
            }
            return fetchOperator;
        }

        /// <summary>
        /// Strings missing from the table silently yield NotNull and add nothing to the errors
        /// text.
        /// </summary>
        static ConditionOperator OperatorFromFetchXml(string fetchOperator)
        {
            ConditionOperator conditionOperator = ConditionOperator.NotNull;
            switch (fetchOperator)
            {
                case "eq":
                    conditionOperator = ConditionOperator.Equal;
                    break;
                case "ne":
                    conditionOperator = ConditionOperator.NotEqual;
                    break;
                case "le":
                    conditionOperator = ConditionOperator.LessEqual;
                    break;
                case "lt":
                    conditionOperator = ConditionOperator.LessThan;
                    break;
                case "ge":
                    conditionOperator = ConditionOperator.GreaterEqual;
                    break;
                case "gt":
                    conditionOperator = ConditionOperator.GreaterThan;
                    break;
                case "on":
                    conditionOperator = ConditionOperator.DateOn;
                    break;
                case "on-or-after":
                    conditionOperator = ConditionOperator.DateOnOrAfter;
                    break;
                case "on-or-before":
                    conditionOperator = ConditionOperator.DateOnOrBefore;
                    break;
                case "today":
                    conditionOperator = ConditionOperator.DateToday;
                    break;
                case "yesterday":
                    conditionOperator = ConditionOperator.DateYesterday;
                    break;
                case "tomorrow":
                    conditionOperator = ConditionOperator.DateTomorrow;
                    break;
                case "this-week":
                    conditionOperator = ConditionOperator.DateThisWeek;
                    break;
                case "next-week":
                    conditionOperator = ConditionOperator.DateNextWeek;
                    break;
                case "last-week":
                    conditionOperator = ConditionOperator.DateLastWeek;
                    break;
                case "this-month":
                    conditionOperator = ConditionOperator.DateThisMonth;
                    break;
                case "last-month":
                    conditionOperator = ConditionOperator.DateLastMonth;
                    break;
                case "next-month":
                    conditionOperator = ConditionOperator.DateNextMonth;
                    break;
                case "this-year":
                    conditionOperator = ConditionOperator.DateThisYear;
                    break;
                case "last-year":
                    conditionOperator = ConditionOperator.DateLastYear;
                    break;
                case "next-year":
                    conditionOperator = ConditionOperator.DateNextYear;
                    break;
                case "olderthan-x-hours":
                    conditionOperator = ConditionOperator.OlderThanXHours;
                    break;
                case "olderthan-x-days":
                    conditionOperator = ConditionOperator.OlderThanXDays;
                    break;
                case "olderthan-x-weeks":
                    conditionOperator = ConditionOperator.OlderThanXWeeks;
                    break;
                case "olderthan-x-months":
                    conditionOperator = ConditionOperator.OlderThanXMonths;
                    break;
                case "olderthan-x-years":
                    conditionOperator = ConditionOperator.OlderThanXYears;
                    break;
                case "null":
                    conditionOperator = ConditionOperator.Null;
                    break;
                case "not-null":
                    conditionOperator = ConditionOperator.NotNull;
                    break;
                case "last-x-days":
                    conditionOperator = ConditionOperator.LastXDays;
                    break;
                case "last-x-hours":
                    conditionOperator = ConditionOperator.LastXHours;
                    break;
                case "last-x-weeks":
                    conditionOperator = ConditionOperator.LastXWeeks;
                    break;
                case "last-x-months":
                    conditionOperator = ConditionOperator.LastXMonths;
                    break;
                case "last-x-years":
                    conditionOperator = ConditionOperator.LastXYears;
                    break;
                case "next-x-weeks":
                    conditionOperator = ConditionOperator.NextXWeeks;
                    break;
                case "next-x-months":
                    conditionOperator = ConditionOperator.NextXMonths;
                    break;
                case "next-x-years":
                    conditionOperator = ConditionOperator.NextXYears;
                    break;
                case "next-x-days":
                    conditionOperator = ConditionOperator.NextXDays;
                    break;
                case "next-x-hours":
                    conditionOperator = ConditionOperator.NextXHours;
                    break;
                case "eq-userid":
                    conditionOperator = ConditionOperator.EqualUser;
                    break;
                case "ne-userid":
                    conditionOperator = ConditionOperator.NotEqualUser;
                    break;
                case "eq-userteams":
                    conditionOperator = ConditionOperator.EqualUserTeam;
                    break;
                case "eq-useroruserteams":
                    conditionOperator = ConditionOperator.EqualUserOrUserTeam;
                    break;
                case "in":
                    conditionOperator = ConditionOperator.In;
                    break;
                case "not-in":
                    conditionOperator = ConditionOperator.NotIn;
                    break;
                case "eq-businessid":
                    conditionOperator = ConditionOperator.EqualBusinessUnit;
                    break;
                case "ne-businessid":
                    conditionOperator = ConditionOperator.NotEqualBusinessUnit;
                    break;
                case "between":
                    conditionOperator = ConditionOperator.Between;
                    break;
                case "not-between":
                    conditionOperator = ConditionOperator.NotBetween;
                    break;
            }
            return conditionOperator;
        }

    }

    /// <summary>
    /// Produces aliases "L0", "L1", … that skip every name recorded in m_used. m_seed is never
    /// reset, so each call resumes where the previous one stopped. After L9999 it falls back to a
    /// GUID string.
    /// </summary>
    public class AliasGenerator
    {
        /// <summary>
        /// Holds both the aliases registered through AddExisting and those already handed out by
        /// Generate.
        /// </summary>
        HashSet<string> m_used = new HashSet<string>();
        int m_seed;

        public void AddExisting(string alias)
        {
            m_used.Add(alias);
        }

        public string Generate()
        {
            while (m_seed < 10000)
            {
                // Example with used {L0, L2}: the first call skips L0 and returns L1, leaving the
                // seed at 1. The next call finds L1 and L2 taken and returns L3.
                var alias = "L" + m_seed;
                if (!m_used.Contains(alias))
                {
                    m_used.Add(alias);
                    return alias;
                }
                m_seed++;
            }
            return Guid.NewGuid().ToString();
        }
    }

}
