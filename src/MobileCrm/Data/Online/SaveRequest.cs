/*
 * Saves a record, and recursively its child collections, to the CRM service as a queued request,
 * and reports the outcome through Callback and an awaitable task. Execute calls SendEntity, which
 * sends the record and then each child collection through SendCollection. SendCollection groups
 * records into ExecuteMultiple batches where CanBatchExecuteEntity allows and sends the rest one
 * at a time. Completed closes the wait window, raises the modified event, calls back and settles
 * the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.DynamicsCrm;

namespace MobileCrm.Data.Online
{
    public class SaveRequest : IOnlineRequest
    {
        private volatile bool m_cancel;
        private TaskCompletionSource<object> _taskCompletionSource;
        /// <summary>
        /// Execute sets this only after a successful send, so Completed raises
        /// DynamicEntity.OnModified only for records that were saved.
        /// </summary>
        protected EntityOperation? m_operation;

        public IReference Entity { get; set; }

        public bool InProgress { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Stays null until a record in a child collection fails. Both the one-at-a-time path and
        /// the batched path add entries.
        /// </summary>
        public List<KeyValuePair<Guid, Exception>> Exceptions { get; private set; }

        public bool Cancel
        {
            get { return m_cancel; }
            set { m_cancel = value; }
        }

        public Action<object> Callback { get; set; }

        public string CallbackName
        {
            get { return LoadRequest.GetCallbackName(Callback); }
        }

        public Action ContinueWith { get; set; }

        /// <summary>
        /// Completed runs with Callback already cleared, so disposing closes the wait window and
        /// cancels the awaited task without calling back. If Exception is set, the task faults
        /// instead.
        /// </summary>
        public virtual void Dispose()
        {
            Cancel = true;
            Callback = null;
            Completed();
        }

        public virtual void Completed()
        {
            if (WaitWindow != null)
            {
                WaitWindow.Dispose();
                WaitWindow = null;
            }

            if (m_operation.HasValue)
                DynamicEntity.OnModified(Entity, m_operation.Value);

            var callback = Callback;
            if (callback != null)
                callback(this);

            CompleteTask();
        }


        /// <summary>
        /// The task completes only when Completed runs. It faults with Exception, is cancelled when
        /// Cancel is set, and otherwise succeeds.
        /// </summary>
        public async Task ExecuteAsync(bool online)
        {
            _taskCompletionSource = new TaskCompletionSource<object>();
            OnlineRepository.AddRequest(this, online);
            await _taskCompletionSource.Task;
        }

        protected void CompleteTask()
        {
            if (_taskCompletionSource != null)
            {
                if(Exception != null)
                    _taskCompletionSource.SetException(Exception);
                else if(Cancel)
                    _taskCompletionSource.SetCanceled();
                else
                    _taskCompletionSource.SetResult(null);

                // Clearing the source makes any later Completed call leave the task alone.
                _taskCompletionSource = null;
            }
        }

        public IDisposable WaitWindow { get; set; }

        public virtual void Execute(ICrmService service)
        {
            var entity = (DynamicEntity)Entity;
            // IsNew is read before sending because SendEntity clears it on its main path, which
            // would otherwise make the operation Updated.
            bool isNew = entity.IsNew;
            SendEntity(service, entity, true);
            m_operation = isNew ? EntityOperation.Created : EntityOperation.Updated;
        }

        private object BuildSendRequest(ICrmService service, DynamicEntity record)
        {
            ICrmWritableEntity writabed = ICrmServiceHelper.CreateWritableEntity(service, record);
            object request = null;
            if (record.IsNew)
                request = service.BuildCreateRequest(writabed);
            else
            {
                // An existing record whose writable form has one field or fewer has nothing to
                // update. Null is returned, callers skip it, and SendCollection marks it clean.
                if (writabed.Count <= 1) return null;

                // The modifiedon value seen at load time is passed to the update as its loaded
                // version.
                if (record.LoadedModifiedOn.HasValue)
                    writabed.SetLoadedVersion("modifiedon", record.LoadedModifiedOn);

                request = service.BuildUpdateRequest(writabed);
            }
            SetRequestExtendedStatus(service, record, request);
            return request;
        }

        private void SendEntityInternal(ICrmService service, DynamicEntity record)
        {
            object request = BuildSendRequest(service, record);
            if (request != null)
                service.ExecuteRequest(request);
        }

        protected void SetRequestExtendedStatus(ICrmService service, DynamicEntity record, object request)
        {
            // Only services implementing ICrmService2 receive the tracking and extended status
            // flags; other services get the request unchanged.
            var service2 = service as ICrmService2;
            if (service2 != null)
                service2.SetExtendedStatusInfo(request, record.IsTracked, record.IsNewForServer.GetValueOrDefault(),
                    record.ExtendedStatusInfo);
        }

        protected void SendEntity(ICrmService service, DynamicEntity entity, bool recursive)
        {
            // On CrmService2011, a business process flow instance goes through its own update call
            // and returns early. Its children and the status and owner steps below are not sent.
            if (entity.EntityName == "businessprocessflowinstance")
            {
                var service2011 = service as CrmService2011;
                if (service2011 != null)
                {
                    var writable = ICrmServiceHelper.CreateWritableEntity(service, entity);
                    service2011.UpdateBusinessProcessFlowInstace(writable, entity.ExtendedStatusInfo, entity.IsNew);
                    entity.ExtendedStatusInfo = null;
                    entity.MarkLoaded();
                    return;
                }
            }

            SendEntityInternal(service, entity);

            try
            {
                var list = entity.ChildrenCollections;
                bool totalChanged = false;
                if (list != null && recursive)
                {
                    foreach (var collEntity in list.Values)
                    {
                        var collEntityName = collEntity.EntityName;
                        // If an online record's opportunityproduct, quotedetail, salesorderdetail
                        // or invoicedetail collection has a Deleted list, totalChanged is set. The
                        // parent's totalamount and estimatedamount are then sent again, and any
                        // failure of that extra update is ignored.
                        if (entity.IsOnline && collEntity.Deleted != null)
                        {
                            if (collEntityName == "opportunityproduct" || collEntityName == "quotedetail" ||
                                collEntityName == "salesorderdetail" || collEntityName == "invoicedetail")
                                totalChanged = true;
                        }
                        SendCollection(service, collEntity, collEntity.Deleted, recursive);
                        // A collection is marked clean only after SendCollection returns without
                        // throwing.
                        collEntity.IsDirty = false;
                    }
                }

                if (totalChanged)
                {
                    try
                    {
                        var update = service.CreateWritableEntity(entity.EntityName);
                        update.Add(entity.Meta.PrimaryKeyName, CrmType.UniqueIdentifier, entity.Id);
                        object val;
                        if (entity.TryGetValue("totalamount", out val))
                            update.Add("totalamount", CrmType.Money, val);
                        if (entity.TryGetValue("estimatedamount", out val))
                            update.Add("estimatedamount", CrmType.Money, val);

                        ICrmServiceHelper.Update(service, update);
                    }
                    catch
                    {
                    }
                }

                // Servers with ServerVersion below 1000 get status and owner changes as separate
                // ChangeStatus and ChangeOwner calls after the main save.
                if (service.ServerVersion < 1000)
                {
                    var props = entity.Repository.Properties;

                    int iState = -1;
                    var mf = entity.Meta.StatusField;
                    if (mf != null)
                        iState = props.IndexOf(mf.Name);
                    if (iState >= 0 && entity.IsPropertyChanged(iState))
                        ICrmServiceHelper.ChangeStatus(service, entity.EntityName, entity.Id,
                            (int)entity.GetPropertyValue(iState, false), entity.ExtendedStatusInfo);
                    iState = props.IndexOf("ownerid");
                    if (iState >= 0 && entity.IsPropertyChanged(iState))
                    {
                        var owner = (IReference)entity.GetPropertyValue(iState, false);
                        ICrmServiceHelper.ChangeOwner(service, entity.EntityName, entity.Id, owner.Id, owner.EntityName);
                    }
                }
            }
            finally
            {
                // Once the record itself has been sent, IsNew and IsLoaded are set even if the
                // children or the status step fail. MarkLoaded runs only when everything succeeds.
                entity.IsNew = false;
                entity.IsLoaded = true;
            }

            entity.MarkLoaded();
        }

        protected void SendCollection(ICrmService service, System.Collections.IList list, System.Collections.IList deleteList, bool recursive)
        {
            List<object> requestList = new List<object>();
            List<int> dirtyIdxs = new List<int>();
            // Batched deletions are tagged in dirtyIdxs with bit 30, so one index list can point
            // into either list. For example, deleteList index 3 is stored as 1073741827 and masked
            // back to 3. This only works while indexes stay below 1 << 30.
            const int HiBit = 1 << 30;

            for (int i = 0; i < list.Count; i++)
            {
                var record = (DynamicEntity)list[i];
                if (record.IsDirty)
                {
                    // Records that cannot be batched are sent at once. A failure is recorded
                    // against the record id and rethrown, which stops the rest of the collection,
                    // batches included.
                    if (CanBatchExecuteEntity(service, record))
                    {
                        var request = BuildSendRequest(service, record);
                        if (request == null)
                            record.IsDirty = false;
                        else
                        {
                            requestList.Add(request);
                            dirtyIdxs.Add(i);
                        }
                    }
                    else
                    {
                        try
                        {
                            SendEntity(service, record, recursive);
                        }
                        catch (Exception e)
                        {
                            Exceptions = Exceptions ?? new List<KeyValuePair<Guid, Exception>>();
                            Exceptions.Add(new KeyValuePair<Guid, Exception>(record.Id, e));
                            throw;
                        }
                    }
                }
            }

            if (deleteList != null)
            {
                // Deletions run from the last index down. Each RemoveAt, whether immediate or
                // after a batched success, therefore leaves the lower indexes still waiting in
                // dirtyIdxs valid.
                for (int i = deleteList.Count - 1; i >= 0; i--)
                {
                    var record = (DynamicEntity)deleteList[i];
                    var request = service.BuildDeleteRequest(record.EntityName, record.Id);
                    SetRequestExtendedStatus(service, record, request);
                    if (service.CanExecuteMultiple)
                    {
                        requestList.Add(request);
                        dirtyIdxs.Add(HiBit | i);
                    }
                    else
                    {
                        service.ExecuteRequest(request);
                        deleteList.RemoveAt(i);
                    }
                }
            }

            int maxEM = Configuration.Instance.Settings.MaxExecuteMultiple;
            int reqIdx = 0;
            // Requests go out in chunks of MaxExecuteMultiple. With 250 requests and a maximum of
            // 100, the chunks are 0-99, 100-199 and 200-249; a list no longer than the maximum is
            // sent as it is.
            for (int i = 0; i < requestList.Count; i += maxEM)
            {
                var fromList = requestList;
                int left = requestList.Count - i;
                if (i > 0 || left > maxEM)
                {
                    if (left > maxEM) { left = maxEM; }
                    fromList = requestList.Skip(i).Take(left).ToList();
                }
                Exception ex = null;
                foreach (var response in service.ExecuteMultiple(fromList))
                {
                    // reqIdx runs across all chunks, so responses must come back one per request,
                    // in request order, to match their records.
                    int linkIndex = dirtyIdxs[reqIdx++];
                    bool isDeleted = (linkIndex & HiBit) != 0;
                    int index = isDeleted ? linkIndex & (~HiBit) : linkIndex;
                    var record = (DynamicEntity)(isDeleted ? deleteList : list)[index];
                    var e = response as Exception;
                    if (e == null)
                    {
                        if (isDeleted)
                            deleteList.RemoveAt(index);
                        else
                            record.MarkLoaded();
                    }
                    else
                    {
                        // Every failed response in a chunk is recorded, but only the first is
                        // thrown, after the whole chunk is handled. Later chunks are then not
                        // sent.
                        if (ex == null)
                            ex = e;
                        Exceptions = Exceptions ?? new List<KeyValuePair<Guid, Exception>>();
                        Exceptions.Add(new KeyValuePair<Guid, Exception>(record.Id, e));
                    }
                }

                if (ex != null)
                    throw ex;
            }
        }

        private bool CanBatchExecuteEntity(ICrmService service, DynamicEntity entity)
        {
            if (!service.CanExecuteMultiple)
                return false;
            //must execute if it has child entities, or this executemultiple would fail
            if (entity.ChildrenCollections != null)
                return false;
            // On ServerVersion 1000 or 2000, any record without children is batched, status or
            // owner changes included. On other versions, such a change sends the record through
            // SendEntity, which below 1000 adds separate ChangeStatus and ChangeOwner calls.
            if (service.ServerVersion == 1000 || service.ServerVersion == 2000)
                return true;
            if (entity.EntityName == "businessprocessflowinstance" && service is CrmService2011)
                return false;
            return !HasStatusOrOwnerChange(entity);
        }

        /// <summary>
        /// Uses the same status-field and ownerid checks as the status and owner step in
        /// SendEntity.
        /// </summary>
        private bool HasStatusOrOwnerChange(DynamicEntity entity)
        {
            var props = entity.Repository.Properties;
            int iState;
            var mf = entity.Meta.StatusField;

            if (mf != null)
            {
                iState = props.IndexOf(mf.Name);
                if (iState >= 0 && entity.IsPropertyChanged(iState))
                    return true;
            }

            iState = props.IndexOf("ownerid");
            if (iState >= 0 && entity.IsPropertyChanged(iState))
                return true;

            return false;
        }

        public EntityOperation? Operation
        {
            get { return m_operation; }
        }

        public bool SupportsParallelExecution
        {
            get { return false; }
        }
    }
}
