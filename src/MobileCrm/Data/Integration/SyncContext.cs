using System;
using System.Collections.Generic;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// State of one synchronization run with an email/calendar server: the database, the sync windows,
	/// the counters and timings, and the progress reports (title, received and sent counts) whose callback
	/// can cancel the run.
	/// </summary>
	public abstract class SyncContext : IDisposable
	{
		readonly Func<string, int, int, bool> m_progressCallback;
		string m_title;
		int m_received, m_sent;

		protected SyncContext(IDatabase db, Func<string, int, int, bool> progressCallback)
		{
			Database = db;
			m_progressCallback = progressCallback;
			ResolvePartySQLCache = new Dictionary<string, Tuple<string, int>>();
		}

		/// <summary>
		/// A context for the server the email came from (Exchange, else Google).
		/// </summary>
		public static SyncContext CreateInstance(Source source)
		{
			var db = Renvaren.Data.Database.Instance;
			if (source == Source.Exchange)
				return Exchange.ExchangeSyncContext.CreateInstance(db);
			return Google.GoogleSyncContext.CreateInstance(db, null, null);
		}

		public IDatabase Database { get; private set; }

		internal abstract Source Source { get; }

		/// <summary>
		/// Identifies the account (mailbox) synchronized.
		/// </summary>
		internal abstract string SourceId { get; }

		public int DaysToSync { get; set; }
		public int CalendarDaysToSync { get; set; }
		public int DaysToExpand { get; set; }
		public bool MarkPastAppointmentAsCompleted { get; set; }
		public string CurrentUserEmail { get; set; }
		public bool TrackThreads { get; set; }

		public int SendEmailsCount { get; set; }
		public int SendEmailsTime { get; set; }
		public int ModifyEmailsTime { get; set; }
		public int DownloadEmailsTime { get; set; }

		/// <summary>
		/// Per target entity: the SQL (and its parameter count) that finds a record by email address.
		/// </summary>
		public Dictionary<string, Tuple<string, int>> ResolvePartySQLCache { get; private set; }

		/// <summary>
		/// Set when the progress callback asked to stop.
		/// </summary>
		public bool IsSyncCanceled { get; private set; }

		/// <summary>
		/// The oldest creation date of items to synchronize (DaysToSync back; all when not positive).
		/// </summary>
		public DateTime LastDate
		{
			get { return DaysToSync > 0 ? DateTime.UtcNow.Date.AddDays(-DaysToSync) : DateTime.MinValue; }
		}

		/// <summary>
		/// Stops the run (UserAbortException) when it was canceled.
		/// </summary>
		public void CheckAbort()
		{
			if (IsSyncCanceled)
				throw new UserAbortException();
		}

		public void SetTitle(string title)
		{
			m_title = title;
			Report();
		}

		/// <summary>
		/// Counts a received item; false when the run is canceled.
		/// </summary>
		public bool Received()
		{
			m_received++;
			return Report();
		}

		/// <summary>
		/// Counts a sent item; false when the run is canceled.
		/// </summary>
		public bool Sent()
		{
			m_sent++;
			return Report();
		}

		bool Report()
		{
			if (m_progressCallback != null && !m_progressCallback(m_title, m_received, m_sent))
				IsSyncCanceled = true;
			return !IsSyncCanceled;
		}

		/// <summary>
		/// Adds the address (with its display name) to the party list as a direct e-mail party, unless it is
		/// there already; ResolveParties later links it to the record with that address.
		/// </summary>
		internal void AddParty(ActivityPartyList list, string address, string displayName)
		{
			var party = ActivityParty.Create(null, null, list.ParticipationType, displayName, address);
			if (party != null && !list.Contains(party))
				list.Add(party);
		}

		public virtual void Dispose()
		{
		}
	}
}
