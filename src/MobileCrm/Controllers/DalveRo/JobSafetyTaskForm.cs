/*
 * Edit form for one job safety task that adds an editor for each of the task's stored responses,
 * saves them together with the task, and steps to the next task. Load fetches the responses into
 * _jobSafetyTaskResponses and adds one detail item per response, named by the response id.
 * OnDetailViewItemChanged and SaveTaskResponse rely on that name to match items to responses. The
 * "Next" command saves and closes this task, then searches first within the same task list and
 * then in later lists for the same appointment and service call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
    public class JobSafetyTaskForm : DynamicEntityForm<jobsafetytask>
    {
        /// <summary>
        /// Null until Load runs; it holds the responses ordered by task line number.
        /// </summary>
        private List<jobsafetytaskresponse> _jobSafetyTaskResponses;

        #region Methods

        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);
            // Task code and description are shown but cannot be edited.
            DetailViews[0]["gptaskcode"].IsEnabled = false;
            DetailViews[0]["taskdescription"].IsEnabled = false;
            AddJobSafetyTaskResponses();
            PrimaryCommand = CommandFactory.Create(this, "Next", Localization.Get("Cmd.Next"), f => f.LoadNextTask());
            ((IDetailItemTextBox)DetailViews[0]["taskdescription"]).NumberOfLines = 3;
        }

        /// <summary>
        /// Items are added in task line order. Link-type responses get an item only when they are
        /// list lookups; other link-type responses get none, and SaveTaskResponse then skips them.
        /// Text responses take their maximum length from the "stringresponse" or "textresponse"
        /// metadata, depending on the response type.
        /// </summary>
        private void AddJobSafetyTaskResponses()
        {
            DetailViewItemStyle defStyle;
            ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out defStyle);

            var fetch = new Fetch(jobsafetytaskresponse.EntityName);
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("jobsafetytaskid", Entity.Id);
            _jobSafetyTaskResponses = DynamicRepository.ExecuteFetch<jobsafetytaskresponse>(fetch, true).OrderBy(tr => tr.gptasklinenumber).ToList();

            foreach (var tr in _jobSafetyTaskResponses.OrderBy(tr => tr.gptasklinenumber))
            {
                Type responeType = tr.GetResponseType();
                if (responeType == typeof (IDetailItemLink))
                {
                    if (tr.responsetype == ResponseDataType.TaskResponseLookUp)
                    {
                        var simpleLinkItem = (IDetailItemLink)DetailViews[0].AddItem(responeType, Convert.ToString(tr.id),
                                                                                     tr.responselabel ?? string.Empty,
                                                                                     true, tr.responsevalue, defStyle,
                                                                                     false);
                        simpleLinkItem.IsEnabled = true;
                        // Each item's click handler opens the value list belonging to its own
                        // response, because the foreach variable is fresh on every iteration.
                        simpleLinkItem.Handler = new WsSimpleLinkItemHandler
                                                     {
                                                         ClickCallback = (value, value1) =>
                                                         ResponseListCallBack(tr.responselistid, simpleLinkItem)
                                                     };
                    }
                }
                else if (responeType == typeof (string))
                {
                    DetailViewItemStyle defStyle1;
                    ControllerFactory.Instance.DetailStyles.TryGetValue("MultiLine", out defStyle1);

                    var textBox = (IDetailItemTextBox)DetailViews[0].AddItem(responeType, Convert.ToString(tr.id),
                     tr.responselabel ?? string.Empty,
                     true, tr.GetResponseValue(), defStyle1,
                     false);

                    textBox.NumberOfLines = 3;
                    textBox.MaxLength = tr.responsetype == ResponseDataType.TaskResponseString ? Convert.ToInt32(tr.Meta["stringresponse"].Maximum) : Convert.ToInt32(tr.Meta["textresponse"].Maximum);
                }
                else if (responeType == typeof (DateTime))
                {
                    var editDateTime = (IDetailItemDateTime)DetailViews[0].AddItem(responeType, Convert.ToString(tr.id), tr.responselabel ?? string.Empty,
                                                                                  true, tr.GetResponseValue(), defStyle,
                                                                                  false);
                    editDateTime.Parts = ItemDateTimeParts.DateOnly;
                }
            }
        }

        protected override void OnSelectedViewChanged()
        {
            base.OnSelectedViewChanged();
            // The Next command is rebuilt after a view switch so it stays the form's primary
            // command.
            Form.PrimaryCommand = CommandFactory.Create(this, "Next", Localization.Get("Cmd.Next"), f => f.LoadNextTask());
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);
            // Only edits to response items stamp the completion date; changes to the task's own
            // fields do not.
            if (item != null && _jobSafetyTaskResponses != null &&
                _jobSafetyTaskResponses.Any(tr => Convert.ToString(tr.id) == item.Name))
            {
                Entity["completiondate"] = DateTime.Now;
            }
        }

        protected override void Save(Action continueWith)
        {
            // Responses are written before the task itself is saved.
            SaveTaskResponse();
            base.Save(continueWith);
        }

        private void SaveTaskResponse()
        {
            foreach (var taskresponse in _jobSafetyTaskResponses)
            {
                // Items are looked up by the response id used as the item name when they were
                // added.
                var responseItem = DetailViews[0][Convert.ToString(taskresponse.id)];
                if (responseItem == null)
                    continue;
                taskresponse.SaveResponseValue(responseItem.Value);
                taskresponse.Save();
            }
        }

        private void ResponseListCallBack(object responseListId, IDetailItem iDetailItem)
        {
            // The list is filtered by the response list id. The chosen value is written into the
            // item, and that edit then stamps the completion date through OnDetailViewItemChanged.
            var taskResponseListView = new TaskResponseListValueList(Convert.ToString(responseListId));
            taskResponseListView.Initialize(taskresponselistvalue.EntityName);
            var view =
                (IFilterListView)
                Form.CreateView(typeof (IFilterListView), taskresponselistvalue.EntityName, taskresponselistvalue.EntityName);
            taskResponseListView.SetView(ViewMode.Lookup, view);
            taskResponseListView.Show(iDetailItem.Label, value => iDetailItem.Value = value);
        }

        private void LoadNextTask()
        {
            // The task is read from storage before SaveAndClose, so the search below uses the
            // stored list, line, code and appointment values.
            var id = DynamicEntity.LoadByPK<jobsafetytask>(jobsafetytask.EntityName, Entity.Id);
            SaveAndClose(true);
            if (id != null)
            {
                //next task in this job task
                var fetch = new Fetch(jobsafetytask.EntityName);
                fetch.Entity.AddAttributes();
                fetch.Entity.Filter.Where("tasklistid", id.tasklistid);
                // First search: the same task list, a higher line number and a different task
                // code, for the same appointment and service call; the lowest line wins.
                fetch.Entity.Filter.Where("gptasklinenumber", "gt", id.gptasklinenumber);
                fetch.Entity.Filter.Where("gptaskcode", "ne", id.gptaskcode);
                fetch.Entity.Filter.Where("gpappointmentid", id.gpappointmentid);
                fetch.Entity.Filter.Where("gpservicecallid", id.gpservicecallid);
                var jobSafetyTask = DynamicRepository.ExecuteFetch<jobsafetytask>(fetch, false).OrderBy(x=>x.tasklistid).ThenBy(x => x.gptasklinenumber).FirstOrDefault();

                //next job task
                if (jobSafetyTask == null)
                {
                    fetch.Entity.Filter.Conditions.Clear();
                    fetch.Entity.Filter.Where("tasklistid", "gt", id.tasklistid);
                    fetch.Entity.Filter.Where("gptasklinenumber", "gt", 0);
                    fetch.Entity.Filter.Where("gpappointmentid", id.gpappointmentid);
                    fetch.Entity.Filter.Where("gpservicecallid", id.gpservicecallid);
                    jobSafetyTask = DynamicRepository.ExecuteFetch<jobsafetytask>(fetch, false).OrderBy(x => x.tasklistid).ThenBy(x => x.gptasklinenumber).FirstOrDefault();
                }

                if (jobSafetyTask != null)
                {
                    BaseEntityForm form;
                    // A cached task form is closed before the next task opens, so a fresh form is
                    // shown under the same relationship.
                    if (FormManager.Instance.TryGetCachedForm(jobsafetytask.EntityName, false, out form))
                        FormManager.Instance.CloseForm(true, form);

                    FormManager.Instance.ShowEditDialog(jobSafetyTask, Relationship);
                }
            }

        }
        #endregion
    }
}
