/*
 * Turns a FetchXml query tree (a root Entity with nested LinkEntity joins, attributes, filters,
 * orders and paging) into one SOQL string, using SalesforceMetadata to map names. Transform
 * validates the links, gives every link an alias (changing the fetch in place), then appends
 * SELECT list, FROM, WHERE, GROUP BY, ORDER BY and LIMIT/OFFSET to a single shared StringBuilder
 * in that order. ProcessLinkEntities walks a level of links and builds dotted relationship
 * prefixes for child-to-parent joins. Parent-to-child inner joins and conditions on them become IN
 * subselects made by calling Transform again. Clauses are built as comma-terminated items, then
 * trimmed, and their keyword is inserted at a remembered position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvaren.Common;
using MobileCrm.Data.FetchXml;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.Data.WebService.Salesforce
{
    /// <summary>
    /// Transforms fetch xml to SOQL query.
    /// </summary>
    public static class FetchToSoql
    {
        /// <summary>
        /// Flattened record of one link in the fetch tree: the fetch link, the linked entity's
        /// Salesforce metadata, the relationship name used in the query, the root entity and the
        /// enclosing link. CreateWhereCondition builds a list of these so ProcessFilter can turn a
        /// condition's EntityName (a link alias) into metadata and a dotted path.
        /// </summary>
        internal class LinkEntityInfo
        {
            #region Private Members

            /// <summary>
            /// Cache for FullPathName; null until the property is first read.
            /// </summary>
            private string _fullPathName;

            #endregion

            #region Constructors

            /// <summary>
            /// Private, so instances come only from CreateFromFetch, which always supplies the root
            /// entity and the enclosing link (null at top level).
            /// </summary>
            private LinkEntityInfo(LinkEntity linkEntity, SalesforceEntityMetadata salesforceMetaEntity, string nameInResultSet, Entity rootEntity, LinkEntityInfo parent = null)
            {
                RootEntity = rootEntity;
                LinkEntity = linkEntity;
                SalesforceMetaEntity = salesforceMetaEntity;
                NameInResultSet = nameInResultSet;
                Parent = parent;
            }

            #endregion

            #region Properties

            public LinkEntity LinkEntity { get; }
            public SalesforceEntityMetadata SalesforceMetaEntity { get; }
            public string NameInResultSet { get; }
            public LinkEntityInfo Parent { get; }
            public Entity RootEntity { get; }

            /// <summary>
            /// Joins NameInResultSet of this link and of each ancestor with dots, outermost first.
            /// Example: a link named Account under a link named Contact gives "Contact.Account".
            /// The result is cached; Parent is fixed at construction, so the cached path stays
            /// valid.
            /// </summary>
            public string FullPathName
            {
                get
                {
                    if (_fullPathName == null)
                    {
                        StringBuilder pathBuilder = new StringBuilder(NameInResultSet);
                        LinkEntityInfo parentInfo = Parent;
                        while (parentInfo != null)
                        {
                            // Inserting at position 0 prepends each ancestor, so walking upward
                            // still yields root-first order.
                            pathBuilder.Insert(0, parentInfo.NameInResultSet + ".");
                            parentInfo = parentInfo.Parent;
                        }
                        _fullPathName = pathBuilder.ToString();
                    }
                    return _fullPathName;
                }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Depth-first, pre-order: each link is added before the links nested under it, and the
            /// same list is passed down and returned. A link is skipped, with all links under it,
            /// when its entity has no Salesforce metadata or its To property is not found on the
            /// source entity's metadata.
            /// </summary>
            public static List<LinkEntityInfo> CreateFromFetch(Entity entity, SalesforceEntityMetadata sfMetaEntity, List<LinkEntityInfo> resultDict = null, LinkEntityInfo parent = null)
            {
                resultDict = resultDict ?? new List<LinkEntityInfo>();

                if (entity.Links != null)
                {
                    foreach (LinkEntity le in entity.Links)
                    {
                        var salesforceEntityForLinked = SalesforceMetadata.GetEntityByRenvarenName(le.Name);
                        if (salesforceEntityForLinked != null)
                        {
                            var sfMetaPropertyForLink = sfMetaEntity.GetPropertyByRenvarenName(le.To);
                            if (sfMetaPropertyForLink != null)
                            {
                                // The whatid link to sf_account is queried through the Account
                                // relationship; any other link uses the property's query reference
                                // name, and an empty one throws.
                                string relationShipName = IsLinkFromEventOrTaskToAccount(le.Name, le.To) ? "Account" : sfMetaPropertyForLink.SalesforceNameForQueryReference;
                                if (string.IsNullOrEmpty(relationShipName))
                                {
                                    throw new NotSupportedException("Cannot query linked entity because Salesforce relationship is not defined from " + sfMetaEntity.RenvarenName + "." + le.To + " to " + le.Name + ".");
                                }

                                LinkEntityInfo info = new LinkEntityInfo(le, salesforceEntityForLinked, relationShipName, entity, parent);
                                resultDict.Add(info);
                                // Recursing with the linked entity's metadata makes nested To
                                // attributes resolve on that entity, and passing info makes it
                                // their Parent.
                                CreateFromFetch(le, salesforceEntityForLinked, resultDict, info);
                            }
                        }
                    }
                }
                return resultDict;
            }

            #endregion
        }

        /// <summary>
        /// Work item for the breadth-first walk in ValidateLinkEntities. ParentName is the entity
        /// the link hangs from; Parent is null only for links directly on the root, which is how
        /// nesting is detected.
        /// </summary>
        private class LinkEntityQueueItem
        {
            public LinkEntityQueueItem(string parentName, LinkEntityQueueItem parent, LinkEntity linkEntity)
            {
                ParentName = parentName;
                Parent = parent;
                LinkEntity = linkEntity;
            }

            public string ParentName { get; }
            public LinkEntityQueueItem Parent { get; }
            public LinkEntity LinkEntity { get; }

            public override string ToString()
            {
                // Text used only for display in error messages.
                return ParentName + '.' + LinkEntity;
            }
        }

        /// <summary>
        /// Entry point, also called recursively to build subselects. When sfMetaEntity is null it
        /// is looked up by the root entity name, and a missing one throws. The fetch is changed in
        /// place: missing aliases are filled in, and inner parent-to-child links get their Filter
        /// replaced while the WHERE clause is built. linkedPropertyResolver is needed only when a
        /// linked field can't be read through a polymorphic lookup; without it such a field throws.
        /// </summary>
        public static string Transform(Fetch fetch, IdMapper idMapper, Guid currentUserId, bool includeFiles, bool includeLookupLabels, bool includeChatterChildEntities, LinkedPropertyResolver linkedPropertyResolver = null, SalesforceEntityMetadata sfMetaEntity = null)
        {
            if (fetch == null)
            {
                throw new ArgumentNullException("fetch");
            }
            if (fetch.Entity == null)
            {
                throw new ArgumentException("Cannot transform fetch because the fetch.Entity is null.");
            }
            sfMetaEntity = sfMetaEntity ?? SalesforceMetadata.GetEntityByRenvarenName(fetch.Entity.Name);

            if (sfMetaEntity == null)
            {
                throw new InvalidOperationException("Cannot transform Fetch to SOQL because the salesforce specific metadata for target entity " +
                    fetch.Entity.Name + " is not found.");
            }
            // Runs before any output so that every invalid link is reported at once in a single
            // exception.
            ValidateLinkEntities(fetch.Entity, sfMetaEntity);
            // Aliases must exist before the WHERE step, because ProcessFilter matches
            // condition.EntityName against link aliases and polymorphic fields are registered
            // under the link alias.
            AddMissingAliases(fetch.Entity);

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT ");
            // Null prefix marks the root call, a null appendedAttributes starts a fresh
            // de-duplication list, and a null parent metadata fits because the root is not a link.
            CreateAttributeList(sfMetaEntity, fetch.Entity, includeFiles, includeLookupLabels, sb, null, null, linkedPropertyResolver, null, includeChatterChildEntities);
            sb.Append(" FROM ").Append(sfMetaEntity.SalesforceName);

            // Order matters: each helper records the builder length when it starts and inserts its
            // keyword there, so the calls must run in SOQL clause order on the same builder.
            CreateWhereCondition(sfMetaEntity, fetch, idMapper, currentUserId, sb);
            CreateGroupByClause(sfMetaEntity, fetch.Entity, sb);
            CreateOrderClause(sfMetaEntity, fetch.Entity, sb);
            CreatePagingInfo(fetch, sb);

            return sb.ToString();
        }

        /// <summary>
        /// Walks every link in the tree breadth-first, using a list that grows while it is read. A
        /// link without an alias gets "link_&lt;name&gt;_&lt;n&gt;", where n counts from 0 across
        /// the whole tree. Example: root links account (no alias) and contact (alias c), with user
        /// under account and no alias: account gets link_account_0, contact keeps c, user gets
        /// link_user_1.
        /// </summary>
        private static void AddMissingAliases(Entity entity)
        {
            if (entity.Links == null || entity.Links.Any() == false)
            {
                return;
            }

            List<LinkEntity> allLinks = new List<LinkEntity>();
            int aliasIndex = 0;
            allLinks.AddRange(entity.Links);
            for (int i = 0; i < allLinks.Count; i++)
            {
                var le = allLinks[i];
                if (string.IsNullOrEmpty(le.Alias))
                {
                    le.Alias = "link_" + le.Name + "_" + aliasIndex++;
                }

                if (le.Links != null)
                {
                    allLinks.AddRange(le.Links);
                }
            }
        }

        /// <summary>
        /// Breadth-first over the whole link tree, checking three rules per link: a parent-to-child
        /// link may only hang directly off the root, fields reached through a polymorphic lookup
        /// must exist on the Salesforce Name object, and an outer link may have no conditions. All
        /// messages are collected and thrown together as one InvalidOperationException.
        /// </summary>
        private static void ValidateLinkEntities(Entity entity, SalesforceEntityMetadata sfMetaEntity)
        {
            if (entity.Links == null || entity.Links.Any() == false)
            {
                return;
            }

            List<LinkEntityQueueItem> linkEntities = new List<LinkEntityQueueItem>();

            StringBuilder errors = new StringBuilder();

            // init stack
            linkEntities.AddRange(entity.Links.Select(le => new LinkEntityQueueItem(entity.Name, null, le)));

            // process stack item
            for (int i = 0; i < linkEntities.Count; i++)
            {
                LinkEntityQueueItem linkItem = linkEntities[i];
                var le = linkItem.LinkEntity;

                // Direction is judged against the Renvaren metadata of the entity the link hangs
                // from; the linked entity's metadata is resolved from the link's name.
                bool isChildLink = le.IsChildToParentLink(Metadata.TryGetEntity(linkItem.ParentName));
                // A parent-to-child link is allowed only when Parent is null, that is, directly
                // under the root.
                if (!isChildLink && linkItem.Parent != null)
                {
                    errors.AppendLine("Parent->Child links cannot be nested in SOQL (" + le.Name + " under " + linkItem.ParentName + ").");
                }

                var sfMetaPropertyForLink = sfMetaEntity.GetPropertyByRenvarenName(le.To);
                // Through a polymorphic lookup only Name object fields can be read; the
                // whatid-to-sf_account link is exempt because it is queried through the Account
                // relationship instead.
                if (sfMetaPropertyForLink != null && sfMetaPropertyForLink.IsPolymorphicLookup && !IsLinkFromEventOrTaskToAccount(le.Name, le.To))
                {
                    var sfMetaEntityBeingLinked = SalesforceMetadata.GetEntityByRenvarenName(le.Name);
                    if (sfMetaEntityBeingLinked != null && le.Attributes != null && le.Attributes.Count > 0)
                    {
                        StringBuilder invalidAttributes = new StringBuilder();
                        foreach (Attribute linkAttr in le.Attributes)
                        {
                            var sfMetaPropertyBeingLinked = sfMetaEntityBeingLinked.GetPropertyByRenvarenName(linkAttr.Name);
                            if (sfMetaPropertyBeingLinked != null && !sfMetaPropertyBeingLinked.IsQueryableViaNameObject)
                            {
                                invalidAttributes.Append(sfMetaPropertyBeingLinked).Append(",");
                            }
                        }

                        // Drops the trailing comma so the list reads "a,b" in the message.
                        invalidAttributes.RemoveLastSeparator();

                        if (invalidAttributes.Length > 0)
                        {
                            errors.AppendLine("Query for linked salesforce entity " + sfMetaEntityBeingLinked.SalesforceName
                                + " is not supported because the fields: " + invalidAttributes + " are not available on Salesforce Name object. Available attributes are: " +
                                string.Join(", ", SalesforcePropertyMetadata.SalesforceNameObjectFields));
                        }
                    }
                }

                // A link with no type counts as inner, so only an explicit outer link can fail
                // this rule.
                if (EnsureLinkType(le) == "outer" && le.Filter != null && le.Filter.Conditions != null && le.Filter.Conditions.Any())
                {
                    errors.AppendLine("Linked entity of type 'outer' with conditions is not supported (" + le + ")");
                }

                // process nested link
                if (le.Links != null)
                {
                    // Nested items carry this link's name as ParentName and this item as Parent,
                    // so they are treated as nested by the rule above.
                    linkEntities.AddRange(le.Links.Select(nestedLinkEntity => new LinkEntityQueueItem(le.Name, linkItem, nestedLinkEntity)));
                }
            }

            if (errors.Length > 0)
            {
                throw new InvalidOperationException("Invalid Query: " + errors);
            }
        }

        /// <summary>
        /// Remembers the builder length, appends group-by items for the root and then for each
        /// direct link with its relationship prefix, and if anything was added trims the last comma
        /// and inserts " GROUP BY " at the remembered spot. Example: root groups by Name and the
        /// Account link by Industry gives " GROUP BY Name,Account.Industry". CreateGroupByList does
        /// not recurse, so only the root's direct links contribute.
        /// </summary>
        private static void CreateGroupByClause(SalesforceEntityMetadata sfMetaEntity, Entity entity, StringBuilder builder, string prefix = null)
        {
            // Build main group-by list
            int groupByClauseLength = builder.Length;
            CreateGroupByList(sfMetaEntity, builder, prefix, entity.Attributes);

            // Build joined entities group-by lists (e.g. account.idno)
            ProcessLinkEntities((semd, le, pfx, psemd, dummy) => CreateGroupByList(semd, builder, pfx, le.Attributes), sfMetaEntity, entity, prefix);

            // Create group-by SOQL string
            if (builder.Length > groupByClauseLength)
            {
                builder.RemoveLastSeparator().Insert(groupByClauseLength, " GROUP BY ");
            }
        }

        /// <summary>
        /// Appends each GroupBy attribute as a date function or a prefixed Salesforce name, each
        /// followed by a comma, and returns whether any was added; a null list adds nothing and
        /// returns false.
        /// </summary>
        private static bool CreateGroupByList(SalesforceEntityMetadata sfMetaEntity, StringBuilder builder, string prefix, List<Attribute> attrs)
        {
            if (attrs == null) return false;

            bool listHasItems = false;
            foreach (Attribute linkedEntityAttribute in attrs)
            {
                if (linkedEntityAttribute.GroupBy)
                {
                    builder.Append(linkedEntityAttribute.HasDateGrouping ?
                        GetDateGroupingAttribute(sfMetaEntity, linkedEntityAttribute, prefix) : GetPropertyNameWithPrefix(GetSalesforcePropertyName(sfMetaEntity, linkedEntityAttribute.Name), prefix));
                    builder.Append(",");
                    listHasItems = true;
                }
            }
            return listHasItems;
        }

        /// <summary>
        /// Builds the SELECT list for an entity and, through ProcessLinkEntities, for each of its
        /// links; the builder and appendedAttributes are shared across the whole tree, so a field
        /// requested twice is selected once. A null prefix marks the outermost call, which alone
        /// trims the trailing comma and alone may add the Chatter subqueries. The method always
        /// returns true.
        /// </summary>
        private static bool CreateAttributeList(SalesforceEntityMetadata sfMetaEntity, Entity entity, bool includeFiles, bool includeLookupLabels, StringBuilder builder = null, string prefix = null, List<string> appendedAttributes = null, LinkedPropertyResolver linkedPropertyResolver = null, SalesforceEntityMetadata parentSfMetaEntity = null, bool addChatterChildEntities = false)
        {
            builder = builder ?? new StringBuilder();
            appendedAttributes = appendedAttributes ?? new List<string>();

            // The file subquery is only for the root entity, never a link, and only when files are
            // requested and the metadata says the entity has content documents.
            bool addContentDocumentQuery = includeFiles && !(entity is LinkEntity) && sfMetaEntity.IsWithContentDocuments;

            // Build main attribute list
            if (entity.Attributes != null)
            {
                foreach (Attribute linkedEntityAttribute in entity.Attributes)
                {
                    SalesforcePropertyMetadata sfMetaProperty = sfMetaEntity.GetPropertyByRenvarenName(linkedEntityAttribute.Name);
                    // Attributes with no Salesforce mapping are skipped without error.
                    if (sfMetaProperty == null) continue;

                    // Folded with AND across all attributes, so a single aggregate or date-grouped
                    // attribute cancels the file subquery for the whole entity.
                    addContentDocumentQuery = addContentDocumentQuery && !linkedEntityAttribute.IsAggregate && !linkedEntityAttribute.HasDateGrouping;
                    string attributeName = null;

                    // When sync permissions are not supported every mapped attribute is selected;
                    // otherwise only those marked queriable.
                    if (!SalesforceMetadata.IsSupportedSyncPermissions || sfMetaProperty.RenvarenMetaProperty.IsQueriable)
                    {
                        if (linkedEntityAttribute.IsAggregate)
                        {
                            attributeName = GetAggregateFunction(sfMetaEntity, entity, linkedEntityAttribute, prefix);
                        }

                        // Assigned after the aggregate branch, so an attribute with both settings
                        // is rendered as its date grouping.
                        if (linkedEntityAttribute.HasDateGrouping)
                        {
                            attributeName = GetDateGroupingAttribute(sfMetaEntity, linkedEntityAttribute, prefix);
                        }

                        // Plain fields fall back to the prefixed Salesforce name, e.g. prefix
                        // Account and Name gives Account.Name.
                        if (attributeName == null)
                        {
                            attributeName = GetPropertyNameWithPrefix(sfMetaProperty.SalesforceName, prefix);
                        }

                        // True when this entity is a link reached through a polymorphic lookup on
                        // the parent, the field is not on the Name object, and the link is not the
                        // whatid-to-sf_account case. parentSfMetaEntity is set on every call for a
                        // link, because the recursive lambda passes the parent's metadata.
                        bool isPolymorphicLinkedLookup = false;
                        LinkEntity linkedEntity = entity as LinkEntity;
                        if (linkedEntity != null)
                        {
                            isPolymorphicLinkedLookup = parentSfMetaEntity.GetPropertyByRenvarenName(linkedEntity.To).IsPolymorphicLookup &&
                                                       !sfMetaProperty.IsQueryableViaNameObject && !IsLinkFromEventOrTaskToAccount(sfMetaEntity.RenvarenName, linkedEntity.To);
                        }

                        // For a lookup with a relationship and targets, the label is also selected
                        // as "<relationship>.<label field>" so the record's name comes back with
                        // its id. Skipped for aggregates, group-by fields, lazy lookups and
                        // polymorphic links, and added before the field itself.
                        if (includeLookupLabels && !isPolymorphicLinkedLookup && !linkedEntityAttribute.IsAggregate && !linkedEntityAttribute.GroupBy && !linkedEntityAttribute.LazyLookup && sfMetaProperty.RenvarenMetaProperty.IsReference && sfMetaProperty.HasTargets && sfMetaProperty.IsLookupWithRelationship)
                        {
                            string lookupLabelField = sfMetaProperty.GetLookupLabelPropertyName();
                            if (lookupLabelField != null)
                            {
                                AppendAttributeIfNotPresent(builder, appendedAttributes, GetPropertyNameWithPrefix(sfMetaProperty.SalesforceNameForQueryReference, prefix) + "." + lookupLabelField);
                            }
                        }

                        // The alias is written after a space; de-duplication compares the aliased
                        // text, so one field under two aliases is selected twice.
                        if (linkedEntityAttribute.HasAlias)
                        {
                            attributeName = attributeName + " " + linkedEntityAttribute.Alias;
                        }

                        // Such a field is left out of SELECT and registered with the resolver
                        // under "<link alias>.<field>", or the query is refused when no resolver
                        // is given.
                        if (isPolymorphicLinkedLookup)
                        {
                            if (linkedPropertyResolver != null)
                            {
                                linkedPropertyResolver.RegisterTargetProperty(sfMetaEntity.RenvarenName, sfMetaProperty.RenvarenName, linkedEntity.Alias + "." + sfMetaProperty.RenvarenName);
                            }
                            else
                            {
                                throw new InvalidOperationException("Cannot link " + sfMetaEntity.RenvarenName + "." + sfMetaProperty.RenvarenName + " from " +
                                    parentSfMetaEntity.RenvarenName + "." + linkedEntity.To + " because the field is not supported on polymorphic lookups fields.");
                            }
                        }
                        else
                        {
                            AppendAttributeIfNotPresent(builder, appendedAttributes, attributeName);
                        }
                    }
                }
            }

            // Process joined entities as well
            ProcessLinkEntities((semd, le, pfx, psemd, dummy) => CreateAttributeList(semd, le, includeFiles, includeLookupLabels, builder, pfx, appendedAttributes, linkedPropertyResolver, sfMetaEntity), sfMetaEntity, entity, prefix);

            // Nested calls keep their trailing comma because more items follow; only the outermost
            // call removes it.
            if (prefix == null) builder.RemoveLastSeparator();

            if (addContentDocumentQuery)
            {
                LinkedContentManager.AddContentDocumentQueryToSoql(sfMetaEntity, entity, builder);
            }

            // Only the root call can have this flag, because the recursive lambda leaves it false.
            // Each subquery starts with a comma so it follows the last selected field.
            if (addChatterChildEntities)
            {
                builder.Append(",(SELECT Id, FeedItemId, InsertedById, InsertedBy.Name FROM FeedLikes)");
                builder.Append(",(SELECT Id, FeedEntityId, RecordId, Title, Type, Value FROM FeedAttachments)");
                builder.Append(",(SELECT Id, FeedItemId, CreatedDate, CreatedById, CreatedBy.Name, CommentBody, CommentType, RelatedRecordId, IsRichText, SystemModstamp FROM FeedComments)");
            }


            return true;
        }

        /// <summary>
        /// Ordinal comparison, so names that differ only in case are both appended.
        /// </summary>
        private static void AppendAttributeIfNotPresent(StringBuilder builder, ICollection<string> appendedAttributes, string attributeName)
        {
            if (appendedAttributes.Contains(attributeName, StringComparer.Ordinal))
            {
                return;
            }

            builder.Append(attributeName).Append(",");
            appendedAttributes.Add(attributeName);
        }

        /// <summary>
        /// Example: prefix Account and name Name give Account.Name; a null or empty prefix returns
        /// the name unchanged.
        /// </summary>
        internal static string GetPropertyNameWithPrefix(string attributeName, string prefix)
        {
            return String.IsNullOrEmpty(prefix) ? attributeName : String.Join(".", prefix, attributeName);
        }

        /// <summary>
        /// Wraps the prefixed field in a SOQL date function, e.g. month on CloseDate gives
        /// CALENDAR_MONTH(CloseDate). week maps to week-in-year and day to day-in-month; any other
        /// grouping throws NotSupportedException.
        /// </summary>
        private static string GetDateGroupingAttribute(SalesforceEntityMetadata sfMetaEntity, Attribute a, string prefix)
        {
            string grouping;
            switch (a.DateGrouping)
            {
                case "year":
                    grouping = "CALENDAR_YEAR";
                    break;
                case "month":
                    grouping = "CALENDAR_MONTH";
                    break;
                case "week":
                    grouping = "WEEK_IN_YEAR";
                    break;
                case "day":
                    grouping = "DAY_IN_MONTH";
                    break;
                case "quarter":
                    grouping = "CALENDAR_QUARTER";
                    break;
                default:
                    throw new NotSupportedException("Not supported date grouping: " + a.DateGrouping);
            }

            return grouping + "(" + GetPropertyNameWithPrefix(GetSalesforcePropertyName(sfMetaEntity, a.Name), prefix) + ")";
        }

        /// <summary>
        /// Builds "&lt;function&gt;(&lt;field&gt;)". When the same entity also groups by the
        /// aggregated attribute, Salesforce rejects it as its own argument, so the primary key is
        /// used instead, or, if the key is grouped too, the first property that is not grouped.
        /// Those replacement names are used without a prefix. Example: grouping by and counting
        /// ownerid gives COUNT(&lt;primary key name&gt;).
        /// </summary>
        private static string GetAggregateFunction(SalesforceEntityMetadata sfMetaEntity, Entity entity, Attribute attr, string prefix)
        {
            string f = GetSalesforceAggregateFunction(attr.Aggregate, attr.Distinct);
            string attributeName;

            // If it is a grouping query and the aggregate property is present as one of the group-by fields in the same fetch, we cannot put the same property as the expression argument of its own aggregate function because Salesforce does not like this.
            var allGroupByAttrs = entity.Attributes;
            // Only the attributes of the same entity (root or link) are looked at; a null
            // Attributes list would throw here.
            string[] allGroupByAttrNames = allGroupByAttrs.Where(ga => ga.GroupBy).Select(ga => ga.Name).ToArray();
            if (allGroupByAttrNames.Any(name => name == attr.Name))
            {
                // Replace propety with something different, if possible.
                if (allGroupByAttrs.All(a => a.Name != sfMetaEntity.RenvarenPrimaryKeyName))
                {
                    attributeName = GetSalesforcePropertyName(sfMetaEntity, sfMetaEntity.RenvarenPrimaryKeyName);
                }
                else
                {
                    // The first property from GetAllProperties that is not grouped wins, so that
                    // enumeration order decides the argument.
                    attributeName = sfMetaEntity.GetAllProperties().Where(prop => allGroupByAttrNames.All(name => name != prop.RenvarenName)).Select(prop => prop.SalesforceName).FirstOrDefault();
                }

                // If we cannot find any other property to be used in the count function, throw exception.
                if (string.IsNullOrEmpty(attributeName))
                {
                    throw new InvalidOperationException("Cannot find any non-fetched selection property to be used for COUNT aggregate function instead of projected/grouped/ordered property " + attr.Name + ".");
                }
            }
            else
            {
                attributeName = GetPropertyNameWithPrefix(GetSalesforcePropertyName(sfMetaEntity, attr.Name), prefix);
            }

            attributeName = f + "(" + attributeName + ")";
            return attributeName;
        }

        /// <summary>
        /// count and countcolumn give COUNT, or COUNT_DISTINCT when distinct is set (the break
        /// leaves the switch); avg, min, max and sum ignore distinct; anything else throws
        /// NotSupportedException.
        /// </summary>
        private static string GetSalesforceAggregateFunction(String aggregate, bool distinct)
        {
            switch (aggregate)
            {
                case "count":
                case "countcolumn":
                    if (!distinct)
                    {
                        return "COUNT";
                    }
                    break;

                case "avg":
                    return "AVG";
                case "min":
                    return "MIN";
                case "max":
                    return "MAX";
                case "sum":
                    return "SUM";
                default:
                    throw new NotSupportedException("Unsupported aggregation function " + aggregate);
            }

            return "COUNT_DISTINCT";
        }

        /// <summary>
        /// For each Order, finds the attribute by alias or name in this entity or one of its direct
        /// links and renders it as in SELECT, adding " DESC" when descending. Links are then
        /// visited recursively with their own Orders, but only when this entity has a non-null
        /// Orders list. Only the root call (null prefix) trims and inserts " ORDER BY ". Always
        /// returns true.
        /// </summary>
        private static bool CreateOrderClause(SalesforceEntityMetadata sfMetaEntity, Entity entity, StringBuilder builder, string prefix = null)
        {
            if (entity.Orders != null)
            {
                int lengthOfEntityOrderClause = builder.Length;
                foreach (Order order in entity.Orders)
                {
                    // The attribute may be found on a link, in which case that link's metadata,
                    // fetch entity and prefix are used for rendering.
                    FindAttributeResult findResult = FindAttributeRecursively(sfMetaEntity, entity, prefix, order.Alias, order.Attribute);
                    if (findResult != null)
                    {
                        string orderAttribute = findResult.Attribute.IsAggregate ? GetAggregateFunction(findResult.SfMetaEntity, findResult.FetchEntity, findResult.Attribute, findResult.Prefix) :
                            findResult.Attribute.HasDateGrouping ? GetDateGroupingAttribute(findResult.SfMetaEntity, findResult.Attribute, findResult.Prefix)
                            : GetPropertyNameWithPrefix(GetSalesforcePropertyName(findResult.SfMetaEntity, findResult.Attribute.Name), findResult.Prefix);

                        if (orderAttribute != null)
                        {
                            // An order on "<lookup>name" was matched to the lookup itself; it is
                            // swapped for "<relationship>.<label field>", looked up by the
                            // rendered Salesforce name on this entity's metadata. Example: ownerid
                            // rendered as OwnerId becomes Owner.<label field>.
                            if (findResult.IsLookupNameField)
                            {
                                SalesforcePropertyMetadata foundOrderProperty = sfMetaEntity.GetPropertyBySalesforceName(orderAttribute);
                                if (foundOrderProperty != null)
                                {
                                    orderAttribute = foundOrderProperty.SalesforceNameForQueryReference + "." + foundOrderProperty.GetLookupLabelPropertyName();
                                }
                            }

                            builder.Append(orderAttribute).Append(order.IsDescending ? " DESC" : String.Empty).Append(",");
                        }
                    }
                }

                ProcessLinkEntities((semd, le, np, psemd, dummy) => CreateOrderClause(semd, le, builder, np), sfMetaEntity, entity, prefix);

                if (prefix == null && builder.Length > lengthOfEntityOrderClause)
                {
                    builder.RemoveLastSeparator().Insert(lengthOfEntityOrderClause, " ORDER BY ");
                }
            }

            return true;
        }

        /// <summary>
        /// Search order: this entity's attributes by alias or name; then, for a name ending in
        /// "name", the same name without those four letters if it is a reference attribute present
        /// in the fetch; then the direct links, where the first match wins. Example: "owneridname"
        /// with ownerid fetched as a reference returns ownerid with IsLookupNameField true. Returns
        /// null when nothing matches.
        /// </summary>
        private static FindAttributeResult FindAttributeRecursively(SalesforceEntityMetadata sfMetaEntity, Entity entity, string prefix, string alias, string name)
        {
            string actualPrefix = prefix;
            Entity actualFetchEntity = entity;
            SalesforceEntityMetadata actualEntity = sfMetaEntity;
            bool lookupNameField = false;
            Attribute foundAttribute = entity.Attributes.FirstOrDefault(a => (!String.IsNullOrEmpty(alias) && a.Alias == alias) || (!string.IsNullOrEmpty(name) && a.Name == name));

            if (foundAttribute == null && name != null && name.EndsWith("name"))
            {
                string candidateName = name.Substring(0, name.Length - 4);
                var candidateProperty = sfMetaEntity.GetPropertyByRenvarenName(candidateName);
                foundAttribute = candidateProperty != null && candidateProperty.RenvarenMetaProperty.IsReference ? entity.Attributes.FirstOrDefault(a => a.Name == candidateName) : null;
                lookupNameField = foundAttribute != null;
            }

            if (foundAttribute == null)
            {
                ProcessLinkEntities((salesForceMetaEntity, linkedEntity, recPrefix, parentSfMetadata, dummy) =>
                {
                    if (foundAttribute == null)
                    {
                        if (linkedEntity.Attributes != null)
                        {
                            // On links a name may also match the attribute's FullName written as
                            // "<link alias>.<name>".
                            foundAttribute = linkedEntity.Attributes.FirstOrDefault(a => (!String.IsNullOrEmpty(alias) && a.Alias == alias) || (!string.IsNullOrEmpty(name) && a.Name == name) || (!string.IsNullOrEmpty(name) && a.FullName == linkedEntity.Alias + "." + name));
                        }
                        if (foundAttribute != null)
                        {
                            actualPrefix = recPrefix;
                            actualEntity = salesForceMetaEntity;
                            actualFetchEntity = linkedEntity;
                        }
                    }

                    return true;
                }, sfMetaEntity, entity, prefix);
            }

            if (foundAttribute != null)
            {
                return new FindAttributeResult(prefix: actualPrefix, fetchEntity: actualFetchEntity, sfMetaEntity: actualEntity, attribute: foundAttribute, isLookupNameField: lookupNameField);
            }

            return null;
        }

        /// <summary>
        /// Where an attribute was found: its prefix, fetch entity, metadata, and whether it was
        /// reached through the "&lt;lookup&gt;name" rule.
        /// </summary>
        private class FindAttributeResult
        {
            public FindAttributeResult(string prefix, Entity fetchEntity, SalesforceEntityMetadata sfMetaEntity, Attribute attribute, bool isLookupNameField)
            {
                Prefix = prefix;
                FetchEntity = fetchEntity;
                SfMetaEntity = sfMetaEntity;
                Attribute = attribute;
                IsLookupNameField = isLookupNameField;
            }
            public string Prefix { get; private set; }
            public Entity FetchEntity { get; private set; }
            public SalesforceEntityMetadata SfMetaEntity { get; private set; }
            public Attribute Attribute { get; private set; }
            public bool IsLookupNameField { get; private set; }
        }

        /// <summary>
        /// Visits the direct links of entity only; recursion is left to the processor. Links whose
        /// entity has no Salesforce metadata, or whose To property is missing on sfMetaEntity, are
        /// skipped. The processor gets the linked metadata, the link, the new dotted prefix, the
        /// source metadata and the value it returned for the previous link (false first), which
        /// lets callers carry state across siblings.
        /// </summary>
        private static void ProcessLinkEntities(Func<SalesforceEntityMetadata, LinkEntity, string, SalesforceEntityMetadata, bool, bool> processor, SalesforceEntityMetadata sfMetaEntity, Entity entity, string prefix)
        {
            if (entity.HasLinks)
            {
                bool hasMore = false;
                foreach (LinkEntity le in entity.Links)
                {
                    var sfMetaEntityForLinkedEntity = SalesforceMetadata.GetEntityByRenvarenName(le.Name);
                    if (sfMetaEntityForLinkedEntity != null)
                    {
                        var sfMetaPropertyForLink = sfMetaEntity.GetPropertyByRenvarenName(le.To);
                        // Called for every link with a known entity, so an unknown Renvaren entity
                        // throws here even if the link is later skipped.
                        bool isChildToParentLink = le.IsChildToParentLink(sfMetaEntity.RenvarenMetaEntity, sfMetaEntityForLinkedEntity.RenvarenMetaEntity);
                        if (sfMetaPropertyForLink != null)
                        {
                            // A link to account via whatid is queried through the Account relationship.
                            bool isLinkFromEventOrTask = isChildToParentLink && IsLinkFromEventOrTaskToAccount(sfMetaEntityForLinkedEntity.RenvarenName, le.To);
                            string nextLinkPropertyName;
                            if (isLinkFromEventOrTask)
                            {
                                nextLinkPropertyName = GetPropertyNameWithPrefix("Account", prefix);
                            }
                            else
                            {
                                string relationShipName = sfMetaPropertyForLink.SalesforceNameForQueryReference;
                                if (string.IsNullOrEmpty(relationShipName))
                                {
                                    throw new NotSupportedException("Cannot query linked entity because Salesforce relationship is not defined from " + sfMetaEntity.RenvarenName + "." + le.To + " to " + le.Name + ".");
                                }

                                // Example: prefix Contact and relationship Account give
                                // Contact.Account; at the root the prefix is just Account.
                                nextLinkPropertyName = GetPropertyNameWithPrefix(relationShipName, prefix);
                            }

                            hasMore = processor(sfMetaEntityForLinkedEntity, le, nextLinkPropertyName, sfMetaEntity, hasMore);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for the whatid link to sf_account; the source entity is not checked.
        /// </summary>
        internal static bool IsLinkFromEventOrTaskToAccount(string targetEntityRenvarenName, string sourcePropertyRenvarenName)
        {
            return targetEntityRenvarenName == "sf_account" && sourcePropertyRenvarenName == "whatid";
        }

        /// <summary>
        /// Adds " LIMIT n OFFSET m" with m = (page - 1) * n; a missing page counts as 1. Example:
        /// Count "50", Page "3" give " LIMIT 50 OFFSET 100". Skipped when Count is empty, and for
        /// an aggregate fetch with no group-by attribute. Non-numeric text makes Int32.Parse throw.
        /// </summary>
        private static void CreatePagingInfo(Fetch fetch, StringBuilder builder)
        {
            if (string.IsNullOrEmpty(fetch.Count))
            {
                return;
            }

            if (fetch.IsAggregate)
            {
                // If all attributes a grouping attributes there is no need to add paging info.
                if (fetch.Entity.Attributes.All(a => !a.GroupBy))
                {
                    return;
                }
            }

            int count = string.IsNullOrEmpty(fetch.Count) ? 0 : Int32.Parse(fetch.Count);
            int page = string.IsNullOrEmpty(fetch.Page) ? 1 : Int32.Parse(fetch.Page);
            builder.Append(" LIMIT ").Append(count).Append(" OFFSET ").Append((page - 1) * count);
        }

        /// <summary>
        /// Renders the root filter first, then each direct link through
        /// CreateWhereConditionProcessor, which recurses down child-to-parent chains. The flag
        /// passed along tells each link whether conditions already precede it and need a joining
        /// operator. " WHERE " is inserted only if anything was added; the link map is built only
        /// when links exist.
        /// </summary>
        private static void CreateWhereCondition(SalesforceEntityMetadata sfMetaEntity, Fetch fetch, IdMapper idMapper, Guid currentUserGuid, StringBuilder builder)
        {
            bool hasLinks = fetch.Entity.HasLinks;
            var linkEntityMap = hasLinks ? LinkEntityInfo.CreateFromFetch(fetch.Entity, sfMetaEntity) : null;
            int builderLength = builder.Length;

            bool hasParentFilterAppended = ProcessFilter(sfMetaEntity, fetch.Entity.Filter, builder, idMapper, currentUserGuid, linkEntityMap, null);

            // Process linked entities also
            if (hasLinks)
            {
                // Non-short-circuit OR: a link needs an operator if the root filter or any earlier
                // sibling produced conditions.
                ProcessLinkEntities((sme, le, pfx, psme, hasAppended) => CreateWhereConditionProcessor(idMapper, currentUserGuid, builder, sme, le, pfx, psme, linkEntityMap, hasParentFilterAppended | hasAppended), sfMetaEntity, fetch.Entity, null);
            }

            if (builder.Length > builderLength)
            {
                builder.Insert(builderLength, " WHERE ");
            }
        }

        /// <summary>
        /// For one link: a parent-to-child inner link becomes "&lt;To&gt; IN (SELECT &lt;From&gt;
        /// FROM &lt;link entity&gt; WHERE &lt;link filter&gt;)" on the parent; a parent-to-child
        /// outer link adds nothing; a child-to-parent link renders its filter with its dotted
        /// prefix. Inner links join with AND, outer with OR. An inner child-to-parent link also
        /// gets "(&lt;prefix&gt;.&lt;From&gt;!=null)". Returns whether anything has been appended
        /// so far, earlier parts included.
        /// </summary>
        private static bool CreateWhereConditionProcessor(IdMapper idMapper, Guid currentUserGuid, StringBuilder builder, SalesforceEntityMetadata sme, LinkEntity le, string pfx, SalesforceEntityMetadata psme, List<LinkEntityInfo> linkEntityMap, bool hasParentFilterAppendedConditions)
        {
            bool hasAppendedConditions = hasParentFilterAppendedConditions;
            var conditionsBuilder = new StringBuilder();
            string linkType = EnsureLinkType(le);
            var current = linkEntityMap?.FirstOrDefault(x => x.LinkEntity == le);
            // Source metadata is the enclosing link's when nested, otherwise the root's.
            var meta = current?.Parent?.LinkEntity?.Meta ?? current?.RootEntity?.Meta;
            bool isChildToParentLink = le.IsChildToParentLink(meta, le.Meta);
            if (!isChildToParentLink)
            {
                if (linkType == "inner")
                {
                    Fetch innerJoinFetch = new Fetch(le.Name);
                    innerJoinFetch.Entity.AddAttribute(le.From);
                    innerJoinFetch.Entity.MergeFilter(le);
                    // The subquery needs no files, labels or Chatter entities, so all three flags
                    // are false.
                    string subSelect = FetchToSoql.Transform(innerJoinFetch, idMapper, currentUserGuid, includeFiles: false, includeLookupLabels: false, false);
                    // The filter value holds a full SOQL subquery. The in_subselect branch of
                    // ProcessFilter writes it as it is, in parentheses.
                    le.Filter = new Filter(le.To, subSelect, "in_subselect");
                    // Rendered with the parent's metadata and no prefix, since the IN restricts
                    // the parent's own field. The link's Filter has been replaced, so the fetch
                    // changes.
                    ProcessFilter(psme, le.Filter, conditionsBuilder, idMapper, currentUserGuid, linkEntityMap, null);
                }
            }
            else
            {
                ProcessFilter(sme, le.Filter, conditionsBuilder, idMapper, currentUserGuid, linkEntityMap, pfx);
            }

            // append conditions before checking the children because prefix of children references this link
            if (conditionsBuilder.Length > 0)
            {
                hasAppendedConditions = true;
                if (hasParentFilterAppendedConditions)
                {
                    builder.AppendOperator(linkType == "inner" ? "AND" : "OR");
                }

                builder.Append(conditionsBuilder);
            }

            // inner parent -> child join will be converted to filter (parentId != null)
            if (isChildToParentLink && linkType == "inner")
            {
                var prop = sme.GetPropertyByRenvarenName(le.From);
                if (prop != null)
                {
                    if (hasAppendedConditions)
                    {
                        builder.AppendOperator("AND");
                    }

                    builder.Append("(");
                    // Example: prefix Account and From mapped to Id give (Account.Id!=null).
                    builder.Append(GetPropertyNameWithPrefix(prop.SalesforceName, pfx));
                    builder.Append("!=null)");
                    hasAppendedConditions = true;
                }
            }

            // process parent -> child joins
            if (isChildToParentLink && le.HasLinks)
            {
                // Nested links get this link's prefix as their base, so paths chain, and they see
                // whether this link already appended.
                ProcessLinkEntities((childMeta, child, childPrefix, parentMeta, hasAppended) => CreateWhereConditionProcessor(idMapper, currentUserGuid, builder, childMeta, child, childPrefix, parentMeta, linkEntityMap, hasAppendedConditions | hasAppended), sme, le, pfx);
            }

            return hasAppendedConditions;
        }

        /// <summary>
        /// A missing link type is treated as inner.
        /// </summary>
        private static string EnsureLinkType(LinkEntity le)
        {
            return string.IsNullOrEmpty(le.LinkType) ? "inner" : le.LinkType;
        }

        /// <summary>
        /// Writes the conditions, then the nested filters, joined by the filter's operator; returns
        /// whether anything was written. Each operator is inserted at the start of a part only
        /// after that part produced text, so skipped parts leave no dangling operator. Two or more
        /// parts are wrapped in parentheses, e.g. an and filter with two conditions gives
        /// "(&lt;first&gt; AND &lt;second&gt;)"; a single part is not wrapped.
        /// </summary>
        private static bool ProcessFilter(SalesforceEntityMetadata sfMetaEntity, Filter filter, StringBuilder builder, IdMapper idMapper, Guid currentUserGuid, List<LinkEntityInfo> linkEntityMap, string prefix)
        {
            int beforeFilterLength = builder.Length;
            int appendedConditionCount = 0;
            // Resolved up front, so an unknown filter operator throws even when the filter is
            // empty.
            string filterOperator = GetSalesforceOperator(filter.Operator);

            if (!filter.IsEmpty && filter.Conditions != null && filter.Conditions.Any())
            {
                for (int i = 0; i < filter.Conditions.Count; i++)
                {
                    var condition = filter.Conditions[i];
                    // EntityName is compared with link aliases; with no match the condition
                    // belongs to the current entity and prefix.
                    var linkInfo = linkEntityMap != null ? linkEntityMap.FirstOrDefault(le => String.Equals(condition.EntityName, le.LinkEntity.Alias)) : null;

                    var conditionMetaEntity = linkInfo == null ? sfMetaEntity : linkInfo.SalesforceMetaEntity;
                    var conditionPrefix = linkInfo == null ? prefix : linkInfo.FullPathName;

                    // chile -> parent conditions should be pulled up in the upper level(not in the parent statement)
                    if (conditionMetaEntity != sfMetaEntity)
                    {
                        // Direction is judged against the enclosing link's entity, or the root's
                        // when the link hangs off the root.
                        bool isChildToParentLink = linkInfo.LinkEntity.IsChildToParentLink(linkInfo.Parent?.SalesforceMetaEntity.RenvarenMetaEntity ?? linkInfo.RootEntity.Meta);
                        if (!isChildToParentLink)
                        {
                            if (filter.Operator == "or")
                            {
                                // An OR over a parent-to-child condition is refused outright.
                                throw new InvalidOperationException("Invalid Query: Condition values referencing Parent->Child links with OR operator are not supported by SOQL. (" + conditionMetaEntity.RenvarenName + " from " + sfMetaEntity.RenvarenName + ").");
                            }
                            // rewrite subcondition into 'attribute' IN (SELECT attribute FROM .....)
                            LinkEntity currentLink = linkInfo.LinkEntity;
                            // Builds SELECT <From> FROM <link entity> with this condition plus the
                            // link's own filter, turned to SOQL by a recursive Transform.
                            Fetch subFetch = new Fetch(currentLink.Name);
                            subFetch.Entity.AddAttribute(currentLink.From);
                            subFetch.Entity.Filter = new Filter(condition.Attribute, condition.Value, condition.Operator);
                            subFetch.Entity.MergeFilter(currentLink);
                            string subselect = Transform(subFetch, idMapper, currentUserGuid, false, false, false);
                            // The subselect is compared against the parent link's To attribute, or
                            // against this link's own To when the link hangs directly off the root.
                            string linkFrom = linkInfo.Parent?.LinkEntity.To ?? currentLink.To;
                            condition = new Condition
                            {
                                Attribute = linkFrom,
                                Operator = "in_subselect",
                                Value = subselect
                            };
                            // The rewritten condition applies to the root entity, so it is resolved
                            // there and no dotted prefix is used.
                            conditionMetaEntity = sfMetaEntity;
                            conditionPrefix = null;
                        }
                    }

                    var filterProperty = conditionMetaEntity.GetPropertyByRenvarenName(condition.Attribute);
                    string condAttr = null;
                    bool isSearchOnLookupField = false;

                    // A name such as ownerid/name searches the lookup's label: the suffix is
                    // removed and the search is kept only if the remaining property is a
                    // reference; otherwise the property is dropped and the attribute is reported
                    // as missing.
                    if (filterProperty == null && condition.Attribute.EndsWith("/name"))
                    {
                        filterProperty = conditionMetaEntity.GetPropertyByRenvarenName(condition.Attribute.Remove(condition.Attribute.Length - 5));
                        if (filterProperty != null)
                        {
                            if (filterProperty.RenvarenType.IsReference())
                            {
                                isSearchOnLookupField = true;
                            }
                            else
                            {
                                filterProperty = null;
                            }
                        }
                    }

                    // A filter on ownerid is mapped to ownerid2.
                    if (filterProperty == null)
                    {
                        if (condition.Attribute == "ownerid")
                        {
                            filterProperty = conditionMetaEntity.GetPropertyByRenvarenName("ownerid2");
                        }
                        if (filterProperty == null)
                        {
                            // An attribute that can't be mapped stops the whole query instead of
                            // being ignored.
                            throw new InvalidOperationException("The filter cannot be processed because the attribute " + conditionMetaEntity.RenvarenName + "." + condition.Attribute +
                                                                " cannot be found in salesforce metadata.");
                        }
                    }

                    // A label search targets "<relationship>.<label field>", which is prefixed
                    // again with the condition prefix when written.
                    condAttr = isSearchOnLookupField ? GetPropertyNameWithPrefix(filterProperty.GetLookupLabelPropertyName(), filterProperty.SalesforceNameForQueryReference) : filterProperty.SalesforceName;

                    int appendConditionLength = builder.Length;

                    // Operators SOQL lacks are rewritten into a small filter and rendered by a
                    // recursive call with this call's metadata and prefix.
                    var unsupportedFilter = GetFilterForUnsupportedCondition(condition, currentUserGuid);
                    if (unsupportedFilter != null)
                    {
                        ProcessFilter(sfMetaEntity, unsupportedFilter, builder, idMapper, currentUserGuid, linkEntityMap, prefix);
                    }
                    else if (condition.Operator == "not-like")
                    {
                        // Gives "(NOT <field> LIKE <value>)".
                        builder.AppendOperator("(NOT").Append(GetPropertyNameWithPrefix(condAttr, conditionPrefix)).AppendOperator("LIKE").Append(GetSalesforceValues(filterProperty, condition.Value, condition.Values, idMapper, isSearchOnLookupField, true)).Append(")");
                    }
                    else
                    {
                        string condOperator = condition.Operator;
                        // A single-value in or not-in becomes eq or ne, unless that value is a
                        // SOQL literal recognised by IsSoqlValue. Example: in with Values [5] is
                        // written with "=".
                        if (condition.Values != null && condition.Values.Count == 1 && !SalesforcePropertyMetadata.IsSoqlValue(condition.Values[0]))
                        {
                            condOperator = condOperator == "in" ? "eq" : condOperator == "not-in" ? "ne" : condOperator;
                        }
                        builder.Append(GetPropertyNameWithPrefix(condAttr, conditionPrefix));
                        builder.AppendOperator(GetSalesforceOperator(condOperator));

                        // Only not-null, null, today and next-year are written with no value.
                        if (!IsUnaryOperator(condOperator))
                        {
                            string conditionValue = GetSalesforceValues(filterProperty, condition.Value, condition.Values, idMapper, isSearchOnLookupField, true);
                            // in and not-in wrap the comma-joined value list in parentheses.
                            if (condOperator == "in" || condOperator == "not-in")
                            {
                                builder.Append("(").Append(conditionValue).Append(")");
                            }
                            else if (condOperator == "in_subselect")
                            {
                                // The raw SOQL subquery is written, bypassing value conversion.
                                builder.Append("(").Append(condition.Value).Append(")");
                            }
                            else
                            {
                                builder.Append(conditionValue);
                            }
                        }
                    }

                    if (builder.Length > appendConditionLength)
                    {
                        if (appendedConditionCount > 0)
                        {
                            // Inserted at this condition's start, only when an earlier part
                            // exists.
                            builder.Insert(appendConditionLength, " " + filterOperator + " ");
                        }
                        appendedConditionCount++;
                    }
                }
            }

            if (filter.Filters != null && filter.Filters.Any())
            {
                foreach (var f in filter.Filters)
                {
                    var filterLength = builder.Length;

                    // Nested filters use this call's metadata, prefix and link map and wrap
                    // themselves when they have several parts.
                    ProcessFilter(sfMetaEntity, f, builder, idMapper, currentUserGuid, linkEntityMap, prefix);

                    //Filter could be ignored by the processor or not
                    if (builder.Length > filterLength)
                    {
                        if (appendedConditionCount > 0)
                        {
                            builder.Insert(filterLength, " " + filterOperator + " ");
                        }
                        appendedConditionCount++;
                    }
                }
            }

            if (appendedConditionCount > 1)
            {
                // Wrapping keeps this group's operator from mixing with an enclosing filter's
                // operator.
                builder.Append(')').Insert(beforeFilterLength, '(');
            }

            return appendedConditionCount > 0;
        }

        /// <summary>
        /// Wraps a copy of the condition, changed to on-or-before the given cutoff, in an or filter
        /// of one condition.
        /// </summary>
        private static Filter GetFilterForOlderThanCondition(Condition condition, DateTime dateFrom)
        {
            Filter rootFilter = new Filter() { Operator = "or", Conditions = new List<Condition>() };
            Condition newCondition = condition.Clone();
            newCondition.Operator = "on-or-before";
            newCondition.Value = dateFrom;
            rootFilter.Conditions.Add(newCondition);
            return rootFilter;
        }

        /// <summary>
        /// Start of the week as the current thread culture defines it, at midnight. Example: with
        /// weeks starting Monday, a Wednesday gives diff 2 and the Monday before; a Sunday gives -1
        /// + 7 = 6, the Monday six days earlier.
        /// </summary>
        static DateTime FirstDayOfWeek(this DateTime dt)
        {
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            int diff = dt.DayOfWeek - culture.DateTimeFormat.FirstDayOfWeek;
            if (diff < 0)
                diff += 7;

            return dt.AddDays(-diff).Date;
        }

        /// <summary>
        /// Six days after the culture's first day, still at midnight.
        /// </summary>
        static DateTime LastDayOfWeek(this DateTime dt)
        {
            return dt.FirstDayOfWeek().AddDays(6);
        }

        /// <summary>
        /// Returns a replacement filter for operators SOQL lacks, or null when the condition can be
        /// written directly. eq-userid and ne-userid become eq and ne against currentUserId;
        /// between becomes ge Values[0] AND le Values[1] and needs exactly two values. The
        /// olderthan operators become on-or-before a UTC cutoff.
        /// </summary>
        private static Filter GetFilterForUnsupportedCondition(Condition condition, Guid currentUserId)
        {
            if (condition.Operator == "eq-userid" || condition.Operator == "ne-userid")
            {
                Filter rootFilter = new Filter() { Operator = "or", Conditions = new List<Condition>() };
                Condition newCondition = condition.Clone();
                newCondition.Operator = condition.Operator == "eq-userid" ? "eq" : "ne";
                newCondition.Value = currentUserId;
                rootFilter.Conditions.Add(newCondition);
                return rootFilter;
            }
            else if (condition.Operator == "between")
            {
                if (condition.Values == null || condition.Values.Count != 2)
                {
                    throw new InvalidOperationException("Invalid condition with between operator. Number of condition values is not 2.");
                }

                Filter rootFilter = new Filter() { Operator = "and", Conditions = new List<Condition>() };
                var lowerPartOfConditionFromBetweenConditionValues = condition.Clone();
                lowerPartOfConditionFromBetweenConditionValues.Operator = "ge";
                lowerPartOfConditionFromBetweenConditionValues.Value = condition.Values[0];
                lowerPartOfConditionFromBetweenConditionValues.Values = null;
                var upperPartOfConditionFromBetweenConditionValues = condition.Clone();
                upperPartOfConditionFromBetweenConditionValues.Operator = "le";
                upperPartOfConditionFromBetweenConditionValues.Value = condition.Values[1];
                upperPartOfConditionFromBetweenConditionValues.Values = null;
                rootFilter.Conditions.Add(lowerPartOfConditionFromBetweenConditionValues);
                rootFilter.Conditions.Add(upperPartOfConditionFromBetweenConditionValues);
                return rootFilter;
            }
            else if (condition.Operator == "olderthan-x-hours")
            {
                if (condition.Value == null)
                {
                    throw new InvalidOperationException("Invalid condition with olderthan-x-hours operator. No condition value.");
                }
                // Example: now 12:00:00 UTC and Value 3 give a cutoff of 08:59:59.
                DateTime date = DateTime.UtcNow;
                int hours = Convert.ToInt32(condition.Value);
                date = date.AddHours(-hours);
                date = date.AddSeconds(-1);

                return GetFilterForOlderThanCondition(condition, date);
            }
            else if (condition.Operator == "olderthan-x-days")
            {
                if (condition.Value == null)
                {
                    throw new InvalidOperationException("Invalid condition with olderthan-x-days operator. No condition value.");
                }
                // Goes back Value + 1 days and takes 23:59:59 of that day. Example: on the 10th
                // with Value 2, the cutoff is the 7th at 23:59:59.
                DateTime date = DateTime.UtcNow;
                int days = Convert.ToInt32(condition.Value);
                days += 1;
                date = date.AddDays(-days);
                var dt = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);

                return GetFilterForOlderThanCondition(condition, dt);
            }
            else if (condition.Operator == "olderthan-x-months")
            {
                if (condition.Value == null)
                {
                    throw new InvalidOperationException("Invalid condition with olderthan-x-months operator. No condition value.");
                }
                // One day back, then Value months back, at 23:59:59. Example: 15 March with Value
                // 2 gives 14 January 23:59:59; AddMonths clamps to the last day of a shorter
                // month.
                DateTime date = DateTime.UtcNow;
                int days = Convert.ToInt32(condition.Value);
                date = date.AddDays(-1);
                date = date.AddMonths(-days);
                var dt = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);

                return GetFilterForOlderThanCondition(condition, dt);
            }
            else if (condition.Operator == "olderthan-x-years")
            {
                if (condition.Value == null)
                {
                    throw new InvalidOperationException("Invalid condition with olderthan-x-years operator. No condition value.");
                }
                // One day back, then Value years back, at 23:59:59; AddYears clamps 29 February to
                // the 28th in non-leap years.
                DateTime date = DateTime.UtcNow;
                int years = Convert.ToInt32(condition.Value);
                date = date.AddDays(-1);
                date = date.AddYears(-years);
                var dt = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);

                return GetFilterForOlderThanCondition(condition, dt);
            }
            else if (condition.Operator == "olderthan-x-weeks")
            {
                if (condition.Value == null)
                {
                    throw new InvalidOperationException("Invalid condition with olderthan-x-days operator. No condition value.");
                }
                // Goes back Value + 1 weeks, then to the last day of that culture week at
                // 23:59:59. Example: Value 1 goes back 14 days before finding the week's end.
                DateTime date = DateTime.UtcNow;
                int days = Convert.ToInt32(condition.Value) * 7;
                days = days + 7;
                date = date.AddDays(-days);
                var dt = LastDayOfWeek(date);
                dt = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);

                return GetFilterForOlderThanCondition(condition, dt);
            }

            return null;
        }

        /// <summary>
        /// A label search quotes and escapes the single value. Otherwise boolean, numeric,
        /// date-time, money and multi-select values are written bare and the rest in single quotes.
        /// A SOQL literal, alone in Value or as the only item of Values, is passed through as is;
        /// other values are converted by the property and joined with commas. Returns null when
        /// both are null.
        /// </summary>
        private static string GetSalesforceValues(SalesforcePropertyMetadata sfMetaProperty, object value, List<Object> values, IdMapper idMapper, bool isSearchOnLookup, bool ignoreMissingLookupIds)
        {
            if (isSearchOnLookup)
            {
                return ("'" + EscapeSoqlString(value) + "'");
            }

            string quote = sfMetaProperty.RenvarenType == CrmType.Boolean || sfMetaProperty.RenvarenType == CrmType.Integer ||
                sfMetaProperty.RenvarenType == CrmType.BigInt || sfMetaProperty.RenvarenType == CrmType.Double ||
                sfMetaProperty.RenvarenType == CrmType.Float || sfMetaProperty.RenvarenType == CrmType.DateTime ||
                sfMetaProperty.RenvarenType == CrmType.DateTime || sfMetaProperty.RenvarenType == CrmType.MultiSelectPicklist ||
                sfMetaProperty.RenvarenType == CrmType.DateTime || sfMetaProperty.RenvarenType == CrmType.Money || sfMetaProperty.RenvarenType == CrmType.Boolean ? String.Empty : "'";
            if (value != null)
            {
                return SalesforcePropertyMetadata.GetSoqlValue(value) ?? quote + sfMetaProperty.GetSalesforceValue(value, idMapper, ignoreMissingLookupIds) + quote;
            }

            if (values != null)
            {
                string soqlValue = values.Count == 1 ? SalesforcePropertyMetadata.GetSoqlValue(values[0]) : null;
                if (soqlValue != null)
                {
                    return soqlValue;
                }
                return string.Join(",", values.Select(v => quote + sfMetaProperty.GetSalesforceValue(v, idMapper, ignoreMissingLookupIds) + quote));
            }

            return null;
        }

        private static string EscapeSoqlString(object value)
        {
            // Backslashes are doubled first so the backslashes added before quotes are not doubled
            // again. Example: O'Brien becomes O\'Brien. A null value gives null.
            return value?.ToString().Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static bool IsUnaryOperator(string renvarenOperator)
        {
            if (renvarenOperator == "not-null" || renvarenOperator == "null" || renvarenOperator == "today" || renvarenOperator == "next-year")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a fetch operator to SOQL. Date-literal results start with "=" and the N-period ones
        /// end with ":" so a count follows. in and in_subselect both give IN; an unknown operator
        /// throws NotSupportedException.
        /// </summary>
        public static string GetSalesforceOperator(string renvarenOperator)
        {
            switch (renvarenOperator)
            {
                case "and":
                    return "AND";

                case "or":
                    return "OR";

                case "eq":
                    return "=";
                case "ne":
                    return "!=";

                case "like":
                    return "LIKE";

                case "not-null":
                    return "!=null";

                case "null":
                    return "=null";

                case "on-or-after":
                    return ">=";
                case "ge":
                    return ">=";
                case "gt":
                    return ">";

                case "on-or-before":
                    return "<=";
                case "le":
                    return "<=";
                case "lt":
                    return "<";

                case "on":
                    return "=";

                case "tomorrow":
                    return "=TOMORROW";
                case "yesterday":
                    return "=YESTERDAY";

                case "today":
                    return "=TODAY";
                case "last-month":
                    return "=LAST_MONTH";
                case "this-month":
                    return "=THIS_MONTH";
                case "next-month":
                    return "=NEXT_MONTH";

                case "last-year":
                    return "=LAST_YEAR";
                case "next-year":
                    return "=NEXT_YEAR";
                case "this-year":
                    return "=THIS_YEAR";

                case "this-week":
                    return "=THIS_WEEK";
                case "next-week":
                    return "=NEXT_WEEK";
                case "last-week":
                    return "=LAST_WEEK";
                case "next-x-weeks":
                    return "=NEXT_N_WEEKS:";
                case "last-x-weeks":
                    return "=LAST_N_WEEKS:";

                case "next-x-months":
                    return "=NEXT_N_MONTHS:";
                case "last-x-months":
                    return "=LAST_N_MONTHS:";

                case "next-x-years":
                    return "=NEXT_N_YEARS:";
                case "last-x-years":
                    return "=LAST_N_YEARS:";

                case "last-x-days":
                    return "=LAST_N_DAYS:";
                case "next-x-days":
                    return "=NEXT_N_DAYS:";

                case "in":
                case "in_subselect":
                    return "IN";
                case "not-in":
                    return "NOT IN";

                default:
                    throw new NotSupportedException("Unsupported operator " + renvarenOperator);
            }
        }

        /// <summary>
        /// Comparison symbols are appended bare, e.g. Amount&gt;5; other tokens get a space before
        /// them, unless one is already there, and one after. Null or empty leaves the builder
        /// unchanged.
        /// </summary>
        private static StringBuilder AppendOperator(this StringBuilder builder, string operatorValue)
        {
            if (String.IsNullOrEmpty(operatorValue))
            {
                return builder;
            }

            if (operatorValue == "=" || operatorValue == "!=" || operatorValue == ">=" || operatorValue == ">" || operatorValue == "<" || operatorValue == "<=")
            {
                return builder.Append(operatorValue);
            }

            if (builder.Length != 0 && builder[builder.Length - 1] != ' ')
            {
                builder.Append(' ');
            }
            return builder.Append(operatorValue).Append(' ');
        }

        /// <summary>
        /// Removes a single trailing comma, if present, and returns the builder so Insert can be
        /// chained; null or empty is returned unchanged.
        /// </summary>
        private static StringBuilder RemoveLastSeparator(this StringBuilder builder)
        {
            if(builder == null || builder.Length == 0)
            {
                return builder;
            }
            if (builder[builder.Length - 1] == ',')
            {
                builder.Remove(builder.Length - 1, 1);
            }

            return builder;
        }

        /// <summary>
        /// Returns null when the metadata is null or the property is not mapped.
        /// </summary>
        private static string GetSalesforcePropertyName(this SalesforceEntityMetadata sfMetaEntity, string renvarenName)
        {
            if (sfMetaEntity == null)
            {
                return null;
            }
            var sfMetaProperty = sfMetaEntity.GetPropertyByRenvarenName(renvarenName);
            return sfMetaProperty == null ? null : sfMetaProperty.SalesforceName;
        }

        /// <summary>
        /// True when the source entity's property named link.To lists the linked entity among its
        /// targets, meaning the link follows a lookup from source to target. Throws when the linked
        /// entity is unknown in Renvaren metadata or is not a Salesforce entity; the target is
        /// resolved only for that existence check.
        /// </summary>
        private static bool IsChildToParentLink(this LinkEntity linkEntity, MetaEntity sourceEntity, MetaEntity targetEntity = null)
        {
            targetEntity = targetEntity ?? Metadata.TryGetEntity(linkEntity.Name);
            if (targetEntity == null)
            {
                throw new InvalidOperationException("Cannot find the linked renvaren entity with name " + linkEntity.Name);
            }

            if (!SalesforceMetadata.IsSalesforceEntity(linkEntity.Name))
            {
                throw new InvalidOperationException("Cannot find the linked renvaren entity with name " + linkEntity.Name + " in Salesforce metadata. The entity is probably not enabled in the mobile project.");
            }

            // Check if linked entity has property targeting the parent entity.
            var property = sourceEntity.Properties.FirstOrDefault(p => String.CompareOrdinal(p.Name, linkEntity.To) == 0);
            return property != null && property.Targets != null && property.Targets.Contains(linkEntity.Name);
        }
    }
}
