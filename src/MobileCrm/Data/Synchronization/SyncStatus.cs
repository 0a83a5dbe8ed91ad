/*
 * Collects the timings, counts and outcome of one synchronization run and writes them as a text
 * report: a header with date, organization and user, then the optional error log and details, then
 * a Summary block built with SyncLogParser. After writing, the run's counters and the parser's
 * conflict, error and warning tallies are added into the shared SyncBook, so each extra call adds
 * them again.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System;
using System.Globalization;


namespace MobileCrm.Data.Synchronization
{
    class SyncStatus
    {
        public SyncBook SyncBook;
		public bool IsRestartSync;
		public bool IsBackground;
		public int TotalSyncTime, ConnectTime, PrepareTime, SyncEntitiesTime, UploadTime, CntSent, CntReceived;
		public SyncResult Result;
		public string Error, Details;
        public bool IsRequestedByUser;
		public int CntThreads;
		public string ApiCalls;
		public string DocuSignStats;

		public void WriteLog(StreamWriter w, LoginInfo settings, string errorLog, List<string> incompleteEntities = null)
		{
			// Demo sessions are logged as DEMO rather than a user id.
			String UserId = settings.IsDemoUser ? "DEMO" : settings.SystemUserId.ToString();

			w.WriteLine(
				string.Format(
					CultureInfo.InvariantCulture,
					"Date:{0:yyyy-MM-dd HH:mm:sszzz}\nOrg: {1}\nUser:{2}\n",
					DateTime.Now, settings.OrganizationId, UserId));

			// The Platform line is left out for restart syncs.
			if (!IsRestartSync)
			{
				string Platform = "Android";
				w.WriteLine("Platform: " + Platform);
			}

			if (!string.IsNullOrEmpty(errorLog))
			{
				w.WriteLine(errorLog);
			}

            // Capacity is the Details length plus 1000 characters of room for the summary text.
            StringBuilder sb = new StringBuilder((Details != null ? Details.Length : 0) + 1000);
			if (!string.IsNullOrEmpty(Details))
			{
				sb.AppendLine().AppendLine("<Details>").AppendLine(Details).AppendLine("</Details>");
			}

			sb.AppendLine()
				.AppendLine("<Summary>");

            var sumBaseInfo = new SyncLogParser.Summary(settings, CntThreads, IsBackground, CntSent, CntReceived, Result, IsRequestedByUser);
            sb.Append(sumBaseInfo);

			sb.AppendLine()
				.Append("<Times Total='").Append(TotalSyncTime).Append("ms'");
			// Phase times appear only when positive; with ConnectTime 0 the Connect attribute is
			// omitted.
			if (this.ConnectTime > 0)
				sb.Append(" Connect='").Append(this.ConnectTime).Append("ms'");
			if (this.PrepareTime > 0)
				sb.Append(" Prepare='").Append(this.PrepareTime).Append("ms'");
			if (this.UploadTime > 0)
				sb.Append(" UploadTotal='").Append(this.UploadTime).Append("ms'");
			sb.AppendLine("/>");

			if (this.DocuSignStats != null)
			{
				sb.AppendLine(this.DocuSignStats); 
			}

            var logStats = new SyncLogParser(errorLog, Details, sumBaseInfo, Error);
            logStats.AsString(sb, incompleteEntities);

			if (!string.IsNullOrEmpty(this.ApiCalls))
			{
				sb.AppendLine(this.ApiCalls);
			}
            sb.AppendLine("</Summary>");

		    var log = sb.ToString();
            w.WriteLine(log);

		    this.SyncBook.TotalSyncTime += this.TotalSyncTime;
		    this.SyncBook.UploadTime += UploadTime;
		    this.SyncBook.CntSent += this.CntSent;
		    this.SyncBook.CntReceived += this.CntReceived;
		    this.SyncBook.CntConflicts += logStats.Conflicts.Count;
		    this.SyncBook.CntErrors += logStats.Errors.Count;
		    // Exceptions count as errors too.
		    this.SyncBook.CntErrors += logStats.Exceptions.Count;
		    this.SyncBook.CntWarnings += logStats.Warnings.Count;
		    this.SyncBook.FatalError = logStats.m_syncError;

		    // The book takes this run's Result without the MetadataChanged and Rejected flags, but
		    // keeps CustomizationReady and AdminFullSync from its previous value; old
		    // CustomizationReady plus new MetadataChanged yields CustomizationReady.
		    var oldResult = this.SyncBook.Result;
		    this.SyncBook.Result = Result;
		    this.SyncBook.Result &= ~(SyncResult.MetadataChanged | SyncResult.RejectedEntities | SyncResult.RejectedRelationships);
		    this.SyncBook.Result |= (oldResult & (SyncResult.CustomizationReady | SyncResult.AdminFullSync));
        }
	}
}
