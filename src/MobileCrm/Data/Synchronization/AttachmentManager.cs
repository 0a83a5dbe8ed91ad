using System;
using System.Collections.Generic;
using System.Threading;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Downloads the attachment bodies that the sync queued in the AttachmentQueue table (ID, Name = entity name, Size),
	/// inline or in the background, and single attachments on demand.
	/// </summary>
	public static class AttachmentManager
	{
		const string QueueTable = "AttachmentQueue";

		public static void DownloadQueueSync(ICrmService service, SyncEngine engine, IDatabase db, Configuration config, int skippedAttachments, Action<string> log)
		{
			log(DownloadQueue(service, db, config, skippedAttachments, null));
		}

		/// <summary>Downloads the queue on a worker thread; the service is held until it ends.</summary>
		internal static void DownloadQueueAsync(SyncEngine.CrmServiceWrapper serviceWrapper, SyncEngine engine, IDatabase db, Configuration config,
			int skippedAttachments, Action<string> log, Func<string[], int, bool> progress)
		{
			var service = serviceWrapper.GetService();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					log(DownloadQueue(service, db, config, skippedAttachments, progress));
				}
				catch (Exception ex)
				{
					log("<Attachments Error=\"" + ex.Message + "\"/>");
				}
				finally
				{
					serviceWrapper.ReleaseService();
				}
			});
		}

		/// <summary>Downloads one record's attachment now, through a new connection.</summary>
		public static void Download(MetaEntity meta, Guid id, IDatabase db, Configuration config)
		{
			using (var service = CrmServiceFactory.Connect(config.Settings, (a, b) => { }))
				AttachmentDownloader.Create(config.Settings.UseDatabaseBlobStore, service, db, config).Download(meta, id);
		}

		/// <summary>
		/// Downloads every queued attachment and removes it from the queue; a failed one stays queued for the next sync.
		/// Stops when the progress callback asks to abort. Returns the summary for the sync log.
		/// </summary>
		static string DownloadQueue(ICrmService service, IDatabase db, Configuration config, int skippedAttachments, Func<string[], int, bool> progress)
		{
			if (!db.TableExists(QueueTable))
				return null;
			var queue = new List<KeyValuePair<Guid, string>>();
			using (var reader = db.ExecuteReader("SELECT ID, Name FROM " + QueueTable))
				while (reader.Read())
					queue.Add(new KeyValuePair<Guid, string>(reader.GetGuid(0), reader.GetString(1)));

			var downloader = AttachmentDownloader.Create(config.Settings.UseDatabaseBlobStore, service, db, config);
			int start = Environment.TickCount, done = 0, failed = 0;
			foreach (var item in queue)
			{
				if (progress != null && progress(new[] { Localization.Get("Downloading Documents"), null }, queue.Count == 0 ? 100 : done * 100 / queue.Count))
					break;
				var meta = Metadata.FindEntity(item.Value, false);
				try
				{
					if (meta != null)
						downloader.Download(meta, item.Key);
					db.ExecuteSingleNonQuery("DELETE FROM " + QueueTable + " WHERE ID=?", item.Key);
					done++;
				}
				catch (Exception ex)
				{
					failed++;
					Logger.LogException(ex);
				}
			}
			return "<Attachments Cnt=" + done + " Failed=" + failed + " Skipped=" + skippedAttachments + " Tim=" + (Environment.TickCount - start) + "ms/>";
		}
	}
}
