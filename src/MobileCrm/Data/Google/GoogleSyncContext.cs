using System;
using MobileCrm.Data.Integration;
using Renvaren.Data;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// State of one synchronization run with a Google account: the account, its Gmail service and the sync
	/// windows from the Google configuration.
	/// </summary>
	public class GoogleSyncContext : SyncContext
	{
		internal GoogleAccount Account;
		internal GmailService Service;

		/// <summary>
		/// Set while the email ids come from a full listing rather than from the history.
		/// </summary>
		internal bool FullSync;

		string m_sourceId;

		internal override Source Source
		{
			get { return Source.Google; }
		}

		internal override string SourceId
		{
			get { return m_sourceId; }
		}

		/// <summary>
		/// Falls back to the stored Google account; the Gmail service is opened with the account's refresh token.
		/// </summary>
		internal static GoogleSyncContext CreateInstance(IDatabase db, GoogleAccount account, Func<string, int, int, bool> progressCallback)
		{
			if (account == null)
				account = ServerAccount.Load<GoogleAccount>(Configuration.Instance);
			return new GoogleSyncContext(db, account, progressCallback);
		}

		GoogleSyncContext(IDatabase db, GoogleAccount account, Func<string, int, int, bool> progressCallback)
			: base(db, progressCallback)
		{
			Account = account;
			m_sourceId = account.GoogleId;
			Service = new GmailService(account.Password);
			var config = Configuration.Instance.Google;
			DaysToSync = config.DaysToSync;
			CalendarDaysToSync = config.CalendarDaysToSync;
			MarkPastAppointmentAsCompleted = config.MarkPastAppointmentAsCompleted;
			DaysToExpand = config.DaysToExpand;
			CurrentUserEmail = account.Email;
		}

		public override void Dispose()
		{
			Service.Dispose();
		}
	}
}
