/*
 * Presents task records as a list, either flat or grouped under sublocation, equipment and
 * task-list header rows, and lets the user complete or reopen one task or a whole group.
 * LoadDataSource filters and sorts the fetched rows, and in hierarchy mode it can narrow them to a
 * scanned barcode. SetupTemplates registers row templates in a fixed order, and the two template
 * selectors compute each row's slot from record level, hierarchy depth, material use and
 * completion. A click on a single task updates it and moves the selection to the next open task. A
 * click on a group header asks for confirmation and then updates every task in the group on a
 * background thread. The static _isMassUpdate flag is raised during that thread so that
 * entity-modified events are ignored and Reload runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI.DalveRo;
using Renvaren.Data;

// ReSharper disable once CheckNamespace
namespace MobileCrm.Controllers.DalveRo
{
    public class TaskList : DynamicEntityList
    {
        /// <summary>
        /// Buttons for group header rows (levels 1–3), also used as the list's ListButtons; either
        /// click leads to the group confirmation prompt in OnButtonClick.
        /// </summary>
        private static readonly string[] HeaderButtons = { "Reopen", "Complete" };
        /// <summary>
        /// Button sets for selected task rows. Per task template they are registered in the order
        /// open, open with materials, completed, completed with materials, which gives the +1
        /// material and +2 complete offsets in GetSelectedTemplateIndex.
        /// </summary>
        private static readonly string[] TaskIsCompletedButtons = { MoreButton[0], "Reopen" };
        private static readonly string[] TaskIsCompletedMaterialButtons = { MoreButton[0], "Materials", "Reopen" };
        private static readonly string[] TaskIsOpenButtons = { MoreButton[0], "Complete" };
        private static readonly string[] TaskIsOpenMaterialButtons = { MoreButton[0], "Materials", "Complete" };
        /// <summary>
        /// Loaded once in the constructor; its Id is compared with each task's taskstatusid to draw
        /// the check mark, and it is passed to TaskUtil with every status change.
        /// </summary>
        private readonly taskstatus _completeStatus;
        private readonly taskstatus _openStatus;
        /// <summary>
        /// Static, so it is shared by every TaskList instance; it is true while
        /// UpdateAllTaskStatus's worker thread runs.
        /// </summary>
        private static bool _isMassUpdate;
        /// <summary>
        /// Refreshed from the UseTaskMaterials setup option on each LoadDataSource, so the template
        /// selectors use the value from the latest load.
        /// </summary>
        private bool _useTaskMaterial;

        public TaskList()
        {
            ListButtons = HeaderButtons;
            _completeStatus = taskstatus.GetTaskCompleteStatus();
            _openStatus = taskstatus.GetTaskOpenStatus();
        }

        /// <summary>
        /// After the base reload it raises a DbSaved application event through FormManager; while
        /// the mass-update flag is set, the same work is posted to the form's UI thread instead of
        /// running inline.
        /// </summary>
        public override void Reload()
        {
            if (!_isMassUpdate)
            {
                base.Reload();
                ApplicationEvent appEvent = new ApplicationEvent
                {
                    Kind = ApplicationEventKind.DbSaved
                };
                FormManager.Instance.OnApplicationEvent(appEvent);
                return;
            }

            ListView.Form.InvokeOnUIThread(_ =>
            {
                base.Reload();
                ApplicationEvent appEvent = new ApplicationEvent
                {
                    Kind = ApplicationEventKind.DbSaved
                };
                FormManager.Instance.OnApplicationEvent(appEvent);
                return;
            });
        }


        /// <summary>
        /// Command is cleared after the base setup so the list exposes no command; LoadDataSource
        /// clears it again after each load.
        /// </summary>
        protected override void SetupCommand()
        {
            base.SetupCommand();
            Command = null;
        }


        protected override object LoadDataSource(IFilterListView view)
        {
            ((IWSListView)ListView).UseBarcodeButton = SetupOptionLookup.GetSetupOptionValue<bool>("UseBarcoding", false);
            _useTaskMaterial = SetupOptionLookup.GetSetupOptionValue<bool>("UseTaskMaterials", false);

            // The base result is cast to OnlineEntityQuery and its repository executed here, so
            // the rows are loaded now; any other return type from the base would make the cast
            // throw.
            IEnumerable<DynamicEntity> result = ((OnlineEntityQuery<DynamicEntity>)base.LoadDataSource(view)).Repository.Execute<DynamicEntity>();
            Command = null;  //don't allow deletes from this list

            // Keeps only non-null rows with recordlevel above 3 and orders them by sublocation,
            // equipment, then task list. ToList makes the result a List, which the as-cast in the
            // hierarchy branch depends on.
            result = result.Where(e => e != null && e.TryGetValue<int>("recordlevel") > 3).OrderBy(e => e.TryGetValue<string>("gpsublocationid"))
                .ThenBy(e => e.TryGetValue<string>("gpequipmentid")).ThenBy(e => e.TryGetValue<string>("gptasklistid")).ToList();

            //Show in hierarchy
            if (view.Caption.ToLower().Contains("(hierarchy)"))
            {
                // In barcode navigation mode the scanned barcode becomes the filter text and the
                // rows come from SearchByBarcode, so the recordlevel filter and sort above are not
                // applied to them.
                if (NavigationUtil.Instance.BarcodeNavMode.IsActive)
                {
                    view.SetFilterText(NavigationUtil.Instance.BarcodeNavMode.Barcode, false);
                    var linearResult = new List<DynamicEntity>();
                    var taskResult = SearchByBarcode(view.FilterText);

                    // OrderTasks builds the hierarchy rows into linearResult, keyed on the
                    // sublocation column with the given caption prefix.
                    DynamicEntityListHelper.OrderTasks("gpsublocationid", "Sublocation: ", taskResult, ref linearResult);
                    return linearResult;
                }
                //rearrange the order
                var tempResult = new List<DynamicEntity>();
                DynamicEntityListHelper.OrderTasks("gpsublocationid", "Sublocation: ", result as List<DynamicEntity>, ref tempResult);
                return tempResult;
            }
                
            return result;
        }

        /// <summary>
        /// Resolves the service call from the list's relationship, either directly or through an
        /// appointment's servicecallid. It runs a SQL query for the ids of tasks whose barcode
        /// matches, then loads those tasks through the list's own fetch configuration.
        /// </summary>
        private List<DynamicEntity> SearchByBarcode(string filterText)
        {
            // The ? placeholders are bound by position: service call id first, then the barcode.
            const string sqlByServiceCallAndEqBarCodeQuery = @"
                        /* TaskList-ByBarcode */
                        SELECT DISTINCT t.id AS id
                        FROM task t 
                        JOIN servicecall s ON t.servicecallid = s.id
                        JOIN equipment e ON t.equipmentid = e.id
                        WHERE s.id = ? AND e.barcode = ?";

            // The UNION also matches tasks whose equipment sits in a sublocation with that
            // barcode, so the argument array repeats the pair: {sc.id, barcode, sc.id, barcode}.
            string sqlByServicCallAndSublocQuery = sqlByServiceCallAndEqBarCodeQuery +
                        @"
                        UNION
                        SELECT DISTINCT t.id AS id
                        FROM task t 
                        JOIN servicecall s ON t.servicecallid = s.id
                        JOIN equipment e ON t.equipmentid = e.id
                        JOIN sublocation sl ON e.sublocationid = sl.id 
                        WHERE s.id = ? AND sl.barcode = ?";

            // When this option is on, a scanned sublocation barcode also finds tasks; otherwise
            // only equipment barcodes do.
            var isUseSublocation = SetupOptionLookup.GetSetupOptionValue<bool>("UseSublocationValidation", false);
            // Collects the id column of the matching task rows. It stays empty when Relationship
            // is null or the appointment is not found.
            var eqIds = new List<object>();
            if (isUseSublocation)
            {
                if (Relationship != null && Relationship.Target.EntityName == "servicecall")
                {
                    var sc = DynamicEntity.LoadByPK<servicecall>("servicecall", Relationship.Target.Id);
                    eqIds = Database.Instance.ExecuteQuery(sqlByServicCallAndSublocQuery, new object[] { sc.id, filterText, sc.id, filterText }).Select(dataRecord => dataRecord["id"]).ToList();
                }
                else if (Relationship != null)
                {
                    // Any relationship target other than servicecall is loaded as an appointment;
                    // a null appointment leaves the id list empty.
                    var ap = DynamicEntity.LoadByPK<appointment>("appointment", this.Relationship.Target.Id);
                    if (ap != null)
                    {
                        var sc = DynamicEntity.LoadByPK<servicecall>("servicecall", ap.servicecallid.Id);
                        eqIds = Database.Instance.ExecuteQuery(sqlByServicCallAndSublocQuery, new object[] { sc.id, filterText, sc.id, filterText }).Select(dataRecord => dataRecord["id"]).ToList();
                    }
                }
            }
            else
            {
                if (Relationship != null && Relationship.Target.EntityName == "servicecall")
                {
                    var sc = DynamicEntity.LoadByPK<servicecall>("servicecall", Relationship.Target.Id);
                    eqIds = Database.Instance.ExecuteQuery(sqlByServiceCallAndEqBarCodeQuery, new object[] { sc.id, filterText }).Select(dataRecord => dataRecord["id"]).ToList();
                }
                else if (Relationship != null)
                {
                    var ap = DynamicEntity.LoadByPK<appointment>("appointment", this.Relationship.Target.Id);
                    if (ap != null)
                    {
                        var sc = DynamicEntity.LoadByPK<servicecall>("servicecall", ap.servicecallid.Id);
                        eqIds = Database.Instance.ExecuteQuery(sqlByServiceCallAndEqBarCodeQuery, new object[] { sc.id, filterText }).Select(dataRecord => dataRecord["id"]).ToList();
                    }
                }
            }

            // Starts from the list's repository configuration and replaces its filter with a
            // single id-in condition over the ids found above.
            var fetch = Fetch.Deserialize(this.m_repositoryConfig);
            fetch.Entity.Filter = new Filter();
            fetch.Entity.Filter.Where("id", "in", eqIds);
            return new DynamicRepository(fetch, typeof (task)).Execute<DynamicEntity>().ToList();
        }

        /// <summary>
        /// Sets the barcode button again after the base view setup, so a view change reflects the
        /// current UseBarcoding option.
        /// </summary>
        public override void SetView(ViewMode mode, IFilterListView listView)
        {
            base.SetView(mode, listView);
            ((IWSListView)listView).UseBarcodeButton = SetupOptionLookup.GetSetupOptionValue<bool>("UseBarcoding", false);
        }


        protected override void SetupTemplates(IFilterListView listView)
        {
            // The Equipment and Sublocations views use only the first template, with the header
            // buttons.
            if (listView.Caption == "Equipment" || listView.Caption == "Sublocations")
            {
                ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], HeaderButtons);
                return;
            }

            // With exactly seven templates, the first three are header rows for sublocation,
            // equipment and task list, and the last four are task rows for hierarchy depths 1, 2,
            // 3 and deeper. MyTemplateSelector counts two slots per header template (0–5) and five
            // per task template, so RowTemplates[3] covers slots 6–10 and RowTemplates[6] covers
            // 21–25.
            if (RowTemplates.Count == 7)
            {
                for (int i = 0; i < 3; i++)
                {
                    ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], HeaderButtons);
                }
                for (int i = 3; i < 7; i++)
                {
                    ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], TaskIsOpenButtons);
                    // The three added selected variants follow the plain selected slot in this
                    // order: open with materials (+1), completed (+2), completed with materials
                    // (+3).
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsOpenMaterialButtons);
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsCompletedButtons);
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsCompletedMaterialButtons);            
                }
                listView.TemplateSelector = MyTemplateSelector;
            }
            else
            {
                // Otherwise every template is a task template of five slots, so template i starts
                // at 5*i. This matches the 0, 5, 10 and 15 bases in NoHierarchyTemplateSelector.
                for (int i = 0; i < RowTemplates.Count; i++)
                {
                    ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], TaskIsOpenButtons);
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsOpenMaterialButtons);
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsCompletedButtons);
                    ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[i], -1, TaskIsCompletedMaterialButtons);
                }
                listView.TemplateSelector = NoHierarchyTemplateSelector;
            }
        }

        /// <summary>
        /// Returns slot 0 for rows that are not entities. Depth is the trimmed taskhierarchy length
        /// divided by 4 with integer division: 8 characters give 2, so the slot is 5 when not
        /// selected and 6 or more when selected. Fewer than 4 characters give 0, which falls to the
        /// default case, slot 15.
        /// </summary>
        private int NoHierarchyTemplateSelector(object sender, object rowData, bool isSelected, IList<ListViewCell> list)
        {
            DynamicEntity temp;
            int recordLevel;
            if (!UpdateTaskCompleteStatus(rowData, out temp, out recordLevel))
            {
                return 0;
            }
            
            UpdateTaskMaterialIndicator(temp);

            int templateIndex;
            switch (Convert.ToString(temp["taskhierarchy"]).Trim().Length / 4)
            {
                case 1:
                    templateIndex = isSelected ? GetSelectedTemplateIndex(1, temp) : 0;
                    break;
                case 2:
                    templateIndex = isSelected ? GetSelectedTemplateIndex(6, temp) : 5;
                    break;
                case 3:
                    templateIndex = isSelected ? GetSelectedTemplateIndex(11, temp) : 10;
                    break;
                default:
                    templateIndex = isSelected ? GetSelectedTemplateIndex(16, temp) : 15;
                    break;
            }

            return templateIndex;
        }

        /// <summary>
        /// When the material feature is off, any indicator value is blanked on the row's entity in
        /// memory so the row does not show it.
        /// </summary>
        private void UpdateTaskMaterialIndicator(DynamicEntity temp)
        {
            if (!string.IsNullOrEmpty(Convert.ToString(temp["taskmaterialindicator"])) && !_useTaskMaterial)
            {
                temp["taskmaterialindicator"] = string.Empty;
            }
        }

        /// <summary>
        /// Header levels 1–3 map to the slot pairs 0/1, 2/3 and 4/5. Level 4 and above are task
        /// rows, whose depth picks base 6, 11, 16 or 21. Unlike the other selector, depth 0 is
        /// grouped with depth 1 here.
        /// </summary>
        private int MyTemplateSelector(object sender, object rowData, bool isSelectedRow, IList<ListViewCell> list)
        {
            DynamicEntity temp;
            int recordLevel;
            if (!UpdateTaskCompleteStatus(rowData, out temp, out recordLevel))
            {
                return 0;
            }

            UpdateTaskMaterialIndicator(temp);

            int templateIndex;
            switch (recordLevel)
            {
                case 1://Sublocations
                    templateIndex = isSelectedRow ? 1 : 0;
                    break;
                case 2://Equipment
                    templateIndex = isSelectedRow ? 3 : 2;
                    break;
                case 3://Task Lists
                    templateIndex = isSelectedRow ? 5 : 4;
                    break;
                default://Task
                    switch (Convert.ToString(temp["taskhierarchy"]).Trim().Length / 4)
                    {
                        case 0:
                        case 1:
                            templateIndex = isSelectedRow ? GetSelectedTemplateIndex(7, temp) : 6;
                            break;
                        case 2:
                            templateIndex = isSelectedRow ? GetSelectedTemplateIndex(12, temp) : 11;
                            break;
                        case 3:
                            templateIndex = isSelectedRow ? GetSelectedTemplateIndex(17, temp) : 16;
                            break;
                        default:
                            templateIndex = isSelectedRow ? GetSelectedTemplateIndex(22, temp) : 21;
                            break;
                    }
                    break;
            }
            return templateIndex;
        }

        /// <summary>
        /// Adds 1 when the task has materials and the feature is on, and 2 when the row is marked
        /// complete. Example: a selected, completed depth-2 task with materials gives 12 + 1 + 2 =
        /// 15, the completed-with-materials slot of RowTemplates[4].
        /// </summary>
        private int GetSelectedTemplateIndex(int index, DynamicEntity rowData)
        {
            const int material = 1;
            const int complete = 2;

            if (task.HasTaskMaterial(rowData.Id) && _useTaskMaterial)
                index += material;

            // This depends on UpdateTaskCompleteStatus having run first for the same row, because
            // that method writes the check mark into name for level-4 rows.
            if (Convert.ToString(rowData["name"]) == "✓")
                index += complete;

            return index;
        }

        /// <summary>
        /// recordLevel stays 1 when rowData is not a DynamicEntity, and the false result makes the
        /// selectors return slot 0. For level-4 rows, name is overwritten with a check mark when
        /// the status id equals the completed status, or with an empty string otherwise; other
        /// levels keep their name.
        /// </summary>
        private bool UpdateTaskCompleteStatus(object rowData, out DynamicEntity temp, out int recordLevel)
        {
            temp = rowData as DynamicEntity;
            recordLevel = 1;
            if (temp == null)
                return false;
            recordLevel = Convert.ToInt32(temp["recordlevel"]);
            if (recordLevel == 4)
            {
                if (temp.TryGetValue<IReference>("taskstatusid").Id == _completeStatus.Id)
                    temp["name"] = "✓";
                else
                    temp["name"] = string.Empty;
            }
            return true;
        }

        protected override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            var recordLevel = entity.TryGetValue<int>("recordlevel");

            switch (buttonName)
            {
                case "Reopen":
                case "Complete":
                    var timestamp = DateTime.Now;
                    // Reopen targets the open status and Complete targets the completed status;
                    // both share the path below.
                    var statusToComplete = buttonName == "Reopen" ? _openStatus : _completeStatus;

                    // Rows other than level 4 are treated as group headers. They ask for
                    // confirmation and then update the whole group, using the Selected row for
                    // both the prompt text and the update.
                    if (recordLevel != 4)
                    {
                        GetStatusMessageBox(Selected, GetMessageBoxText(statusToComplete, recordLevel, Selected), statusToComplete);
                        return;
                    }

                    //Check required response
                    var task = DynamicEntity.LoadByPK<MobileCrm.Model.task>("task", entity.Id);
                    // Set to true only when the response with the lowest linenumber reports that
                    // this task is missing a required response. A task with no responses keeps it
                    // false and is updated.
                    var hasRequiredResponse = false;
                    var fetch = new Fetch("taskresponse");
                    fetch.Entity.AddAttributes();
                    fetch.Entity.Filter.Where("taskid", entity.Id);
                    var taskResponses = DynamicRepository.ExecuteFetch<taskresponse>(fetch, true).OrderBy(tr => tr.linenumber).ToList();
                    if ((taskResponses != null) && (taskResponses.Count > 0))
                    {
                        var taskResponse = taskResponses[0];
                        // The check is given the task id, so the loaded response serves only as
                        // the object the call is made on.
                        if (taskResponse.IsMissingRequiredTaskResponse(entity.Id))
                            hasRequiredResponse = true;
                    }
                    if (!hasRequiredResponse)
                    {
                        // The task is updated first, then its subtasks with one shared timestamp,
                        // and then the selection moves on to the next open task.
                        TaskUtil.SetStatusForTask(task, statusToComplete, _completeStatus);
                        TaskUtil.SetStatusForSubtasks(task.id, statusToComplete, _completeStatus, timestamp);
                        SelectNextTaskByStatus(task, _openStatus);
                        return;
                    }
                    SayText(false, Localization.Get("Alert.MissingRequiredTaskResponse"));
                    break;
                // Any cached task form is closed first, then the edit dialog opens for Selected.
                // The form is linked back to this list and switched to the taskmaterial view.
                case "Materials":
                    {
                        BaseEntityForm form;
                        if (FormManager.Instance.TryGetCachedForm("task", false, out form))
                        {
                            FormManager.Instance.CloseForm(false, form);
                        }

                        var taskForm = (TaskForm)FormManager.Instance.ShowEditDialog(Selected);
                        taskForm.TaskList = this;
                        taskForm.Form.FindAndSetViewIndex("taskmaterial");
                    }
                    break;
                default:
                    // Any other button on a header row moves the selection down one row at a time:
                    // three rows from level 1, two from level 2 and one from level 3. That is the
                    // distance to the first task when each header is followed directly by the next
                    // level.
                    switch (recordLevel)
                    {
                        case 1:
                            view.SelectedIndex = view.SelectedIndex + 1;
                            view.SelectedIndex = view.SelectedIndex + 1;
                            view.SelectedIndex = view.SelectedIndex + 1;
                            break;
                        case 2:
                            view.SelectedIndex = view.SelectedIndex + 1;
                            view.SelectedIndex = view.SelectedIndex + 1;
                            break;
                        case 3:
                            view.SelectedIndex = view.SelectedIndex + 1;
                            break;
                        default:
                            {
                                // A task row opens the task form, after closing any cached one,
                                // and links the form back to this list.
                                BaseEntityForm form;
                                if (FormManager.Instance.TryGetCachedForm("task", false, out form))
                                {
                                    FormManager.Instance.CloseForm(false, form);
                                }

                                ((TaskForm)FormManager.Instance.ShowEditDialog(Selected)).TaskList = this;
                            }
                            break;
                    }
                    break;
            }
        }

        private void SelectNextTaskByStatus(task taskEntity, taskstatus taskStatus)
        {
            var fetch = new Fetch("task");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gpservicecallid", taskEntity.gpservicecallid);
            fetch.Entity.Filter.WhereIsNull("gpsublocationid", taskEntity.gpsublocationid);
            fetch.Entity.Filter.WhereIsNull("gpequipmentid", taskEntity.gpequipmentid);
            fetch.Entity.Filter.WhereIsNull("gptasklistid", taskEntity.gptasklistid);
            fetch.Entity.Filter.Where("recordlevel", "eq", 4);
            fetch.Entity.Filter.Where("gptasklinenumber", "gt", taskEntity.gptasklinenumber);
            fetch.Entity.OrderBy("gpservicecallid", false);
            fetch.Entity.OrderBy("gpsublocationid", false);
            fetch.Entity.OrderBy("gpequipmentid", false);
            fetch.Entity.OrderBy("gptasklistid", false);
            fetch.Entity.OrderBy("taskhierarchy", false);
            fetch.Entity.OrderBy("recordlevel", false);
            fetch.Entity.OrderBy("gptasklinenumber", false);
            fetch.Entity.OrderBy("gptaskcode", false);

            // Status is matched in memory on the ordered results, and the first match is taken.
            var imcompleteTask = DynamicRepository.ExecuteFetch<task>(fetch, false).FirstOrDefault(x => (x.taskstatusid.Equals(taskStatus)));
            if (imcompleteTask != null)
            {
                SelectEntity(imcompleteTask);
            }
            else
            {
                // If no later task matches, the search restarts over every level-4 task in the
                // service call, so the first open task anywhere in it is chosen. If none is found,
                // the selection is unchanged, but OnRowEntered still runs.
                fetch = new Fetch("task");
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("gpservicecallid", taskEntity.gpservicecallid);
                fetch.Entity.Filter.Where("recordlevel", "eq", 4);
                fetch.Entity.OrderBy("gpservicecallid", false);
                fetch.Entity.OrderBy("gpsublocationid", false);
                fetch.Entity.OrderBy("gpequipmentid", false);
                fetch.Entity.OrderBy("gptasklistid", false);
                fetch.Entity.OrderBy("taskhierarchy", false);
                fetch.Entity.OrderBy("recordlevel", false);
                fetch.Entity.OrderBy("gptasklinenumber", false);
                fetch.Entity.OrderBy("gptaskcode", false);
                imcompleteTask = DynamicRepository.ExecuteFetch<task>(fetch, false).FirstOrDefault(x => (x.taskstatusid.Equals(taskStatus)));

                if (imcompleteTask != null)
                {
                    SelectEntity(imcompleteTask);
                }
            }
            ((IWSListView)ListView).OnRowEntered();
        }

        /// <summary>
        /// Button index 0 is Yes, which starts the group update; any other answer does nothing.
        /// </summary>
        private void GetStatusMessageBox(DynamicEntity taskEntity, string messageboxText, taskstatus taskStatus)
        {
            ListView.Form.MessageBox(action =>
            {
                if (action == 0)
                {
                    UpdateAllTaskStatus(taskEntity, taskStatus);
                }
            }, messageboxText, true, null, new[] { "Yes", "No" });
        }

        /// <summary>
        /// Open versus complete wording is chosen by comparing status names. The localized text is
        /// formatted with the id of the header's group, and levels other than 1–3 yield an empty
        /// string.
        /// </summary>
        private string GetMessageBoxText(taskstatus taskStatus, int recordlevel, DynamicEntity taskEntity)
        {
            var text = string.Empty;
            switch (recordlevel)
            {
                case 1:
                    text = Localization.Get(taskStatus.name == _openStatus.name ? "Alert.ReopenSublocationTasks" : "Alert.CompleteSublocationTasks");
                    return string.Format(text, taskEntity.TryGetValue<string>("gpsublocationid"));
                case 2:
                    text = Localization.Get(taskStatus.name == _openStatus.name ? "Alert.ReopenEquipmentTasks" : "Alert.CompleteEquipmentTasks");
                    return string.Format(text, taskEntity.TryGetValue<string>("gpequipmentid"));
                case 3:
                    text = Localization.Get(taskStatus.name == _openStatus.name ? "Alert.ReopenTaskListTasks" : "Alert.CompleteTaskListTasks");
                    return string.Format(text, taskEntity.TryGetValue<string>("gptasklistid"));
                default:
                    return text;
            }
        }

        private void UpdateAllTaskStatus(DynamicEntity entity, taskstatus taskStatus)
        {
            // The wait dialog is disposed only inside the UI callback at the end of the worker
            // thread.
            var dialog = ListView.Form.ShowLocalizedWait("Updating Tasks");

            var tr = new System.Threading.Thread(() =>
            {
                // The flag is raised on the worker thread, so until this line runs, modification
                // events are still handled normally.
                _isMassUpdate = true;
                string error = null;
                MobileCrm.Model.task lastTask = null;
                try
                {
                    var timestamp = DateTime.Now;
                    var recordLevel = entity.TryGetValue<int>("recordlevel");
                    var gpsublocationid = entity.TryGetValue<string>("gpsublocationid");
                    var gpequipmentid = entity.TryGetValue<string>("gpequipmentid");
                    var gptasklistid = entity.TryGetValue<string>("gptasklistid");

                    var fetch = new Fetch("task");
                    fetch.Entity.AddAttributes();
                    fetch.Entity.Filter.Where("gpservicecallid", entity.TryGetValue<string>("gpservicecallid"));
                    // The scope narrows with the header level: level 1 filters on sublocation
                    // only, level 2 adds equipment, and level 3 adds task list. Only level-4 tasks
                    // are fetched.
                    fetch.Entity.Filter.WhereIsNull("gpsublocationid", gpsublocationid);
                    if (recordLevel >= 2)
                    {
                        fetch.Entity.Filter.WhereIsNull("gpequipmentid", gpequipmentid);
                    }

                    if (recordLevel >= 3)
                    {
                        fetch.Entity.Filter.WhereIsNull("gptasklistid", gptasklistid);
                    }

                    fetch.Entity.Filter.Where("recordlevel", "eq", 4);
                    // Only tasks currently in the opposite status are fetched: completing picks
                    // open tasks and reopening picks completed ones. A status matching neither
                    // name adds no status filter.
                    if (taskStatus.name == _completeStatus.name)
                    {
                        fetch.Entity.Filter.Where("taskstatusid", _openStatus.id);
                    }
                    else if (taskStatus.name == _openStatus.name)
                    {
                        fetch.Entity.Filter.Where("taskstatusid", _completeStatus.id);
                    }

                    // Check for required task responses
                    var hasRequiredResponse = true;

                    fetch.Entity.OrderBy("gpservicecallid", false);
                    fetch.Entity.OrderBy("gpsublocationid", false);
                    fetch.Entity.OrderBy("gpequipmentid", false);
                    fetch.Entity.OrderBy("gptasklistid", false);
                    fetch.Entity.OrderBy("gptasklinenumber", false);
                    fetch.Entity.OrderBy("taskhierarchy", false);
                    fetch.Entity.OrderBy("recordlevel", false);
                    var result = DynamicRepository.ExecuteFetch<task>(fetch, false);
                    foreach (var r in result)
                    {
                        if (r.taskstatusid.Id != taskStatus.id)
                        {
                            var taskresponse = new taskresponse();
                            // A task missing required responses is skipped on its own, and the
                            // remaining tasks are still updated.
                            if (taskresponse.IsMissingRequiredTaskResponse(r.id))
                            {
                                hasRequiredResponse = false;
                            }
                            else
                            {
                                TaskUtil.SetStatusForTask(r, taskStatus, _completeStatus);
                                TaskUtil.SetStatusForSubtasks(r.id, taskStatus, _completeStatus, timestamp);
                                // Ends as the last task updated in fetch order; it is selected
                                // again after the reload.
                                lastTask = r;
                            }
                        }
                    }
                    if (!hasRequiredResponse)
                    {
                        ListView.Form.InvokeOnUIThread(_ => SayText(false, Localization.Get("Alert.MissingRequiredTaskResponse")));
                    }
                    // Cleared here, before the UI callback, so the Reload in that callback runs
                    // inline.
                    _isMassUpdate = false;
                }
                catch (Exception e)
                {
                    // The message is kept for the UI callback; the flag stays set until that
                    // callback or the final assignment clears it.
                    error = e.Message;
                }

                // Runs only while the form still exists. It then disposes the dialog and either
                // reports the error or reloads, reselects the last updated task and re-enters the
                // row.
                if (this.ListView.Form != null)
                {
                    this.ListView.Form.InvokeOnUIThread(_ =>
                    {
                        dialog.Dispose();
                        if (!string.IsNullOrEmpty(error))
                        {
                            this.ListView.Form.SayText("Exception: " + error);
                            _isMassUpdate = false;
                            return;
                        }

                        this.Reload();
                        if (lastTask != null)
                        {
                            this.SelectEntity(lastTask);
                        }
                        if (this.ListView != null)
                        {
                            (this.ListView as IWSListView).OnRowEntered();
                        }
                    });
                }
                // This final reset runs on every path through the thread, including after an
                // exception.
                _isMassUpdate = false;
            });

            tr.Start();
        }

        /// <summary>
        /// While a mass update runs, modification events skip base handling; the list is reloaded
        /// once in the worker's completion callback instead.
        /// </summary>
        protected override void OnEntityModified(object sender, EntityModifiedEventArgs args)
        {
            if (!_isMassUpdate)
            {
                base.OnEntityModified(sender, args);
            }
        }
    }
}
