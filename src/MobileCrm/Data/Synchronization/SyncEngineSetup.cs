namespace MobileCrm.Data.Synchronization
{
	using System;
	using System.Diagnostics;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;

	using Renvaren.Data;
	using Renvaren.Data.SQLite;

	using System.Linq;

	public class SyncEngineSetup
	{
		public const int MB = 1048576;

		static SyncEngineSetup() {
			AsyncAttachmentsDownload = false;
			UseDownloader = true;
			// Static defaults, changed at runtime by setup code.
			NumDownloaderThreads = 3;
			DownloaderCacheSize = 10 * MB;
			// Attachment size limit for background download, 500000.
			MaxAttachmentSizeForBkDownload = 500000;
			UseUploader = true;
			UseRowVersionChangeTracking = true;
			IncSyncUsesVersionNumberSorting = true;
			SupportInterruptedEntitySync = true;
			UploadRecordsInChronologicalOrder = false;
		}

		public static void SetupDownloaderCache(bool IsHighEndDevice)
		{
			// MemoryClass is the per-app heap limit in MB; half of it, clamped to 5..50, becomes
			// the cache. For example, 192 gives 96, clamped to 50 MB.
#if __ANDROID__
			int mb = ((Android.App.ActivityManager)Android.App.Application.Context.GetSystemService(Android.App.Activity.ActivityService)).MemoryClass;
#else
			int mb = 100; // a desktop process has no per-app heap class; its memory allows the largest cache
#endif
			mb /= 2;
			if (mb < 5)
				mb = 5;
			else if (mb > 50)
				mb = 50;
			DownloaderCacheSize = mb * MB;
		}

		/// <summary>
		/// If true, process log will be filled with sent and received records.
		/// It is useful for debugging, but it can consume lot of time if there is many records. 
		/// </summary>
		public static bool DetailLogs { get; set; }
		public static bool DisableSyncAnalyzer { get; set; }

		public static bool UseDownloader { get; set; }

		public static int DownloaderCacheSize { get; set; }

		public static int NumDownloaderThreads { get; set; }

		public static int MaxAttachmentSizeForBkDownload { get; set; }

		public static bool AsyncAttachmentsDownload { get; set; }

		public static bool UseUploader { get; set; }
		public static bool UseRowVersionChangeTracking { get; set; }
		public static bool IncSyncUsesVersionNumberSorting { get; set; }
		public static bool SupportInterruptedEntitySync { get; set; }

		public static bool StripHtml { get; set; }

		public static int MaxExecuteMultiple { get; set; }

		public static int MaxExecuteMultipleDataSize { get; set; }

		public static bool UploadRecordsInChronologicalOrder { get; set; }
	}

	/// <summary>Represents statistics of one synchronization.</summary>
	public class SyncBook
	{
		/// <summary>total time of synchronization in miliseconds</summary>
		public int TotalSyncTime;
		/// <summary>upload time in miliseconds</summary>
		public int UploadTime;
		/// <summary>Count of sent records.</summary>
		public int CntSent;
		/// <summary>Count of received records.</summary>
		public int CntReceived;
		/// <summary>Count of conflicts.</summary>
		public int CntConflicts;
		/// <summary>Count of noncritical errors.</summary>
		public int CntErrors;
		/// <summary>Count of warnings.</summary>
		public int CntWarnings;
		/// <summary>Fatal error that caused synchronization failure</summary>
		public string FatalError;
		/// <summary>Process result.</summary>
		public SyncResult Result;

		/// <summary>
		/// Bit flags: 1 fatal error, 2 errors, 4 warnings, 8 conflicts. For example, errors plus
		/// conflicts gives 10.
		/// </summary>
		public int Flags {
			get {
				int f = 0;
				if (FatalError != null) f |= 0x1;
				if (CntErrors > 0) f |= 0x2;
				if (CntWarnings > 0) f |= 0x4;
				if (CntConflicts > 0) f |= 0x8;
				return f;
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("SYNC SUMMARY");
			sb.Append("renvaren_syncresult = ").AppendLine(Flags.ToString());
			// Time stamped when the summary is built, not when the sync ended.
			sb.Append("renvaren_syncfinishedon = ").AppendLine(DateTime.UtcNow.ToString());
			sb.Append("renvaren_syncstats = ").AppendLine(Stats);
			if (FatalError == null)
				sb.Append("renvaren_syncerror = null");
			else {
				// Normalizes CRLF first so the split does not yield empty lines between \r and \n;
				// lone \r still splits.
				string error = FatalError.Replace("\r\n", "\n");
				sb.Append("renvaren_syncerror = {");
				int cnt = 0;
				foreach (string line in error.Split(new char[] { '\r', '\n' })) {
					if (cnt++ > 0)
						sb.AppendLine();
					sb.Append(line);
				}
				sb.Append("}");
			}
			return sb.ToString();
		}
		public string Stats {
			get {
				StringBuilder sb = new StringBuilder();
				sb.Append("Time=").Append(TotalSyncTime).Append("ms");
				// Upload is shown when something was sent, or when an upload with nothing sent
				// took over a second.
				if (CntSent > 0 || UploadTime > 1000)
					sb.Append(" Sent=").Append(CntSent).Append("/").Append(UploadTime).Append("ms");
				sb.Append(" Recv=").Append(CntReceived);
				if (CntConflicts > 0)
					sb.Append(" Conflicts=").Append(CntConflicts);
				if (CntErrors > 0)
					sb.Append(" Errors=").Append(CntErrors);
				if (CntWarnings > 0)
					sb.Append(" Warnings=").Append(CntWarnings);
				sb.Append(" Results=").Append(Result.ToString());
				return sb.ToString();
			}
		}
	}
}
