/*
 * Lets the user request service-call history for the related service call or equipment. It deletes
 * the stored history for that location on the server and locally, creates a history request record
 * on the server, then fetches the resulting history rows into the local table and reloads the
 * list. ExcuteRequest drives this sequence. It runs SendDeleteRequest and then GetHistory on
 * background tasks and waits for each one, and GetHistory finishes by calling ReloadList. Progress
 * and errors go through the shared _progressForm, which exists only while ExcuteRequest runs.
 * Relationship.SourceProperty chooses between service-call and equipment filtering at every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
    public class ServiceCallHistoryList : DynamicEntityList
    {
        /// <summary>
        /// Set at the start of ExcuteRequest and disposed and nulled at its end; OnRequestErrored
        /// dereferences it, so errors can only be reported while a request is running.
        /// </summary>
        private IProgress _progressForm;

        protected override void SetupCommand()
        {
            // Only a secondary "Request History" command is offered; the primary command is
            // cleared.
            this.SecondaryCommand = CommandFactory.Create(this, "Request History", ExcuteRequest);
            this.Command = null;
        }

        private void ExcuteRequest(ServiceCallHistoryList serviceCallHistoryList)
        {
            var locationId = Guid.NewGuid();

            _progressForm = ListView.Form.ShowProgress(Localization.Get("servicecallhistory.synctitle"), false);
            var label = new[] { Localization.Get("servicecallhistory"), Localization.Get("servicecallhistory.syncstart") };
            _progressForm.Progress(label, 10);
            try
            {
                // Only the "servicecallid" and "equipmentid" relationships do any work; any other
                // source property skips the switch and the progress form is simply closed.
                switch (Relationship.SourceProperty)
                {
                    case "servicecallid":
                        var servicecall = DynamicEntity.LoadByPK<servicecall>("servicecall", Relationship.Target.Id);
                        // If the service call is not found locally, Guid.Empty is used as the
                        // location, so the delete and the fetch both filter on an empty location.
                        locationId = servicecall == null ? Guid.Empty : servicecall.locationid.Id;
                        // Wait blocks until the delete finishes, so old history is removed before
                        // the new request is created. The label is then set directly, so the next
                        // Progress call shows the sync-data text without depending on the
                        // continuation.
                        var t = Task.Factory.StartNew(() => SendDeleteRequest(locationId));
                        t.ContinueWith((obj) => label[1] = Localization.Get("servicecallhistory.syncdata"), TaskScheduler.FromCurrentSynchronizationContext());
                        t.Wait();

                        label[1] = Localization.Get("servicecallhistory.syncdata");
                        _progressForm.Progress(label, 25);
                        // GetHistory is also awaited, so Reload reads the rows ReloadList has just
                        // written to the local table.
                        Task.Factory.StartNew(() => GetHistory(label, locationId)).Wait();

                        Reload();

                        break;
                    // Same sequence as the service-call case, with the location taken from the
                    // equipment record.
                    case "equipmentid":
                        var equipment = DynamicEntity.LoadByPK<equipment>("equipment", Relationship.Target.Id);
                        locationId = equipment == null ? Guid.Empty : equipment.locationid.Id;
                        var t2 = Task.Factory.StartNew(() => SendDeleteRequest(locationId));
                        t2.ContinueWith((obj) => label[1] = Localization.Get("servicecallhistory.syncdata"), TaskScheduler.FromCurrentSynchronizationContext());
                        t2.Wait();

                        label[1] = Localization.Get("servicecallhistory.syncdata");
                        _progressForm.Progress(label, 25);
                        Task.Factory.StartNew(() => GetHistory(label, locationId)).Wait();

                        Reload();

                        break;
                }

             }
            catch (Exception ex)
            {
                // Exceptions raised inside the tasks reach this point through Wait. The message
                // becomes both the alert text and the second label line.
                OnRequestErrored(ex.Message, new[] { Localization.Get("servicecallhistory"), ex.Message });
            }

            

            // Runs after the try/catch, so the progress form is closed on both the success path
            // and the error path.
            _progressForm.Dispose();
            _progressForm = null;
        }

        private void GetHistory(string[] label, Guid locationId)
        {
            // A failed connect is reported through OnRequestErrored with the current label; a null
            // service ends GetHistory without creating the request or reloading.
            var service = CrmServiceFactory.Connect(Configuration.Instance.Settings, (a, b) =>
            {
                OnRequestErrored(a, label);
            });
            if (service == null)
                return;
            // The request record carries a lookup to the related service call or equipment, under
            // the field named by SourceProperty, and the current user as createdby.
            var requestHistory = new XrmEntity(servicecallhistory.EntityName);
            requestHistory.Add(Relationship.SourceProperty, CrmType.Lookup, Relationship.Target.Id);
            requestHistory.Add("createdby", GetCurrentUser());

            // The label array is shared with ExcuteRequest, so this text shows up in the next
            // Progress call that uses it, such as an error report.
            label[1] = Localization.Get("servicecallhistory.syncdevice");
            service.ExecuteRequest(service.BuildCreateRequest(requestHistory));
            ReloadList(locationId, service);
        }

        private void OnRequestErrored(string errorMessage, string[] label)
        {
            // Moves the bar to 100 and shows the message only if the run is not already aborted.
            // Setting Abort afterwards keeps later errors in the same run silent.
            _progressForm.Progress(label, 100);
            if (!_progressForm.Abort)
            {
                ListView.Form.SayText(errorMessage);
            }
            _progressForm.Abort = true;
        }
        private Guid GetCurrentUser()
        {
            // Asks for the systemuser matching the "eq-userid" operator; if no row comes back,
            // Guid.Empty is returned.
            var expr = new Fetch(systemuser.EntityName);
            expr.Entity.AddAttributes();
            expr.Entity.Filter.Where("id", "eq-userid");

            var systemUser = DynamicRepository.ExecuteFetch<systemuser>(expr).FirstOrDefault();
            return systemUser != null ? systemUser.Id : Guid.Empty;
        }

        private void ReloadList(Guid locationId, ICrmService service)
        {
            var syncFilter = new SyncFilter(Configuration.Instance);

            var fetch = syncFilter.GetFilter(servicecallhistory.EntityName).Clone();
            var repository = new servicecallhistory();

            fetch.Entity.AddAttributes();
            // Replacing Conditions drops any conditions the sync filter had. For service calls
            // only the location restricts the server fetch, so all history for that location is
            // downloaded.
            fetch.Entity.Filter.Conditions = new List<Condition>
            {
                new Condition
                {
                    Attribute = "locationid",
                    Operator = "eq",
                    Value = locationId
                }
            };

            if (Relationship.SourceProperty == "equipmentid")
            {
                fetch.Entity.Filter.Conditions.Add(new Condition
                {
                    Attribute = "equipmentid",
                    Operator = "eq",
                    Value = Relationship.Target.Id
                });
            }

            var history = service.ExecuteFetch(fetch, new FetchRequestParams());
            var pk = repository.Meta.PrimaryKeyName;
            // Each server record is written to the local table under its primary key through
            // CreateWriteRecord and Update.
            foreach (var item in history)
            {
                var key = item.GetKey(pk);
                Renvaren.Data.IWritableDataRecord wr = Database.Instance.OpenTableOnPrimaryKey(repository.Meta.Name, null).CreateWriteRecord(key);
                item.Read(wr, null);
                wr.Update();
            }
        }

        /// <summary>
        /// Finds the ids of locally stored history rows for the location and the related record. It
        /// sends one delete per row to the server in a single ExecuteMultiple call, then removes
        /// the same rows locally by SQL.
        /// </summary>
        private void SendDeleteRequest(Guid locationid)
        {
            var service = CrmServiceFactory.Connect(Configuration.Instance.Settings, (a, b) => OnRequestErrored(a, new[] { Localization.Get("servicecallhistory"), a }));
            if (service == null)
                return;

            var fetch = new Fetch(servicecallhistory.EntityName);
            fetch.Entity.AddAttribute("id", false);
            fetch.Entity.AddAttribute("locationid", false);
            fetch.Entity.Filter.Where("locationid", locationid);
            if (Relationship.SourceProperty == "equipmentid")
            {
                fetch.Entity.Filter.Where("equipmentid", Relationship.Target.Id);
            }
            else
            {
                fetch.Entity.Filter.Where("servicecallid", Relationship.Target.Id);
            }

            // Ids come from the local store, so only records already downloaded are deleted on the
            // server; when none match, no server call is made.
            var deleteList = DynamicRepository.ExecuteFetch(fetch).Select(dynamicEntity => service.BuildDeleteRequest(servicecallhistory.EntityName, dynamicEntity.Id)).ToList();
            if (deleteList.Any())
            {
                service.ExecuteMultiple(deleteList);
                switch (Relationship.SourceProperty)
                {
                    case "servicecallid":
                        // @0 and @1 are bound positionally to locationid and the target id.
                        Database.Instance.ExecuteNonQuery("DELETE FROM servicecallhistory WHERE locationid = @0 AND servicecallid = @1", locationid, Relationship.Target.Id);
                        break;
                    case "equipmentid":
                        Database.Instance.ExecuteNonQuery("DELETE FROM servicecallhistory WHERE locationid = @0 AND equipmentid = @1", locationid, Relationship.Target.Id);
                        break;
                    default:
                        break;
                }
            }
        }

    }
}
