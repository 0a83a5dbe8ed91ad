/*
 * Uploads a batch of locally changed CRM records to the server, and also turns one record's
 * changes into JSON text. EntityUploader takes a list of UploadRequest objects in ExecuteSync and
 * puts them on a shared stack. It then either starts worker threads that each run whole requests
 * one at a time, or, when the service can bundle calls, starts one thread that steps every request
 * and sends the SOAP payloads they schedule in batches limited by count and size. Requests hand
 * payloads back through the ScheduleRequest delegate, and each request that ends goes onto a
 * completed list. The calling thread drains that list while it polls, finishing requests and
 * check-pointing the anchor. UploadRequest holds one record's operation, entity data, status,
 * owner and parent, and also offers a dependency sort and the JSON helpers.
 */
namespace MobileCrm.Data.Synchronization
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Text;
  using System.Threading;
	using Renvaren.Common;
	using Renvaren.Data;
  using MobileCrm.Data.WebService;
  using MobileCrm.Data.WebService.Xrm;
  using MobileCrm.Data.WebService.Salesforce;

  public partial class SyncEngine
	{
	  private partial class EntityUploader
	  {
      // the queue used for communication with the server
      private List<object> m_soapRequests = new List<object>();
      /// <summary>
      /// Paired by index with m_soapRequests: entry k here owns the SOAP payload at entry k there,
      /// so both lists are added to and trimmed together.
      /// </summary>
      private List<UploadRequest> m_requests = new List<UploadRequest>();
      private object m_requestLock = new object();								// locks the request stack shared by the uploading threads

      // the queue used for communication between (upload) threads
      private List<UploadRequest> m_requestStack = new List<UploadRequest>();
      /// <summary>
      /// Guards the running-thread counter that ExecuteSync polls to know when the upload threads
      /// have ended.
      /// </summary>
      private object m_threadLock = new object();

      /// <summary>
      /// Picks the upload mode. m_service2 stays null, and the threaded one-request-at-a-time path
      /// is used, unless the service supports bulk execution and the configured batch count is
      /// above zero.
      /// </summary>
      internal EntityUploader(string tableName, ICrmService service, SyncEngine engine) {
        this.Engine = engine;

        // check if service supports bulk execution (execute multiple)
        if (service.CanExecuteMultiple && SyncEngineSetup.MaxExecuteMultiple > 0) {
          m_service2 = service;
        }
        // Byte limit for the summed EntityDataSize of one batch, checked in ExecuteSoap.
        m_maxDataSize = SyncEngineSetup.MaxExecuteMultipleDataSize;

        m_completedRequests = new List<UploadRequest>();
      }

      // Diagnostically measured total uploader time
      public static int TotalUploaderTime {get; set;}

      // Reads from the queue and sends the items to the server.
      private void UploadThread() {
        int nItems = 0;

        lock (m_threadLock) {
          m_threadCounter++;
        }

        // In bulk mode this single thread does all the work. Otherwise it loops, taking one
        // request at a time from the shared stack until none is left or any thread has set
        // m_bFailed.
        if (m_service2 != null) {
          // serializes request execution in the most efficient way
          ExecuteMultiSync();
        } else {
          Guid? activeParentId = null;							// parent of all requests currently being executed. Only one request by parent can be executed at one time. 
          while (!m_bFailed) {
            UploadRequest request = null;
            lock (m_requestLock) {
              // Work on the active parent comes first. Requests sharing that ParentId were
              // reserved when the first of them was taken, so they are found here in stack order.
              if (activeParentId.HasValue) {
                // only one request can be executed for the same parent at a time, otherwise requests might corrupt themselves
                foreach (UploadRequest r in m_requestStack) {
                  if (r.ParentId.HasValue) {
                    if (r.ParentId.Equals(activeParentId)) {
                      request = r;
                      break;
                    }
                  }
                }
              }
              // No request for the active parent is left, so the first unreserved one is taken. If
              // it has a parent, the loop goes on and marks every request with that parent, the
              // taken one included, as Reserved, so other threads skip the group. Example: for the
              // stack [A(p1), B(none), C(p1)], this thread takes A and reserves C, and another
              // thread then takes B.
              if (request == null) {
                activeParentId = null;
                foreach (UploadRequest r in m_requestStack) {
                  if (request == null) {
                    if (!r.Reserved) {
                      request = r;
                      activeParentId = request.ParentId;

                      if (activeParentId.HasValue) {
                        // reserve all items with the same parent
                        continue;
                      }
                      break;
                    }
                  }
                  if (r.ParentId.HasValue) {
                    if (r.ParentId.Equals(activeParentId)) {
                      // mark all items after the request as reserved
                      r.Reserved = true;
                    }
                  }
                }
                // An empty or fully reserved stack ends this thread.
                if (request == null) {
                  break; // there is no work on the current level, exit the loop
                }
              }
              // Removing the request inside the lock keeps two threads from taking the same one.
              this.m_requestStack.Remove(request);
            }

            nItems++;

            // Execute runs the request on this thread. A false result stops every thread after its
            // current request, because each of them checks m_bFailed.
            if (!request.Execute()) {
              m_bFailed = true;
            }

            // Finished and failed requests both go to the completed list, which ExecuteSync drains
            // on its own thread.
            lock (m_completedRequests) {
              m_completedRequests.Add(request);
            }
          }
        }

        // Decrementing on exit is what lets the polling loop in ExecuteSync end.
        lock (m_threadLock) {
          m_threadCount--;
        }
      }

      private void StartThread() {
        // The count is raised before the thread starts, so ExecuteSync cannot see zero between
        // starting a thread and that thread running.
        lock (m_threadLock) {
          m_threadCount++;
        }
        Thread t = new Thread(new ThreadStart(UploadThread));
        t.Start();
      }

	    // stores the request for executing a soap batch to send the requests to the server
      private void ScheduleRequest(UploadRequest request, object soapRequest) {
        // Called by requests through their ScheduleRequest delegate. ExecuteSoap later sends the
        // payload and passes its result back to the same request.
        this.m_requests.Add(request);
        this.m_soapRequests.Add(soapRequest);
      }

      // Executes requests in soap batch
	    private void ExecuteSoap(bool force) {
        // Sends batches from the front of the queue. A batch holds at most MaxExecuteMultiple
        // payloads and stops at the item whose size pushes the running total above m_maxDataSize.
        // Example with a limit of 1000 and three queued items of 600 each: the total is 600 at i=0
        // and 1200 at i=1, so i is 1 and only the first item is sent.
        while (!m_bFailed && this.m_soapRequests.Count > 0) {
          int nDataSize = 0;
          int nBatchSize = this.m_soapRequests.Count < SyncEngineSetup.MaxExecuteMultiple ? this.m_soapRequests.Count : SyncEngineSetup.MaxExecuteMultiple;
          int i = 0;
          for (; i < nBatchSize; i++) {
            // calculate size for the request
            nDataSize += this.m_requests[i].EntityDataSize;
            if (nDataSize > m_maxDataSize) {
              break;
            }
          }
          // This happens when the first item alone is over the limit. It still goes out as a batch
          // of one, so the queue keeps shrinking.
          if (i == 0) {
            // items combined are too big but no soap has been generated
            // generate a soap for this one item only
            i = 1;
          }

          // When every queued item fits, force is not set and the size limit is not reached,
          // sending is put off so later requests can join the batch. Example: three items of 100
          // bytes under a limit of 1000 stay queued until ExecuteMultiSync calls with force.
          bool bCanSkip = i == m_soapRequests.Count;
          if (bCanSkip && !force && nDataSize < m_maxDataSize) {
            // wait for more requests if any are expected
            return;
          }

          // Execute bulk
          List<UploadRequest> items;
          List<object> soapItems;
          // Taking the whole queue swaps in new lists. Requests scheduled while results are
          // processed therefore land in the new queue, and the outer loop picks them up.
          if (bCanSkip) {
            // execute all
            items = this.m_requests;
            soapItems = this.m_soapRequests;
            this.m_requests = new List<UploadRequest>();
            this.m_soapRequests = new List<object>();
          } else {
            // execute only some
            items = new List<UploadRequest>();
            soapItems = new List<object>();
            for (int j = 0; j < i; j++) {
              items.Add(this.m_requests[j]);
              soapItems.Add(this.m_soapRequests[j]);
            }
            this.m_requests.RemoveRange(0, i);
            this.m_soapRequests.RemoveRange(0, i);
          }

          try {
            int ms0 = Environment.TickCount;
            int nSoapItem = 0;
            if (SyncEngineSetup.DetailLogs) {
              // generate detailed log from the batch
              StringBuilder sb = new StringBuilder();
              foreach (UploadRequest item in items) {
                nSoapItem++;
                if (item.Operation == ExceptionKind.Status) {
                  sb.AppendLine().Append(nSoapItem.ToString() + "> Status(" + item.StateName + ") " + item.LongName);
                } else {
                  sb.AppendLine().Append(nSoapItem.ToString() + "> " + item.Operation.ToString() + " " + item.LongName);
                }
                if (item.EntityDataSize > SharedBatchSize) {
                  sb.Append("; Size=" + item.EntityDataSize.ToString());
                }
              }
              Engine.LogDetails(sb.ToString());
            }
            // Results come back in the same order as soapItems and are matched to items by
            // position. A result that is an Exception is logged and still handed to its request.
            System.Collections.IEnumerable results = this.m_service2.ExecuteMultiple(soapItems);
            Engine.LogDetails("MultiSend> " + soapItems.Count.ToString() + " packets in " + (Environment.TickCount - ms0) + "ms");
            this.m_nWebCalls++;
            nSoapItem = 0;
            foreach (object soapResult in results) {
              UploadRequest item = items[nSoapItem++];
              Exception execerror = soapResult as Exception;
              if (execerror != null) {
                Engine.LogDetails(String.Format("\n{0}> {1}", nSoapItem, execerror.GetExtendedMessage(true)));
              }
              this.ExecuteRequestStep(item, soapResult);
            }

          } catch (Exception e) {
            // Any exception in this block marks the whole upload as failed. ExecuteSync rethrows
            // it wrapped once the threads have stopped.
            this.m_fatalError = e;
            this.m_bFailed = true;
          }
        }
      }

      /// <summary>
      /// Advances the request's step machine with a server result, or with null to start it. Unless
      /// more work remains, the request counts as completed, and any result other than OK also
      /// stops the upload.
      /// </summary>
      private void ExecuteRequestStep(UploadRequest request, object result) {
        UploadRequest.ExecuteStepResult executeStepResult;
        executeStepResult = request.ExecuteStep(result);

        if (executeStepResult != UploadRequest.ExecuteStepResult.MoreWork) {
          lock (m_completedRequests) {
            m_completedRequests.Add(request);
          }
          if (executeStepResult != UploadRequest.ExecuteStepResult.OK) {
            m_bFailed = true;
          }
        }
      }

      // executes upload using soap batch request package (execute multiple)
	    private void ExecuteMultiSync() {

	      // Each request is stepped once with a null result, which may schedule payloads through
	      // ScheduleRequest. After each request, ExecuteSoap sends only batches that are full by
	      // count or size. Later steps are driven from ExecuteSoap as results arrive.
	      for (int i = 0; !m_bFailed && i < m_requestStack.Count; i++) {
	        UploadRequest request = m_requestStack[i];
          ExecuteRequestStep(request, null);
	        ExecuteSoap(false);
	      }

	      // The forced call sends whatever is still queued, including payloads scheduled in reply
	      // to earlier results, until the queue is empty or a failure occurs.
	      if (!m_bFailed) {
	        ExecuteSoap(true);
	      }
	    }

      // Sync is started here.
      internal void ExecuteSync(List<UploadRequest> requests, SyncEngine.SyncUploader syncUploader, TableSyncAnchor anchor, Renvaren.Data.IDatabase db, Action progressCallback) {
        cntLoggedErrors = 0;
        // An empty list returns before any thread starts and before the anchor or the callback is
        // touched.
        if (requests.Count == 0) {
          return;
        }

        int ms0 = Environment.TickCount;

        foreach (UploadRequest request in requests) {
          // schedule request;
          request.ScheduleRequest = new Action<UploadRequest, object>(this.ScheduleRequest);

          m_requestStack.Add(request);
        }

	      // Threaded mode starts one thread on pass index 1 and two otherwise. It starts one
	      // thread if any request is a delete, and never more threads than there are requests.
	      if (m_service2 == null) {
	        // no parallel work for the server, creates duplicate parent id
          int nThreadsToStart = anchor.PassIndex == 1 ? 1 : 2;

          // there is no dependency info for delete so send them in one thread
          foreach (UploadRequest request in m_requestStack) {
            if (request.Operation == ExceptionKind.Delete) {
              nThreadsToStart = 1;
              break;
            }
          }

          // precisely set how many threads to start
	        int nThreadsToRequests = m_requestStack.Count;
	        if (nThreadsToRequests > nThreadsToStart) {
	          nThreadsToRequests = nThreadsToStart;
	        }
	        while (nThreadsToRequests-- > 0) {
	          StartThread();
	        }
        } else {
          StartThread(); // execute multiple - only one thread started
        }

        List<UploadRequest> failedRequests = new List<UploadRequest>();
        try {
          // Polls every 15 ms until the thread counter reaches zero. In between, it finishes
          // completed requests on this thread and reports progress.
          while (true) {
            lock (m_threadLock) {
              if (m_threadCount == 0) {
                break;
              }
            }

            // Wait while threads are finishing, can happen in rare situations as threads are not finished yet but soap is executed and returns.
            System.Threading.Thread.Sleep(15);

            // Complete work
            this.ProcessCompletedRequests(syncUploader, anchor, db, failedRequests);
            progressCallback();
          }
        } finally {
          // The finally block also runs when progressCallback or finishing throws. It drains the
          // completed list a last time, drops the bulk service and adds up web calls. It then
          // finishes the requests held back for fatal errors and throws any fatal batch error
          // wrapped in a new exception.
          TotalUploaderTime += Environment.TickCount - ms0;

          this.ProcessCompletedRequests(syncUploader, anchor, db, failedRequests);
          m_service2 = null;
          Engine.m_nUploaderWebCalls += m_nWebCalls;

          // call finish for failed request after threads have finished their work
          foreach (UploadRequest r in failedRequests) {
            r.Finish(syncUploader, db);
          }
          if (m_fatalError != null) {
            throw new Exception("Fatal Upload Error", m_fatalError);
          }
        }
      }

      private void ProcessCompletedRequests(SyncUploader syncUploader, TableSyncAnchor anchor, Renvaren.Data.IDatabase db, List<UploadRequest> failedRequests) {
        // The completed list is swapped for a new one under the lock. Worker threads can then keep
        // adding while this thread finishes the taken batch without holding the lock.
        List<UploadRequest> requs = null;
        lock (m_completedRequests) {
          if (m_completedRequests.Count > 0) {
            requs = m_completedRequests;
            m_completedRequests = new List<UploadRequest>();
          }
        }
        if (requs != null) {
          int nFinished = 0;
          foreach (UploadRequest r in requs) {
            // Requests with a fatal exception are only collected here. ExecuteSync finishes them
            // after the threads have stopped.
            if (r.FatalException == null) {
              r.Finish(syncUploader, db);
              nFinished++;
            } else {
              // fatal errors can not be reported from working threads - db locking
              failedRequests.Add(r);
            }
          }
          // The anchor is check-pointed once per drained batch, and only if at least one request
          // finished normally.
          if (nFinished > 0) {
            anchor.CheckPoint(null, null);
          }
        }
      }

      /// <summary>
      /// The Conditional attribute drops every call to this method unless _REPORT_UPLOADER_DETAILS_
      /// is defined. Engine.LogDetails is a different method.
      /// </summary>
      [Conditional("_REPORT_UPLOADER_DETAILS_")]
      private void LogDetails(string fmt, params object[] args) {
      }
	  }


	  private partial class UploadRequest
	  {
      SyncEngine Engine;
      ICrmService Service;
      TableSyncAnchor Anchor;
      MetaEntity Meta;

      public Guid RecordId;
      /// <summary>
      /// Read from the local row only when the entity metadata has a modifiedon attribute.
      /// </summary>
      public DateTime? ModifiedOn;
      public long RowId;
      DateTime? ServerModifiedOn;
      bool DataChangesSent;
      bool NeedSecondPass;
      Exception Exception;
      public Exception FatalException;

      System.Net.RenvarenSoapException _firstSendException;
      System.Net.RenvarenSoapException _secondSendException;

      /// <summary>
      /// The entity payload, its counted size, and the name of a binary property whose content is
      /// still in the blob store. These change together in AssureEntityLoaded and ClearEntity.
      /// </summary>
      private ICrmWritableEntity _entity;
      private int _entityDataSize;
      private string _entityBinaryPropertyMissing;
      public ExceptionKind Operation;
      IReference Owner;
      int? Status;
      int StateValue;
      public string StateName;
      Dictionary<string, object> StatusExtra;
      string RecordName;
      string ChildError;
      int m_nWebCalls;
      string m_externalId; // cached external id of the record
      const string BookingEntityName = "bookableresourcebooking";
      const string BookingTimestampEntityName = "msdyn_bookingtimestamp";
      const string BookingStatusFieldName = "bookingstatus";

      // salesforce
      private bool m_isSalesforceEntity;

      private bool m_ignoreNextError;

      /// <summary>
      /// Static counter that gives each request a sequence number in ID when it is constructed.
      /// </summary>
      static int SC;
      int ID = ++SC;

      int _refersSameEntity = -1; // -1, unknown, 0, no, 1, yes

      #region _state

      /// <summary>
      /// Current step of the request's step machine, one of the State_ constants below.
      /// </summary>
      int m_state;

      const int State_Init = 0;
      const int State_CheckExceptionAndDone = 1;
      const int State_AfterFirstSend = 2;
      const int State_AfterSecondSend = 3;
      const int State_SetStatusPrepare = 4;
      const int State_SetStatus = 5;
      const int State_SetStatusFinish = 6;
      const int State_SetOwner = 7;
      const int State_AfterNoLookupSend = 8;
      const int State_AfterDelete = 9;

      #endregion

      /// <summary>
      /// Set by ExecuteSync before any step runs. SendEntity hands payloads to the uploader through
      /// it.
      /// </summary>
      internal Action<UploadRequest, object> ScheduleRequest;

      /// <summary>
      /// Builds a request from one local row. A delete keeps only identity, name and a parent id
      /// made from the bitmap bytes. Other operations build the entity from the columns chosen by
      /// PropertyUpdateFilter, record its size and any binary property left in the blob store, and
      /// then add status, owner and parent information.
      /// </summary>
      public UploadRequest(SyncEngine engine, ICrmService service, TableSyncAnchor anchor, MetaEntity meta,
        IDatabase db, Byte[] bitmap, IDataRecord local, ExceptionKind op, Guid cid, bool forceFullUpload) {
        Engine = engine;
        Anchor = anchor;
        Service = service;
	      Meta = meta;
	      RecordId = cid;
	      RecordName = GetRecordName(local, meta);
        Operation = op;
	      // Salesforce handling applies only when both the engine and the entity metadata are
	      // marked for it. A null engine, as in the JSON helpers, turns it off.
	      m_isSalesforceEntity = engine?.IsSalesforce == true && Meta.IsSalesforce;

        if (op == ExceptionKind.Delete) {
          if (bitmap != null) {
            ParentId = new Guid(bitmap);
          }
          return; // update delete request
        }

        if (meta["modifiedon"] != null) {
          this.ModifiedOn = local["modifiedon"] as DateTime?;
        }

        // The filter decides which columns go into the entity. Through UpdateStatus and
        // UpdateOwner it also reports whether status or owner must be sent.
        PropertyUpdateFilter filter = new PropertyUpdateFilter();
        filter.Setup(service, meta, bitmap, local, forceFullUpload);
        Entity = ICrmServiceHelper.CreateEntityFromDatabase(service, meta, db, local, RecordId, filter.Execute, out _entityDataSize, out _entityBinaryPropertyMissing);

        StatusExtra = StatusInfo.Deserialize(local);
        // Stores, by property name in LookupsToLocalRecords, each lookup whose target entity may
        // have local-only records and whose status info marks the target as local. The dictionary
        // stays null when no such lookup exists.
        if (this.m_isSalesforceEntity) {
          XrmEntity xEntity = _entity as XrmEntity;
          if (xEntity != null) {
            // resolve lookups to unsent local-only records
            Dictionary<string, Dictionary<string, object>> localLookups = null;
            foreach (KeyValuePair<string, object> kv in xEntity) {
              IReference lkp = kv.Value as IReference;
              if (lkp != null && Enumerable.Contains(Metadata.EntitiesWithLocalOnlyRecords, lkp.EntityName)) {
                var xrecord = StatusInfo.Deserialize(db, lkp.Id);
                if (StatusInfo.IsLocalRecord(xrecord)) {
                  if (localLookups == null) {
                    localLookups = new Dictionary<string, Dictionary<string, object>>();
                  }
                  localLookups[kv.Key] = xrecord;
                }
              }
            }
            xEntity.LookupsToLocalRecords = localLookups;
          }
        }

        // A new booking is sent without its bookingstatus when the anchor's pass index is zero.
        // NeedSecondPass is set only when that field was present and removed.
        if (anchor != null && anchor.PassIndex == State_Init && op == ExceptionKind.Create && meta.Name == BookingEntityName
          && Entity.Remove(BookingStatusFieldName)) {
          NeedSecondPass = true;
          Engine?.LogDetails(LongName + ": bookingstatus excluded from upload");
        }

	      // handle automatic state and owner changes
	      if (service.ServerVersion != SharedBatchSize) {
	        if (filter.UpdateStatus != null) {
	          // The status value is read from the column named by the filter. CheckChildSyncState
	          // may clear it again.
	          Status = local.GetInt32(local.GetOrdinal(filter.UpdateStatus));
	          if (anchor != null && anchor.AllowStatusChange) {
	            // check children states
	            CheckChildSyncState(db);
	          }
	        }

	        if (filter.UpdateOwner != null) {
	          // The owner reference is built from the ownerid column and its companion
	          // logical-name column.
	          Guid ownerId = local.GetGuid(local.GetOrdinal("ownerid"));
	          string ownerType = local.GetString(local.GetOrdinal(Reference.GetLogicalNameColumn("ownerid")));
	          this.Owner = new Reference(ownerId, ownerType, null, false);
	        }
	      }

	      // Only child entities whose parent lookup exists in the metadata get a ParentId, which
	      // UploadThread uses to keep their requests on one thread.
	      string pdp = Metadata.GetChildEntityParentLookupName(meta.Name);
         
        if (pdp != null && meta[pdp] != null) {
          ParentId = local.GetValue(local.GetOrdinal(pdp)) as Guid?;
        }
	    }

      /// <summary>
      /// Returns a quoted text holding a Reference constructor call with entity name, id and
      /// primary name. The external id is appended when the mapper knows a non-blank one.
      /// </summary>
      static string ReferenceAsString(IReference r, IdMapper idMapper) {
        string name = Reference.LoadEntityPrimaryName(r.Id, r.EntityName, String.Empty, null); // this could be calculated from the DB as well
        name = JsonFactory.StringifyText(name, '\'', true, true);
        StringBuilder sb = new StringBuilder();
        sb.Append('"').Append("new Reference('").Append(r.EntityName).Append("','").Append(r.Id.ToString()).Append("',").Append(name);
        if (idMapper != null) {
          string extid = idMapper.FindExternalId(r.Id);
          if (!String.IsNullOrWhiteSpace(extid)) {
            sb.Append(", '" + extid + "'");
          }
        }
        sb.Append(')').Append('"');
        return sb.ToString();
      }

      // Creates JSON representation of the record changes
      public static string RecordChangesAsJsonString(IDatabase db, ICrmService service, MetaEntity meta, Guid id, IdMapper idMapper) {
        // The changelog bitmap limits the entity to changed columns, and a missing changelog row
        // leaves it null. A changelog type of 2 returns null, as does a missing record row.
        byte[] bitmap = null;
        using (var ir = db.ExecuteReader("SELECT type, bitmap FROM rs_changelog WHERE id=?", id)) {
          if (ir.Read()) {
            if (ir.GetInt32(0) == 2) {
              return null;
            }
            bitmap = (byte[])ir.GetValue(1);
          }
        }
        using (var ir = db.ExecuteReader("SELECT * FROM " + meta.Name + " WHERE " + meta.PrimaryKeyName + "=?", id)) {
          if (ir.Read()) {
            // Engine and anchor are null here, so the request is only built and never sent. The
            // booking and child-state checks that need an anchor are skipped.
            var req = new UploadRequest(null, service, null, meta, db, bitmap, ir, ExceptionKind.Update, id, false);
            return UploadRequest._AsJsonString(req, meta, idMapper);
          }
        }
        return null;
      }

      // Creates JSON representation of the record
      public static string AsJsonString(ICrmService service, MetaEntity meta, SqlTableProvider localProvider, IDataRecord local, Guid cid, IdMapper idMapper) {
        var req = new UploadRequest(null, service, null, meta, localProvider.Database, localProvider.GetChangesBitmap(local), local, ExceptionKind.Update, cid, false);
        return UploadRequest._AsJsonString(req, meta, idMapper);
      }

      /// <summary>
      /// Writes each entity property except the primary key as a JSON member, one per line. Binary
      /// content and byte arrays show as "...", Guids get a Guid: prefix and dates become UTC
      /// round-trip text with a Date: prefix. Booleans become quoted true or false, and reference
      /// lists become arrays of ReferenceAsString items. The counter i tracks emitted members, so a
      /// comma goes before every member but the first.
      /// </summary>
      static string _AsJsonString(UploadRequest req, MetaEntity meta, IdMapper idMapper) {
        var entity = req._entity;
        string primaryKey = meta.PrimaryKeyName;
        string binaryPropName = Metadata.BinaryContentProperty(meta);
        StringBuilder sb = new StringBuilder("{");
        int i = 0;
        foreach (var kv in entity.Enumerate()) {
          string key = kv.Key;
          if (key == primaryKey) {
            continue;
          }
          object value = kv.Value;
          if (i++ > 0) {
            sb.Append(',');
          }
          sb.AppendLine().Append("    \"").Append(key).Append("\":");
          string theValue = value as string;
          if (key == binaryPropName) {
            theValue = "\"...\"";
          } else if (theValue != null) {
            theValue = JsonFactory.StringifyText(theValue, '"', false, true);
          } else if (value == null) {
            theValue = "null";
          } else if (value is List<IReference>) {
            StringBuilder listSb = new StringBuilder();
            listSb.Append("[");
            bool listIsFirst = true;
            foreach (IReference r in value as List<IReference>) {
              if (listIsFirst) {
                listIsFirst = false;
              } else {
                listSb.Append(',');
              }
              listSb.AppendLine().Append("        ").Append(ReferenceAsString(r, idMapper));
            }
            listSb.AppendLine().Append("    ]");
            theValue = listSb.ToString();
          } else if (value is Guid) {
            theValue = "\"Guid:" + value.ToString() + "\"";
          } else if (value is IReference) {
            theValue = ReferenceAsString(value as IReference, idMapper);
          } else if (value is DateTime) {
            theValue = "\"Date:" + ((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "\"";
          } else if (value is bool) {
            theValue = (bool)value ? "\"true\"" : "\"false\"";
          } else if (value is byte[]) {
            theValue = "\"...\"";
          } else {
            theValue = JsonFactory.StringifyText(value.ToString(), '"', false, true);
          }
          sb.Append(theValue);
        }

        // NOTE: send status update use the following JSON, not the db provided value
        if (req.Status.HasValue) {
          // Status adds two members: State, taken from the metadata state info for that status,
          // and Status itself. Both are written unquoted.
          var sval = Metadata.GetStateInfo(meta.Name, req.Status.Value);
          if (i++ > 0) {
            sb.Append(',');
          }
          sb.AppendLine().Append("    \"State\":").Append(sval.Key);
          if (i++ > 0) {
            sb.Append(',');
          }
          sb.AppendLine().Append("    \"Status\":").Append(req.Status.Value);
        }
        // owner update 
        if (req.Owner != null) {
          if (i++ > 0) {
            sb.Append(',');
          }
          sb.AppendLine().Append("    \"Owner\":").Append(ReferenceAsString(req.Owner, idMapper));
        }
        sb.AppendLine().Append("}");
        return sb.ToString();
      }

      /// <summary>
      /// For each writable child entity, looks for a pending changelog entry on a child row whose
      /// parent lookup points to this record. The first hit clears Status, so no status change is
      /// sent, and records ChildError and a warning. Remaining children are not checked.
      /// </summary>
      private void CheckChildSyncState(IDatabase db) {		// checks if any of child signals incompleted sync, then no status change is possible
        var crm = Metadata.GetEntityChildren(Meta.Name, false);
        if (crm != null) {
          foreach (string osName in crm) {
            MetaEntity m;
            if (!Metadata.Entities.TryGetValue(osName, out m) || (m.Attributes & EntityAttributes.ServerReadOnly) != 0) {
              continue;
            }
            String SQLJoinStatusChildren = "SELECT id FROM rs_changelog JOIN [" + osName + "] AS child"
              + " ON (rs_changelog.id = child.[" + m.PrimaryKeyName + "])"
              + " WHERE child.[" + Metadata.GetEntityParentLookupName(osName, Meta.Name) + "] = ?";

            if (db.ExecuteSingleScalar(SQLJoinStatusChildren, RecordId) != null) {
              this.Status = null;
              ChildError = "Please sync again. Status update will be reattempted on next sync. (Reason: Couldn't update "
                + Meta.Name + " state because its " + osName + " was not updated.)";
              if (Engine != null) {
                Engine.Log("WARN: " + LongName + ": Status upload refused because some of its children was not updated yet. Next sync should correct this.\n");
              }
              break;
            }
          }
        }
      }

      /// <summary>
      /// Formats the request for logs as entity[name, id] or entity[name, id, external id]. The
      /// external id is looked up on first use, first in the id2 property of an XrmEntity and then
      /// in the Salesforce id mapper. It is cached, with an empty string meaning none was found.
      /// </summary>
      public string LongName {
        get {
          if (m_externalId == null) {
            // m_externalId may come later as a result from first create/update
            string extid = null;
            XrmEntity xrmSvcEntity = _entity as XrmEntity;
            if (xrmSvcEntity != null) {
              extid = xrmSvcEntity.TryGetValue<string>("id2");
            }
            if (String.IsNullOrEmpty(extid)) {
              SalesforceService sfSvc = Service as SalesforceService;
              if (sfSvc != null) {
                extid = sfSvc.IdMapper.FindExternalId(RecordId);
              }
            }
            m_externalId = extid == null ? "" : extid;
          }
          if (m_externalId.Length != 0) {
            return Meta.Name + "[" + RecordName + ", " + RecordId.ToString() + ", " + m_externalId + "]"; // entity name, record name, id and external id
          } else {
            return Meta.Name + "[" + RecordName + ", " + RecordId.ToString() + "]"; // entity name, record name and id
          }
        }
      }

      //Does the request refer to r?
      //Used to sort requests such that referred-to records are sent before the records they are referred from.
      bool Refers(UploadRequest r) {
        // Only values of type Reference count. A request without an entity refers to nothing.
        if (_entity == null) {
          return false;
        }
        foreach (KeyValuePair<string, object> kv in _entity.Enumerate()) {
          Reference lu = kv.Value as Reference;
          if (lu != null && lu.Id == r.RecordId) {
            return true;
          }
        }
        return false;
      }

      bool RefersSameEntity() {
        // The scan runs once, and its result is cached in _refersSameEntity.
        if (_refersSameEntity == -1) {
          string entityName = Meta.Name;
          _refersSameEntity = 0;
          if (_entity != null) {
            foreach (KeyValuePair<string, object> kv in _entity.Enumerate()) {
              Reference lu = kv.Value as Reference;
              if (lu != null && lu.EntityName == entityName) {
                _refersSameEntity = 1;
                break;
              }
            }
          }
        }
        return _refersSameEntity == 1;
      }

      //Reorders requests such that if request A refers to request B, then B is before A.
      public static int SortCrossReferences(List<UploadRequest> requests) {
        try {
          bool possiblyReferring;
          {
            // Sorting is skipped for a single request or when no request has a lookup to its own
            // entity type. Any exception during this check also skips it.
            possiblyReferring = requests.Count > 1 && !requests.TrueForAll(delegate(UploadRequest r) { return !r.RefersSameEntity(); }); // maybe request r refers to another record of the same entity
          }
          if (!possiblyReferring) {
            // no cross-referring is possible
            return 0;
          }
        } catch (Exception) {
          // just skip this
          return 0;
        }

        // bubble sort requests by reference
        int maxIndex = requests.Count - 1;
        // outerCount, n(n-1)/2, caps the passes, so requests that refer to each other in a cycle
        // cannot keep moving. Example with [A, B] where A refers to B: A is moved behind B, giving
        // [B, A] with swaps at 1. B refers to nothing, so cur reaches the last index and the loop
        // ends.
        int outerCount = requests.Count * (requests.Count - 1) / 2;
        int cur = 0;
        int outerIndex = 0;
        int swaps = 0;

        try {
          while (outerIndex++ <= outerCount && cur < maxIndex) {
            // find a later request referred by the current one
            UploadRequest req = requests[cur];
            int foundID = -1;
            for (int i = cur + 1; i <= maxIndex; i++) {
              if (req.Refers(requests[i])) {
                foundID = i;
                break;
              }
            }
            // The current request is moved to just after the request it refers to, and the item
            // now at cur is checked next.
            if (foundID >= 0) {
              requests.RemoveAt(cur);
              requests.Insert(foundID, req);
              swaps++;
              // do NOT do cur++, we suppose to find some other item referred by the request we have just sorted further in the array.
            } else {
              //cur doesn't refer to anything, move to next
              cur++;
            }
          }
        } catch (Exception) {
          // just skip this
          return 0;
        }
        return swaps;
      }

      /// <summary>
      /// Builds a create or update payload and schedules it. Updates are skipped unless the entity
      /// has more than one property or forceUpdate is set. Returns true only when a payload was
      /// scheduled.
      /// </summary>
      private bool SendEntity(bool forceUpdate) {
        object request = null;
        ICrmWritableEntity entity = this.Entity;
        if (this.Operation == ExceptionKind.Create) {
          request = Service.BuildCreateRequest(entity);
        } else {
          if (entity.Count > 1 || forceUpdate) {
            // no sense to send update without changes
            request = Service.BuildUpdateRequest(entity);
          }
        }
        if (request != null) {
          entity.ExtendedStatusInfo = this.StatusExtra;
          this.ScheduleRequest(this, request);
          return true;
        }
        return false; // no changes have been recorded
      }

      private static void SetExtendedStatusInfo(object request, Dictionary<string, object> statusInfoValue) {
        ICrmWritableEntity de = request as ICrmWritableEntity;
        if (de != null) {
          de.ExtendedStatusInfo = statusInfoValue;
        }
      }

      /// <summary>
      /// Create becomes Update, and any other operation becomes Create.
      /// </summary>
      void SwapUploadOperation() {
        Operation = (Operation == ExceptionKind.Create) ? ExceptionKind.Update : ExceptionKind.Create;
      }

      /// <summary>
      /// Runs one step with a server result. A RenvarenSoapException is passed to
      /// HandleSoapException and the step reports OK. Any other exception is stored as
      /// FatalException, logged and reported as FatalException, which stops the upload.
      /// </summary>
      public ExecuteStepResult ExecuteStep(Object result) {
        try {
          return this.InternalExecuteStep(result);
        } catch (System.Net.RenvarenSoapException sex) {
          this.HandleSoapException(sex, true);
          return ExecuteStepResult.OK;
        } catch (Exception ex) {
          this.SetFatalException(ex);
          return ExecuteStepResult.FatalException;
        }
      }

      private void SetFatalException(Exception ex) {
        FatalException = ex;
        Engine.LogException(Operation.ToString() + " error: " + LongName, ex);
      }


      /// <summary>
      /// Loads the binary property left out at construction from the blob store as base64 on first
      /// access. It adds the blob's length to the data size and clears the missing name, so the
      /// load happens only once. Reading Entity or EntityDataSize triggers it, so ExecuteSoap's
      /// size check pulls blobs in.
      /// </summary>
      private void AssureEntityLoaded() {
        if (_entityBinaryPropertyMissing != null) {
          string blob = BlobStore.GetBlobBase64(Configuration.Instance, Meta.Name, RecordId); // load from the store
          _entityDataSize += blob.Length;
          _entity.Add(_entityBinaryPropertyMissing, CrmType.Binary, blob); // add to the entity
          _entityBinaryPropertyMissing = null;
        }
      }

      /// <summary>
      /// Drops the entity only when a size was recorded; a size of zero leaves it untouched.
      /// </summary>
      private void ClearEntity() {
        if (_entityDataSize != 0) {
          _entity = null;
          _entityDataSize = 0;
        }
      }

      public ICrmWritableEntity Entity {
        get {
          this.AssureEntityLoaded();
          return this._entity;
        }
        set { this._entity = value; }
      }

      public int EntityDataSize {
        get {
          this.AssureEntityLoaded();
          return this._entityDataSize;
        }
      }

      public Guid? ParentId {
        get; private set;
      }

      public bool Reserved { get; set; }

      /// <summary>
      /// True when the anchor is on pass index 1, the pass on which ExecuteSync starts a single
      /// thread.
      /// </summary>
      public bool InSecondPass {
        get {
          return this.Anchor.PassIndex == 1;
        }
      }
	  }
	}
}
