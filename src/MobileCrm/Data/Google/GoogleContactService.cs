/*
 * Pulls the signed-in user's Google contacts into the local contact table. Sync creates the
 * service and calls SyncContacts. SyncContacts reads the stored sync token from the folder row
 * keyed by the source id and ContactRootId, then has List page through the connections. For each
 * person, a callback finds the local contact by the resource name kept in renvaren_externalid and
 * deletes, inserts or updates it, with CopyFields mapping the Google fields. After the listing
 * ends, the returned token is written back to the folder row, and the row is inserted if the
 * update changed none.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Synchronizes the Google contacts (People API connections) into the local contact entity, incrementally
	/// through the People API sync token kept on the contacts root folder row.
	/// </summary>
	class GoogleContactService : GoogleServiceBase
	{
		/// <summary>
		/// Folder id of the row that holds the contacts' sync token, always used together with the
		/// account's source id.
		/// </summary>
		readonly Guid ContactRootId = new Guid("5d3c1f5e-8b0a-4c55-9a51-2f6e0c7d4a18");
		/// <summary>
		/// With requestSyncToken=true the last page of a listing carries nextSyncToken, which List
		/// keeps for the next run.
		/// </summary>
		const string BaseUrl = "https://people.googleapis.com/v1/people/me/connections?pageSize=1000&requestSyncToken=true&personFields=names,emailAddresses,phoneNumbers,organizations,addresses";

		GoogleContactService(GoogleSyncContext context) : base(context)
		{
			this.SyncTitle = "Google: Contacts";
		}

		public static void Sync(GoogleSyncContext context)
		{
			UsageLogger.LogFeature("GoogleSync", "contact");
			var serv = new GoogleContactService(context);
			context.SetTitle(serv.SyncTitle);
			serv.SyncContacts();
		}

		void SyncContacts()
		{
			var sourceId = m_context.SourceId;
			var db = m_context.Database;
			var meta = Metadata.Entities["renvaren_contact"];
			var repository = DynamicRepository.GetInstance(meta);
			var selectSql = $"SELECT [{meta.PrimaryKeyName}] FROM [{meta.Name}] WHERE [renvaren_externalid] = ?";
			// Null when the row or its token is missing, and List then makes a full listing.
			var syncState = (string)db.ExecuteScalar("SELECT [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ? AND [renvaren_folderid] = ?", sourceId, ContactRootId);
			var newState = syncState;
			// At most two passes: an expired sync token (410 Gone) makes the second pass a full listing.
			for (int i = 0; i < 2; i++)
			{
				try
				{
					newState = List(syncState, person =>
					{
						var id = JsonFactory.GetStringProperty(person, "resourceName");
						// Null when no local contact carries this resource name yet.
						var entityId = db.ExecuteScalar(selectSql, id);
						var personMeta = JsonFactory.GetPropertyValue<Dictionary<string, object>>(person, "metadata");
						// A deleted person with no local contact changes nothing, but it is still
						// counted by Received below.
						if (personMeta != null && JsonFactory.GetPropertyValue<bool>(personMeta, "deleted"))
						{
							if (entityId != null)
								db.ExecuteSingleNonQuery($"DELETE FROM [{meta.Name}] WHERE [{meta.PrimaryKeyName}] = ?", entityId);
						}
						else if (entityId == null)
						{
							var entity = repository.CreateNewInstance();
							CopyFields(entity, person);
							entity.TrySetValue("renvaren_source", Source.Google);
							entity.TrySetValue("renvaren_islocal", true);
							// Saved untracked so that the record is not sent back to Google as a local change.
							entity.IsTracked = false;
							EmailService.SaveEntity(db, entity);
						}
						else
						{
							var entity = repository.LoadInstanceById((Guid)entityId);
							CopyFields(entity, person);
							// Unlike an insert, an update stays tracked, except on records marked
							// external.
							entity.IsTracked = !entity.IsExternal;
							EmailService.SaveEntity(db, entity);
						}
						m_context.Received();
					});
				}
				catch (HttpException ex)
				{
					// A 410 is retried only when a token was sent. Any other error, or a 410 on a
					// full listing, propagates.
					if (ex.StatusCode != 410 || syncState == null)
						throw;
					syncState = null;
					continue;
				}
				break;
			}

			// With no previous token the row is written even when the token is unchanged. On a
			// first run, syncState is null and the new token comes back from List, so the update
			// touches 0 rows and the insert creates the row.
			if (newState != syncState || syncState == null)
			{
				if (db.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_sourceid] = ? AND [renvaren_folderid] = ?", newState, sourceId, ContactRootId) == 0)
					db.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, NULL, NULL, NULL, NULL, NULL, ?)", ContactRootId, Source.Google, sourceId, newState);
			}
		}

		/// <summary>
		/// Pages through the connections (changed ones only, with a sync token) and returns the next sync token.
		/// </summary>
		string List(string syncToken, Action<Dictionary<string, object>> consumer)
		{
			// Starts as the given token, so a run canceled before the last page returns the old
			// token and the next run starts over from the same point.
			string pageToken = null, nextSyncToken = syncToken;
			do
			{
				var url = BaseUrl;
				if (syncToken != null)
					url += "&syncToken=" + Uri.EscapeDataString(syncToken);
				if (pageToken != null)
					url += "&pageToken=" + Uri.EscapeDataString(pageToken);
				var req = CreateRequest(url);
				req.Method = "GET";
				var json = ReadJson(req);
				pageToken = JsonFactory.GetStringProperty(json, "nextPageToken");
				// Only the page without a nextPageToken carries the new sync token.
				if (pageToken == null)
					nextSyncToken = JsonFactory.GetStringProperty(json, "nextSyncToken");
				var people = JsonFactory.GetArrayProperty<Dictionary<string, object>>(json, "connections");
				if (people != null)
					foreach (var person in people)
						consumer(person);
			} while (pageToken != null && !m_context.IsSyncCanceled);
			return nextSyncToken;
		}

		/// <summary>
		/// The first element of the named array, or null when it is missing or empty.
		/// </summary>
		static Dictionary<string, object> First(Dictionary<string, object> person, string name)
		{
			var list = JsonFactory.GetArrayProperty<Dictionary<string, object>>(person, name);
			return list != null && list.Length > 0 ? list[0] : null;
		}

		static string Phone(Dictionary<string, object> person, Func<string, bool> type)
		{
			// Returns the value of the first phone whose type passes the test. A missing type
			// counts as an empty string, so it passes the telephone1 test.
			var list = JsonFactory.GetArrayProperty<Dictionary<string, object>>(person, "phoneNumbers");
			if (list != null)
				foreach (var p in list)
					if (type(JsonFactory.GetStringProperty(p, "type") ?? string.Empty))
						return JsonFactory.GetStringProperty(p, "value");
			return null;
		}

		void CopyFields(DynamicEntity entity, Dictionary<string, object> person)
		{
			var name = First(person, "names");
			var org = First(person, "organizations");
			var emailDic = First(person, "emailAddresses");
			var email = emailDic != null ? JsonFactory.GetStringProperty(emailDic, "value") : null;
			entity.TrySetValue("firstname", name != null ? JsonFactory.GetStringProperty(name, "givenName") : null);
			entity.TrySetValue("lastname", name != null ? JsonFactory.GetStringProperty(name, "familyName") : null);
			entity.TrySetValue("jobtitle", org != null ? JsonFactory.GetStringProperty(org, "title") : null);
			var company = org != null ? JsonFactory.GetStringProperty(org, "name") : null;
			entity.TrySetValue("companyname", company);
			// E-mail, address and phones are written only when present, while the name, job title
			// and company are always set and may be cleared.
			if (email != null)
				entity.TrySetValue("emailaddress1", email);

			var address = First(person, "addresses");
			if (address != null)
			{
				entity.TrySetValue("address1_city", JsonFactory.GetStringProperty(address, "city"));
				entity.TrySetValue("address1_country", JsonFactory.GetStringProperty(address, "country"));
				entity.TrySetValue("address1_line1", JsonFactory.GetStringProperty(address, "streetAddress"));
				entity.TrySetValue("address1_postalcode", JsonFactory.GetStringProperty(address, "postalCode"));
				entity.TrySetValue("address1_stateorprovince", JsonFactory.GetStringProperty(address, "region"));
			}

			var mobile = Phone(person, t => t == "mobile");
			if (mobile != null)
				entity.TrySetValue("mobilephone", mobile);
			// With types mobile, homeFax and work, mobilephone gets the mobile number, telephone1
			// the work number and fax the homeFax number.
			var phone = Phone(person, t => t != "mobile" && !t.EndsWith("Fax", StringComparison.Ordinal));
			if (phone != null)
				entity.TrySetValue("telephone1", phone);
			var fax = Phone(person, t => t.EndsWith("Fax", StringComparison.Ordinal));
			if (fax != null)
				entity.TrySetValue("fax", fax);

			// Falls back to the organization name, then the e-mail. A person with no names but an
			// organization "X Ltd" gets fullname "X Ltd".
			var fullName = name != null ? JsonFactory.GetStringProperty(name, "displayName") : null;
			if (string.IsNullOrEmpty(fullName)) fullName = company;
			if (string.IsNullOrEmpty(fullName)) fullName = email;
			entity.TrySetValue("fullname", fullName);
			entity.TrySetValue("renvaren_externalid", JsonFactory.GetStringProperty(person, "resourceName"));
		}
	}
}
