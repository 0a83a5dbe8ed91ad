using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MobileCrm.Data.WebService;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.Data.Synchronization
{
    /// <summary>
    /// Downloads a list of attachments on worker threads, optionally fetching small ones in batches
    /// first. All status changes that other threads read happen under m_multiDownloaderLock, except
    /// the final Finished write in DownloadThread.
    /// </summary>
    internal class MultiAttachmentDownloader
    {
		object m_multiDownloaderLock = new object();
        AttachmentDownloader m_downloader;
        bool m_aborted;
        List<Attachment> m_attachments;
        Action<Attachment> m_markDownloaded;
        int m_cntDownloadMultipleThreads;

        /// <summary>
        /// Status values are compared with &gt;= and ==, so the numeric order matters: Finished and
        /// FinishedSucessfully must stay above Downloading, and DownloadedInBatch below
        /// NotDownloadedYet.
        /// </summary>
        enum AttachmentDownloadState
        {
            DownloadedInBatch = -1,     // body received by a batch request, not saved yet
            NotDownloadedYet = 0,
            Downloading = 1,
            Finished = 2,               // download thread finished, possibly with an exception
            FinishedSucessfully = 3,
        }

        public void Abort()
        {
            m_aborted = true;
        }

        // ensures that in previous downloadAttachments() calls downloaded attachment is saved to blob, so parallel line insert can now upload it
        // in case by between time attachmentCollector is completed and GetChanges() requested, we will download attachment again
        public bool TestDownloaded(Guid id)
        {
            // Returns true only when the attachment finished; a stored download exception is
            // rethrown. Returns false when no Execute is running, the id is not in the list, or
            // the attachment was not started yet.
            Attachment waiting = null;
            lock (m_multiDownloaderLock)
            {
                if(m_downloader == null)
                    return false;

                var downloaded = m_attachments.Find(x => x.Id == id);
                if (downloaded != null)
                {
                    if (downloaded.status >= (int)AttachmentDownloadState.Finished)
                    {
                        if (downloaded.ex != null)
                            throw downloaded.ex;

                        return true;
                    }

                    // A not-started attachment is handed to m_markDownloaded here, under the lock,
                    // and the method still returns false because waiting stays null.
                    if (downloaded.status == (int)AttachmentDownloadState.NotDownloadedYet)
                        m_markDownloaded(downloaded); // no downloading thread has never started download => download it here synchronously and return
                    else
                        waiting = downloaded;   // download currently in progress, wait for it to complete 
                }
            }
            if (waiting == null)
                return false;

            // Polls every 20 ms; the loop ends when the attachment reaches Finished or Execute
            // clears m_downloader in its finally block.
            for (;;)
            {
                Thread.Sleep(20);
                lock (m_multiDownloaderLock)
                {
                    if (waiting.status >= (int)AttachmentDownloadState.Finished)
                    {
                        if (waiting.ex != null)
                            throw waiting.ex;
                        return true;
                    }
                    if (m_downloader == null)
                        return false;
                }
            }            
        }

		/// <summary>
		/// Runs on the caller's thread until every started download has been handed to
		/// MarkDownloaded. The first non-soft error is thrown after all attachments have been
		/// processed.
		/// </summary>
		public void Execute(bool asyncDownload, AttachmentDownloader downloader, List<Attachment> attachments, ICrmService service, Configuration config, IDatabase db, Action<Attachment> MarkDownloaded, Action CheckAbort)
        {
            m_attachments= attachments;
            m_downloader = downloader;
            m_markDownloaded = MarkDownloaded;
            m_aborted = false;
            Exception exFirst = null;
            try
            {
                // Fewer parallel single downloads when asyncDownload is set.
                int nThreads = asyncDownload ? 3 : 5;

                int ii;
                int endAttachments = attachments.Count;
                // Trailing attachments above the background size limit are left out of this pass.
                // This assumes the list is ordered by size with the largest last; the first
                // element is never dropped by this loop.
                while (endAttachments > 1 && attachments[endAttachments-1].Size > SyncEngineSetup.MaxAttachmentSizeForBkDownload)  // big attachments are downloaded asynchronously in separate query
                    endAttachments--;

                // With 0 or 1 attachments in range, nothing is downloaded here, and m_downloader
                // is still cleared by the finally block.
                if (endAttachments <= 1)
                    return ;   // there can be 0 or 1 attachments left - because the MemberBusyException is often caused by leaving out some entity in attachmentsCollector

                if (config.Settings.DownloadMultipleAttachments)
                {
                    DownloadMultiple(attachments, endAttachments, "annotation", service, config, db, MarkDownloaded, CheckAbort);
                }

                // Only the leading run of batch-finished items is skipped; later ones are filtered
                // by status inside the loop.
                for (ii = 0; ii < endAttachments && attachments[ii].status == (int)AttachmentDownloadState.FinishedSucessfully; ii++) ;       // skip attachments already downloaded in DownloadMultiple

                int nDone = 0;
                while (!m_aborted)
                {
                    if (CheckAbort != null)
                        CheckAbort();

                    // nRuns counts both new and still-running downloads, so at most nThreads
                    // threads are active at once; a pass with nRuns == 0 means nothing is left in
                    // flight.
                    int nRuns = 0;                
                    lock (m_multiDownloaderLock)    //synchronize with AttachmentDownloader.TestDownloaded()
                    {
                        for (int ndx = ii; ndx < endAttachments; ndx++)
                        {
                            Attachment aa = attachments[ndx];
                            if (aa.status == (int)AttachmentDownloadState.NotDownloadedYet)  // download not started
                            {
                                // After the first hard error or an abort, no new threads are
                                // started, but running ones are still awaited.
                                if (!m_aborted && exFirst == null && nRuns < nThreads)
                                {
                                    // load attachment in Background thread
                                    aa.status = (int)AttachmentDownloadState.Downloading;   // started to download

                                    nRuns++;
                                    Thread thread = new Thread(DownloadThread);
                                    thread.Start(aa);
                                }
                            }
                            else if (aa.status == (int)AttachmentDownloadState.Downloading)
                                nRuns++;
                            else if (aa.status == (int)AttachmentDownloadState.Finished)            // downloaded
                            {
                                if (aa.ex != null && exFirst== null && !IsSoftError(aa.ex))
                                    exFirst = new Exception("Attachment [" + aa.Meta.Name + "," + aa.Id.ToString() + "] download failed", aa.ex);      // we still write down all attachments to DB, but record result of first fault

                                // warning: Attachment download code in line collector's thread does not currently support concurrent web service calls
                                if(!m_aborted)
                                {
                                    // The status stays Finished, so the same attachment would be
                                    // passed to MarkDownloaded again on the next pass; that
                                    // callback is expected to change aa.status.
                                    MarkDownloaded(aa);
                                    nDone++;
                                }
                            }
                        }
					}
                    if (m_aborted || nRuns == 0)     // all done
                        break;

                    Thread.Sleep(20);                    
                }

                if (exFirst != null)
                    throw exFirst;

            }
            finally
            {
                // abort all running downloadThreads - because a member was busy
                lock (m_multiDownloaderLock)    //synchronize with AttachmentDownloader.TestDownloaded()
                {
                    // Clearing m_downloader under the lock makes TestDownloaded stop waiting and
                    // return false.
                    m_downloader = null;
                }
            }
        }

        /// <summary>
        /// Runs without the lock; the Finished status is written last so that aa.ex is already set
        /// when other threads see it.
        /// </summary>
        private void DownloadThread(object attachment)
        {
            Attachment aa = (Attachment)attachment;
            try
            {
                m_downloader.Download(aa.Meta, aa.Id);
            }
            catch (Exception ex)
            {
                aa.ex = ex;
            }
            aa.status = (int)AttachmentDownloadState.Finished;		// download finished
        }

        /// <summary>
        /// Fetches attachments in batches on up to three parallel threads. A batch holds up to 500
        /// items, each at most 100 KB and 10 MB in total; only items of the given entity are taken.
        /// Bodies are saved on this thread.
        /// </summary>
        private void DownloadMultiple(List<Attachment> attachments, int nAttachments, string entityName, ICrmService service, Configuration config, IDatabase db, Action<Attachment> MarkDownloaded, Action CheckAbort)
        {
            MetaEntity meta;
            // Fewer than 5 candidates are not worth batching and are left to the per-attachment
            // threads.
            if (nAttachments < 5 || !Metadata.Entities.TryGetValue(entityName, out meta))
                return;

            bool bAllStarted = false;
            int aaScanned = 0;		// number of all attachments scanned

            int aaDone = 0;			// number of attachments with downloaded status
            Exception exFirst = null;	// first exception

           while (!m_aborted)
            {
                if (CheckAbort != null)
                    CheckAbort();

                // Three is the concurrent batch thread limit, counted with Interlocked by the
                // threads themselves.
                if (!bAllStarted && m_cntDownloadMultipleThreads < 3)
                {
                    int totalBlobCouunt = 0;
                    List<Attachment> batch = null;
                    while (aaScanned < nAttachments)
                    {
                        Attachment aa = attachments[aaScanned];
                        // Scanning stops at the first oversized item. With a size-ordered list,
                        // nothing further would fit a batch.
                        if (aa.Size > 102400 || totalBlobCouunt + aa.Size > 10485760)
                            break;

                        aaScanned++;
                        if (aa.status == (int)AttachmentDownloadState.NotDownloadedYet && aa.Meta.Name == meta.Name)
                        {
                            // download this attachment
							totalBlobCouunt += aa.Size;
                            if (batch == null)
                                batch = new List<Attachment>();

                            batch.Add(aa);
                            if (batch.Count >= 500)
                                break;
                        }
                    }
                    // A batch of fewer than 3 items stops batching for good; the remaining items
                    // go through single downloads in Execute.
                    if (batch != null && batch.Count >= 3)
                    {
                        Interlocked.Increment(ref m_cntDownloadMultipleThreads);
                        foreach (var aa in batch)
                        {
                            aa.status = (int)AttachmentDownloadState.Downloading;   // started to download
                        }
                        BatchDownloaderData data = new BatchDownloaderData() { m_aa = batch, m_meta = meta, m_service = service};
                        Thread thread = new Thread(DownloadMultipleThread);
                        thread.Start(data);
                    }
                    else
                        bAllStarted = true;         // no more attachments of suitable size - no need to scan whole list every time
                }

                int aaRunning = 0;		// number of attachments with downloading status = currently waiting for msg response
                // Only scanned items can be in a batch, so the rest of the list is skipped. A
                // saved item stays in DownloadedInBatch unless MarkDownloaded changes its status.
                for (int ndx = 0; !m_aborted && ndx < aaScanned; ndx++)
                {
                    Attachment aa = attachments[ndx];
                    switch (aa.status)
                    {
                        case (int)AttachmentDownloadState.DownloadedInBatch:			// downloaded => save it to DB
                            if (aa.ex == null)
                            {
                                SaveToBlobStore(config, meta, aa.documentBody, aa.Id);
                                MarkDownloaded(aa);
                                aaDone++;
                            }
                            else
                            {
                                // Items with soft errors (401/404) are not counted as failures,
                                // and their status is not changed here.
                                if (exFirst == null && !IsSoftError(aa.ex))
                                {
                                    exFirst = new Exception("Attachment [" + aa.Meta.Name + "," + aa.Id.ToString() + "] download failed", aa.ex);      // we still write down all attachments to DB, but record result of first fault
                                    // After the first hard error no further batches start, but the
                                    // loop waits for running ones.
                                    bAllStarted = true;     // no more need to start new downloads
                                }
                            }
                            break;

                        case (int)AttachmentDownloadState.Downloading:			// still downloading
							aaRunning++;
                            break;
                    }
                }

                if (bAllStarted && aaRunning == 0)		// no more action
                    break;

                Thread.Sleep(30);
            }

            // reset unfinished downloads to the not downloaded state
            foreach (var aa in attachments)
            {
                if (aa.status == (int)AttachmentDownloadState.Downloading)
                    aa.status = (int)AttachmentDownloadState.NotDownloadedYet;
            }

            if (exFirst != null)
                throw exFirst;
        }

        /// <summary>
        /// An id that comes back but was not requested makes the dictionary lookup throw, so the
        /// whole batch is marked failed.
        /// </summary>
        private void DownloadMultipleThread(object arg)
        {
            BatchDownloaderData ai = (BatchDownloaderData)arg;
            List<Attachment> data = ai.m_aa;
            MetaEntity meta = ai.m_meta;
            ICrmService service = ai.m_service;

            try
            {
                Dictionary<Guid, Attachment> attachments = new Dictionary<Guid, Attachment>(data.Count);
                foreach (var bb in data)
                {
                    attachments[bb.Id] = bb;
                }

                string idName = meta.PrimaryKeyName;
                string bodyName = Metadata.BinaryContentProperty(meta);

                Fetch fetch = new Fetch(meta);
                fetch.Entity.Attributes = new List<Attribute>
                {
                    new Attribute { Name = idName },
                    new Attribute { Name = bodyName },
                };
                fetch.Entity.Filter.In(idName, attachments.Keys, false);

                foreach (ServerEntity sea in service.ExecuteFetch(fetch, new FetchRequestParams()))
                {
                    var id = (Guid)sea[idName];

                    sea.TryGetValue(bodyName, out Object documentBody);
                    Attachment aa = attachments[id];
                    aa.documentBody = documentBody;
                    // Items not returned by the server are reset to NotDownloadedYet below and
                    // are left to the single downloads.
                    aa.status = (int)AttachmentDownloadState.DownloadedInBatch;
                }
                foreach (var bb in data)
                {
                    if (bb.status == (int)AttachmentDownloadState.Downloading)
                        bb.status = (int)AttachmentDownloadState.NotDownloadedYet;
                }
            }
            catch (Exception exx)
            {
                foreach (var bb in data)
                {
                    // Items already set to DownloadedInBatch keep their body; only the ones still
                    // pending get the exception.
                    if (bb.status == (int)AttachmentDownloadState.Downloading)
                    {
                       bb.ex = exx; // attachments will be skipped and logged as failed
                       bb.status = (int)AttachmentDownloadState.DownloadedInBatch;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref m_cntDownloadMultipleThreads);
            }
        }

		/// <summary>
		/// An empty or null body deletes any existing blob instead of writing an empty one.
		/// </summary>
		internal static void SaveToBlobStore(Configuration config, MetaEntity meta, Object documentBody, Guid id)
		{
			string entityName = meta.Name;

			string documentBodyString = documentBody as string;
			byte[] documentBodyBytes = documentBody as byte[];
			if (string.IsNullOrEmpty(documentBodyString) && (documentBodyBytes == null || documentBodyBytes.Length == 0))
			{
                BlobStore.Delete(config, entityName, id);
				return;
			}

			// HACK: if the attachment is invalid base64, delete the blob and report it as downloaded so that the client can continue
			try
			{
				// documentBody can be very long, so we split it to small chunks
				using (Stream outStream = BlobStore.OpenCreate(config, entityName, id))
				{
					if (documentBodyBytes != null)
					{
						outStream.Write(documentBodyBytes, 0, documentBodyBytes.Length);
					}
					else
					{
						// The chunk size of 4096 is a multiple of 4, so each chunk is a whole
						// base64 group and decodes on its own (4096 chars give 3072 bytes).
						for (int pos = 0; pos < documentBodyString.Length; pos += 4096)
						{
							char[] chunk = documentBodyString.ToCharArray(pos, Math.Min(4096, documentBodyString.Length - pos));
							byte[] bytes = Convert.FromBase64CharArray(chunk, 0, chunk.Length);
							outStream.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
			catch (FormatException)
			{
				BlobStore.Delete(config, entityName, id);
				return;
			}
		}

		/// <summary>
		/// 401 and 404 responses, directly or as the inner exception, count as soft: the attachment
		/// is skipped without failing the run.
		/// </summary>
		internal static bool IsSoftError(Exception ex)
		{
			var httpException = ex as System.Net.HttpException;
			if (httpException == null)
				httpException = ex.InnerException as System.Net.HttpException;

			return httpException != null && (httpException.StatusCode == 401 || httpException.StatusCode == 404);
		}

        class BatchDownloaderData
        {
            public MetaEntity m_meta;
            public List<Attachment> m_aa;
            public ICrmService m_service;
        }
    }
}
