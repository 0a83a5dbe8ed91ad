using System;
using System.Globalization;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// The email entity of the project (email or sf_emailmessage) with its field names (Schema), and the SQL used by
	/// the email synchronization on it and on its local state tables renvaren_email (per email: server state,
	/// unread, modified, move folder, error) and renvaren_folderitem (folder membership).
	/// </summary>
	public static class EmailModel
	{
		static EmailSchema s_schema;

		static EmailModel()
		{
			Metadata.CacheCleared += () => s_schema = null;
		}

		/// <summary>
		/// The schema of the enabled email entity, else the fallback (Dynamics names, no entity).
		/// </summary>
		public static EmailSchema Schema
		{
			get
			{
				if (s_schema == null)
				{
					EmailSchema schema = EmailSchema.FallbackSchema;
					foreach (var name in EmailSchema.SupportedEntities)
					{
						var meta = Metadata.TryGetEntity(name);
						if (meta != null && Metadata.IsEntityEnabled(meta))
						{
							schema = new EmailSchema(meta);
							break;
						}
					}
					s_schema = schema;
				}
				return s_schema;
			}
		}

		public static bool IsEmailEntityEnabled
		{
			get { return !Schema.IsFallback; }
		}

		public static bool IsEmailPropertyEnabled(string propertyName)
		{
			var entity = Schema.Entity;
			return entity != null && !string.IsNullOrEmpty(propertyName) && entity[propertyName] != null;
		}

		public static EmailSchema GetSchemaOrFail()
		{
			if (!IsEmailEntityEnabled)
				throw new InvalidOperationException("The email entity is not enabled in the mobile project.");
			return Schema;
		}

		/// <summary>
		/// Clears the send error of the email; with resetModified its modified state as well.
		/// </summary>
		public static void ClearError(IDatabase db, Guid emailId, bool resetModified)
		{
			if (resetModified)
				db.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_error] = NULL, [renvaren_modified] = 0 WHERE [renvaren_activityid] = ?", emailId);
			else
				db.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_error] = NULL WHERE [renvaren_activityid] = ?", emailId);
		}

		/// <summary>
		/// SQL on the email entity and the email state tables.
		/// </summary>
		public static class Query
		{
			static string Table { get { return Schema.EntityName; } }
			static string Key { get { return Schema.Entity != null ? Schema.Entity.PrimaryKeyName : Schema.Activityid; } }
			static string PendingSend { get { return ((int)EmailStatusCode.PendingSend).ToString(CultureInfo.InvariantCulture); } }

			/// <summary>
			/// The id of the email with the given server id (parameter); with local, only of an email created on the device.
			/// </summary>
			public static string GetSqlEmailByLocalId(bool local)
			{
				var sql = "SELECT [" + Key + "] FROM [" + Table + "] WHERE [" + Schema.renvaren_emailid + "] = ?";
				if (local)
					sql += " AND [" + Schema.renvaren_islocal + "] = 1";
				return sql;
			}

			/// <summary>
			/// Parameters: the server id, the email id.
			/// </summary>
			public static string SqlUpdateEmailByIdWithLocalState
			{
				get { return "UPDATE [" + Table + "] SET [" + Schema.renvaren_emailid + "] = ? WHERE [" + Key + "] = ?"; }
			}

			/// <summary>
			/// Deletes the email of the id parameter, and by the flags its change log, folder links and state.
			/// </summary>
			public static string GetSqlDeleteEmailById(bool changeLog, bool folderItems, bool emailState)
			{
				var sql = "DELETE FROM [" + Table + "] WHERE [" + Key + "] = ?";
				if (changeLog)
					sql += ";\r\nDELETE FROM [rs_changelog] WHERE [id] = ?";
				if (folderItems)
					sql += ";\r\nDELETE FROM [renvaren_folderitem] WHERE [renvaren_itemid] = ?";
				if (emailState)
					sql += ";\r\nDELETE FROM [renvaren_email] WHERE [renvaren_activityid] = ?";
				return sql;
			}

			/// <summary>
			/// Deletes the emails of the folders whose ids are the given parameter list ("?,?,...").
			/// </summary>
			public static string GetSqlDeleteAllEmailsFromFolders(string parameters)
			{
				return string.Format("DELETE FROM [{0}] WHERE [{1}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({2}))", Table, Key, parameters);
			}

			/// <summary>
			/// Deletes the state rows of emails that no longer exist.
			/// </summary>
			public static string SqlCleanupEmailVirtualState
			{
				get { return "DELETE FROM [renvaren_email] WHERE [renvaren_activityid] NOT IN (SELECT [" + Key + "] FROM [" + Table + "])"; }
			}

			/// <summary>
			/// Pairs (device email id, server record id) of emails downloaded from the mail server that came
			/// from the CRM server too (same message id).
			/// </summary>
			public static string SqlGetDuplicateEmailsForCleanup
			{
				get
				{
					var match = Schema.MessageId ?? Schema.renvaren_emailid;
					return "SELECT l.[" + Key + "], c.[" + Key + "] FROM [" + Table + "] l INNER JOIN [" + Table + "] c ON l.[" + match + "] = c.[" + match + "] AND l.[" + Key + "] <> c.[" + Key + "]" +
						" WHERE l.[" + Schema.renvaren_islocal + "] = 1 AND (c.[" + Schema.renvaren_islocal + "] IS NULL OR c.[" + Schema.renvaren_islocal + "] = 0)";
				}
			}

			/// <summary>
			/// Ids of the emails waiting to be sent.
			/// </summary>
			public static string SqlGetPendingSendEmails
			{
				get { return "SELECT [" + Key + "] FROM [" + Table + "] WHERE [" + Schema.renvaren_statuscode + "] = " + PendingSend; }
			}

			/// <summary>
			/// Parameters: the event id, the status.
			/// </summary>
			public static string SqlGetEmailByEventIdAndStatus
			{
				get { return "SELECT [" + Key + "] FROM [" + Table + "] WHERE [" + Schema.renvaren_eventid + "] = ? AND [" + Schema.renvaren_statuscode + "] = ?"; }
			}

			/// <summary>
			/// The number of unread emails in the folder (parameter: the folder id).
			/// </summary>
			public static string SqlGetUnreadMessagesCount
			{
				get
				{
					return "SELECT COUNT(*) FROM [renvaren_folderitem] INNER JOIN [renvaren_email] ON [renvaren_folderitem].[renvaren_itemid] = [renvaren_email].[renvaren_activityid]" +
						" WHERE [renvaren_folderitem].[renvaren_folderid] = ? AND [renvaren_email].[renvaren_unread] = 1";
				}
			}

			/// <summary>
			/// Emails changed on the device: id, server id, modified (unread changed), unread and, when the project has
			/// it, the server id of the folder to move the email to.
			/// </summary>
			public static string SqlGetModifiedEmails
			{
				get
				{
					var state = Metadata.TryGetEntity("renvaren_email");
					bool move = state != null && state["renvaren_movefolderid"] != null;
					var sql = "SELECT e.[" + Key + "], e.[" + Schema.renvaren_emailid + "], s.[renvaren_modified], s.[renvaren_unread]";
					if (move)
						sql += ", f.[renvaren_id]";
					sql += " FROM [" + Table + "] e INNER JOIN [renvaren_email] s ON e.[" + Key + "] = s.[renvaren_activityid]";
					if (move)
						sql += " LEFT JOIN [renvaren_folder] f ON f.[renvaren_folderid] = s.[renvaren_movefolderid]";
					sql += " WHERE e.[" + Schema.renvaren_emailid + "] IS NOT NULL AND (s.[renvaren_modified] = 1";
					if (move)
						sql += " OR s.[renvaren_movefolderid] IS NOT NULL";
					return sql + ")";
				}
			}

			/// <summary>
			/// The emails waiting to be sent (of the source, when given).
			/// </summary>
			public static Fetch GetFetchLocalUnsentEmails(Source? source)
			{
				var fetch = new Fetch(Table);
				fetch.Entity.AddAttributes();
				fetch.Entity.Filter.Where(Schema.renvaren_statuscode, (int)EmailStatusCode.PendingSend);
				if (source.HasValue)
					fetch.Entity.Filter.Where(Schema.renvaren_source, (int)source.Value);
				return fetch;
			}
		}
	}
}
