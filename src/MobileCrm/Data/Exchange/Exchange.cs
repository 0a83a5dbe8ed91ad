/*
 * Decides from configuration which Exchange features are on, builds ExchangeService clients for
 * the stored account, and runs a sync pass. The pass drives the folder, email, contact and
 * calendar services through one ExchangeSyncContext, then deletes local records that no folder
 * lists any more. Building a client first talks to the server under 2007 SP1 to learn its version,
 * then requests that version. Progress from the services reaches the caller through a static
 * callback that Sync stores, so SetProgress works only during or after a Sync call. Helpers also
 * purge Exchange-sourced local rows and read or write the sync type of each folder in
 * renvaren_folder.
 */
using System;
using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data.Integration;
using Microsoft.Exchange.WebServices.Data;
using System.Net;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Crm2011;
namespace MobileCrm.Data.Exchange
{
	public class Exchange
	{
		/// <summary>
		/// Sync does nothing, not even cleanup, unless at least one of the four features is on.
		/// </summary>
		public static bool IsEnabled
		{
			get
			{
				return Exchange.IsEmailEnabled || Exchange.IsContactEnabled || Exchange.IsCalendarEnabled || Exchange.IsTaskEnabled;
			}
		}
		public static bool IsCalendarEnabled
		{
			get
			{
				// Calendar and contact sync are off whenever IsConnectedToSalesforce is set,
				// whatever the Exchange flag says.
				return Configuration.Instance.Exchange.Calendar && !Configuration.Instance.Settings.IsConnectedToSalesforce;
			}
		}
		public static bool IsContactEnabled
		{
			get
			{
				return Configuration.Instance.Exchange.Contact && !Configuration.Instance.Settings.IsConnectedToSalesforce;
			}
		}
		public static bool IsEmailEnabled
		{
			get
			{
				// Email needs both integration-level email switches as well as the Exchange flag;
				// this one property gates email sync, cleanup and deletion.
				return Integration.Synchronization.IsEmailEnabled && Integration.Synchronization.IsEmailMetadataEnabled && Configuration.Instance.Exchange.Email;
			}
		}
		public static bool IsTaskEnabled
		{
			get
			{
				// Task depends on the flag alone; Sync runs no task step, but Cleanup and
				// DeleteLocalData use it.
				return Configuration.Instance.Exchange.Task;
			}
		}
		public static Uri GetUrl(ExchangeAccount account)
		{
			ExchangeService exchangeService = Exchange.CreateServiceInstance(ExchangeVersion.Exchange2007_SP1, account);
			// Autodiscovery finds the endpoint from the account's email address and stores it in
			// Url, replacing any URL taken from the account; IsHttpsRedirection decides whether
			// each redirection is followed.
			exchangeService.AutodiscoverUrl(account.Email, new AutodiscoverRedirectionUrlValidationCallback(Exchange.IsHttpsRedirection));
			return exchangeService.Url;
		}
		private static bool IsHttpsRedirection(string redirectionUrl)
		{
			Uri uri;
			// Only absolute https URLs pass; an http URL or a relative path returns false, so
			// autodiscovery refuses that redirection.
			return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps;
		}
		public static void Test(ExchangeAccount account)
		{
			// GetVersion makes a server request when no server info is known yet, so a bad URL or
			// credential surfaces as an exception here; the version itself is discarded.
			Exchange.GetVersion(Exchange.CreateServiceInstance(ExchangeVersion.Exchange2007_SP1, account));
		}
		/// <summary>
		/// Asks the mail server (Microsoft Graph) for the signed-in user's mail address, or the user principal name
		/// when the mailbox has no address set.
		/// </summary>
		public static string GetEmail(ExchangeAccount account)
		{
			var graph = new GraphService().GetGraphClient(Configuration.Instance.Settings.IdentityProvider, account);
			// Blocking on the task with GetAwaiter().GetResult() rethrows the call's own exception
			// rather than an AggregateException.
			var me = graph.Me.GetAsync().GetAwaiter().GetResult();
			return me == null ? null : me.Mail ?? me.UserPrincipalName;
		}
		internal static ExchangeVersion GetVersion(ExchangeService service)
		{
			if (service.ServerInfo == null)
			{
				// ServerInfo is filled from the response of a request; this bind is made only to
				// get it set, and the folder is not used.
				Microsoft.Exchange.WebServices.Data.Folder.Bind(service, WellKnownFolderName.SearchFolders);
			}
			ExchangeServerInfo serverInfo = service.ServerInfo;
			// Worked mapping: 15.0 build 847 gives 2013 SP1, 15.0 build 846 gives 2013, and 15.1
			// gives 2013 SP1. For 14, minor 3 gives 2010 SP2, 1 gives SP1 and 0 gives 2010. Any
			// other major below 15, such as 8, gives 2007 SP1.
			if (serverInfo.MajorVersion >= 15)
			{
				if (serverInfo.MinorVersion > 0 || serverInfo.MajorBuildNumber >= 847)
				{
					return ExchangeVersion.Exchange2013_SP1;
				}
				return ExchangeVersion.Exchange2013;
			}
			else
			{
				if (serverInfo.MajorVersion != 14)
				{
					return ExchangeVersion.Exchange2007_SP1;
				}
				if (serverInfo.MinorVersion >= 2)
				{
					return ExchangeVersion.Exchange2010_SP2;
				}
				if (serverInfo.MinorVersion == 1)
				{
					return ExchangeVersion.Exchange2010_SP1;
				}
				return ExchangeVersion.Exchange2010;
			}
		}
		internal static ExchangeService CreateServiceInstance()
		{
			return Exchange.CreateServiceInstance(ServerAccount.Load<ExchangeAccount>(Configuration.Instance));
		}
		internal static ExchangeService CreateServiceInstance(ExchangeAccount account)
		{
			// The probe starts at 2007 SP1, the value GetVersion also falls back to. Later calls
			// then use the detected version through RequestedServerVersion.
			ExchangeService exchangeService = Exchange.CreateServiceInstance(ExchangeVersion.Exchange2007_SP1, account);
			ExchangeVersion version = Exchange.GetVersion(exchangeService);
			exchangeService.RequestedServerVersion = version;
			return exchangeService;
		}
		internal static ExchangeService CreateServiceInstance(ExchangeVersion version)
		{
			ExchangeAccount account = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);
			return Exchange.CreateServiceInstance(version, account);
		}
		internal static ExchangeService CreateServiceInstance(ExchangeVersion version, ExchangeAccount account)
		{
			string ewsUrl = account.Url;
			// Keeps the URL exactly as the account holds it, without the EWS path, for use as the
			// OAuth resource further down.
			string resourceUrl = ewsUrl;
			ExchangeService exchangeService = new ExchangeService(version);
			if (ewsUrl != null)
			{
				// A base URL with or without a trailing slash gets one slash before
				// EWS/Exchange.asmx. A null account URL leaves Url unset, for autodiscovery to
				// fill as GetUrl does.
				if (!ewsUrl.EndsWith("/"))
				{
					ewsUrl += "/";
				}
				ewsUrl += "EWS/Exchange.asmx";
				exchangeService.Url = new Uri(ewsUrl);
			}
			// Autodiscovery skips the directory SCP lookup, and PreAuthenticate sends credentials
			// with the first request.
			exchangeService.EnableScpLookup = false;
			exchangeService.PreAuthenticate = true;
			string userName;
			string password;
			// Online accounts always use an OAuth token from the account, scoped to the Exchange
			// resource, and never reach the password code.
			if (account.ServerType == ExchangeAccountType.Online)
			{
				string accessToken = account.GetAccessToken(Configuration.Instance, OAuthClient.GetScopes(OAuthResource.Exchange, null)).AccessToken;
				exchangeService.Credentials = new OAuthCredentials(accessToken);
				return exchangeService;
			}
			userName = account.UserName;
			password = account.Password;
			// SameAsCrm reuses the CRM login: OAuth when a mode is set and a service token exists,
			// otherwise the CRM user's email or login and password.
			if (account.ServerType == ExchangeAccountType.SameAsCrm)
			{
				LoginInfo settings = Configuration.Instance.Settings;
				if (settings.OAuthMode != (int)OAuthMode.None && settings.ProtectedSettings.ServiceToken != null)
				{
					OAuthToken oAuthToken = settings.ExchangeOAuthToken;
					// The Exchange token is refreshed only when it is missing or past
					// AccessExpireDate. The first time, the refresh starts from the CRM service
					// token's clone. The result is kept in ExchangeOAuthToken, so later calls
					// reuse it until it expires.
					if (oAuthToken == null || oAuthToken.AccessExpireDate < DateTime.UtcNow)
					{
						if (oAuthToken == null)
						{
							oAuthToken = settings.ProtectedSettings.ServiceToken.Clone();
						}
						// When the account has no URL, the refresh uses a fixed default resource.
						if (string.IsNullOrEmpty(resourceUrl))
						{
							resourceUrl = "https://outlook.office365.com";
						}
						CrmService2011.RefreshAccessToken(oAuthToken, resourceUrl);
						settings.ExchangeOAuthToken = oAuthToken;
					}
					// Here the "Bearer " prefix is added to the token text, unlike the Online
					// branch.
					exchangeService.Credentials = new OAuthCredentials("Bearer " + oAuthToken.AccessToken);
					return exchangeService;
				}
				userName = (settings.SystemUserEmail ?? settings.UserLogin);
				password = settings.Password;
			}
			// A null password switches to the current user's default credentials. An empty user
			// name falls back to the account email.
			if (password != null)
			{
				exchangeService.Credentials = new NetworkCredential(string.IsNullOrEmpty(userName) ? account.Email : userName, password);
			}
			else
			{
				exchangeService.UseDefaultCredentials = true;
			}
			return exchangeService;
		}
		/// <summary>
		/// Passed to ExchangeSyncContext and returns the negation of ProgressCallback's answer. A
		/// null entity reports a null title with 0. Otherwise the entity name and the formatted
		/// sent and received counts are written into the shared two-element array, which is
		/// reported with 99.
		/// </summary>
		private static bool SetProgress(string entity, int sent, int received)
		{
			if (entity == null)
			{
				return !Exchange.ProgressCallback(null, 0);
			}
			Exchange.m_progressTitle[0] = entity;
			Exchange.m_progressTitle[1] = Localization.Format("FmtSyncSent", new object[]
			{
				sent,
				received
			});
			return !Exchange.ProgressCallback(Exchange.m_progressTitle, 99);
		}
		/// <summary>
		/// Returns null on success, or the error message when a step throws. Summary stays null
		/// unless the account has an email.
		/// </summary>
		internal static string Sync(IDatabase db, Func<string[], int, bool> progressCallback, out string summary)
		{
			string result = null;
			summary = null;
			// Must be stored before any service runs, because SetProgress reads it while the
			// services report progress.
			Exchange.ProgressCallback = progressCallback;
			if (Exchange.IsEnabled)
			{
				Configuration instance = Configuration.Instance;
				ExchangeAccount exchangeAccount = ServerAccount.Load<ExchangeAccount>(instance);
				// Without an account or email no sync runs, but Cleanup still removes Exchange
				// records that no folder lists.
				if (exchangeAccount != null && !string.IsNullOrEmpty(exchangeAccount.Email))
				{
					// TickCount is in milliseconds; in the default unchecked context, int
					// subtraction still gives the right duration across a wraparound.
					int syncStart = Environment.TickCount;
					int connectTime = 0;
					int foldersTime = 0;
					int emailsTime = 0;
					int contactsTime = 0;
					int calendarTime = 0;
					int cleanupTime = 0;
					ExchangeSyncContext exchangeSyncContext = new ExchangeSyncContext(db, exchangeAccount, new Func<string, int, int, bool>(Exchange.SetProgress));
					// The refresh token is remembered so the account is saved at the end only if
					// the sync changed it.
					string refreshToken = exchangeAccount.Token?.RefreshToken;
					try
					{
						int stepStart = Environment.TickCount;
						exchangeSyncContext.Connect();
						connectTime = Environment.TickCount - stepStart;
						stepStart = Environment.TickCount;
						int version = instance.Exchange.Version;
						// Folder, contact and calendar steps need Version above 1, while email
						// runs at any version. The steps always run in the order folders, emails,
						// contacts, calendar.
						if (version > 1)
						{
							stepStart = Environment.TickCount;
							ExchangeFolderService.Sync(exchangeSyncContext);
							foldersTime = Environment.TickCount - stepStart;
						}
						if (Exchange.IsEmailEnabled)
						{
							stepStart = Environment.TickCount;
							ExchangeEmailService.Sync(exchangeSyncContext);
							emailsTime = Environment.TickCount - stepStart;
						}
						if (version > 1)
						{
							// Contacts also need the renvaren_contact entity to be enabled in
							// metadata.
							if (Exchange.IsContactEnabled && Metadata.IsEntityEnabled("renvaren_contact"))
							{
								stepStart = Environment.TickCount;
								ExchangeContactService.Sync(exchangeSyncContext);
								contactsTime = Environment.TickCount - stepStart;
							}
							if (Exchange.IsCalendarEnabled)
							{
								stepStart = Environment.TickCount;
								ExchangeCalendarService.Sync(exchangeSyncContext);
								calendarTime = Environment.TickCount - stepStart;
							}
						}
						stepStart = Environment.TickCount;
						Exchange.Cleanup(db);
						cleanupTime = Environment.TickCount - stepStart;
					}
					catch (Exception ex)
					{
						// Any exception skips the remaining steps, cleanup included. Their times
						// stay 0, and the summary is still built with the error message.
						Integration.Synchronization.LogException(ex);
						result = ex.GetExtendedMessage(false);
					}
					summary = exchangeSyncContext.GetSyncSummary(Environment.TickCount - syncStart, connectTime, foldersTime, emailsTime, contactsTime, calendarTime, cleanupTime, result);
					if (refreshToken != exchangeAccount.Token?.RefreshToken)
					{
						exchangeAccount.Save(instance);
					}
				}
				else
				{
					Exchange.Cleanup(db);
				}
			}
			return result;
		}
		private static void Cleanup(IDatabase database)
		{
			// At Version 1 or below, cleanup does nothing.
			if (Configuration.Instance.Exchange.Version > 1)
			{
				// Dropping items of deleted folders first matters: CleanupLocalRecords keeps only
				// records still listed in renvaren_folderitem.
				database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_folderid] NOT IN (SELECT [renvaren_folderid] FROM [renvaren_folder])", Array.Empty<object>());
				if (EmailModel.Schema.Entity == null)
				{
					// When the email entity is absent from the schema, the email table is emptied
					// outright.
					database.ExecuteSingleNonQuery("DELETE FROM renvaren_email", Array.Empty<object>());
				}
				else if (Exchange.IsEmailEnabled)
				{
					database.ExecuteSingleNonQuery(EmailModel.Query.SqlCleanupEmailVirtualState, Array.Empty<object>());
				}
				if (Exchange.IsCalendarEnabled)
				{
					Exchange.CleanupLocalRecords(database, "appointment");
				}
				if (Exchange.IsContactEnabled)
				{
					Exchange.CleanupLocalRecords(database, "renvaren_contact");
				}
				if (Exchange.IsEmailEnabled)
				{
					Exchange.CleanupLocalRecords(database, EmailModel.Schema.EntityName);
				}
				if (Exchange.IsTaskEnabled)
				{
					Exchange.CleanupLocalRecords(database, "renvaren_task");
				}
			}
		}
		private static void CleanupLocalRecords(IDatabase db, string entityName)
		{
			MetaEntity metaEntity;
			// Skipped unless the entity exists and has the source column. The column names come
			// from EmailModel.Schema for every entity.
			if (Metadata.Entities.TryGetValue(entityName, out metaEntity) && metaEntity[EmailModel.Schema.renvaren_source] != null)
			{
				// Rows must come from Exchange, be local when the entity has an islocal column,
				// and have an email id or external id when one exists. They must also be listed in
				// no folder.
				int exchangeSource = (int)Source.Exchange;
				string sql = string.Concat(new string[]
				{
					"DELETE FROM [",
					metaEntity.Name,
					"] WHERE [",
					EmailModel.Schema.renvaren_source,
					"] = '",
					exchangeSource.ToString(),
					"'"
				});
				if (metaEntity[EmailModel.Schema.renvaren_islocal] != null)
				{
					sql = sql + " AND [" + EmailModel.Schema.renvaren_islocal + "] = '1'";
				}
				if (metaEntity[EmailModel.Schema.renvaren_emailid] != null)
				{
					sql = sql + "AND [" + EmailModel.Schema.renvaren_emailid + "] IS NOT NULL";
				}
				else if (metaEntity["renvaren_externalid"] != null)
				{
					sql += "AND [renvaren_externalid] IS NOT NULL";
				}
				sql = sql + " AND [" + metaEntity.PrimaryKeyName + "] NOT IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem])";
				if (EmailModel.Schema.EntityName == entityName)
				{
					// For the email entity, records whose renvaren_email row carries an error are
					// kept.
					sql = sql + " AND [" + metaEntity.PrimaryKeyName + "] NOT IN (SELECT [renvaren_activityid] FROM [renvaren_email] WHERE [renvaren_error] IS NOT NULL)";
				}
				db.ExecuteSingleNonQuery(sql, Array.Empty<object>());
			}
		}
		public static void DeleteLocalData(bool preserveFolderSelection = true)
		{
			// Removes Exchange-sourced data; email and appointment rows are removed only when
			// marked local.
			IDatabase instance = Database.Instance;
			if (Exchange.IsEmailEnabled)
			{
				Exchange.DeleteLocalData(instance, EmailModel.Schema.EntityName, EmailModel.Schema.renvaren_source, EmailModel.Schema.renvaren_islocal, Source.Exchange, true);
			}
			if (Configuration.Instance.Exchange.Version > 1)
			{
				if (Exchange.IsCalendarEnabled)
				{
					Exchange.DeleteLocalData(instance, "appointment", "renvaren_source", "renvaren_islocal", Source.Exchange, true);
				}
				if (Exchange.IsContactEnabled)
				{
					Exchange.DeleteLocalData(instance, "renvaren_contact", "renvaren_source", "renvaren_islocal", Source.Exchange, false);
				}
				if (Exchange.IsTaskEnabled)
				{
					Exchange.DeleteLocalData(instance, "renvaren_task", "renvaren_source", "renvaren_islocal", Source.Exchange, false);
				}
				if (Exchange.IsEmailEnabled)
				{
					// Without preserveFolderSelection the Exchange folders themselves are deleted.
					// Otherwise only their renvaren_syncstate is cleared, and their rows and sync
					// types stay.
					if (!preserveFolderSelection)
					{
						Exchange.DeleteLocalData(instance, "renvaren_folder", "renvaren_source", "renvaren_islocal", Source.Exchange, false);
					}
					else
					{
						instance.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate]=NULL WHERE [renvaren_source] = " + ((int)Source.Exchange).ToString(), Array.Empty<object>());
					}
					// Folder items whose folder is gone are removed afterwards, so deleting
					// folders also drops their item links.
					instance.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_folderid] NOT IN (SELECT [renvaren_folderid] FROM [renvaren_folder])", Array.Empty<object>());
					return;
				}
			}
			else if (Metadata.TryGetEntity("renvaren_folder") != null)
			{
				// At Version 1 or below the whole folder table is emptied when the entity exists.
				instance.ExecuteSingleNonQuery("DELETE FROM [renvaren_folder]", Array.Empty<object>());
			}
		}
		private static void DeleteLocalData(IDatabase database, string entityName, string renvaren_source, string renvaren_islocal, Source source, bool isLocal = false)
		{
			string text = string.Concat(new string[]
			{
				"DELETE FROM [",
				entityName,
				"] WHERE [",
				renvaren_source,
				"] = ",
				((int)source).ToString()
			});
			if (isLocal)
			{
				// isLocal narrows the delete to rows whose islocal column is 1.
				text = text + " AND [" + renvaren_islocal + "] = 1";
			}
			database.ExecuteSingleNonQuery(text, Array.Empty<object>());
		}
		/// <summary>
		/// Set by Sync and read by SetProgress.
		/// </summary>
		private static Func<string[], int, bool> ProgressCallback;
		/// <summary>
		/// One shared buffer, reused for every progress report.
		/// </summary>
		private static string[] m_progressTitle = new string[2];

		/// <summary>The stored local id and sync type of each folder of the account, by the folder's server id.</summary>
		internal static System.Collections.Generic.Dictionary<string, (Guid, SyncType?)> FetchSyncTypes(IDatabase db, string sourceId)
		{
			var result = new System.Collections.Generic.Dictionary<string, (Guid, SyncType?)>();
			// Keyed by renvaren_id; when two rows share an id, the last one read wins.
			using (var reader = db.ExecuteReader("SELECT [renvaren_id], [renvaren_folderid], [renvaren_synctype] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ?", sourceId))
			{
				while (reader.Read())
					result[reader.GetString(0)] = (reader.GetGuid(1), (SyncType?)reader.GetSafeInt32(2));
			}
			return result;
		}

		internal static void InsertNewFolder(IDatabase db, string sourceId, Integration.Folder folder)
		{
			// Values bind to the ? markers in order. A new folder has no sync state, as after
			// DeleteLocalData clears it.
			db.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, NULL)",
				folder.FolderId, Source.Exchange, sourceId, folder.Id, folder.ParentId, folder.DisplayName, folder.Class, folder.SyncType);
		}

		/// <summary>Stores the sync type of the folders that have one: updates their row, or adds it.</summary>
		internal static void SaveSyncTypes(IDatabase db, string sourceId, System.Collections.Generic.IList<Integration.Folder> folders)
		{
			using (var tr = db.BeginTransaction())
			{
				foreach (var folder in folders)
				{
					// Folders without a SyncType are skipped. An update that matches no row leads
					// to an insert. All writes share one transaction, committed only after the
					// whole loop.
					if (folder.SyncType.HasValue && db.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_synctype] = ? WHERE [renvaren_sourceid] = ? AND [renvaren_id] = ?", folder.SyncType, sourceId, folder.Id) == 0)
						InsertNewFolder(db, sourceId, folder);
				}
				tr.Commit();
			}
		}
	}
}
