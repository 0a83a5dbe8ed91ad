/*
 * Stores SharePoint sync anchors as rs_sync2 rows whose tableName is 'SP_' followed by a list id.
 * SharePointListAnchor loads one list's change token when constructed and records that moment as
 * the sync start. On Commit it writes the token and the start and finish times back, inserting or
 * updating depending on whether the row existed at load. SharePointAnchor reads the last sync
 * dates of all lists at once and drops lists from a download set when they were synced well after
 * their last modification.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
    class SharePointListAnchor
    {
        private bool m_exists;

        private string m_anchorId;

        private DateTime m_syncStart;

        public SharePointListAnchor(IDatabase db, Guid listId)
        {
            m_anchorId = "SP_" + listId;
            m_syncStart = DateTime.UtcNow;
            using (var reader = db.ExecuteReader("SELECT maxrowversion FROM rs_sync2 WHERE tableName=?", m_anchorId))
            {
                if (reader.Read())
                {
                    m_exists = true;
                    // An empty or non-string token leaves ChangeToken null, the same as for a list
                    // that was never synced.
                    var token = reader.GetValue(0) as string;
                    if (!string.IsNullOrEmpty(token))
                        ChangeToken = token;
                }
            }
        }

        public string ChangeToken
        {
            get;
            set;
        }

        public void Commit(IDatabase db)
        {
            var query = "INSERT INTO rs_sync2 (maxrowversion, LastSyncDate, LastSyncDateFinish, tableName) VALUES (?,?,?,?)";
            if (m_exists)
                query = "UPDATE rs_sync2 SET maxrowversion=?, LastSyncDate=?, LastSyncDateFinish=? WHERE tableName=?";
            db.ExecuteSingleNonQuery(query, ChangeToken, m_syncStart, DateTime.UtcNow, m_anchorId);
        }

        public void Clear(IDatabase db)
        {
            db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE tableName=?", m_anchorId);
        }
    }

    class SharePointAnchor
    {
        private Dictionary<Guid, DateTime> m_timeStamps = new Dictionary<Guid, DateTime>();

        public SharePointAnchor(IDatabase db)
        {
            using (var reader = db.ExecuteReader("SELECT LastSyncDate, tableName FROM rs_sync2 WHERE tableName LIKE 'SP_%'"))
                while (reader.Read())
                {
                    var timeStamp = reader.GetDateTime(0);
                    var anchorId = reader.GetString(1);
                    // Strips the three-character 'SP_' prefix; the Guid constructor throws if the
                    // rest of tableName is not a GUID.
                    var guid = new Guid(anchorId.Substring(3));
                    m_timeStamps[guid] = timeStamp;
                }
        }

        /// <summary>Returns true only if sharepoint anchor table is empty, which means ALL data has to be downloaded.</summary>
        public bool IsFirstSync { get { return m_timeStamps.Count == 0; } }

        public int ExcludeUnchangedLists(List<SharePointListInfo> lists)
        {
            int ignoredLists = 0;
            try
            {
                // Walks backwards so that RemoveAt does not shift items not yet visited.
                for (int i = lists.Count - 1; i >= 0; i--)
                {
                    var list = lists[i];
                    DateTime timeStamp;
                    // A list is dropped only if its last sync started at least 5 minutes after its
                    // modification: modified at 10:00 and synced at 10:04 is kept, synced at 10:05
                    // is dropped.
                    if (m_timeStamps.TryGetValue(list.Id, out timeStamp) && timeStamp >= list.ModifiedDate.AddMinutes(5))
                    {
                        ignoredLists++;
                        lists.RemoveAt(i);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors; at worse we end up syncing some additional lists, but that's not a bug
            }

            return ignoredLists;
        }
    }
}
