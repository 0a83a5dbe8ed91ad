/*
 * Keeps the renvaren_sharepointdoc records in step with SharePoint in both directions.
 * DownloadSync maps each site's record folders to their regarding records, reads only the document
 * libraries that contain such a folder, and writes each file's list item into a record through
 * StoreDocument, queuing a SharePointDownloadRecord for the file when the queue accepts it.
 * UploadSync reads the changelog rows of the document entity and then uploads or deletes each file
 * on its site, removing a row only when its change succeeded. Both open ListServicePool before
 * asking it for services and close it in a finally block. GetSitePath and ToSiteRelative turn
 * server paths into the site-relative form that the records store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Synchronization;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	// The document records keep renvaren_relativepath relative to their site (renvaren_siteid), like the
	// locations' FullUrl; the server-relative path is the site's path followed by it.
	public static partial class DocumentSync
	{
		const string DocEntity = "renvaren_sharepointdoc";
		/// <summary>
		/// The columns requested for every list item in the CAML query; the item's FileRef, size,
		/// UniqueId and modified time are read from them below.
		/// </summary>
		static readonly List<string> ItemFields = new List<string> { "ID", "UniqueId", "FileRef", "FSObjType", "File_x0020_Size", "Last_x0020_Modified" };

		/// <summary>Downloads the document lists of the sites' locations into renvaren_sharepointdoc and queues the file downloads.</summary>
		public static void DownloadSync(IDatabase db, Configuration config, Action<string, string> Log, Action<int, int> updateProgress,
			Action<int, int> setProgress, Action<string> setSyncTitle, DownloadQueue downloadQueue, Action<string> logDetails, out string syncLog)
		{
			// time is in milliseconds for the log; files counts items found in a record folder,
			// and queued counts those handed to the download queue.
			int time = Environment.TickCount, files = 0, queued = 0;
			NormalizeDocumentLocations.Execute(db, new HashSet<Guid>(), Log);
			var sites = SharePointTools.GetSites(db, Log);
			downloadQueue.Resume(null, CloudStorageSource.SharePoint, db);
			ListServicePool.Create(sites, db, config, Log, null);
			try
			{
				setSyncTitle("SharePoint");
				foreach (var site in sites)
				{
					// folder path (site relative) -> regarding record
					var folders = new Dictionary<string, IReference>(StringComparer.OrdinalIgnoreCase);
					// Keys lose any trailing '/' so that they equal the parent path cut at the
					// last slash below; the dictionary compares them case-insensitively.
					using (var r = db.ExecuteReader("SELECT fullurl, regardingobjectid, regardingobjectidTarget FROM sharepointdocumentlocation WHERE siteid=? AND regardingobjectid IS NOT NULL AND fullurl IS NOT NULL AND fullurl<>'^'", site.SiteId))
						while (r.Read())
							folders[r.GetString(0).TrimEnd('/')] = new Reference(r.GetGuid(1), r.GetSafeString(2));
					// A site with no record folder is skipped before any service call.
					if (folders.Count == 0)
						continue;
					var service = ListServicePool.GetService(site.SiteId);
					string sitePath = GetSitePath(site.SiteUrl);
					var lists = service.GetListUrlMap(site.SiteId, site.SiteUrl, setProgress, new ListServiceStats());
					foreach (var list in lists)
					{
						// Example: with site path "/sites/sales", the list "/sites/sales/Docs"
						// becomes "/Docs", and it is read because the folder "/Docs/Acme_1A2B"
						// starts with "/Docs/".
						string listPath = ToSiteRelative(sitePath, list.Key);
						if (!folders.Keys.Any(f => f.StartsWith(listPath + "/", StringComparison.OrdinalIgnoreCase)))
							continue;
						foreach (var item in service.GetListItems(new CamlQuery { ListId = list.Value, Fields = ItemFields }))
						{
							if (!item.IsValidFileItem())
								continue;
							string path = ToSiteRelative(sitePath, item.ows_FileRef);
							int slash = path.LastIndexOf('/');
							IReference regarding;
							// Only files lying directly in a record folder count: for
							// "/Docs/Acme_1A2B/sub/x.pdf" the parent "/Docs/Acme_1A2B/sub" is not
							// a key, so it is skipped; slash <= 0 also drops paths with no folder
							// part.
							if (slash <= 0 || !folders.TryGetValue(path.Substring(0, slash), out regarding))
								continue;
							files++;
							Guid id;
							// An unchanged record is neither counted in the progress nor queued
							// again.
							if (!StoreDocument(db, site.SiteId, path, item, regarding, out id))
								continue;
							updateProgress(1, 0);
							if (downloadQueue.Matches(path, item.ows_File_x0020_Size))
							{
								// The server path is rebuilt as the site path followed by the
								// site-relative path.
								downloadQueue.Enqueue(new SharePointDownloadRecord(site.SiteUrl, id, sitePath + path, path, item.ows_File_x0020_Size), db);
								queued++;
							}
						}
					}
				}
			}
			finally
			{
				ListServicePool.Close();
				// The summary is written and logged whether the loop finishes or throws.
				syncLog = "<SharePointDownload Files=" + files + " Queued=" + queued + " Tim=" + (Environment.TickCount - time) + "ms/>\n";
				logDetails(syncLog);
			}
		}

		/// <summary>Writes the list item into its document record; false when the record is already current.</summary>
		static bool StoreDocument(IDatabase db, Guid siteId, string path, SharePointListItem item, IReference regarding, out Guid id)
		{
			DateTime modifiedOn = item.ows_Last_x0020_Modified;
			using (var r = db.ExecuteReader("SELECT renvaren_sharepointdocid, renvaren_lastmodified FROM renvaren_sharepointdoc WHERE renvaren_siteid=? AND renvaren_relativepath=?", siteId, path))
			{
				if (r.Read())
				{
					id = r.GetGuid(0);
					// The stored time is read as UTC; when it is equal to or later than the
					// server's, the record is current. A null stored time always leads to the
					// update.
					if (!r.IsDBNull(1) && DateTimeExt.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc) >= modifiedOn)
						return false;
					// An existing record keeps its file name, path and regarding record; only its
					// size, times and name (the item's UniqueId) change.
					db.ExecuteSingleNonQuery("UPDATE renvaren_sharepointdoc SET modifiedon=?, renvaren_filesize=?, renvaren_lastmodified=?, renvaren_name=? WHERE renvaren_sharepointdocid=?",
						DateTime.UtcNow, item.ows_File_x0020_Size, modifiedOn, item.ows_UniqueId.ToString(), id);
					return true;
				}
			}
			id = Guid.NewGuid();
			// The renvaren_source column is optional in the metadata, so the column list and the
			// parameter count follow it.
			bool hasSource = Metadata.Entities[DocEntity]["renvaren_source"] != null;
			db.ExecuteSingleNonQuery("INSERT INTO renvaren_sharepointdoc (renvaren_sharepointdocid, createdon, modifiedon, renvaren_filename, renvaren_relativepath, renvaren_filesize, renvaren_lastmodified, renvaren_regardingid, renvaren_regardingidTarget, renvaren_siteid, renvaren_name" +
				(hasSource ? ", renvaren_source) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)" : ") VALUES (?,?,?,?,?,?,?,?,?,?,?)"),
				new object[] { id, DateTime.UtcNow, DateTime.UtcNow, path.Substring(path.LastIndexOf('/') + 1), path, item.ows_File_x0020_Size, modifiedOn,
					regarding.Id, regarding.EntityName, siteId, item.ows_UniqueId.ToString(), (int)CloudStorageSource.SharePoint }.Take(hasSource ? 12 : 11).ToArray());
			return true;
		}

		/// <summary>Uploads the changed SharePoint documents (changelog) and deletes the removed ones on their sites.</summary>
		public static void UploadSync(IDatabase db, Configuration config, Action<string, string> Log, Action<int, int> addToResults,
			Action<string> setSyncTitle, Action<string> logDetails)
		{
			// Returns early when the changelog holds no row for the document entity.
			if (db.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE entityname='renvaren_sharepointdoc'") == null)
				return;
			var recs = new List<KeyValuePair<Guid, Dictionary<string, object>>>();
			var meta = Metadata.Entities[DocEntity];
			using (var tbl = new SqlTableProvider(db, meta, true))
			{
				// Limits the rows to SharePoint documents and to those without a source.
				if (meta["renvaren_source"] != null)
					tbl.CustomCondition = "AND (renvaren_sharepointdoc.renvaren_source=" + (int)CloudStorageSource.SharePoint + " OR renvaren_sharepointdoc.renvaren_source IS NULL)";
				for (IDataRecord r = tbl.Read(); r != null; r = tbl.Read())
				{
					bool del = (ChangeType)r["RS_CHANGE_TYPE"] == ChangeType.Delete;
					// A deleted row takes its values from StatusInfo.Deserialize; any other change
					// reads the path and site id from the row itself.
					var values = del ? StatusInfo.Deserialize(r) : new Dictionary<string, object>
					{
						{ "renvaren_relativepath", r["renvaren_relativepath"] as string },
						{ "renvaren_siteid", r["renvaren_siteid"] as Guid? },
					};
					// Values may be null for a deletion; such a record is still added and is then
					// dropped in the loop below, since it has no path.
					if (values != null && del)
					{
						object source;
						if (values.TryGetValue("renvaren_source", out source) && source != null && Convert.ToInt32(source) != (int)CloudStorageSource.SharePoint)
							continue; // another provider's deletion
						// The "delete" key marks the record as a deletion for the loop below.
						values["delete"] = true;
					}
					recs.Add(new KeyValuePair<Guid, Dictionary<string, object>>(tbl.GetKey(r), values));
				}
			}
			if (recs.Count == 0)
				return;
			setSyncTitle("SharePoint");
			var sites = SharePointTools.GetSites(db, Log);
			ListServicePool.Create(sites, db, config, Log, null);
			int uploaded = 0, deleted = 0, failed = 0;
			var listMaps = new Dictionary<Guid, Dictionary<string, Guid>>();
			try
			{
				foreach (var rec in recs)
				{
					var values = rec.Value;
					string path = values == null ? null : values["renvaren_relativepath"] as string;
					object siteObj = null;
					if (values != null)
						values.TryGetValue("renvaren_siteid", out siteObj);
					// The site id may arrive as a Guid or as a string; a missing or unparsable one
					// becomes Guid.Empty.
					Guid siteId = siteObj is Guid g ? g : (siteObj is string s && Guid.TryParse(s, out g) ? g : Guid.Empty);
					var site = sites.FirstOrDefault(x => x.SiteId == siteId);
					// Without a path or a known site, the changelog row is deleted without calling
					// the server, so the change is not tried again.
					if (string.IsNullOrEmpty(path) || site.SiteUrl == null)
					{
						db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", rec.Key);
						continue;
					}
					bool del = values.ContainsKey("delete");
					try
					{
						var service = ListServicePool.GetService(siteId);
						string sitePath = GetSitePath(site.SiteUrl);
						Dictionary<string, Guid> lists;
						// Each site's list map is fetched only once and kept in listMaps.
						if (!listMaps.TryGetValue(siteId, out lists))
							listMaps[siteId] = lists = service.GetListUrlMap(siteId, site.SiteUrl, null, new ListServiceStats());
						string serverPath = sitePath + path;
						// The library path is trimmed and followed by '/', so "/Docs" does not
						// match "/Docs2/a.pdf".
						var list = lists.FirstOrDefault(l => serverPath.StartsWith(l.Key.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
						if (list.Key == null)
							throw new InvalidOperationException("No document library for " + serverPath);
						string error, warn = null;
						if (del)
						{
							service.DeleteListItem(list.Value, serverPath, out error);
						}
						else
						{
							Guid? itemId;
							DateTime? modifiedOn;
							// The file content is opened from the record's blob through the
							// delegate, only when the upload needs it.
							service.UploadListItem(list.Value, list.Key, serverPath, () => BlobStore.OpenRead(config, DocEntity, rec.Key), out itemId, out modifiedOn, out error, out warn);
							// Storing the server's modified time and item id lets the next
							// DownloadSync find this record current in StoreDocument.
							if (error == null)
								db.ExecuteSingleNonQuery("UPDATE renvaren_sharepointdoc SET renvaren_lastmodified=?, renvaren_name=? WHERE renvaren_sharepointdocid=?", modifiedOn, itemId?.ToString(), rec.Key);
						}
						if (warn != null)
							Log("WARN: SHAREPOINT: " + warn + "\n", null);
						if (error != null)
							throw new Exception(error);
						// The changelog row is removed only after success; a failed change keeps
						// its row for the next sync.
						db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", rec.Key);
						if (del)
							deleted++;
						else
							uploaded++;
						addToResults(0, 1);
					}
					catch (Exception ex)
					{
						// A failure is counted and logged, and the loop goes on with the next
						// record.
						failed++;
						Log("<EXCEPTION>SHAREPOINT: Could not " + (del ? "delete" : "upload") + " file:'" + path + "': " + ex.GetExtendedMessage(false) + "</EXCEPTION>\n", null);
					}
				}
			}
			finally
			{
				ListServicePool.Close();
				logDetails("<SharePointUpload Uploaded=" + uploaded + " Deleted=" + deleted + " Failures=" + failed + "/>\n");
			}
		}

		/// <summary>Downloads one document (its site-relative path) into the record's blob.</summary>
		public static void DownloadFile(IDatabase db, Configuration config, Guid recordId, Guid siteId, string path)
		{
			// Runs one download at once rather than through the queue, and throws its error text
			// as an IOException.
			string siteUrl = SharePointTools.GetSiteFullUrl(db, siteId).TrimEnd('/');
			string error = new SharePointDownloadRecord(siteUrl, recordId, GetSitePath(siteUrl) + path, path, 0).Execute();
			if (error != null)
				throw new IOException(error);
		}

		static string GetSitePath(string siteUrl)
		{
			return Uri.UnescapeDataString(new Uri(siteUrl).AbsolutePath).TrimEnd('/');
		}

		static string ToSiteRelative(string sitePath, string serverPath)
		{
			if (!serverPath.StartsWith("/"))
				serverPath = "/" + serverPath;
			// Example: "/sites/sales/Docs/a.pdf" gives "/Docs/a.pdf"; a path outside the site is
			// returned whole, with a leading '/'.
			return serverPath.StartsWith(sitePath + "/", StringComparison.OrdinalIgnoreCase) ? serverPath.Substring(sitePath.Length) : serverPath;
		}

		/// <summary>A queued download of a SharePoint document into its record's blob.</summary>
		public class SharePointDownloadRecord : IDownloadRecord
		{
			readonly string m_siteUrl, m_serverPath;
			readonly Guid m_recordId;

			public SharePointDownloadRecord(string siteUrl, Guid recordId, string serverPath, string path, long size)
			{
				m_siteUrl = siteUrl;
				m_recordId = recordId;
				m_serverPath = serverPath;
				Path = path;
				Size = size;
			}

			public CloudStorageSource Source { get { return CloudStorageSource.SharePoint; } }
			public string Path { get; set; }
			public long Size { get; private set; }

			/// <summary>The record of Serialize's text; null when db is given and the document record is gone.</summary>
			public static SharePointDownloadRecord Create(string serialized, IDatabase db)
			{
				// The five tab-separated fields follow Serialize's order, so no field may contain
				// a tab.
				var parts = serialized.Split('\t');
				var rec = new SharePointDownloadRecord(parts[0], new Guid(parts[1]), parts[2], parts[3], long.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture));
				// With a database, a queued download whose document record is gone is dropped.
				if (db != null && db.ExecuteSingleScalar("SELECT 1 FROM renvaren_sharepointdoc WHERE renvaren_sharepointdocid=?", rec.m_recordId) == null)
					return null;
				return rec;
			}

			public string Serialize()
			{
				// The size is written with the invariant culture so that Create's parse reads it
				// back.
				return string.Join("\t", m_siteUrl, m_recordId.ToString(), m_serverPath, Path, Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			/// <summary>Null on success, else the error text.</summary>
			public string Execute()
			{
				var config = Configuration.Instance;
				try
				{
					// Each download makes its own service for its site, apart from
					// ListServicePool.
					using (var service = SharePointTools.CreateService(config, Database.Instance, null, null))
					{
						service.SetSite(m_siteUrl, null);
						using (Stream s = BlobStore.OpenCreate(config, DocEntity, m_recordId))
							service.DownloadFullFileUrl(service.GetFullFileUrl(m_serverPath, false), s);
					}
					return null;
				}
				catch (Exception x)
				{
					// Exceptions become the returned error text; callers test the result for null.
					return "SharePoint: Could not download file '" + Path + "':\n" + x.ExceptionToString();
				}
			}
		}
	}
}
