/*
 * Runs one synchronization pass with a CRM server. The static Execute creates an engine, starts
 * the sync log and calls the instance Execute. It then turns any exception into SyncResult flags
 * and, in its finally block, always writes the sync status and usage log. The instance Execute
 * connects, resolves conflicts, uploads local changes and fetches customization. It then decides
 * whether a full sync is needed, applies customization and downloads permissions and Salesforce
 * layouts. Finally it either flags a background restart or runs the download through DoExecute.
 * The setup helpers copy settings into the static SyncEngineSetup before upload and download, and
 * background writers share one static mutex.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using MobileCrm.Data.Customization;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Integration.Docusign;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Oracle;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.DynamicsCrm;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization;

public partial class SyncEngine
{
  /// <summary>
  /// True only when m_service, which is set during instance Execute, is a SalesforceService.
  /// </summary>
  internal bool IsSalesforce => SalesforceService != null;

  /// <summary>
  /// The as-cast yields null for every other service type, which is what IsSalesforce tests.
  /// </summary>
  internal SalesforceService SalesforceService => m_service as SalesforceService;

  /// <summary>
  /// Accumulates flags in the caller's result. Exceptions are not caught here except around
  /// customization validation, so the static Execute maps them to flags.
  /// </summary>
  private void Execute(IDatabase db, bool isHighEndDevice, ref SyncResult result)
  {
    Configuration config = m_config;
    LoginInfo settings = config.Settings;
    SyncEngineSetup.DetailLogs = settings.LogSyncDetails;
    SetTitle(Localization.Get("Sync.Connect"));
    if (m_restartSyncInBackground)
    {
      Log("<RestartedSync>\n");
    }
    int phaseStart = Environment.TickCount;
    // ConnectFailed is set before connecting and cleared only after the service is created and its
    // version is read. If either throws, the flag stays set in the result the caller sees.
    result |= SyncResult.ConnectFailed;
    m_service = CreateServiceForSync(settings, db);
    m_serviceVersion = m_service.ServerVersion;
    result &= ~SyncResult.ConnectFailed;
    // Each phase is timed from phaseStart, which is then moved to now so the next phase starts its
    // own count.
    int now = Environment.TickCount;
    m_syncStatus.ConnectTime = now - phaseStart;
    phaseStart = now;
    // The forced existence check is turned on only for the Oracle service.
    m_forceExistsCheck = m_service is OracleService;
    // Layouts are fetched at most once per app run through this path. Applying a new customization
    // can turn this back on further down.
    bool downloadSalesforceLayouts = IsSalesforce && !settings.SalesforceDisableMultipleLayouts && settings.SalesforceSyncLayoutsOnFirstSync && !m_isSalesforceLayoutsSyncedSinceAppStart;
    // A background restart keeps the server sync start date from the foreground pass that deferred
    // it.
    if (!m_restartSyncInBackground)
    {
      InitServerSyncStartDate();
    }
    // Change counts start at zero for every entity in the current metadata. Entities added by a
    // newly applied customization get their entries later.
    m_changeCounts = new Dictionary<string, int>();
    foreach (string key in Metadata.Entities.Keys)
    {
      m_changeCounts[key] = 0;
    }
    Guid sessionId = Guid.NewGuid();
    // If this SYNCSTART audit returns false, it is sent again after a new customization is
    // applied.
    bool syncStartAudited = SendDatabaseAuditRecord("SYNCSTART", sessionId, 201);
    Customization.Service.CustomizationFinalizer customizationFinalizer = null;
    try
    {
      bool applyLayouts = false;
      bool applyLayoutFLP = settings.SyncFieldLevelPermissions;
      if (!m_restartSyncInBackground && config.Settings.UseRemoteConflictResolution)
      {
        // The logging delegate is passed only when detail logs are on. Conflict resolution is
        // skipped for a background restart.
        string conflictReport = DeviceControl.ResolveConflicts(db, config, SyncEngineSetup.DetailLogs ? new Action<string, string>(Log) : null, m_service);
        if (conflictReport != null)
        {
          Log(conflictReport + "\n");
        }
      }
      // localChangesPending starts as "local changes exist" and, after upload, becomes the uploader's result.
      // The later full-sync and customization steps treat true as meaning that local changes are
      // still pending, so the database must not be deleted.
      bool localChangesPending = LocalChangesExist(db);
      if (localChangesPending)
      {
        SetSyncTitle("Uploading");
        UploadSetup(settings);
        if (IsSalesforce)
        {
          SalesforceService.BuildCleanupAfterSyncCache(db);
        }
        // Upload API calls are the service's call count after the upload minus the count before
        // it.
        int numApiCalls = m_service.NumApiCalls;
        SyncUploader syncUploader = new SyncUploader(this);
        localChangesPending = syncUploader.UploadSync_DoExecute(db);
        m_apiCallsUploader = m_service.NumApiCalls - numApiCalls;
        ForceUpdateProgress();
        now = Environment.TickCount;
        m_syncStatus.UploadTime = now - phaseStart;
        phaseStart = now;
      }
      string externalConfiguration = config.ExternalConfiguration;
      string customizationDirectory = config.CustomizationDirectory;
      string projectVersion = config.ProjectVersion;
      int customizationLevel = config.CustomizationLevel;
      bool customizationDownloaded = false;
      // Skipped on a background restart or when OmitCustomizationCheck is set. The ref arguments
      // receive the new directory, version and level, which are stored in config only if the
      // customization is applied.
      if (!m_restartSyncInBackground && (m_syncFlags & SyncFlags.OmitCustomizationCheck) == 0)
      {
        customizationDownloaded = DownloadCustomization(ref customizationDirectory, ref projectVersion, ref customizationLevel, out customizationFinalizer);
        Log("<GetCustomization Tim=" + (Environment.TickCount - phaseStart) + "/>\n");
      }
      DbScripts dbScripts = null;
      // Validation runs before any database delete. An invalid customization aborts the whole sync
      // with a wrapped exception, so the old schema and data stay intact.
      if (customizationDownloaded && !config.IsBackgroundSync)
      {
        dbScripts = new DbScripts(m_config, customizationDirectory);
        try
        {
          Metadata.Validate(customizationDirectory);
          if (dbScripts.bDbScriptChanged)
          {
            now = Environment.TickCount;
            dbScripts.Validate(db, m_config);
            Log(" ValidateSchema=" + (Environment.TickCount - now) + "ms\n");
          }
        }
        catch (Exception innerException)
        {
          throw new Exception("Can't apply new customization because it is invalid.", innerException);
        }
      }
      // A null anchor means there is no completed sync to build on, so the rest of the method
      // treats the pass as a full sync.
      DateTime? lastSyncStart = Anchor.LastSyncStart(db);
      if (!m_restartSyncInBackground)
      {
        DateTime? lastSync = lastSyncStart;
        if (lastSync.HasValue)
        {
          LogDetails("LastSync=" + (lastSyncStart?.ToString()));
          DateTime? forcedFullSyncDate = settings.ForcedFullSyncDate;
          if (forcedFullSyncDate.HasValue)
          {
            LogDetails("ForcedFullSync=" + (forcedFullSyncDate?.ToString()));
          }
          if (forcedFullSyncDate.HasValue)
          {
            lastSync = lastSyncStart;
            // The full sync is forced only when the last sync started before the administrator's
            // date. For example, a last sync one day before that date forces it, and one a day
            // after does not.
            if (lastSync.HasValue && lastSync < forcedFullSyncDate)
            {
              // With ForcedFullSyncDateAlways, pending changes do not block the full sync. localChangesPending
              // is cleared, so the database is deleted even though upload did not finish.
              if (settings.ForcedFullSyncDateAlways)
              {
                localChangesPending = false;
              }
              m_syncDetails.Append(" <ForcedFullSync:").Append(forcedFullSyncDate).Append(" LastSync:")
                .Append(lastSyncStart);
              // The detail log records whether the database is actually deleted in this case.
              m_syncDetails.Append((!config.IsBackgroundSync && !localChangesPending) ? " DbDeleted/>" : "/>");
              // A background sync cannot run the forced full sync. It sets AdminFullSync and
              // throws so the user starts a sync manually.
              if (config.IsBackgroundSync)
              {
                result |= SyncResult.AdminFullSync;
                throw new Exception(Localization.GetTextOrDefault("SyncAlertFullSync", "Please Start Sync Manually: Administrator Forced Full Sync"));
              }
              if (localChangesPending)
              {
                throw new Exception(Localization.GetTextOrDefault("SyncAlertCantFullSync", "Can't execute Full Sync forced by Administrator because upload of local changes failed"));
              }
              // Clearing lastSyncStart after the delete makes fullSync true further down.
              db.Delete();
              lastSyncStart = null;
            }
          }
        }
      }
      if (customizationDownloaded)
      {
        // applyCustomization is set the same way as the dbScripts construction above, so dbScripts
        // is non-null in every branch that reads it.
        result |= SyncResult.CustomizationReady;
        // applyCustomization means "apply the downloaded customization". Background sync never applies it, and
        // any case that would need a database delete while local changes are pending turns it off.
        bool applyCustomization = !config.IsBackgroundSync;
        if (applyCustomization)
        {
          // Without an anchor, the new customization is applied on an emptied database. Pending
          // local changes block both the delete and the apply.
          if (!lastSyncStart.HasValue)
          {
            if (localChangesPending)
            {
              applyCustomization = false;
            }
            else
            {
              db.Delete();
            }
          }
          else if (settings.FullSchemaSync && dbScripts.bDbScriptChanged)
          {
            if (localChangesPending)
            {
              applyCustomization = false;
            }
            else
            {
              db.Delete();
              lastSyncStart = null;
              m_syncDetails.Append(" <ForceFullSchemaSync:DbDeleted/>");
            }
          }
          else
          {
            // In the remaining case UpdateCustomization decides whether to apply and reports
            // through applyLayouts whether layouts need refreshing.
            applyCustomization = UpdateCustomization(db, dbScripts, customizationDirectory, localChangesPending, out applyLayouts);
          }
          if (!applyCustomization && localChangesPending)
          {
            IssueWarning(Localization.GetTextOrDefault("Sync.WarningCantUpdateApp", "Application can't be updated because of Sync Errors.\nPlease resolve them and synchronize again."));
          }
        }
        if (applyCustomization)
        {
          // The database is closed before server settings are applied. The metadata cache and
          // localization are then rebuilt so every later step sees the new customization.
          db.Close();
          MobileCrm.Data.Customization.ServerSettings.Apply(config, customizationDirectory, externalConfiguration, Log);
          customizationFinalizer?.Finish();
          config.CustomizationDirectory = customizationDirectory;
          config.ProjectVersion = projectVersion;
          config.CustomizationLevel = customizationLevel;
          result |= SyncResult.CustomizationDownloaded;
          config.LegacyVersion = null;
          Metadata.ClearCache();
          Localization.Initialize(config);
          // Entities introduced by the new customization get zero change counts without resetting
          // the existing ones.
          foreach (string entityName in Metadata.Entities.Keys)
          {
            if (!m_changeCounts.ContainsKey(entityName))
            {
              m_changeCounts[entityName] = 0;
            }
          }
          MetaEntity entity;
          if (Metadata.Entities.TryGetValue("renvaren_favorite", out entity) && entity["ownerid"] == null)
          {
            Log("WARN: renvaren_favorite.ownerid field is missing; Favorites won't work properly.\n");
          }
          if (IsSalesforce)
          {
            // A new customization on Salesforce wipes the stored layout configuration and
            // re-enables the layout download unless multiple layouts are disabled.
            applyLayouts = true;
            SalesforceMetadata.WipeLayoutConfiguration();
            downloadSalesforceLayouts = !settings.SalesforceDisableMultipleLayouts;
          }
          if (!syncStartAudited)
          {
            SendDatabaseAuditRecord("SYNCSTART", sessionId, 201);
          }
        }
      }
      // fullSync is read after any forced or schema-driven delete above, so those cases also count as
      // a full sync.
      bool fullSync = !lastSyncStart.HasValue;
      // Permissions are refreshed when layouts changed, when permissions have not been fetched
      // since the app started, or for access teams on server version 5. They are also refreshed
      // when field-level permissions went from off at the start of this pass to on now.
      applyLayouts = applyLayouts || !m_isPermissionsSyncedSinceAppStart;
      if (settings.SyncSharedForAccessTeams && m_service.ServerVersion == 5)
      {
        applyLayouts = true;
      }
      if (applyLayoutFLP != settings.SyncFieldLevelPermissions && settings.SyncFieldLevelPermissions)
      {
        applyLayouts = true;
      }
      // A background restart never downloads permissions here. A full sync always does otherwise.
      if (!m_restartSyncInBackground && (applyLayouts || fullSync))
      {
        DownloadPermissions();
        m_isPermissionsSyncedSinceAppStart = true;
      }
      // A full sync that brought no new customization still applies server settings from the
      // external configuration.
      if (fullSync && !customizationDownloaded)
      {
        MobileCrm.Data.Customization.ServerSettings.Apply(config, externalConfiguration, null, Log);
      }
      if (downloadSalesforceLayouts)
      {
        // layoutsSynced only feeds the log line in finally. Any failure is rethrown and ends the
        // sync.
        bool layoutsSynced = true;
        int layoutsStart = Environment.TickCount;
        try
        {
          SetSyncTitle("Layouts");
          int numApiCallsBeforeLayouts = m_service.NumApiCalls;
          SalesforceService.SyncLayoutConfiguration();
          m_isSalesforceLayoutsSyncedSinceAppStart = true;
          m_apiCallsSalesforceLayouts = m_service.NumApiCalls - numApiCallsBeforeLayouts;
        }
        catch
        {
          layoutsSynced = false;
          throw;
        }
        finally
        {
          int layoutsEnd = Environment.TickCount;
          Log("<SyncLayouts Success=" + layoutsSynced + " Tim=" + (layoutsEnd - layoutsStart) + "ms />\n");
        }
      }
      m_syncStatus.PrepareTime = Environment.TickCount - phaseStart;
      // The download is deferred to a background restart only for a foreground first pass with the
      // option enabled and no upload errors or app lock. The prepare call count here excludes both
      // the upload and layout calls.
      if (!m_restartSyncInBackground && !config.IsBackgroundSync && settings.SyncDownloadOnBackground && m_nUploadErrors == 0 && (result & (SyncResult.UploadErrors | SyncResult.AppLocked)) == 0)
      {
        result |= SyncResult.RestartSyncInBackground;
        m_apiCallsPrepare = m_service.NumApiCalls - m_apiCallsUploader - m_apiCallsSalesforceLayouts;
      }
      else
      {
        // Cleanup is marked as not yet executed when an earlier cleanup is still owed or on a full
        // sync. The need flag is then set for this pass.
        if (m_cleanupNeeded || fullSync)
        {
          m_lastSyncExecutedCleanup = false;
        }
        m_cleanupNeeded = true;
        DownloadSetup(settings, isHighEndDevice);
        m_syncDetails.AppendLine().AppendLine(fullSync ? "<FullSync>" : "<IncSync>");
        if (SyncEngineSetup.StripHtml)
        {
          HtmlTools.Prepare();
        }
        if (IsSalesforce)
        {
          bool linkedFilesDetected = true;
          int linkedFilesStart = Environment.TickCount;
          try
          {
            SetSyncTitle("LinkedSalesforceFiles");
            // The linked file scan is told whether this is a full sync. Its success and document
            // count are logged even when it throws.
            SalesforceService.InitializeLinkedContentManager(fullSync);
          }
          catch
          {
            linkedFilesDetected = false;
            throw;
          }
          finally
          {
            int linkedFilesEnd = Environment.TickCount;
            m_syncDetails.AppendLine("<SyncDetectLinkedSalesforceFiles Success=" + linkedFilesDetected + " Cnt=" + (SalesforceService.LinkedContentManager?.GetAllContentDocumentIds()?.Count() ?? 0) + " Tim=" + (linkedFilesEnd - linkedFilesStart) + "ms />");
          }
        }
        // The received count is snapshotted so the log reports only the records received by this
        // download.
        int nRecv = m_nRecv;
        phaseStart = Environment.TickCount;
        try
        {
          m_apiCallsPrepare = m_service.NumApiCalls - m_apiCallsUploader;
          DoExecute(db);
        }
        finally
        {
          // The finally block writes the receive count, the time and the closing tag even when
          // DoExecute throws, so the detail log stays balanced.
          m_syncDetails.AppendLine().Append(" Recv=").Append(m_nRecv - nRecv).Append(" TotalTim=")
            .Append(Environment.TickCount - phaseStart);
          m_syncDetails.AppendLine().Append(fullSync ? "</FullSync>" : "</IncSync>");
        }
        // SYNCEND is sent only when the download completes. A deferred restart does not send it
        // here.
        SendDatabaseAuditRecord("SYNCEND", sessionId, 202);
      }
    }
    finally
    {
      // Runs even on failure once connected. It totals the API calls including the Salesforce
      // mobile service's, and releases the wrapped service and the HTML tools.
      if (IsSalesforce)
      {
        SalesforceService.LogDetails();
        m_apiCallsSalesforceXrm = SalesforceService.RenvarenMobileService.NumApiCalls;
      }
      m_apiCallsTotal = m_service.NumApiCalls + m_apiCallsSalesforceXrm;
      m_serviceWrapper.ReleaseService();
      HtmlTools.Release();
    }
  }

  /// <summary>
  /// Connects through the factory and wires a Salesforce service to the local database and to the
  /// sync and diagnostic logs. The service used for the sync is the one returned by the wrapper,
  /// which Execute releases in its finally block.
  /// </summary>
  private ICrmService CreateServiceForSync(LoginInfo settings, IDatabase database)
  {
    ICrmService crmService = CrmServiceFactory.Connect(settings, Log);
    if (crmService is SalesforceService salesforceService)
    {
      salesforceService.LocalDatabase = database;
      salesforceService.IsCreatedForSync = true;
      salesforceService.SyncDetailLogWriter = delegate(string msg)
      {
        m_syncDetails?.AppendLine(msg);
      };
      salesforceService.SyncDiagnosticLogWriter = LogDetails;
    }
    m_serviceWrapper = new CrmServiceWrapper(crmService);
    return m_serviceWrapper.GetService();
  }

  private void UploadSetup(LoginInfo settings)
  {
    SyncEngineSetup.DetailLogs = settings.LogSyncDetails;
    // Batch sizes drop to 0 when the service cannot execute multiple requests at once.
    SyncEngineSetup.MaxExecuteMultiple = ((!m_service.CanExecuteMultiple) ? 0 : settings.MaxExecuteMultiple);
    SyncEngineSetup.MaxExecuteMultipleDataSize = ((!m_service.CanExecuteMultiple) ? 0 : settings.MaxExecuteMultipleDataSize);
    SyncEngineSetup.UploadRecordsInChronologicalOrder = settings.UploadRecordsInChronologicalOrder;
    PrepareAdvancedSetup(isHighEndDevice: false, forUpload: true);
  }

  private void DownloadSetup(LoginInfo settings, bool isHighEndDevice)
  {
    SyncEngineSetup.DetailLogs = settings.LogSyncDetails;
    SyncEngineSetup.AsyncAttachmentsDownload = settings.AsyncAttachmentsDownload;
    // Row-version change tracking needs both the setting and server support.
    SyncEngineSetup.UseRowVersionChangeTracking = settings.UseRowVersionChangeTracking && ICrmServiceHelper.HasMinActiveRowVersion(m_service);
    SyncEngineSetup.IncSyncUsesVersionNumberSorting = settings.IncSyncUsesVersionNumberSorting;
    SyncEngineSetup.StripHtml = settings.SyncEmailAsText;
    SyncEngineSetup.DisableSyncAnalyzer = settings.DisableSyncAnalyzer;
    // The receive limit is one above MaxSyncCount, for example 5000 becomes 5001. At int.MaxValue
    // it is left unchanged so it does not overflow.
    m_maxRecv = settings.MaxSyncCount;
    if (m_maxRecv < int.MaxValue)
    {
      m_maxRecv++;
    }
    m_maxAttachmentSize = settings.MaxAttachmentSize;
    // Defaults are three threads and a cache size of zero. Only nonzero advanced values override
    // them.
    SyncEngineSetup.NumDownloaderThreads = 3;
    SyncEngineSetup.DownloaderCacheSize = 0;
    PrepareAdvancedSetup(isHighEndDevice, forUpload: false);
    if (m_advancedSetup != null)
    {
      if (m_advancedSetup.DownloadCacheSize != 0)
      {
        // The advanced cache size is in megabytes and is converted to bytes, so 8 becomes 8388608.
        SyncEngineSetup.DownloaderCacheSize = m_advancedSetup.DownloadCacheSize * 1048576;
      }
      if (m_advancedSetup.NumDownloadThreads != 0)
      {
        SyncEngineSetup.NumDownloaderThreads = m_advancedSetup.NumDownloadThreads;
      }
      if (m_advancedSetup.NoIncSyncVersionNumberSorting)
      {
        SyncEngineSetup.IncSyncUsesVersionNumberSorting = false;
      }
      if (m_advancedSetup.NoInterruptedEntitySync)
      {
        SyncEngineSetup.SupportInterruptedEntitySync = false;
      }
    }
    // A cache size still at zero means none was configured, so the size is chosen from the device
    // class.
    if (SyncEngineSetup.DownloaderCacheSize == 0)
    {
      SyncEngineSetup.SetupDownloaderCache(isHighEndDevice);
    }
  }

  /// <summary>
  /// Reads SyncSetup.xml only when an external configuration is set and the file exists. Upload
  /// fills m_uploadOrderSetup and download fills m_advancedSetup, and each is logged. Read or parse
  /// errors are logged and not thrown, so the sync continues without advanced setup.
  /// </summary>
  private void PrepareAdvancedSetup(bool isHighEndDevice, bool forUpload)
  {
    string setupXml = null;
    string setupFile = "SyncSetup.xml";
    try
    {
      if (!string.IsNullOrEmpty(m_config.ExternalConfiguration) && m_config.DataConfigExists(setupFile))
      {
        using (StreamReader streamReader = m_config.OpenDataConfig(setupFile))
        {
          setupXml = streamReader.ReadToEnd();
        }
      }
      if (string.IsNullOrEmpty(setupXml))
      {
        return;
      }
      if (forUpload)
      {
        m_uploadOrderSetup = SESetup.GetUploadSetup(setupXml);
        if (m_uploadOrderSetup != null)
        {
          using StreamWriter streamWriter = SyncEngine.OpenSyncLog(m_config);
          streamWriter.WriteLine(m_uploadOrderSetup);
        }
      }
      else
      {
        m_advancedSetup = SESetup.GetThisMachineSetup(setupXml, isHighEndDevice, false);
        if (m_advancedSetup != null)
        {
          string setupDescription = m_advancedSetup.ToString();
          using StreamWriter streamWriter = SyncEngine.OpenSyncLog(m_config);
          streamWriter.WriteLine("<AdvancedSetup>");
          streamWriter.Write(setupDescription);
          streamWriter.WriteLine("</AdvancedSetup>");
        }
      }
    }
    catch (Exception e)
    {
      LogException("Can't read " + setupFile, e);
    }
  }

  /// <summary>
  /// A foreground process gets access at once with a null access object. A background sync waits up
  /// to the timeout on the shared mutex and returns false if it is not acquired. On success the
  /// returned object wraps the held mutex.
  /// </summary>
  public static bool GetWriteAccess(int timeoutMilliseconds, out IDisposable accessObject)
  {
    accessObject = null;
    if (!Configuration.Instance.IsBackgroundSync)
    {
      return true;
    }
    Mutex mutex = m_writeMutex;
    if (!mutex.WaitOne(timeoutMilliseconds))
    {
      return false;
    }
    accessObject = new SyncWriteAccess(mutex);
    return true;
  }

  /// <summary>
  /// Returns null in the foreground. With a counter, it tries the mutex without waiting and throws
  /// LateWriteAccessException if the mutex is busy or the counter no longer matches
  /// m_lastAccessCounter, releasing the mutex in the second case. Without a counter it waits the
  /// uploader timeout.
  /// </summary>
  private IDisposable GetWriteAccess(int? accessCounter = null)
  {
    if (!Configuration.Instance.IsBackgroundSync)
    {
      return null;
    }
    Mutex mutex = m_writeMutex;
    if (accessCounter.HasValue)
    {
      if (!mutex.WaitOne(0))
      {
        throw new LateWriteAccessException();
      }
      if (accessCounter.Value != m_lastAccessCounter)
      {
        mutex.ReleaseMutex();
        throw new LateWriteAccessException();
      }
    }
    else if (!mutex.WaitOne(Uploader_GetWriteAccess_Timeout))
    {
      throw new Exception("DB write access blocked");
    }
    return new SyncWriteAccess(mutex);
  }

  /// <summary>
  /// Called at the start of every non-restart sync, so a background restart shares the mutex of the
  /// pass that deferred it.
  /// </summary>
  private static void RefreshWriteAccess()
  {
    m_writeMutex = new Mutex();
  }

  /// <summary>
  /// The first warning's text is kept. The second replaces it with a generic message, and later
  /// warnings only raise the count.
  /// </summary>
  private void IssueWarning(string text)
  {
    if (m_nWarnings++ == 0)
    {
      m_warning = text;
    }
    else if (m_nWarnings == 2)
    {
      m_warning = Localization.GetTextOrDefault("Sync.MultipleWarnings", "Sync generated multiple warnings. Please see the log.");
    }
  }

  private string GetLocalizedEntityName(string entityName)
  {
    return Localization.GetTextOrDefault(entityName, entityName);
  }

  /// <summary>
  /// The first three entity names are joined with commas. Any further entity appends ", ..." once,
  /// so A, B, C, D and E give "A, B, C, ...".
  /// </summary>
  private void IssueTooManyRowsWarning(string entityName)
  {
    if (++m_nTooManyRowsEntitys == 1)
    {
      m_tooManyRowsEntitys = GetLocalizedEntityName(entityName);
    }
    else if (m_nTooManyRowsEntitys <= 3)
    {
      m_tooManyRowsEntitys = m_tooManyRowsEntitys + ", " + GetLocalizedEntityName(entityName);
    }
    else if (!m_tooManyRowsEntitys.EndsWith(", ..."))
    {
      m_tooManyRowsEntitys += ", ...";
    }
  }

  /// <summary>
  /// Works the same way as the previous method, but for entities that background sync cannot handle
  /// reliably.
  /// </summary>
  private void IssueTooManyRowsForBkSyncWarning(string entityName)
  {
    if (++m_nTooManyRowsForBkSyncEntitys == 1)
    {
      m_tooManyRowsForBkSyncEntitys = GetLocalizedEntityName(entityName);
    }
    else if (m_nTooManyRowsForBkSyncEntitys <= 3)
    {
      m_tooManyRowsForBkSyncEntitys = m_tooManyRowsForBkSyncEntitys + ", " + GetLocalizedEntityName(entityName);
    }
    else if (!m_tooManyRowsForBkSyncEntitys.EndsWith(", ..."))
    {
      m_tooManyRowsForBkSyncEntitys += ", ...";
    }
  }

  /// <summary>
  /// Turns each entity list into one warning and resets it. Both lists present count as two
  /// warnings, which yields the generic multiple-warnings text.
  /// </summary>
  private string GetWarning()
  {
    if (m_tooManyRowsEntitys != null)
    {
      string warningFormat = Localization.GetTextOrDefault("Sync.WarnTooManyRows", "Warning:\n{0} entity has more records than allowed in the configuration; not all records were downloaded.");
      IssueWarning(string.Format(warningFormat, m_tooManyRowsEntitys));
      m_tooManyRowsEntitys = null;
      m_nTooManyRowsEntitys = 0;
    }
    if (m_tooManyRowsForBkSyncEntitys != null)
    {
      string warningFormat = Localization.GetTextOrDefault("Sync.WarnTooManyRowsForBkSync", "Warning:\nBackground Sync cannot reliably synchronize {0} entity. Consider using Foreground Sync.\n(Go to Setup > Accounts > CRM and tap the sync button.)");
      IssueWarning(string.Format(warningFormat, m_tooManyRowsForBkSyncEntitys));
      m_tooManyRowsForBkSyncEntitys = null;
      m_nTooManyRowsForBkSyncEntitys = 0;
    }
    return m_warning;
  }

  /// <summary>
  /// Entry point for one sync. It returns the warning text on success or the extended error message
  /// on failure, with flags in result. Results passed in from an e-signature pass move the start
  /// time back by its duration, merge its flags and skip the sync if they contain Aborted.
  /// </summary>
  public static string Execute(IDatabase db, Configuration config, out SyncResult result, Func<string[], int, bool> progress, SyncConflict conflictCallback, bool isHighEndDevice, bool isRequestedByUser, bool isRestartSync = false, SyncBook syncBook = null, ESignatureSyncStats eSignatureStats = null)
  {
    result = SyncResult.Normal;
    SyncEngine syncEngine = new SyncEngine
    {
      m_config = config,
      m_restartSyncInBackground = isRestartSync
    };
    syncEngine.m_syncStatus.SyncBook = syncBook ?? new SyncBook();
    bool isBackgroundSync = config.IsBackgroundSync;
    if (!isRestartSync)
    {
      // Restart passes keep the existing mutex so they stay serialized with the writer of the pass
      // that deferred them.
      RefreshWriteAccess();
    }
    int tickCount = Environment.TickCount;
    DateTime syncStartDate = DateTime.Now;
    try
    {
      string eSignatureDetails = null;
      if (eSignatureStats != null)
      {
        syncStartDate = eSignatureStats.StartedAt;
        tickCount -= eSignatureStats.Duration;
        result |= eSignatureStats.Result;
        if (eSignatureStats.UserError != null)
        {
          syncEngine.IssueWarning(eSignatureStats.UserError);
        }
        syncEngine.m_syncStatus.DocuSignStats = eSignatureStats.Stats;
        eSignatureDetails = eSignatureStats.Details;
      }
      syncEngine.StartSyncLog(config, syncStartDate, eSignatureDetails);
      syncEngine.m_syncFlags = SyncFlags.NormalSync;
      syncEngine.m_syncStatus.IsBackground = isBackgroundSync;
      syncEngine.ProgressCallback = progress;
      syncEngine.ConflictCallback = conflictCallback;
      EntityUploader.TotalUploaderTime = 0;
      if ((result & SyncResult.Aborted) == 0)
      {
        syncEngine.Execute(db, isHighEndDevice, ref result);
      }

      // Warnings are collected only when ShowSyncWarnings is on. Any warning adds the Warning
      // flag.
      string warning = config.Settings.ShowSyncWarnings ? syncEngine.GetWarning() : null;
      if (warning != null)
      {
        result |= SyncResult.Warning;
      }
      return warning;
    }
    catch (Exception ex)
    {
      // Known exception types map to one flag each. Other exceptions are walked through their
      // inner chain.
      if (ex is UserAbortException)
      {
        result |= SyncResult.Aborted;
      }
      else if (ex is WipeoutException)
      {
        result |= SyncResult.Wiped;
      }
      else if (ex is LockAppException)
      {
        result |= SyncResult.AppLocked;
      }
      else if (ex is MissingAppProjectException)
      {
        result |= SyncResult.MissingAppProject;
      }
      else
      {
        for (Exception innerException = ex; innerException != null; innerException = innerException.InnerException)
        {
          // Every web-related exception in the chain adds WebError. The walk continues until both
          // WebError and OAuthError are set, so a deeper exception can still add OAuthError.
          if (innerException is HttpException || innerException is WebException || innerException is WebRequestException)
          {
            result |= SyncResult.WebError;
            if (innerException.Data.Contains(SyncResult.OAuthError))
            {
              result |= SyncResult.OAuthError;
            }

            if (!result.HasFlag(SyncResult.WebError | SyncResult.OAuthError))
            {
              continue;
            }

            break;
          }
          // A password-change exception anywhere in the inner chain adds its flag. The walk ends
          // early only after both web flags are set.
          if (innerException is ChangeXrmPasswordException)
          {
            result |= SyncResult.ChangeXrmServerPassword;
          }
        }
      }

      syncEngine.LogException(null, ex);
      string extendedMessage = ex.GetExtendedMessage();
      syncEngine.m_syncStatus.Error = extendedMessage;
      return extendedMessage;
    }
    finally
    {
      // Runs on success and failure alike. Upload errors are turned into a flag before the status
      // is recorded.
      if (syncEngine.m_nUploadErrors > 0)
      {
        result |= SyncResult.UploadErrors;
      }
      SyncStatus syncStatus = syncEngine.m_syncStatus;
      syncStatus.IsRestartSync = isRestartSync;
      syncStatus.IsRequestedByUser = isRequestedByUser;
      syncStatus.Result = result;
      syncStatus.CntSent = syncEngine.m_nSent;
      syncStatus.CntReceived = syncEngine.m_nRecv;
      syncStatus.TotalSyncTime = Environment.TickCount - tickCount;
      syncStatus.Details = syncEngine.m_syncDetails.ToString();
      syncStatus.CntThreads = (syncEngine.m_bUseDownloader ? SyncEngineSetup.NumDownloaderThreads : 0);
      syncStatus.ApiCalls = syncEngine.GetApiCallsInfo();
      CurrencyManager.Instance = null;
      // Incomplete entities are skipped when a background restart is pending, since the download
      // has not run yet.
      List<string> incompleteEntities = ((result & SyncResult.RestartSyncInBackground) != 0) ? null : Anchor.GetIncompleteEntities(db);
      WriteSyncLog(config, syncStatus, syncEngine.m_errorLog.ToString(), incompleteEntities);
      UsageLogger.LogSyncOperation(isBackgroundSync, syncStatus.TotalSyncTime, isRequestedByUser);
    }
  }

  /// <summary>
  /// Describes each row of rs_changelog whose third column is not 2, labelled with entity, primary
  /// name, id and, on Salesforce, the external id. Audit rows are reduced to the label when
  /// compressAudits is set. SharePoint documents are described by file and regarding record, and
  /// other rows by the JSON of their changes built with a dummy service.
  /// </summary>
  public static string RecordChangesAsString(IDatabase db, LoginInfo settings, bool compressAudits = true)
  {
    StringBuilder sb = new StringBuilder("*** List of changed entity records ***");
    sb.AppendLine().AppendLine();
    try
    {
      using ICrmService service = CrmServiceFactory.GetDummyService(settings);
      WebService.Salesforce.IdMapper idMapper = null;
      if (Configuration.Instance.Settings.IsConnectedToSalesforce)
      {
        // The Salesforce id mapper is acquired only when connected to Salesforce and released in
        // the inner finally block.
        WebService.Salesforce.IdMapper.GetInstance(ref idMapper);
      }
      try
      {
        using IDataReader reader = db.ExecuteReader("SELECT * FROM rs_changelog");
        while (reader.Read())
        {
          Guid guid = reader.GetGuid(0);
          string entityName = reader.GetString(1);
          if ((int)reader.GetValue(2) != 2)
          {
            string primaryName = Reference.LoadEntityPrimaryName(guid, entityName, "?", db);
            string externalId = idMapper?.FindExternalId(guid);
            string recordLabel = ((externalId != null) ? $"[{entityName}, {primaryName}, {guid}, {externalId}]" : $"[{entityName}, {primaryName}, {guid}]");
            if (compressAudits && entityName == "renvaren_mobileaudit")
            {
              sb.AppendLine(recordLabel);
              continue;
            }
            if (entityName == "renvaren_sharepointdoc")
            {
              using IDataReader dataReader = db.ExecuteReader("SELECT renvaren_filename, renvaren_regardingid, renvaren_regardingidTarget, renvaren_source FROM renvaren_sharepointdoc WHERE renvaren_sharepointdocid=?", guid);
              if (dataReader.Read())
              {
                string fileName = dataReader.GetSafeString(0);
                Guid? regardingId = dataReader.GetSafeGuid(1);
                string regardingTarget = dataReader.GetSafeString(2);
                string storageSource = ((CloudStorageSource)dataReader.GetInt32(3)).ToString();
                if (regardingId.HasValue)
                {
                  // When the regarding record's name cannot be loaded, its id string is used
                  // instead.
                  string regardingName = Reference.LoadEntityPrimaryName(regardingId.Value, regardingTarget, regardingId.Value.ToString());
                  sb.Append(storageSource).Append(" doc ").Append(fileName)
                    .Append(" attached to ")
                    .Append(regardingTarget)
                    .Append(" ")
                    .AppendLine(regardingName);
                }
              }

              continue;
            }

            string changesJson = UploadRequest.RecordChangesAsJsonString(db, service, Metadata.Entities[entityName], guid, idMapper);
            if (changesJson != null)
            {
              sb.Append(recordLabel).Append("  ---> ").AppendLine(changesJson);
            }
          }
        }
      }
      finally
      {
        idMapper?.ReleaseInstance();
      }
    }
    catch (Exception ex)
    {
      // Any error is appended to the text instead of thrown, so the caller always gets a string.
      sb.AppendLine(ex.ToString());
    }
    return sb.ToString();
  }

  /// <summary>
  /// Once the log passes 100000 characters, that length is remembered as the cut point. When the
  /// log exceeds MaxLogSize, everything before the cut point is removed, or the first half if no
  /// cut point was set, and a truncation marker is prepended.
  /// </summary>
  private void CheckLog()
  {
    if (m_logTruncPos == 0 && m_errorLog.Length > 100000)
    {
      m_logTruncPos = m_errorLog.Length;
    }
    if (m_errorLog.Length > MaxLogSize)
    {
      if (m_logTruncPos == 0)
      {
        m_logTruncPos = m_errorLog.Length / 2;
      }
      m_errorLog.Remove(0, m_logTruncPos);
      m_errorLog.Insert(0, "=== LOG TRUNCATED === TOO LONG ===\n");
      // Resetting the cut point lets the next time the log passes 100000 characters set a fresh
      // one.
      m_logTruncPos = 0;
    }
  }
}
