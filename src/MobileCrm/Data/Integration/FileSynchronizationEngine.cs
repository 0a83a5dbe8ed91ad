/*
 * Synchronizes the renvaren_sharepointdoc records and their stored blobs with the cloud file
 * services built from the saved accounts. Upload runs UploadSync, then UploadFiles: pending
 * changelog entries for the table are read first and then pushed as uploads or remote deletes.
 * Download runs DownloadSync, then DownloadFiles: a background Downloader thread fills a
 * DownloaderContext with batches of changes, while the calling thread writes each batch through
 * SaveChanges and saves the change token after it. The static DownloadStats counters are reset at
 * the start of each DownloadFiles call and feed its status string.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;
using Renvaren.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Synchronization;
using Renvaren;

namespace MobileCrm.Data.Integration
{
	public class FileSynchronizationEngine
	{
		/// <summary>
		/// Removes all local data for one source and returns a summary, or null when the document
		/// table does not exist. The anchor is cleared first, so it is reset even in the null case.
		/// </summary>
		public static string ClearEngine(IDatabase db, Configuration config, CloudStorageSource src)
		{
			int time = Environment.TickCount;
			FileServiceAnchor.Clear(db, src.ToString());
			if (!db.TableExists("renvaren_sharepointdoc"))
				return null;

			// Changelog rows are deleted while the document rows still exist, because the join
			// needs them to find the source. The count becomes the "changed docs" figure.
			int removedChanges = (int)(long)db.ExecuteNonQuery(@"DELETE FROM rs_changelog WHERE id IN (
	SELECT id FROM rs_changelog AS Log
		INNER JOIN renvaren_sharepointdoc AS Doc ON Log.id = doc.renvaren_sharepointdocid 
		WHERE Log.entityname='renvaren_sharepointdoc' AND Doc.renvaren_source=" + ((int)src).ToString() + ")");
			int modified = 0;
			bool hasBlobs = false;
			// Checks whether any blob storage exists for the entity at all, not for a single
			// record.
			bool hasSharepoints = BlobStore.Exists(config, "renvaren_sharepointdoc");
			if (hasSharepoints)
			{
				using (IDataReader r = db.ExecuteReader("SELECT renvaren_sharepointdocid FROM renvaren_sharepointdoc WHERE renvaren_source=" + ((int)src).ToString()))
				{
					while (r.Read())
					{
						// Set for every row of this source, whether or not it has a blob.
						hasBlobs = true;
						Guid id = r.GetGuid(0);
						if (BlobStore.Exists(config, "renvaren_sharepointdoc", id))
						{
							BlobStore.Delete(config, "renvaren_sharepointdoc", id);
							modified++;
						}
					}
				}
				// Every deleted blob was counted, so pending changes are taken off to report
				// unchanged docs. For example, 10 blobs deleted with 3 changelog rows removed
				// reports 7 unchanged.
				modified -= removedChanges;
			}
			int removed = 0;
			// Rows are deleted when there is no blob storage at all, or when the query found rows
			// for this source. With blob storage present and no rows, removed stays 0.
			if (!hasSharepoints || hasBlobs)
				removed = (int)(long)db.ExecuteNonQuery("DELETE FROM renvaren_sharepointdoc WHERE renvaren_source=" + ((int)src).ToString());
			int ms = Environment.TickCount - time;

			StringBuilder msg = new StringBuilder();
			msg.Append("Removed ").Append(removed).Append(" links, ").Append(removedChanges).Append(" changed docs, ").Append(modified).Append(" unchanged docs");
			// Elapsed time is reported only above 100 ms. For example, "Removed 12 links, 3
			// changed docs, 9 unchanged docs in 250ms".
			if (ms > 100)
				msg.Append(" in ").Append(ms).Append("ms");
			return msg.ToString();
		}

		public static bool CanSyncFileDocuments()
		{
			// True only when the entity is in the metadata and has a renvaren_source attribute.
			MetaEntity spdoc = Metadata.TryGetEntity("renvaren_sharepointdoc");
			return spdoc != null && spdoc["renvaren_source"] != null;
		}

		/// <summary>
		/// Resumes the download queue for each service and pulls its changes. A service with no
		/// root folder is skipped with a warning. status is reassigned for each service, so only
		/// the last service's result remains.
		/// </summary>
		public static void DownloadSync(IDatabase db, Configuration config, Action<string, string> Log,
			Action<int, int> UpdateProgress, Action<string> setSyncTitle, DownloadQueue downloadQueue,
			out string failedEngine, out string status)
		{
			status = null;
			List<IFileSynchronizationService> services = GetServices(config, Log, out failedEngine);
			failedEngine = null;
			FileSynchronizationEngine fse = new FileSynchronizationEngine(Log, UpdateProgress);
			foreach (IFileSynchronizationService service in services)
			{
				string engine = service.SourceId.ToString();
				failedEngine = engine;
				setSyncTitle(engine);

				string rootFolder = service.GetRootFolder(config);
				if (rootFolder == null)
				{
					Log("WARN: " + engine + ": RootFolder=null, Download sync skipped (Please setup root folder in Woodford)\n", null);
					continue;
				}

				UsageLogger.LogFeature("FileSync", engine, "Download");
				// Queued downloads for this source are resumed before new changes are saved into
				// the same queue.
				downloadQueue.Resume(service, service.SourceId, db);
				fse.DownloadFiles(service, downloadQueue, rootFolder, db, config, out status);
			}
			failedEngine = null;
		}

		public static void UploadSync(IDatabase db, Configuration config, Action<string, string> Log,
			Action<int, int> UpdateProgress, Action<string> setSyncTitle, out string failedEngine)
		{
			failedEngine = null;
			// Returns early when there are no pending document changes, so no services are built
			// and no tokens are refreshed.
			if (db.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE entityname='renvaren_sharepointdoc'") == null)
				return;

			List<IFileSynchronizationService> services = GetServices(config, Log, out failedEngine);
			FileSynchronizationEngine fse = new FileSynchronizationEngine(Log, UpdateProgress);
			foreach (IFileSynchronizationService service in services)
			{
				// Each service is disposed after its pass, including when its root folder is
				// missing.
				using (service)
				{
					string engine = service.SourceId.ToString();
					failedEngine = engine;
					setSyncTitle(engine);

					string rootFolder = service.GetRootFolder(config);
					if (rootFolder == null)
					{
						Log("WARN: " + engine + ": RootFolder=null, Upload sync skipped (Please setup root folder in Woodford)\n", null);
						continue;
					}
					// Usage is logged only when at least one changelog record with a path was
					// processed.
					if (fse.UploadFiles(service, rootFolder, db, config) > 0)
						UsageLogger.LogFeature("FileSync", engine, "Upload");
				}
			}
			failedEngine = null;
		}

		/// <summary>
		/// Snapshot of one changelog entry. LocalPath is relative to the service root folder.
		/// Revision is filled only for non-delete changes.
		/// </summary>
		internal class UploadRecord
		{
			public Guid RecId;
			public bool IsDeleted;
			public string UniqueId;
			public string Revision;
			public string LocalPath;

			public UploadRecord(Guid recId, bool isDeleted, string uniqueId, string revision, string localPath)
			{
				RecId = recId;
				IsDeleted = isDeleted;
				UniqueId = uniqueId;
				Revision = revision;
				LocalPath = localPath;
			}
		}

		/// <summary>
		/// Uploads all changed records (changelog) to the service.
		/// Returns number of processed records.
		/// </summary>
		int UploadFiles(IFileSynchronizationService service, string rootFolder, IDatabase db, Configuration config)
		{
			int time = Environment.TickCount;
			int cnt = 0;
			int sourceId = (int)service.SourceId;

			MetaEntity e = Metadata.Entities["renvaren_sharepointdoc"];
			// All records are collected first, so the table reader is closed before the second
			// phase updates the document table and the changelog.
			List<UploadRecord> recs = new List<UploadRecord>();
			using (MobileCrm.Data.Synchronization.SqlTableProvider tbl = new MobileCrm.Data.Synchronization.SqlTableProvider(db, e, true))
			{
				// Rows with a NULL source are also admitted. For deletes, the source is checked
				// against the values saved with the change.
				tbl.CustomCondition = "AND (renvaren_sharepointdoc.renvaren_source=" + sourceId + " OR renvaren_sharepointdoc.renvaren_source IS NULL)";
				for (IDataRecord r = tbl.Read(); r != null; r = tbl.Read())
				{
					string path = null;
					string uniqueId = null;
					string revision = null;
					bool del = (ChangeType)r["RS_CHANGE_TYPE"] == ChangeType.Delete;
					if (del)
					{
						// When no saved values exist, path stays null and the second phase only
						// drops the changelog entry.
						Dictionary<string, object> values = StatusInfo.Deserialize(r);
						if (values != null)
						{
							int source = (int)values["renvaren_source"];
							// Deletes belonging to another source are left in the changelog for
							// that service's own pass.
							if (sourceId != source)
								continue;

							path = (string)values["renvaren_relativepath"];
							object v;
							if (values.TryGetValue("renvaren_name", out v))
								uniqueId = (string)v;
						}
					}
					else
					{
						path = (string)r["renvaren_relativepath"];
						revision = r.GetSafeString(r.GetOrdinal("renvaren_revision"));
						uniqueId = r.GetSafeString(r.GetOrdinal("renvaren_name"));
					}
					Guid key = tbl.GetKey(r);
					recs.Add(new UploadRecord(key, del, uniqueId, revision, path));
				}
			}
			// Nothing is logged when there is nothing to upload, because the try/finally below is
			// never entered.
			if (recs.Count == 0)
				return 0;

			int uploaded = 0, deleted = 0;
			int uploadFailures = 0, deleteFailures = 0;
			try
			{
				foreach (UploadRecord rec in recs)
				{
					UpdateProgress(0, 0);

					Guid key = rec.RecId;
					bool del = rec.IsDeleted;
					string uniqueId = rec.UniqueId, revision = rec.Revision;
					string path = rec.LocalPath;
					// Records without a path are not counted in cnt. Their changelog entry is
					// simply removed.
					if (!string.IsNullOrEmpty(path))
					{
						cnt++;
						try
						{
							// Turns the relative path back into a service path under the root
							// folder. For example, "/dir/Root/" with "/sub/a.jpg" gives
							// "/dir/Root/sub/a.jpg".
							string fpath = MakeFullPath(rootFolder, path);
							FileObject f = new FileObject { Path = fpath, Revision = revision, UniqueId = uniqueId };
							if (del)
							{
								service.DeleteFile(f);
								deleted++;
							}
							else
							{
								using (Stream s = BlobStore.OpenRead(config, "renvaren_sharepointdoc", key))
								{
									service.UploadFile(f, s);
									// The values are read from f after UploadFile, so whatever the
									// service set on it is written back. This includes the new
									// revision and unique id that later deletes and lookups match
									// on.
									db.ExecuteSingleNonQuery("UPDATE renvaren_sharepointdoc SET renvaren_LastModified=?, renvaren_Revision=?, renvaren_name=?  WHERE renvaren_sharepointdocid=?", f.ModifiedOn, f.Revision, f.UniqueId, key);
								}
								uploaded++;
							}
							// The changelog entry is removed only after success. A failed record
							// keeps its entry and is tried again on the next sync.
							db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", key);
							UpdateProgress(0, 1);
						}
						catch (Exception ex)
						{
							// A failure is counted and logged, and the loop moves on to the next
							// record.
							if (del)
								deleteFailures++;
							else
								uploadFailures++;
							Log("<EXCEPTION>FILESYNC: Could not " + (del ? "delete " : "upload ") + service.SourceId.ToString() + " file:'" + path + "': " + ex.GetExtendedMessage(false) + "</EXCEPTION>\n", null);
						}
					}
					else
					{
						// remove changelog
						db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", key);
					}
				}
			}
			finally
			{
				// Runs even if an exception escapes the loop. A possible line is "<XUpload
				// Uploaded=2 DeleteFailures=1 TotalTim=40ms/>", where X is the source id text.
				StringBuilder status = new StringBuilder();
				status.Append("<").Append(service.SourceId).Append("Upload");
				if (uploaded > 0)
					status.Append(" Uploaded=").Append(uploaded);
				if (uploadFailures > 0)
					status.Append(" UploadFailures=").Append(uploadFailures);
				if (deleted > 0)
					status.Append(" Deleted=").Append(deleted);
				if (deleteFailures > 0)
					status.Append(" DeleteFailures=").Append(deleteFailures);
				status.Append(" TotalTim=").Append(Environment.TickCount - time).Append("ms");
				status.AppendLine("/>");
				Log(status.ToString(), null);
			}
			return cnt;
		}

		internal class ResultBatch
		{
			/// <summary>
			/// Set only on the last batch of each GetChanges round. Intermediate batches of 1000
			/// leave it null.
			/// </summary>
			public string m_changeToken;
			public List<FileObject> m_changes = new List<FileObject>();
		}

		/// <summary>
		/// Shared between the Downloader thread and DownloadFiles. The producer appends batches
		/// under the lock, and the consumer reads them in order through the jresult cursor. Batches
		/// are never removed from the list.
		/// </summary>
		internal class DownloaderContext
		{
			public volatile bool m_bStopDownload;
			public volatile bool m_bDownloadFinished;
			public IFileSynchronizationService m_service;
			public string m_rootFolder;
			public string m_changeToken;
			public Exception m_exception;

			public void SubmitResult(ResultBatch batch)
			{
				lock (m_lock)
					results.Add(batch);
			}
			public ResultBatch GetResult()
			{
				lock (m_lock)
				{
					// Returns the next unread batch, or null when the consumer has caught up with
					// the producer.
					return jresult < results.Count ? results[jresult++] : null;
				}
			}
			private object m_lock = new object();
			private List<ResultBatch> results = new List<ResultBatch>();
			int jresult;
		}

		/// <summary>
		/// Runs on the background thread and turns the service's change enumeration into batches.
		/// Any exception is stored in the context instead of being thrown on this thread.
		/// </summary>
		void Downloader(object _ctx)
		{
			DownloaderContext ctx = (DownloaderContext)_ctx;
			ResultBatch res = new ResultBatch();
			FileQuery q = new FileQuery { RootFolder = ctx.m_rootFolder, Anchor = ctx.m_changeToken };
			try
			{
				do
				{ // download changed files
					int n = 0;
					foreach (FileObject f in ctx.m_service.GetChanges(q))
					{
						if (ctx.m_bStopDownload)
							break;
						// The 1001st change submits the previous 1000 and starts a new batch with
						// n = 1. For example, 2500 changes yield batches of 1000, 1000 and 500.
						if (++n > 1000)
						{
							n = 1;
							ctx.SubmitResult(res);
							res = new ResultBatch();
						}
						res.m_changes.Add(f);
					}
					// The token is read from q.Anchor after enumeration, so only the round's final
					// batch carries it. The consumer saves it only after all earlier batches of
					// that round.
					res.m_changeToken = q.Anchor;
					ctx.SubmitResult(res);
					res = new ResultBatch();
				} while (!ctx.m_bStopDownload && ctx.m_service.HasMoreChanges);
			}
			catch (Exception ex)
			{
				ctx.m_exception = ex;
			}
			// Set after m_exception is stored, so the consumer finds the exception once it sees
			// the flag.
			ctx.m_bDownloadFinished = true;
		}

		internal static class DownloadStats
		{
			public static int cntSaveChangesCalls = 0;
			public static int timSaveChanges = 0;
			public static int cntDeletes = 0;
			public static int cntFileRecords = 0;
			public static int cntIgnoredUnfilteredFiles = 0;
			public static int cntIgnoredForeignFiles = 0;

			public static void Clear()
			{
				cntIgnoredForeignFiles = cntIgnoredUnfilteredFiles = cntFileRecords = cntDeletes = timSaveChanges = cntSaveChangesCalls = 0;
			}

			public static void GetStats(StringBuilder sb)
			{
				if (cntIgnoredForeignFiles > 0)
					sb.Append(" #ForeignFiles=").Append(cntIgnoredForeignFiles);
				sb.Append(" #FileInfosSaved=").Append(cntFileRecords);

				if (cntIgnoredUnfilteredFiles > 0)
					sb.Append(" #NotDownloaded=").Append(cntIgnoredUnfilteredFiles);

				if (cntDeletes > 0)
					sb.Append(" #Deletes=").Append(cntDeletes);

				if (timSaveChanges > 500)
					sb.Append(" SaveChangesCalls=").Append(cntSaveChangesCalls).Append("x/").Append(timSaveChanges).Append("ms");
			}
		}

		/// <summary>
		/// Consumes the batches produced by Downloader on a separate thread and saves each one,
		/// advancing the stored anchor after it. At the end it builds a status string and rethrows
		/// any downloader exception.
		/// </summary>
		void DownloadFiles(IFileSynchronizationService service, DownloadQueue downloadQueue, string rootFolder, IDatabase db, Configuration config, out string status)
		{
			status = null;
			int time = Environment.TickCount;
			DownloadStats.Clear();

			int sourceId = (int)service.SourceId;
			FileServiceAnchor anchor = new FileServiceAnchor(db, sourceId.ToString());
			DownloaderContext ctx = new DownloaderContext
			{
				m_service = service,
				m_rootFolder = rootFolder,
				m_changeToken = anchor.ChangeToken
			};

			Thread threadGetChanges = new Thread(new ParameterizedThreadStart(Downloader));
			threadGetChanges.Start(ctx);

			try
			{
				while (true) // wait for downloaded changes
				{
					// The flag is read before taking a batch. The producer submits before it sets
					// the flag, so finished plus a null batch means nothing is left.
					bool finished = ctx.m_bDownloadFinished;
					ResultBatch batch = ctx.GetResult();
					UpdateProgress(0, 0);
					if (batch == null)
					{
						if (finished)
							break;
						// Polls every millisecond while the producer is still enumerating.
						Thread.Sleep(1);
						continue;
					}

					SaveChanges(service, batch.m_changes, downloadQueue, sourceId, rootFolder,
						db, config, UpdateProgress, Log);

					// The anchor is saved only after the batch's changes are committed. An
					// interrupted run therefore resumes from the last completed round.
					if (batch.m_changeToken != null)
					{
						anchor.ChangeToken = batch.m_changeToken;
						anchor.Save(db);
					}
				}
			}
			finally
			{
				// Tells the background thread to stop enumerating, which matters when SaveChanges
				// throws and the loop is left early.
				ctx.m_bStopDownload = true;
				CloudStorageSource source = service.SourceId;
				string engine = source.ToString();
				int ms = Environment.TickCount - time;
				Exception ex = ctx.m_exception;
				bool bAborted = ex is MobileCrm.Data.UserAbortException;
				StringBuilder sb = new StringBuilder();
				sb.Append('<').Append(engine + "Download");
				if (ex != null)
					sb.Append(bAborted ? " Aborted" : " Failed");
				sb.Append(" Tim=").Append(ms).Append("ms");
				DownloadStats.GetStats(sb);
				sb.Append("/>");
				status = sb.ToString();
				// A user abort is rethrown as it is. Other downloader exceptions are wrapped with
				// the engine name.
				if (bAborted)
					throw ex;
				if (ex != null)
					throw new Exception(engine + " failure", ex);
			}
		}

		/// <summary>
		/// Writes one batch in its own transaction. The transaction is committed in the finally
		/// block even when an exception occurs, so changes made before the failure are kept.
		/// </summary>
		static void SaveChanges(IFileSynchronizationService service,
			IEnumerable<FileObject> changes, DownloadQueue toDownload, int sourceId,
			string rootFolder, IDatabase db, Configuration config,
			Action<int, int> UpdateProgress, Action<string, string> log)
		{
			DownloadStats.cntSaveChangesCalls++;
			int time = Environment.TickCount;
			IDataWriter w = null;
			using (ITransaction tr = db.BeginTransaction())
			{
				try
				{
					string lastPath = null;
					foreach (FileObject f in changes)
					{
						string path = f.Path;
						// A delete without a path can only be matched by unique id. Without either
						// value, the delete is ignored.
						if (f.ChangeType == FileChangeType.Delete && string.IsNullOrEmpty(path))
						{
							if (!string.IsNullOrEmpty(f.UniqueId))
								DeletePath(db, config, sourceId, f, null, UpdateProgress);
							continue;
						}

						if (rootFolder != "/")
						{
							// Changes outside the root folder are dropped. The prefix check
							// ignores case.
							if (!path.StartsWith(rootFolder, StringComparison.OrdinalIgnoreCase))
								continue; // not below RootFolder
							// cut off rootFolder
							// path: "/dir/RootFolder/subdir/file.jpg"

							path = path.Substring(rootFolder.Length - 1);
							//	rootFolder       = "/dir/RootFolder/"
							//	path             = "/dir/RootFolder/subdir/file.jpg"
							//	path after trunc =            "/subdir/file.jpg"
						}

						if (f.ChangeType == FileChangeType.Delete)
						{
							DownloadStats.cntDeletes++;
							DeletePath(db, config, sourceId, f, path, UpdateProgress);
							continue;
						}

						// Folders and moves create no record. Folder deletes were handled above
						// through DeletePath.
						if (!f.IsFolder && f.ChangeType != FileChangeType.Move)
						{
							// FindLocation runs again unless the path starts with the value kept
							// from the previous file. A null result marks the file as foreign.
							if (lastPath != null && !path.StartsWith(lastPath, StringComparison.Ordinal))
								lastPath = null;

							if (lastPath == null)
								lastPath = FindLocation(db, path);
							if (lastPath == null)
							{
								DownloadStats.cntIgnoredForeignFiles++;
								continue; // skip foreign files
							}

							UpdateProgress(1, 0);

							DateTime modifiedOn = f.ModifiedOn;
							long size = f.Size;

							if (w == null)
								w = db.OpenTableOnPrimaryKey("renvaren_sharepointdoc", null);
							IWritableDataRecord wr;
							Guid id;
							string query;
							object queryParam;
							// Existing records are matched by the service unique id when one is
							// present, and otherwise by relative path.
							if (!string.IsNullOrEmpty(f.UniqueId))
							{
								query = "SELECT renvaren_sharepointdocid, renvaren_LastModified FROM renvaren_sharepointdoc WHERE renvaren_name = ?";
								queryParam = f.UniqueId;
							}
							else
							{
								query = "SELECT renvaren_sharepointdocid, renvaren_LastModified FROM renvaren_sharepointdoc WHERE renvaren_relativepath LIKE ?";
								queryParam = path;
							}
							using (IDataReader r = db.ExecuteReader(query, queryParam))
							{
								if (r.Read())
								{
									// Skipped when the stored LastModified, read as UTC, is the
									// same or newer. The record is then neither updated nor queued
									// for download.
									if (!r.IsDBNull(1) && DateTimeExt.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc) >= modifiedOn)
										continue;

									id = r.GetGuid(0);
									wr = w.CreateUpdateRecordAlways(id);
								}
								else
								{
									id = Guid.NewGuid();
									wr = w.CreateInsertRecord();
									SetRecordValue(wr, "renvaren_sharepointdocid", id);
									SetRecordValue(wr, "createdon", DateTime.UtcNow);
								}
							}
							SetRecordValue(wr, "modifiedon", DateTime.UtcNow);
							// The file name is the text after the last slash. For example,
							// "/subdir/file.jpg" gives "file.jpg".
							SetRecordValue(wr, "renvaren_FileName", path.Substring(path.LastIndexOf('/') + 1));
							SetRecordValue(wr, "renvaren_RelativePath", path);
							SetRecordValue(wr, "renvaren_FileSize", size);
							SetRecordValue(wr, "renvaren_LastModified", modifiedOn);
							try
							{
								IReference regarding = f.GetRegardingId();
								if (regarding != null)
								{
									SetRecordValue(wr, "renvaren_regardingid", regarding.Id);
									if (!string.IsNullOrEmpty(regarding.EntityName))
										SetRecordValue(wr, "renvaren_regardingid" + "Target", regarding.EntityName);
								}
							}
							catch (FormatException e)
							{
								// log error about lost "regarding" value
								log("WARN: " + e.Message + "\n", null);
							}
							SetRecordValue(wr, "renvaren_siteid", Guid.Empty);
							SetRecordValue(wr, "renvaren_name", f.UniqueId);
							SetRecordValue(wr, "renvaren_revision", f.Revision);
							SetRecordValue(wr, "renvaren_source", sourceId);
							wr.Update();
							DownloadStats.cntFileRecords++;

							// Record metadata is saved either way. Only content that passes the
							// queue's path and size filter is queued.
							if (toDownload.Matches(path, size))
							{
								DownloadRecord rec = new DownloadRecord(service, id, f, path);
								toDownload.Enqueue(rec, db);
							}
							else
							{
								DownloadStats.cntIgnoredUnfilteredFiles++;
							}
						}
					}
				}
				finally
				{
					// The writer opened earlier for the batch is released before the commit.
					if (w != null)
						w.Dispose();
					tr.Commit();
					DownloadStats.timSaveChanges += Environment.TickCount - time;
				}
			}
		}

		static void SetRecordValue(IWritableDataRecord rec, string name, object value)
		{
			rec.SetValue(rec.GetOrdinal(name), value);
		}

		/// <summary>
		/// Returns the id text of the record that owns the file's parent folder, or null. The
		/// grandparent folder must name an entity, and the parent folder must end in that record's
		/// GUID, optionally after an underscore. For example, "/account/Main_" plus a GUID plus
		/// "/a.jpg" gives preName "account" and the GUID text, when that account row exists.
		/// </summary>
		static string FindLocation(IDatabase db, string path)
		{
			// find the parent folder
			int ix = path.LastIndexOf('/');
			if (ix < 0)
				return null;
			path = path.Substring(0, ix);
			ix = path.LastIndexOf('/');
			// A parent folder directly under the root has no entity folder above it, so null is
			// returned.
			if (ix <= 0)
				return null;

			int start = path.LastIndexOf('/', ix - 1);
			// start becomes the first character after the slash that precedes the entity folder,
			// or 0 when there is none.
			start = start < 0 ? 0 : start + 1;
			string preName = path.Substring(start, ix - start).ToLowerInvariant();

			MetaEntity me;
			if (Metadata.Entities.TryGetValue(preName, out me))
			{
				Guid id;
				string sid;
				try
				{
					int pathEnd = path.LastIndexOf('_');
					// An underscore before the parent folder is ignored, so the whole folder name
					// is then parsed as the GUID.
					if (pathEnd < ix)
						pathEnd = ix;
					sid = path.Substring(pathEnd + 1);
					id = new Guid(sid);
				}
				catch
				{
					// A folder name that does not parse as a GUID makes the file foreign.
					return null;
				}

				if (db.ExecuteSingleScalar("SELECT 1 FROM [" + me.Name + "] WHERE [" + me.PrimaryKeyName + "]=?", id) != null)
					return sid;
			}
			return null;
		}

		/// <summary>
		/// Deletes the blobs and rows of one source that match a file, or that lie below a folder.
		/// A folder path is turned into a LIKE prefix: "/a/b" becomes "/a/b/%". A folder with an
		/// empty path deletes nothing.
		/// </summary>
		static void DeletePath(IDatabase db, Configuration config, int sourceId, FileObject file,
			string path, Action<int, int> UpdateProgress)
		{
			bool isFolder = file.IsFolder;
			// find all files and folders below Path
			string where = "renvaren_relativepath LIKE ?";
			if (isFolder)
			{
				if (string.IsNullOrEmpty(path))
					return;
				if (path.LastOrDefault() != '/')
					path += '/';
				path += '%';
			}
			// For a file, a unique id, when present, overrides the path match, since it survives
			// renames and moves.
			if (!isFolder && !string.IsNullOrEmpty(file.UniqueId))
			{
				path = file.UniqueId;
				where = "renvaren_name = ?";
			}
			bool notify = false;
			using (IDataReader r = db.ExecuteReader("SELECT renvaren_sharepointdocid FROM renvaren_sharepointdoc WHERE renvaren_source=? AND " + where, sourceId, path))
			{
				while (r.Read())
				{
					Guid key = r.GetGuid(0);
					BlobStore.Delete(config, "renvaren_sharepointdoc", key);
					notify = true;
					UpdateProgress(1, 0);
				}
			}
			// Rows are deleted only when the SELECT matched at least one, using the same condition
			// and parameters.
			if (notify)
			{
				db.ExecuteSingleNonQuery("DELETE FROM renvaren_sharepointdoc WHERE renvaren_source=? AND " + where, sourceId, path);
			}
		}

		/// <summary>
		/// The instance holds only the two callbacks used by UploadFiles and DownloadFiles.
		/// SaveChanges is static and receives them as arguments.
		/// </summary>
		private FileSynchronizationEngine(Action<string, string> Log, Action<int, int> UpdateProgress)
		{
			this.Log = Log;
			this.UpdateProgress = UpdateProgress;
		}

		/// <summary>
		/// Builds one service per matching saved account, in a fixed order: DropBox, OneDrive, Box,
		/// then Google. failedEngine names the service being set up, so if its setup throws, the
		/// caller's variable identifies it. It is cleared on success.
		/// </summary>
		private static List<IFileSynchronizationService> GetServices(Configuration config, Action<string, string> log, out string failedEngine)
		{
			List <IFileSynchronizationService> services = new List<IFileSynchronizationService>();
			List<ServerAccount> accounts = ServerAccount.Load(config);
			ServerAccount act = accounts.FirstOrDefault(s => s.Name == "DropBox");
			if (act != null)
				services.Add(new MobileCrm.Data.Integration.DropBox.DropBoxService { AccessToken = act.Password, RootFolder = config.Settings.DropboxFolder });
			act = accounts.FirstOrDefault(s => s.Name == "OneDrive");
			if (act != null)
			{
				failedEngine = "OneDrive";
				services.Add(new MobileCrm.Data.Integration.OneDrive.OneDriveService { RefreshToken = act.Password });
			}
			act = accounts.FirstOrDefault(s => s.Name == "Box");
			if (act != null)
			{
				failedEngine = "Box";
				Data.Integration.Box.BoxService box = new Data.Integration.Box.BoxService { RefreshToken = act.Password, RootFolder = config.Settings.BoxFolder };
				try
				{
					// The Box refresh token is exchanged and the new one is saved with the
					// accounts. A failed refresh is swallowed and the service is still added.
					box.RefreshAccessToken();
					act.Password = box.RefreshToken;
					ServerAccount.Save(config, accounts);
				}
				catch
				{
				}
				services.Add(box);
			}
			act = accounts.FirstOrDefault(s => s.Name == "Google");
			// A Google account is used only when it has a non-empty GoogleId.
			if (act != null && !string.IsNullOrEmpty(((GoogleAccount)act).GoogleId))
				services.Add(new MobileCrm.Data.Google.GoogleDriveService(act.Password));

			failedEngine = null;
			// Services based on WebServiceBase get the log callback.
			foreach (WebService.WebServiceBase serv in services.OfType<WebService.WebServiceBase>())
				serv.Log = log;
			return services;
		}

		private static string MakeFullPath(string rootPath, string localPath)
		{
			// With root "/" the stored path is already the service path. Otherwise the leading
			// slash is removed before joining.
			if (rootPath == "/")
				return localPath;
			if (!string.IsNullOrEmpty(localPath) && localPath[0] == '/')
				localPath = localPath.Substring(1);
			return rootPath + localPath;
		}

		/// <summary>
		/// Downloads the content of one record into its blob through the first service that matches
		/// the source. Nothing happens when no account for that source exists.
		/// </summary>
		public static void DownloadFile(IDatabase db, Configuration config, CloudStorageSource source, Guid recordId, string uniqueId, string serverPath)
		{
			string failedEngine;
			IFileSynchronizationService service = GetServices(config, null, out failedEngine).FirstOrDefault(s => s.SourceId == source);
			if (service != null)
			{
				using (Stream s = BlobStore.OpenCreate(config, "renvaren_sharepointdoc", recordId))
				{
					FileObject f = new FileObject() { UniqueId = uniqueId, Path = serverPath };
					service.DownloadFile(f, s);
				}
			}
		}

		/// <summary>
		/// Log callback shared by the instance methods. It receives a message, with null passed as
		/// the second argument here.
		/// </summary>
		private Action<string, string> Log;
		/// <summary>
		/// Progress callback. The calls pass (0,0) or (1,0) per item and (0,1) after a successful
		/// upload.
		/// </summary>
		private Action<int, int> UpdateProgress;
	}
}
