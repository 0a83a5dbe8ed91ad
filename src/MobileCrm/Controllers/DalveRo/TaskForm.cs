/*
 * A task detail form that adds one editable field per task response, saves those responses
 * together with the task, and steps to the previous or next task with its Previous/Next commands.
 * Load fetches the task's responses in line-number order and adds a field for each, named by the
 * response id; SaveTaskResponse reads those fields back by the same name before every save. The
 * shared _taskresponses list also drives the change handler, where a No on a skip-controlling
 * question clears required flags and can prune child tasks from Next. Moving to another task saves
 * first, then queries a neighbouring task and opens it in a new form. Choosing the complete status
 * checks for missing responses, stamps the completion date and completes any subtasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MobileCrm.Data;
using System.Data;
using Renvaren.UI;
using Renvaren.UI.DalveRo;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Util;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Form controller for task records; the generic base supplies Entity, DetailViews,
	/// AssociatedViews and the save pipeline that the overrides below hook into.
	/// </summary>
	public class TaskForm: DynamicEntityForm<task>
	{
        /// <summary>
        /// These direction values are passed straight into the fetch filter as comparison
        /// operators, so "gt" selects tasks after the current one and "lt" those before it;
        /// OnSuccessfulSave also compares against NEXT_TASK to take the first or the last row of
        /// the result.
        /// </summary>
        const string NEXT_TASK       = "gt";
        const string PREVIOUS_TASK   = "lt";

        /// <summary>
        /// Status held before the most recent status change; CompleteTask puts it back when
        /// required responses are missing.
        /// </summary>
        IReference _lastTaskStatus;
        /// <summary>
        /// Looked up once in Initialize; when it is null, CompleteTask returns without doing
        /// anything.
        /// </summary>
        taskstatus _completeTaskStatus;
        /// <summary>
        /// Filled by AddTaskResponses during Load and null before that, which is why the change
        /// handler checks it for null.
        /// </summary>
        List<taskresponse> _taskresponses; // Task responses just for one Task

		/// <summary>
		/// Handed on to every form that NavigateToTask creates, so each task in a Previous/Next
		/// chain selects its row in the same list.
		/// </summary>
		public DynamicEntityList TaskList {get;set;}

        #region overrides for base class

		/// <summary>
		/// Setup that does not depend on the loaded record: it marks the status field required,
		/// limits completion date to a date, sets estimate hours to two decimals and caches the
		/// complete status.
		/// </summary>
		protected override void Initialize() 
        {
            base.Initialize();
            DisposeOnClose = true;

			// make taskstatus field required
            DetailViews[0]["taskstatusid"].MakeFieldRequired();

            // configure datetime parts to make sure that user does not select time
            ((IDetailItemDateTime)DetailViews[0]["completiondate"]).Parts = ItemDateTimeParts.Date;

            ((IDetailItemNumeric)DetailViews[0]["estimatehours"]).DecimalPlaces = 2;

            _completeTaskStatus = taskstatus.GetTaskCompleteStatus();
		}

		/// <summary>
		/// Response fields are added before base.Load runs, so they already exist in the first
		/// detail view when the base loads the record.
		/// </summary>
		protected override void Load(Dictionary<string, object> options)
        {
			AddTaskResponses();
            base.Load(options);

            // These record fields are read-only on this form.
            DetailViews[0]["gptaskcode"].IsEnabled = false;
            DetailViews[0]["description"].IsEnabled = false;
            DetailViews[0]["equipmentid"].IsEnabled = false;
            DetailViews[0]["estimatehours"].IsEnabled = false;
            DetailViews[0]["gpsublocationid"].IsEnabled = false;

            // This gpsublocationid should remaind disabled for use without taskmaterial
            // but this will get overridden by Fieldaccess
            DetailViews[0]["gpsublocationid"].Validate = false;
            DetailViews[0]["gpsublocationid"].ErrorMessage = null;

            // The option defaults to false, so estimate hours stays visible unless the setup
            // option turns it on.
            if (SetupOptionLookup.GetSetupOptionValue("HideTaskEstimateHours", false))
            {
                DetailViews[0]["estimatehours"].IsVisible = false;
                DetailViews[0]["estimatehours"].IsEnabled = false;
            }

			// The subtask view is shown only when the task has at least one subtask; if no subtask
			// view is configured, nothing changes.
			var subtasks = AssociatedViews.FirstOrDefault (v => v.EntityName == "subtask");
			if (subtasks != null)
				subtasks.IsVisible = task.GetSubTasks (Entity.Id).Any ();

            AddImageAndLink();

            // Display Visual Inspection Images for the Adhoc CallType
            // when calls are created from SP2Mobile
            servicecall sc = DynamicEntity.LoadByPK<servicecall>("servicecall", Entity.servicecallid.Id);
            // The call type stays null when the service call has no call type, and a null call
            // type hides the Adhoc annotation view below.
            calltype callType = sc.calltypeid == null ? null : DynamicEntity.LoadByPK<calltype>("calltype", sc.calltypeid.Id);
            // The Adhoc annotation view stays visible only when the setup option holds exactly the
            // string "True" and the call type is named "INB"; any other value, or a missing call
            // type, hides it.
            if (!(SetupOptionLookup.GetSetupOptionValue("IsVisualInspectionRegistered", string.Empty) == "True") ||
                callType == null || !(callType.name == "INB"))
            {
                // When no annotation view has an "Adhoc" entry, the index check below skips the
                // hide.
                var annotationIndex = AssociatedViews.IndexOf(AssociatedViews.FirstOrDefault(av => av.EntityName == "annotation" && av.AllowedViews.ContainsKey("Adhoc")));
                if (annotationIndex >= 0)
                    AssociatedViews[annotationIndex].IsVisible = false;
            }

            // increase number of lines in Description fields
            ((IDetailItemTextBox)DetailViews[0]["description"]).NumberOfLines = 3;

            // Remove Task Materials List if setting does not allow it
            if(!SetupOptionLookup.GetSetupOptionValue("UseTaskMaterials", false))
            {
                // UseTaskMaterials defaults to false, so the task material list is hidden unless
                // the option is enabled.
                var taskMaterials = AssociatedViews.FirstOrDefault(v => v.EntityName == "taskmaterial");
                if (taskMaterials != null)
                    taskMaterials.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs only when the task has a priority image annotation with a supported MIME type. The
        /// link is inserted at the end first and the image after it, so the link sits above the
        /// image.
        /// </summary>
        private void AddImageAndLink()
        {
			var imageAnnotation = annotation.GetPriorityImage(Entity.Id);
            if (imageAnnotation != null && MarkupViewUtils.IsSupportedMimeType(imageAnnotation.mimetype))
            {
                DetailViewItemStyle imageStyle;
                var imageItem = CreateItemImage(imageAnnotation, out imageStyle);

                AddLinkToMarkup();

                // The image field is refreshed whenever the cache finishes loading an image. The
                // handler is removed in OnFormClosed, or by the handler itself once the view has
                // no data source.
                DataImageCache.Instance.ImageLoaded += DataImageCache_ImageLoaded;
                DetailViews[0].InsertItem(DetailViews[0].Count, imageItem, imageStyle);
                imageItem.Refresh();
            }
        }

        /// <summary>
        /// Adds a link that opens the markup editor for this task's annotation. When the editor
        /// returns, the cached image is discarded, the image field is refreshed, and the selected
        /// view is moved forward and back, so the same view index ends up selected.
        /// </summary>
        private void AddLinkToMarkup()
        {
            var attLink = DetailViews[0].CreateItem<IDetailItemLink>();
            attLink.Name = "@@@dataimage_entityimagelink";
            attLink.Value = "Markup Image";
            attLink.Handler = new SimpleLinkItemHandler()
            {
                ClickCallback = (a, b) =>
                {
                    MarkupForm.Show(annotation.GetByObjectId(Entity.id), response =>
                    {
                        // The cache is cleared so that the refresh below reloads the edited image
                        // rather than reusing the cached copy.
                        DataImageCache.Clear();
                        ((IDetailItemImage)DetailViews[0]["%dataimage_entityimage"]).Refresh();
                        Form.SelectedViewIndex++;
                        Form.SelectedViewIndex--;
                    });
                }
            };
            var attLinkStyle = new DetailViewItemStyle();
            attLinkStyle.LabelPosition = LabelPosition.Hidden;
            DetailViews[0].InsertItem(DetailViews[0].Count, attLink, attLinkStyle);
        }

        /// <summary>
        /// Refreshes the image field on any loaded image, whichever image it was. Once the first
        /// detail view has lost its data source, the handler unsubscribes itself instead.
        /// </summary>
        void DataImageCache_ImageLoaded(object sender, IDataImageCacheItem image)
        {
            if (DetailViews[0].DataSource == null)
            {
                DataImageCache.Instance.ImageLoaded -= DataImageCache_ImageLoaded;
                return;
            }
            (DetailViews[0]["%dataimage_entityimage"] as IDetailItemImage).Refresh();
        }

        /// <summary>
        /// The same query string, naming the annotation entity, its documentbody field and the
        /// annotation's id, is set on both the item and its style.
        /// </summary>
        private IDetailItemImage CreateItemImage(annotation annoEntity, out DetailViewItemStyle style)
        {
            var imageItem = DetailViews[0].CreateItem<IDetailItemImage>();
            imageItem.ImageQuery = "annotation;documentbody;id;" + annoEntity.id.ToString();
            imageItem.Name = "%dataimage_entityimage";
            style = new DetailViewItemStyle();
            style.ImageQuery = "annotation;documentbody;id;" + annoEntity.id.ToString();
            style.LabelPosition = LabelPosition.Hidden;

            return imageItem;
        }
		/// <summary>
		/// Builds one field per response, named by the response id as a string; SaveTaskResponse
		/// and the change handler find the fields by that name. The field kind comes from
		/// GetResponseType, and link fields are split further by responsetype. A field is required
		/// only when the response is marked required, has no answer yet, and its parent task is not
		/// skipped.
		/// </summary>
		private void AddTaskResponses()
		{
            DetailViewItemStyle style;
            // If no "Normal" style is registered, TryGetValue leaves the style at its default and
            // the fields are added with that.
            ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out style);

            var f = new Fetch("taskresponse");
            f.Entity.AddAttributes();

            f.Entity.Filter.Where ("taskid", Entity.Id);
            // Ordering by linenumber sets the order in which the fields appear and the order in
            // which they are saved.
            _taskresponses = DynamicRepository.ExecuteFetch<taskresponse> (f, true).OrderBy (tr => tr.linenumber).ToList ();

            foreach (var tr in _taskresponses)
            {
                var type = tr.GetResponseType();
                // A list response holds a string; clicking it opens a lookup limited to the
                // response's own response list.
                if (type == typeof(IDetailItemLink) && tr.responsetype == (int)ResponseType.List)
                {
                    var value = (string)tr.GetResponseValue();
                    var listLink = (IDetailItemLink)DetailViews[0].AddItem(type, Convert.ToString(tr.id), tr.responselabel ?? string.Empty, !tr.isrequired, value, style);
                    var response = tr;
                    listLink.IsEnabled = true;
                    listLink.Validate = true;
                    // A whitespace-only answer counts as unanswered.
                    if (tr.isrequired && string.IsNullOrWhiteSpace(value) && !tr.IsParentTaskSkipped(tr))
                        listLink.MakeFieldRequired();
                    else
                        listLink.MakeFieldNotRequired();
                    listLink.Handler = new WsSimpleLinkItemHandler
					{
						ClickCallback = (arg, arg1) => ResponseListCallBack (response.gpresponselistid, listLink)
                    };
                }
                else if (type == typeof(IDetailItemLink) && tr.responsetype == (int)ResponseType.YesNo)
                {
                    var value = (YesNoEnum?)tr.GetResponseValue();
                    var label = tr.responselabel ?? string.Empty;
                    // Append a '*' to question if the answer can control the visability of the remaining responses
                    label = tr.canskip ? label + "*" :  label;
                    var listLink = (IDetailItemLink)DetailViews[0].AddItem(type, Convert.ToString(tr.id), label, !tr.isrequired, value, style);
                    listLink.IsEnabled = true;
                    listLink.Validate = true;
                    if (tr.isrequired && value == null && !tr.IsParentTaskSkipped(tr))
                        listLink.MakeFieldRequired();
                    else
                        listLink.MakeFieldNotRequired();
                    listLink.Handler = new WsSimpleLinkItemHandler
                    {
                        ClickCallback = (arg, arg1) => YesNoCallBack(listLink)
                    };
                }
                else if (type == typeof(IDetailItemLink))
                {
                    var value = (RepairTaskCodeEnum?)tr.GetResponseValue();
                    var listLink = (IDetailItemLink)DetailViews[0].AddItem(type, Convert.ToString(tr.id), tr.responselabel ?? string.Empty, !tr.isrequired, value, style);
                    listLink.IsEnabled = true;
                    listLink.Validate = true;
                    if (tr.isrequired && value == null && !tr.IsParentTaskSkipped(tr))
                        listLink.MakeFieldRequired();
                    else
                        listLink.MakeFieldNotRequired();
                    listLink.Handler = new WsSimpleLinkItemHandler
                    {
                        ClickCallback = (arg, arg1) => RepairTaskCodeCallBack(listLink)
                    };
                }
                else if (type == typeof(int))
                {
                    int? value = (int?)tr.GetResponseValue();
                    var numeric = (IDetailItemNumeric)DetailViews[0].AddItem(type, Convert.ToString(tr.id), tr.responselabel ?? string.Empty, true, value, style);
                    numeric.IsEnabled = true;
                    numeric.Validate = false;
                    numeric.Increment = 1;
                    numeric.UpDownVisible = true;
                    // The range is made symmetric around zero; for example, a Maximum of 100
                    // allows values from -100 to 100.
                    numeric.Minimum = numeric.Maximum * -1;
                    numeric.Value = value;
                    // Validation is switched on only when the field ends up required, so optional
                    // numbers are not checked.
                    if (tr.isrequired && value == null && !tr.IsParentTaskSkipped(tr))
                    {
                        numeric.MakeFieldRequired();
                        numeric.Validate = true;
                    }
                    else
                        numeric.MakeFieldNotRequired();
                }
                else if (type == typeof(decimal))
                {
                    var value = (decimal?)tr.GetResponseValue();
                    var decimalNum = (IDetailItemNumeric)DetailViews[0].AddItem(type, Convert.ToString(tr.id), tr.responselabel ?? string.Empty, true, value, style);
                    decimalNum.IsEnabled = true;
                    decimalNum.Validate = false;
                    // Steps by a quarter and keeps up to five decimal places, with the same
                    // symmetric range as integer responses.
                    decimalNum.Increment = 0.25M;
                    decimalNum.UpDownVisible = true;
                    decimalNum.DecimalPlaces = 5;
                    decimalNum.Minimum = decimalNum.Maximum * -1;
                    decimalNum.Value = value;
                    if (tr.isrequired && value == null && !tr.IsParentTaskSkipped(tr))
                    {
                        decimalNum.MakeFieldRequired();
                        decimalNum.Validate = true;
                    }
                    else
                        decimalNum.MakeFieldNotRequired();
                }
                else if (type == typeof(string))
                {
                    var value = (string)tr.GetResponseValue();
                    DetailViewItemStyle hintStyle;
                    // Text responses use the "MultiLine" style instead of "Normal", again falling
                    // back to the default if it is missing.
                    ControllerFactory.Instance.DetailStyles.TryGetValue("MultiLine", out hintStyle);
                    var stringResponse = (IDetailItemTextBox)DetailViews[0].AddItem(type, Convert.ToString(tr.Id), tr.responselabel ?? string.Empty, !tr.isrequired, value, hintStyle);
                    stringResponse.IsEnabled = true;
                    stringResponse.Validate = true;
                    stringResponse.NumberOfLines = 3;

                    // A length limit from the taskresponse metadata applies only to the String
                    // response type; other types shown as text get no MaxLength.
                    if (tr.responsetype == (int)ResponseType.String)
                    {
                        var max = Convert.ToInt16(Metadata.Entities["taskresponse"].FindProperty("stringresponse").Maximum);
                        stringResponse.MaxLength = max;
                    }

                    if (tr.isrequired && string.IsNullOrWhiteSpace(value) && !tr.IsParentTaskSkipped(tr))
                        stringResponse.MakeFieldRequired();
                    else
                        stringResponse.MakeFieldNotRequired();
                }
                else if (type == typeof(DateTime))
                {
                    var value = (DateTime?)tr.GetResponseValue();
                    // Dates up to the end of 1 January 1900 are treated as empty; for example, a
                    // stored 1900-01-01 00:00 is shown blank.
                    if (value != null && value <= new DateTime(1900, 1, 1, 23, 59, 59))
                        value = null;

                    var dateTimeResponse = (IDetailItemDateTime)DetailViews[0].AddItem(type, Convert.ToString(tr.id), tr.responselabel ?? string.Empty, true, value, style);
                    dateTimeResponse.IsEnabled = true;
                    dateTimeResponse.Validate = false;
                    dateTimeResponse.Parts = ItemDateTimeParts.Date;
                    dateTimeResponse.Validate = false;
                    if (tr.isrequired)
                    {
                        // For the required check, any date before 1901 also counts as missing. For
                        // example, 1900-06-01 passes the blanking above and is shown, but it still
                        // makes the field required.
                        if (dateTimeResponse.Value == null || (DateTime)dateTimeResponse.Value < new DateTime(1901, 1, 1, 0, 0, 0))
                        {
                            if (!tr.IsParentTaskSkipped(tr))
                            {
                                dateTimeResponse.MakeFieldRequired();
                                dateTimeResponse.Validate = true;
                                // Leaving the loop iteration here skips the MakeFieldNotRequired
                                // below, so every other path ends with the field not required.
                                continue;
                            }
                        }
                    }
                    dateTimeResponse.MakeFieldNotRequired();
                }
            }
        }

        /// <summary>
        /// The chosen position is cast directly to YesNoEnum, so the list order must match the
        /// enum's numeric values. A negative position leaves the current answer unchanged.
        /// </summary>
        void YesNoCallBack(IDetailItemLink listItem)
        {
            var listView = new YesNoEnumList(YesNoEnum.None.ToDictionary());
            listView.Show(listItem.Label, (int pos) =>
            {
                if (pos >= 0)
                    listItem.Value = (YesNoEnum)pos;
            });
        }

        /// <summary>
        /// Works like YesNoCallBack, but for RepairTaskCodeEnum.
        /// </summary>
        void RepairTaskCodeCallBack(IDetailItemLink listItem)
        {
            var listView = new RepairTaskCodeEnumList(RepairTaskCodeEnum.None.ToDictionary());
            listView.Show(listItem.Label, (int pos) =>
            {
                if (pos >= 0)
                    listItem.Value = (RepairTaskCodeEnum)pos;
            });
		}

		/// <summary>
		/// Copies each field's current value into its response and saves each response record one
		/// at a time. TrySave and Save call this before the base save, and the status handler calls
		/// it before CompleteTask.
		/// </summary>
		private void SaveTaskResponse()
		{
			foreach (var tr in _taskresponses)
			{
				tr.SaveResponseValue (DetailViews [0] [Convert.ToString (tr.id)].Value);
                tr.Save();
			}
		}
		
		/// <summary>
		/// Opens a lookup of the values belonging to the given response list and writes the picked
		/// value into the field.
		/// </summary>
		private void ResponseListCallBack(object responseListId, IDetailItem iDetailItem)
		{
			var list = new TaskResponseListValueList (Convert.ToString (responseListId));
			list.Initialize ("taskresponselistvalue");

			var view = (IFilterListView)Form.CreateView (typeof(IFilterListView), "taskresponselistvalue", "taskresponselistvalue");
			list.SetView (MobileCrm.UI.ViewMode.Lookup, view);

			list.Show (iDetailItem.Label, value => {
				iDetailItem.Value = value;
			});
		}

        /// <summary>
        /// The Previous and Next commands are set only while the first view is selected; any other
        /// view keeps whatever commands it has.
        /// </summary>
        protected override void OnSelectedViewChanged()
        {
            base.OnSelectedViewChanged();

            const int index = 0;

            if (Form.SelectedViewIndex != index)
                return;

            // manual assigment is needed because design mode does not support assigning resources text
            Form.SecondaryCommand = CommandFactory.Create(this, Localization.Get("Buttons.Previous"), p => p.NavigateToTask(TaskForm.PREVIOUS_TASK));
            Form.PrimaryCommand = CommandFactory.Create(this, Localization.Get("Buttons.Next"), n => n.NavigateToTask(TaskForm.NEXT_TASK));
        }

        /// <summary>
        /// The task is reloaded from storage before saving, so a null result tells OnSuccessfulSave
        /// that the record did not exist before this save.
        /// </summary>
        void NavigateToTask(string direction)
        {
            var currentTask = DynamicEntity.LoadByPK<task>("task", Entity.id);

            TrySave(true, () =>
            {
                OnSuccessfulSave(direction, currentTask);
            });
            
        }

        /// <summary>
        /// Finds the neighbouring task: same service call, matching sublocation, equipment and task
        /// list, record level 4, and a hierarchy or line number beyond the current one in the given
        /// direction. A new record, or a chain with no further task, is saved and closed instead.
        /// </summary>
        void OnSuccessfulSave(string direction, task currentTask)
        {
            // case for adding new entity
            if (currentTask == null)
            {
                SaveAndClose(false);
                return;
            }

            var fetch = new Fetch("task");
            fetch.Entity.AddAttributes();

            fetch.Entity.Filter.Where("gpservicecallid", currentTask.gpservicecallid);
            fetch.Entity.Filter.WhereIsNull("gpsublocationid", currentTask.gpsublocationid);
            fetch.Entity.Filter.WhereIsNull("gpequipmentid", currentTask.gpequipmentid);
            fetch.Entity.Filter.WhereIsNull("gptasklistid", currentTask.gptasklistid);
            fetch.Entity.Filter.Where("recordlevel", "eq", 4);

            // Tasks with a hierarchy value are compared by hierarchy; tasks without one are
            // compared by task line number.
            if (currentTask.taskhierarchy != null)
            {
                fetch.Entity.Filter.Where("taskhierarchy", direction, currentTask.taskhierarchy);

                // If a taskresponse is marked as a controlling factor for the remaining tasks in the hierarchy (canskip is true),
                // then we need to exclude any of the child tasks if that ResponseType value is marked as No.
                if (_taskresponses.Any(tr => tr.canskip && tr.responsetype == (int)ResponseType.YesNo))
                {
                    // Only the first canskip YesNo response is consulted, and its item value is read
                    // from the form rather than the saved record, so an unsaved No still prunes
                    // the child tasks.
                    var yesNoOptional = (YesNoEnum?)DetailViews[0][Convert.ToString(_taskresponses.First(tr => tr.canskip && tr.responsetype == (int)ResponseType.YesNo).id)].Value;
                    // A No answer drops the current task's descendants; for example, with
                    // hierarchy "1.2", a task "1.2.1" matches the pattern and is skipped.
                    if (yesNoOptional == YesNoEnum.No)
                        fetch.Entity.Filter.Where("taskhierarchy", "not-like", currentTask.taskhierarchy + "%");
                }
            }
            else
                fetch.Entity.Filter.Where("gptasklinenumber", direction, currentTask.gptasklinenumber);

            // Sorted by grouping fields first, then line number and hierarchy, so the first and
            // last rows are the candidates for Next and Previous.
            fetch.Entity.OrderBy("gpservicecallid", false);
            fetch.Entity.OrderBy("gpsublocationid", false);
            fetch.Entity.OrderBy("gpequipmentid", false);
            fetch.Entity.OrderBy("gptasklistid", false);
            fetch.Entity.OrderBy("gptasklinenumber", false);
            fetch.Entity.OrderBy("taskhierarchy", false);
            fetch.Entity.OrderBy("recordlevel", false);

            // Next takes the first row of the result and Previous takes the last.
            var nextTask = direction == TaskForm.NEXT_TASK
                ? DynamicRepository.ExecuteFetch<task>(fetch, false).FirstOrDefault()
                : DynamicRepository.ExecuteFetch<task>(fetch, false).LastOrDefault();

            if (nextTask != null)
                NavigateToTask(nextTask);
            else
                SaveAndClose(false);
        }

        /// <summary>
        /// Opens the found task in a fresh form that shares TaskList, selects its row, closes this
        /// form when one is open, and registers the new form before showing it.
        /// </summary>
        void NavigateToTask(task nextTask)
        {
            // Create taskform for nextTask
            var newTaskForm = (TaskForm)ControllerFactory.Instance.CreateEntityForm("task", false);
            newTaskForm.TaskList = this.TaskList;
            newTaskForm.TaskList.SelectEntity(nextTask);
            ((IWSListView)newTaskForm.TaskList.ListView).OnRowEntered();
            if (Form != null)
                Form.Close();
            MobileCrm.UI.FormManager.Instance.RegisterRunningEditor(newTaskForm, null);
            newTaskForm.ShowEditDialog(nextTask, null, null);
        }

        /// <summary>
        /// Returns without doing anything when the entity has no id or no complete status is known.
        /// If any required response is missing, it shows an alert and puts the previous status
        /// back; otherwise it sets the status and completion date, completes the subtasks, and
        /// saves and closes when asked to.
        /// </summary>
        void CompleteTask(bool close)
        {
            object taskId;
            var hasId = Entity.TryGetValue("id", out taskId);
            if (!hasId || _completeTaskStatus == null)
                return;

            var missingResponse = false;
            if (_taskresponses != null && _taskresponses.Count > 0)
            {
                // Only the first response's check is called, and it is given the task id, so one
                // call covers the whole task.
                if (_taskresponses[0].IsMissingRequiredTaskResponse((Guid)taskId))
                {
                    missingResponse = true;
                    Form.MessageBox(null, Localization.Get("Alert.MissingRequiredTaskResponse"), true, Localization.Get("Cmd.Ok"));
                }
            }
            if (!missingResponse)
            {
                // set completion date and task status
                var now = DateTime.Now;
                DetailViews[0]["taskstatusid"].Value = _completeTaskStatus;
                DetailViews[0]["completiondate"].Value = now;

                // Complete Task Status for subtask(s)
                CompleteSubtasks((Guid)taskId, now);

                if (close)
                    SaveAndClose(true);
            }
            else
            {
                // When called from the status handler, _lastTaskStatus still holds the status from
                // before this change, because it is updated only after CompleteTask returns.
                DetailViews[0]["taskstatusid"].Value = _lastTaskStatus;
            }
        }

        /// <summary>
        /// Each subtask gets the same status and timestamp as its parent and is saved right away,
        /// separately from the parent's own save.
        /// </summary>
        void CompleteSubtasks(Guid taskId, DateTime now)
        {
            var subtasks = MobileCrm.Model.task.GetSubTasks(taskId);
            // Complete Task Status for subtask(s)
            foreach (var subtask in subtasks)
            {
                subtask.taskstatusid = _completeTaskStatus;
                subtask.completiondate = now;
                subtask.Save();
            }

        }

        /// <summary>
        /// A change whose new value equals the old one is cancelled instead of being passed to the
        /// base.
        /// </summary>
        protected override void OnDetailViewItemChanging(DetailViewItemValidatingArgs e)
        {
            if (e.OldValue != e.NewValue)
                base.OnDetailViewItemChanging(e);
            else
                e.Cancel = true;
        }

        protected override void OnDetailViewItemChanged (IDetailItem item)
        {
            base.OnDetailViewItemChanged (item);

            // Null values and changes made while the form is still loading are ignored.
            if (item.Value == null || !IsLoaded)
                return;

            if (item.Name == "taskstatusid")
            {
                // Responses are saved first because the missing-response check in CompleteTask is
                // given only the task id; CompleteTask is called with false, so the form stays
                // open.
                if (item.Value.Equals(_completeTaskStatus) && Entity.IsDirty)
                {
                    SaveTaskResponse ();
                    CompleteTask (false);
                }
                else if (!item.Value.Equals(_completeTaskStatus) && Entity.IsDirty)
                    Entity.completiondate = null;

                // Recorded after CompleteTask has run, so a revert inside it still uses the status
                // from before this change.
                _lastTaskStatus = (IReference)item.Value;
            }
            else if (_taskresponses != null)
            {
                // If a taskresponse (canskip) is being set to No, then all the following responses
                // should not be required, else they are required.
                var respSkip = _taskresponses.FirstOrDefault (tr => tr.canskip == true
                                                                && tr.responsetype == (int)ResponseType.YesNo);
                // Only the first skip-controlling YesNo response is considered.
                if (respSkip != null && item.Name == Convert.ToString (respSkip.id))
                {
                    // A No makes every response optional, including the controlling question
                    // itself.
                    if (((YesNoEnum?)item.Value) == YesNoEnum.No)
                    {
                        foreach (var tr in _taskresponses)
                        {
                            DetailViews[0][Convert.ToString(tr.id)].MakeFieldNotRequired();
                        }
                    }
                    else
                    {
                        // Any other answer restores the required flag for responses that are
                        // marked required, still needed, and not under a skipped parent.
                        foreach (var tr in _taskresponses)
                        {
                            if (tr.isrequired && tr.isTaskResponseNeeded(tr) && !tr.IsParentTaskSkipped(tr))
                                DetailViews[0][Convert.ToString(tr.id)].MakeFieldRequired();
                            else
                                DetailViews[0][Convert.ToString(tr.id)].MakeFieldNotRequired();
                        }
                    }
                }
                // Entity.IsDirty is not been set when this method triggered by TaskResponse change,
                // setting the TaskForm IsDirty here instead.
                // This is the only way I could figure out to trigger the enabling/disabling of subtasks
                // after the AdvancedSave dialog is removed.
                if (_taskresponses.Any(tr => Convert.ToString(tr.id) == item.Name))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Both save paths write the responses before handing over to the base save.
        /// </summary>
        protected override void TrySave(bool willClose, Action continueWith)
        {
            SaveTaskResponse();
            base.TrySave(willClose, continueWith);
        }

        protected override void Save(Action continueWith)
        {
            SaveTaskResponse ();
            base.Save (continueWith);
		} 	

        /// <summary>
        /// Detaching here stops the shared image cache from calling into a closed form.
        /// </summary>
        protected override void OnFormClosed(object sender, EventArgs args)
        {
            DataImageCache.Instance.ImageLoaded -= DataImageCache_ImageLoaded;
            base.OnFormClosed(sender, args);
        }

		#endregion

    }
}
