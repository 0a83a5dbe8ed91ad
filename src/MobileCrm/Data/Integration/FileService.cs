using System;
using System.Data;

using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// Represents a query for <see cref="IFileSynchronizationService"/> download methods.
	/// </summary>
	public class FileQuery
	{
		/// <summary>
		/// Gets or sets the root folder to iterate files/folders in. This additional parameter is only usefull when iterating EntityNotes.
		/// </summary>
		/// <value>The root folder.</value>
		public string RootFolder { get; set; }

		/// <summary>
		/// Gets or sets the anchor is the timestamp returned from the previously retrived notes.
		/// </summary>
		/// <value>The anchor.</value>
		public string Anchor { get; set; }
	}

	/// <summary>
	/// Stores one change token per provider as a row in rs_sync2, keyed by "FileServiceAnchor_"
	/// plus the provider name.
	/// </summary>
	internal class FileServiceAnchor
	{
		private string m_anchorId;
		private bool m_exists;
		private DateTime m_syncStart;

		/// <summary>
		/// Deletes the stored row so the next anchor starts with a null ChangeToken.
		/// </summary>
		public static void Clear(IDatabase db, string providerName)
		{
			var anchorId = "FileServiceAnchor_" + providerName;
			db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE tableName=?", new object[] { anchorId });
		}

		public FileServiceAnchor(IDatabase db, string providerName)
		{
			m_anchorId = "FileServiceAnchor_" + providerName;
			// Captured at construction, so Save records the sync start time and not the save time.
			m_syncStart = DateTime.UtcNow;

			using (var reader = db.ExecuteReader("SELECT maxrowversion FROM rs_sync2 WHERE tableName=?", new object[] { m_anchorId }))
			{
				if (reader.Read())
				{
					m_exists = true;
					// A non-string value in the column gives a null token.
					ChangeToken = reader.GetValue(0) as string;
				}
			}
		}

		public string ChangeToken { get; set; }

		public void Save(IDatabase db)
		{
			var query = "INSERT INTO rs_sync2 (maxrowversion, LastSyncDate, LastSyncDateFinish, tableName) VALUES (?,?,?,?)";
			// The row's presence was read once in the constructor; if it was deleted later, the
			// UPDATE affects no rows.
			if (m_exists)
				query = "UPDATE rs_sync2 SET maxrowversion=?, LastSyncDate=?, LastSyncDateFinish=? WHERE tableName=?";

			// Parameter order matches both statements, with tableName last.
			db.ExecuteSingleNonQuery(query, new object[] { ChangeToken, m_syncStart, DateTime.UtcNow, m_anchorId });
			// Later saves on the same instance then update the row that was just inserted.
			m_exists = true;
		}
	}
}
