/*
 * Provides helpers for dynamic entities: building a grouped task list with headers, copying option
 * values into an entity, and a pay code link that looks up choices through a setup option.
 * OrderTasks walks the tasks recursively from sublocation to equipment and then to task list or
 * task code. It appends a generated header entity before each new group, and adds the tasks
 * themselves at the bottom level. DefaultPayCodeHandler fetches the setupoption whose name equals
 * the item's name and uses it as the relationship target for selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Util
{
    internal static class DynamicEntityListHelper
    {
        /// <summary>
        /// The result list is shared across recursion and grows in output order. An empty
        /// propertyName marks the leaf level, where each task is appended unchanged. An empty task
        /// list returns at once, and a null prefix becomes empty.
        /// </summary>
        public static void OrderTasks(string propertyName, string headerPrefix, List<DynamicEntity> tasks, ref List<DynamicEntity> result)
        {
            if (!tasks.Any())
                return;

            if (headerPrefix == null)
                headerPrefix = string.Empty;

            // The first task's sublocation and equipment scope the duplicate-header checks at
            // lower levels, because each recursive call receives tasks already filtered to a
            // single parent value.
            string prevSubLocId = tasks.First().TryGetValue<string>("gpsublocationid");
            string prevEqId = tasks.First().TryGetValue<string>("gpequipmentid");
            foreach (var task in tasks)
            {
                if (string.IsNullOrEmpty(propertyName))
                {
                    result.Add(task);
                    continue;
                }

                var val = task.TryGetValue<string>(propertyName);
                var headerName = headerPrefix + val;
                // A header counts as present when result already holds an entity with the same
                // value and header name in the same parent scope. Later tasks of a group find that
                // header and add nothing, since their group was already emitted through recursion.
                var headerContains = true;

                if (propertyName == "gpsublocationid")
                    headerContains = result.Any(e => e.TryGetValue<string>(propertyName) == val && e.TryGetValue<string>("name") == headerName);
                else if (propertyName == "gpequipmentid")
                    headerContains = result.Any(e => e.TryGetValue<string>(propertyName) == val && e.TryGetValue<string>("gpsublocationid") == prevSubLocId
                                                && e.TryGetValue<string>("name") == headerName);
                else if (propertyName == "gptasklistid")
                    headerContains = result.Any(e => e.TryGetValue<string>(propertyName) == val && e.TryGetValue<string>("gpsublocationid") == prevSubLocId
                                                && e.TryGetValue<string>("gpequipmentid") == prevEqId && e.TryGetValue<string>("name") == headerName);
                else if (propertyName == "gptaskcode")
                    headerContains = result.Any(e => e.TryGetValue<string>(propertyName) == val && e.TryGetValue<string>("gpsublocationid") == prevSubLocId
                                                && e.TryGetValue<string>("gpequipmentid") == prevEqId && e.TryGetValue<string>("name") == headerName);

                if (!headerContains)
                {
                    // The level is 1 for sublocation, 2 for equipment and 3 otherwise. Example:
                    // with propertyName gpequipmentid and value E1, the header is named Equipment:
                    // E1 at level 2, and recursion then covers every task with E1.
                    int taskLevel = (propertyName == "gpsublocationid") ? 1 : (propertyName == "gpequipmentid") ? 2 : 3;
                    result.Add(CreateTaskHeader(task, headerName, taskLevel));

                    if (propertyName == "gpsublocationid")
                        OrderTasks("gpequipmentid", "Equipment: ", tasks.Where(t => t.TryGetValue<string>(propertyName) == val).ToList(), ref result);
                    else if (propertyName == "gpequipmentid")
                    {
                        // Task records group by task list and taskmaterial records by task code.
                        // Any other entity name gets its header with nothing beneath it.
                        if (task.EntityName == "task")
                            OrderTasks("gptasklistid", "TaskList: ", tasks.Where(t => t.TryGetValue<string>(propertyName) == val).ToList(), ref result);
                        else if (task.EntityName == "taskmaterial")
                            OrderTasks("gptaskcode", "TaskCode: ", tasks.Where(t => t.TryGetValue<string>(propertyName) == val).ToList(), ref result);
                    }
                    else if (propertyName == "gptasklistid")
                        OrderTasks(string.Empty, string.Empty, tasks.Where(t => t.TryGetValue<string>(propertyName) == val).ToList(), ref result);
                    else if (propertyName == "gptaskcode")
                        OrderTasks(string.Empty, string.Empty, tasks.Where(t => t.TryGetValue<string>(propertyName) == val).ToList(), ref result);
                }
            }
        }

        private static DynamicEntity CreateTaskHeader(DynamicEntity task, string headerName, int recordlevel)
        {
            // The header is built from the task through Copy; the new Guid keeps its id distinct
            // from the task it was copied from.
            DynamicEntity headerEntity = new DynamicEntity("task");
            headerEntity.Copy(task);

                headerEntity.TrySetValue("id", Guid.NewGuid());
                headerEntity.TrySetValue("name", headerName);
                headerEntity.TrySetValue("gptasklevel", headerName);
                headerEntity.TrySetValue("recordlevel", recordlevel);

            return headerEntity;
        }
    }

    internal static class DyanmicEntityFormHelper
    {
        public static void LoadEntity(DynamicEntity entity, Dictionary<string, object> options)
        {
            // Each option key is set as an attribute value through TrySetValue. A null entity or
            // null options leaves everything unchanged.
            if (options == null || entity == null)
                return;

            foreach (var option in options)
            {
                entity.TrySetValue(option.Key, option.Value);
            }
        }
    }


    public class DefaultPayCodeHandler : ItemReferenceLink
    {
        private readonly IDetailView m_view;
        private readonly IDetailItem m_item;

        public DefaultPayCodeHandler(IDetailView detailView, IDetailItem itemLink, string[] targets)
            : base(detailView, itemLink as IDetailItemLink, false, targets)
        {
            m_view = detailView;
            m_item = itemLink;
            Targets = targets;
        }
        /// <summary>
        /// A text click on a value with items opens the entity dialog only when there is exactly
        /// one item; several items do nothing. Otherwise, if the item and the view are both
        /// enabled, a lookup limited to paycode opens, targeted at the setupoption named after the
        /// item.
        /// </summary>
        public override void OnClick(object value, bool textClick)
        {
            IReference refValue = value as IReference;
            int count = GetItemCount(value);

            if (textClick && count > 0 && AllowLinkClick)
            {
                if (count == 1)
                {
                    ShowEntityDialog(value, 0);
                }
            }
            else if (m_item.IsEnabled && m_view.IsEnabled)
            {
                var fetch = new MobileCrm.Data.FetchXml.Fetch("setupoption");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("name", m_item.Name);
                // With no matching setup option, the relationship target is null.
                var setupOption = new MobileCrm.Data.DynamicRepository(fetch, typeof(MobileCrm.Model.setupoption), true).Execute<MobileCrm.Model.setupoption>().FirstOrDefault() as IReference;
                
                LookupForm.SelectEntityDialog(new MobileCrm.Data.Relationship(m_item.Name) { Target = setupOption }, refValue , OnValueSelected, string.Empty, true, new string[] {"paycode"});
            }
        }

        private void OnValueSelected(IReference value)
        {
            if (m_item != null)
            {
                IReference orig = m_view.DataSource as IReference;

                // A selection is written unless it equals the view's own data source; a null
                // selection is always written, which clears the item.
                if (value == null || !object.Equals(orig, value))
                {
                    m_item.Value = value;
                }
            }
        }

        /// <summary>
        /// Returns null when the item or view is disabled or no setupoption matches the item name.
        /// Otherwise the relationship targets that option and keeps this link's intersect entity.
        /// </summary>
        public override Relationship CreateRelationship()
        {
            Relationship relationship = null;
            if (m_item.IsEnabled && m_view.IsEnabled)
            {
                var fetch = new MobileCrm.Data.FetchXml.Fetch("setupoption");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("name", m_item.Name);
                var setupOption = new MobileCrm.Data.DynamicRepository(fetch, typeof(MobileCrm.Model.setupoption), true).Execute<MobileCrm.Model.setupoption>().FirstOrDefault();
                if (setupOption != null)
                {
                    relationship = new Relationship(m_item.Name);
                    relationship.Target = setupOption;
                    relationship.IntersectEntity = IntersectEntity;
                }
            }
            return relationship;
        }
    }
}
