/*
 * Base for mail-provider sync services, plus static helpers for emails kept in the local database.
 * SyncInternal runs three phases in order: it uploads locally unsent emails through the abstract
 * SendEmail, pushes locally modified rows through ModifyEmails, and then calls DownloadEmails.
 * Each phase is timed into the SyncContext, and the later phases are skipped once the sync is
 * canceled. The static members pick an Exchange or Google service from an email's renvaren_source
 * value and route single sends, body downloads, attachment fetches and read-status changes through
 * it. Attachments not yet fetched are saved as shells whose content field holds a '!'-separated
 * marker that DownloadAttachment parses later. Further helpers match party addresses to local
 * records, find a thread's regarding record from message references, and build iCalendar
 * invitations that are sent as emails.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Data;
using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq;

namespace MobileCrm.Data.Integration
{
	public abstract class EmailService
    {
		protected const string InternalRootFolderId = "c03b48a3-4cd4-41ce-86a8-dcaaac3565cc";
		/// <summary>
		/// Repository for the email entity named by the schema, bound once in the constructor,
		/// before any sync call can use it.
		/// </summary>
		internal DynamicRepository m_repository;

		internal EmailService()
		{
            var schema = EmailModel.GetSchemaOrFail();
			m_repository = DynamicRepository.GetInstance(schema.EntityName);
		}

		internal abstract void SendEmail(SyncContext context, DynamicEntity email);
		/// <summary>
		/// Precondition: the caller has already called Read() and it returned true. The do/while
		/// adds the current row before advancing, so a reader holding one row yields a list of one.
		/// </summary>
		internal virtual void ModifyEmails(SyncContext context, IDataReader reader)
		{
			// The reader is on the first modified row: the rows are collected and handed on as a list.
			var modifications = new List<EmailModification>();
			do
				modifications.Add(new EmailModification(reader));
			while (reader.Read());
			ModifyEmails(context, modifications);
		}

		/// <summary>
		/// The base version throws NotSupportedException, so a subclass that does not override it
		/// fails the modify phase whenever at least one modified row exists. With no rows,
		/// ModifyEmails(context) never reaches this method.
		/// </summary>
		internal virtual void ModifyEmails(SyncContext context, List<EmailModification> modifications)
		{
			throw new NotSupportedException();
		}
		protected abstract bool SendInternal(DynamicEntity email);
		protected abstract byte[] DownloadAttachment(string emailId, string attachmentId);
		protected abstract void SetStatusInternal(string emailid, bool unread);

		/// <summary>
		/// Phase times are differences of Environment.TickCount in milliseconds. For example, a
		/// start of 1000 and an end of 1350 store 350 in SendEmailsTime. The send phase always
		/// runs; the modify and download phases each check for cancellation first.
		/// </summary>
		internal void SyncInternal(SyncContext context)
		{
			var t = Environment.TickCount;
			SendEmails(context);
			context.SendEmailsTime = Environment.TickCount - t;

			if (!context.IsSyncCanceled)
			{
				var i = Environment.TickCount;
				ModifyEmails(context);
				context.ModifyEmailsTime = Environment.TickCount - i;
			}

			if (!context.IsSyncCanceled)
			{
				var i = Environment.TickCount;
				DownloadEmails(context);
				context.DownloadEmailsTime = Environment.TickCount - i;
			}
		}

		private void SendEmails(SyncContext context)
		{
			var fetch = EmailModel.Query.GetFetchLocalUnsentEmails(context.Source);
            var emails = new List<DynamicEntity>();

            // All results are read into a list before anything is sent, so the fetch enumeration
            // has finished before SendEmail and SaveEntity write email rows.
            foreach (var email in DynamicRepository.ExecuteFetch(fetch, false))
                emails.Add(email);
            if (emails.Count > 0)
            {
                // The title is set only when there is at least one email to upload.
                context.SetTitle("Exchange: Upload");
                foreach (var email in emails)
                {
                    SendEmail(context, email);
                    // Tracking is enabled only when renvaren_islocal is explicitly false. A null or
                    // true value leaves the saved entity untracked.
                    email.IsTracked = false.Equals(email.TryGetValue<bool?>(EmailModel.Schema.renvaren_islocal));
                    // Saving after SendEmail persists whatever SendEmail changed on the entity
                    // during the upload.
                    SaveEntity(context.Database, email);

                    context.SendEmailsCount++;

                    // When context.Sent() returns false the loop ends, and the remaining emails in
                    // the list are not processed in this pass.
                    if (!context.Sent()) return;
                }
            }
		}

		internal abstract void DownloadEmails(SyncContext context);

		private void ModifyEmails(SyncContext context)
		{
			var sql = EmailModel.Query.SqlGetModifiedEmails;
			
			using (var reader = context.Database.ExecuteReader(sql))
			{
				// This first Read positions the reader on its first row, which the reader overload
				// of ModifyEmails requires. With no rows, nothing is called.
				if(reader.Read())
					ModifyEmails(context, reader);
			}
		}

		/// <summary>
		/// Runs one delete by id inside a transaction scope. The three true flags are passed to the
		/// query builder unchanged.
		/// </summary>
		protected static void DeleteEmail(IDatabase database, Guid id)
		{
		    database.TransactionScope(() => {
		        database.ExecuteNonQuery(EmailModel.Query.GetSqlDeleteEmailById(true, true, true), id);
		    });
		}

		/// <summary>
		/// A non-empty AddressUsed is returned as is. Otherwise the party's record is loaded only
		/// if its entity is enabled, and ActivityPartyList resolves the address from the party and
		/// that record, or from the party alone when the record is null. The result may be null or
		/// empty.
		/// </summary>
		protected string TryResolveEmailAddress(ActivityParty party)
		{
            var address = party.AddressUsed;
            if (string.IsNullOrEmpty(address))
            {
                DynamicEntity loadedParty = null;
                if (Metadata.IsEntityEnabled(party.EntityName))
                    loadedParty = DynamicEntity.LoadByPK<DynamicEntity>(party.EntityName, party.Id);
                address = ActivityPartyList.TryResolveEmailAddress(party, loadedParty);
            }
            return address;
        }

		public static void TryAddPartyAsString(DynamicEntity entity, string propertyName, string address, bool addToExisting)
		{
			MetaProperty m = entity.Meta[propertyName];
			if (m != null && m.Type == CrmType.String)
			{
				var s = ((string)entity[propertyName]);
				if (!addToExisting || string.IsNullOrEmpty(s))
				{
					entity[propertyName] = address;
				}
				else
				{
					entity[propertyName] = string.Join(", ", new[] { s, address });
				}
			}
		}

        #region Sending/downloading

        /// <summary>
        /// The service is picked from the email's source (see CreateEmailService). SendInternal's
        /// result is returned, and nothing is saved here.
        /// </summary>
        public static bool Send(DynamicEntity email)
		{
			var db = Database.Instance;
            var service = CreateEmailService(db, email);
			return service.SendInternal(email);
		}

        /// <summary>
        /// A missing source becomes -1, and that is cast to Source for SyncContext.CreateInstance.
        /// The context is disposed after the download.
        /// </summary>
        public static void Download(DynamicEntity email, List<DynamicEntity> attachmentList, bool downloadAttachments)
		{
			var source = email.TryGetValue<int?>(EmailModel.Schema.renvaren_source);
			using (var context = SyncContext.CreateInstance((Source)(source ?? -1)))
			{
				DownloadInternal(context, email, attachmentList, downloadAttachments);
			}
		}

		/// <summary>
		/// An attachment repository is created only when downloadAttachments is set and the default
		/// attachment entity exists and is enabled; otherwise the providers receive null. The work
		/// is dispatched on the concrete context type. Any other context type leaves body null,
		/// which falls back to an empty text/plain body. The content status records whether
		/// attachments were requested, and the email is then saved.
		/// </summary>
		internal static void DownloadInternal(SyncContext context, DynamicEntity email, List<DynamicEntity> attachmentList, bool downloadAttachments)
		{
			DynamicRepository attachmentsRepo = null;
			var attachmentEntity = Metadata.GetDefaultEmailAttachmentEntity();
			if (attachmentEntity != null && downloadAttachments && Metadata.IsEntityEnabled(attachmentEntity))
			{
				attachmentsRepo = DynamicRepository.GetInstance(attachmentEntity.Name);
			}
			string body = null;
			string mimetype = null;
			if(context is Exchange.ExchangeSyncContext)
				Exchange.ExchangeEmailService.DownloadInternal((Exchange.ExchangeSyncContext)context, attachmentsRepo, email, out body, out mimetype, attachmentList);
			else if(context is Google.GoogleSyncContext)
				Google.GoogleEmailService.DownloadInternal((Google.GoogleSyncContext)context, attachmentsRepo, email, out body, out mimetype, attachmentList);
			if (body == null)
			{
				body = string.Empty;
				mimetype = "text/plain";
			}
			// The body is flagged as HTML only when mimetype equals "text/html" ignoring case. A
			// value such as "text/html; charset=utf-8" is stored as non-HTML.
			EmailModel.Schema.SetBody(email, body, "text/html".Equals(mimetype, StringComparison.OrdinalIgnoreCase));
			email.TrySetValue(EmailModel.Schema.mimetype, mimetype);
            email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, downloadAttachments ? EmailContentStatus.Full : EmailContentStatus.NoAttachments);
            // Same tracking rule as on upload: only an explicit false in renvaren_islocal turns
            // tracking on.
            email.IsTracked = false.Equals(email.TryGetValue<bool?>(EmailModel.Schema.renvaren_islocal));
			SaveEntity(context.Database, email);
		}

		/// <summary>
		/// For each party-list property that has target entities, every direct party with an
		/// address is looked up in each target entity in order. The first match replaces the party
		/// with a reference to that record (its id and primary name), keeping the participation
		/// type and the address. A party with no match stays as it was.
		/// </summary>
		internal static void ResolveParties(SyncContext context, DynamicEntity email)
		{
			var properties = email.Meta.Properties;
			for (int i = 0; i < properties.Count; i++)
			{
				var mp = properties[i];
				if (mp.Type == CrmType.PartyList)
				{
					var targets = mp.GetPartyTargets();
					if (targets != null)
					{
						var parties = (IList<IReference>)email.GetPropertyValue(i);
						for (int j = 0; j < parties.Count; j++)
						{
							var party = (ActivityParty)parties[j];
							if (party.IsDirectParty && !string.IsNullOrEmpty(party.AddressUsed))
							{
								for (int t = 0; t < targets.Length; t++)
								{
									var target = targets[t];
									Tuple<string, int> command;
									// Commands are cached per context by target name. A null
									// command is cached as well, so entities without email columns
									// are not inspected again.
									if (!context.ResolvePartySQLCache.TryGetValue(target, out command))
									{
										command = CreateResolvePartySQL(target);
										context.ResolvePartySQLCache.Add(target, command);
									}
									if (command != null)
									{
										// The same address is bound once for each email column,
										// because Enumerable.Repeat yields Item2 copies, one for
										// each '?' in the WHERE clause.
										using (var reader = context.Database.ExecuteReader(command.Item1, CommandBehavior.SingleRow, Enumerable.Repeat((object)party.AddressUsed, command.Item2)))
										{
											if (reader.Read())
											{
												parties[j] = ActivityParty.Create(reader.GetGuid(0), target, party.ParticipationType, reader.GetSafeString(1), party.AddressUsed);
												// The break stops at the first target that matches,
												// so the order of targets decides which entity wins.
												break;
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a lookup over every Email-format column of the target. For example, an entity
		/// with email columns a and b and a statuscode property yields "... WHERE [statuscode] = 1
		/// AND ([a] = ? OR [b] = ?) LIMIT 1" with a count of 2.
		/// </summary>
		private static Tuple<string, int> CreateResolvePartySQL(string target)
		{
			if (Metadata.IsEntityEnabled(target))
			{
				var where = "";
				var parCount = 0;
				var entity = Metadata.Entities[target];
				foreach (var property in entity.Properties)
				{
					if (property.Format == CrmDisplayFormat.Email)
					{
						where += "[" + property.Name + "] = ? OR ";
						parCount++;
					}
				}
				if (parCount > 0)
				{
					where = where.Remove(where.Length - 4);
					if (entity["statuscode"] != null)
					{
						where = "[statuscode] = 1 AND (" + where + ")";
					}
					var sql = "SELECT [" + entity.PrimaryKeyName + "], [" + entity.PrimaryFieldName + "] FROM [" + target + "] WHERE " + where + " LIMIT 1";
					return new Tuple<string, int>(sql, parCount);
				}
			}
			// Null when the entity is disabled or has no Email-format column; the caller caches
			// and skips this null.
			return null;
		}

		/// <summary>
		/// Saves an untracked attachment row linked to the email whose content field holds a marker
		/// instead of bytes: the prefix, the UTF-8 Base64 of the email id, the Base64 of the
		/// attachment id and the source name, joined by '!'. Base64 output never contains '!', so
		/// ids that contain it cannot break the later Split.
		/// </summary>
		protected static DynamicEntity SaveAttachmentShell(IDatabase database, DynamicRepository attachmentsRepo, DynamicEntity email, string emailId, string attachmentId, string contentId, string fileName, int fileSize, string mimeType, Source source)
		{
			var attachment = attachmentsRepo.CreateNewInstance();
			attachment.IsTracked = false;
			var meta = attachmentsRepo.MetaEntity;
			attachment.TrySetValue(Metadata.GetAttachmentParentProperty(meta), email);
			attachment.TrySetValue("objecttypecode", email.EntityName);
			attachment.TrySetValue(Metadata.BinaryContentProperty(meta), AttachmentOnMailServer + "!" + ToBase64(emailId) + "!" + ToBase64(attachmentId) + "!" + source.ToString());
			attachment.TrySetValue(Metadata.GetFileNameProperty(meta), fileName);
			attachment.TrySetValue(Metadata.GetFileSizeProperty(meta), fileSize);
			attachment.TrySetValue(Metadata.GetMimeTypeProperty(meta), mimeType);
			if (!String.IsNullOrEmpty(contentId))
			{
				// Angle brackets are trimmed and "cid:" is prepended, so "<img1@x>" becomes
				// "cid:img1@x", the form used in cid: URLs.
				contentId = "cid:" + contentId.Trim(AngleBrackets);
				attachment.TrySetValue(Metadata.GetAttachmentDisplayName(meta), contentId);
			}
			SaveEntity(database, attachment);
			return attachment;
		}

		/// <summary>
		/// Splits a References-style header into message ids. "&lt;a@x&gt; &lt;b@y&gt;" yields
		/// "&lt;a@x&gt;" and "&lt;b@y&gt;", each cut at its '&gt;'. The bare list "a@x,b@y" yields
		/// "a@x" when the comma ends the token and "b@y" from the tail after the loop. Whitespace
		/// or commas before a token are skipped; inside a token they end it.
		/// </summary>
		protected static Reference GetThreadRegardingId(IDatabase database, string references)
		{
			if (string.IsNullOrEmpty(references))
				return null;

			var messageIds = new List<object>();

			var msgstart = -1;
			for (int i = 0; i < references.Length; i++)
			{
				var ch = references[i];
				if (Char.IsWhiteSpace(ch) || ch == ',')
				{
					if (msgstart == -1)
						continue;
					ch = ' ';
				}
				if (ch == '>' || ch == ' ')
				{
					if (msgstart > -1)
					{
						messageIds.Add(references.Substring(msgstart, i - msgstart + (ch == '>' ? 1 : 0)));
					}
					msgstart = -1;
				}
				else if (ch == '<' || msgstart == -1)
				{
					msgstart = i;
				}
			}
			if (msgstart > -1)
				messageIds.Add(references.Substring(msgstart, references.Length - msgstart));

			Reference regardingobjectid = null;
			if (messageIds.Count > 0)
			{
				var sbPh = new System.Text.StringBuilder("?");
				// Builds one placeholder per id: for three ids, "?" plus two inserted copies of
				// ",?" gives "?,?,?".
				if (messageIds.Count > 1)
					sbPh.Insert(1, ",?", messageIds.Count - 1);
				// Picks the newest non-local email, by createdon, that has one of these message
				// ids and a regarding record. Its regarding id and stored Target column are
				// returned as a Reference; with no match the result is null.
				var sql = string.Format("SELECT [{1}], [{1}Target] FROM [{0}] WHERE [{1}] IS NOT NULL AND [{2}] = 0 AND [{3}] IN ({5}) ORDER BY [{4}] DESC LIMIT 1",
					EmailModel.Schema.EntityName,
					EmailModel.Schema.regardingobjectid,
					EmailModel.Schema.renvaren_islocal,
					EmailModel.Schema.MessageId,
					EmailModel.Schema.createdon,
					sbPh.ToString());
				using (var reader = database.ExecuteReader(sql, messageIds.ToArray()))
				{
					if (reader.Read())
					{
						var id = reader.GetSafeGuid(0);
						if (id != null)
							regardingobjectid = new Reference(id.Value, reader.GetSafeString(1));
					}
				}
			}

			return regardingobjectid;
		}

		/// <summary>
		/// ORs addFlags into the stored flags and writes only on a change. For example, stored 5
		/// plus 2 gives 7, is written and returns true; stored 5 plus 4 stays 5 and returns false.
		/// A null stored value counts as 0, and an unknown email id returns false.
		/// </summary>
		public static bool UpdateMessageFlags(IDatabase database, string emailId, int addFlags)
		{
            var activityid = database.ExecuteSingleScalar(EmailModel.Query.GetSqlEmailByLocalId(false), emailId);
			if (activityid != null)
			{
				var flags = (int?)database.ExecuteSingleScalar("SELECT renvaren_flags FROM renvaren_email WHERE renvaren_activityid = ?", activityid) ?? 0;
				addFlags |= flags;
				if (addFlags != flags)
				{
					database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_flags] = ? WHERE [renvaren_activityid] = ?", addFlags, activityid);
					return true;
				}
			}
			return false;
		}

		private const string AttachmentOnMailServer = "RenvarenAttShell";
		private static char[] AngleBrackets = new[] { '<', '>' };

		/// <summary>
		/// True only for the default email attachment entity whose content field starts with the
		/// shell marker, compared ordinally.
		/// </summary>
		public static bool IsAttachmentOnMailServerOnly(DynamicEntity entity)
		{
            MetaEntity attachmentMeta =Metadata.GetDefaultEmailAttachmentEntity();


			if (attachmentMeta != null && entity.EntityName == attachmentMeta.Name)
			{
				var text = entity.TryGetValue<string>(Metadata.BinaryContentProperty(entity.Meta));
				return !String.IsNullOrEmpty(text) && text.StartsWith(AttachmentOnMailServer, StringComparison.Ordinal);
			}
			return false;
		}

		/// <summary>
		/// Parses the shell marker written by SaveAttachmentShell. Exactly four parts with a
		/// parsable source name select that source; three parts, or a source that does not parse,
		/// fall back to Google. Anything else throws, showing at most the first 100 characters of
		/// the content.
		/// </summary>
		public static byte[] DownloadAttachment(DynamicEntity attachment)
		{
			var text = attachment.TryGetValue<string>(Metadata.BinaryContentProperty(attachment.Meta));
			if (!string.IsNullOrEmpty(text))
			{
				var parts = text.Split(new[] { '!' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length >= 3 && parts[0] == AttachmentOnMailServer)
				{
					var emailId = FromBase64(parts[1]);
					var attachmentId = FromBase64(parts[2]);
					Source source;
					if (!(parts.Length == 4 && Enum.TryParse(parts[3], out source)))
						source = Source.Google;
					var db = Database.Instance;
					var service = CreateEmailService(db, (int)source);
					return service.DownloadAttachment(emailId, attachmentId);
				}
			}
			throw new Exception("Invalid Email AttachmentId:" + (text == null ? string.Empty : text.Substring(0, Math.Min(100, text.Length))));
		}

		/// <summary>
		/// UTF-8 bytes to Base64. FromBase64 reverses it, so ids round-trip unchanged through the
		/// marker.
		/// </summary>
		private static string ToBase64(string s)
		{
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
		}

		private static string FromBase64(string s)
		{
            var data = Convert.FromBase64String(s);
			return Encoding.UTF8.GetString(data, 0, data.Length);
		}
		#endregion

		public static bool ValidateEmail(string email)
		{
			if (!string.IsNullOrEmpty(email))
			{
				email = email.Trim();
				int atIndex = email.IndexOf('@');

				if (atIndex > 0 && email.Length > atIndex + 2)
				{
					int dotIndex = email.LastIndexOf('.');
					if (dotIndex > atIndex + 1 && dotIndex < email.Length - 1)
					{
						try
						{
							var addr = new MailAddress(email);

							return addr.Address == email;
						}
						catch
						{

						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// When connected, the service for the email's source attempts the server update. Otherwise
		/// only the local row is written, with the modified flag set so a later sync can push it.
		/// </summary>
		public static void SetStatus(bool isconnected, DynamicEntity email, bool unread)
		{
			if (isconnected)
			{
                    CreateEmailService(Database.Instance, email).SetStatusInternal(true, email, unread);
			}
			else
			{
				UpdateGmailStatus(email, unread, true);
			}
		}

		/// <summary>
		/// Any exception from the server call leaves needSync true. The local row is written in
		/// both cases with the unread value and the modified flag.
		/// </summary>
		private void SetStatusInternal(bool isconnected, DynamicEntity email, bool unread)
		{
			bool needSync = true;

			if (isconnected)
			{
				try
				{
					var emailid = email.TryGetValue<string>(EmailModel.Schema.renvaren_emailid);
					SetStatusInternal(emailid, unread);
					needSync = false;
				}
				catch
				{
				}
			}
			UpdateGmailStatus(email, unread, needSync);
		}

        /// <summary>
        /// Writes the table directly by the email's Id; the passed entity's in-memory values are
        /// not changed here.
        /// </summary>
        private static void UpdateGmailStatus(DynamicEntity email, bool unread, bool needSync)
		{
			// renvaren_modified is set to needSync. After a successful server update it is cleared to
			// false.
			Database.Instance.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_modified] = ?, [renvaren_unread] = ? WHERE [renvaren_activityid] = ?", needSync, unread, email.Id);
		}

        /// <summary>
        /// Builds the iCalendar text and returns without effect when no attendee has a usable
        /// address. The invitation is found by the appointment id in "N" format plus PendingSend
        /// status, so repeated calls update one queued email instead of adding more. It is stored
        /// as an outgoing, local Exchange email with status Sent and renvaren_statuscode
        /// PendingSend, then sent at once when the appointment is online.
        /// </summary>
        public static void SendMeetingNotification(DynamicEntity appointment, IList<IReference> organizer, IList<IReference> required, IList<IReference> optional, Dictionary<Guid, string> emails)
        {
            string icalString = GetIcalStringFromEntity(appointment, organizer, required, optional, emails);
            if(icalString == null)
                return;

            string eventId = appointment.Id.ToString("N");
            var eMailId = Database.Instance.ExecuteScalar(EmailModel.Query.SqlGetEmailByEventIdAndStatus, eventId, EmailStatusCode.PendingSend);
            var repository = DynamicRepository.GetInstance(EmailModel.Schema.EntityName);
			DynamicEntity iCalEmail;
            if (eMailId == null)
            {
                iCalEmail = repository.CreateNewInstance();
            }
            else
            {
                iCalEmail = repository.LoadInstanceById((Guid)eMailId);
            }


            CopyPartyList(appointment, "organizer", iCalEmail, EmailModel.Schema.from);
            CopyPartyList(appointment, "requiredattendees", iCalEmail, EmailModel.Schema.to);
            CopyPartyList(appointment, "optionalattendees", iCalEmail, EmailModel.Schema.cc);

            SafeSetValue(EmailModel.Schema.scheduledend, appointment, iCalEmail);
            SafeSetValue(EmailModel.Schema.scheduledstart, appointment, iCalEmail);
            SafeSetValue(EmailModel.Schema.prioritycode, appointment, iCalEmail);
            object subject;

            if (appointment.TryGetValue(appointment.Meta.PrimaryFieldName, out subject))
            {
                iCalEmail.TrySetValue(iCalEmail.Meta.PrimaryFieldName, subject);
            }

            // Status value 4 selects CANCEL; GetIcalStringFromEntity makes the same choice for its
            // METHOD line.
            string method = appointment.StatusValue == 4 /* cancelled */ ? "CANCEL" : "REQUEST";
            EmailModel.Schema.SetBody(iCalEmail, icalString, false);
            iCalEmail.TrySetValue(EmailModel.Schema.mimetype, "text/calendar;charset=\"utf-8\";method=" + method);
            iCalEmail.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Full);

            iCalEmail.TrySetValue(EmailModel.Schema.directioncode, EmailModel.Schema.MessageDirection.Outgoing);
            iCalEmail.TrySetValue(EmailModel.Schema.statuscode, EmailModel.Schema.MessageStatus.Sent);
            iCalEmail.TrySetValue(EmailModel.Schema.renvaren_source, Source.Exchange);
            iCalEmail.TrySetValue(EmailModel.Schema.renvaren_statuscode, EmailStatusCode.PendingSend);
            iCalEmail.TrySetValue(EmailModel.Schema.renvaren_islocal, true);
            iCalEmail.TrySetValue(EmailModel.Schema.renvaren_eventid, eventId);

            if (appointment.IsOnline)
            {
                // If an online send fails, the email is saved again as pending, so it is retried
                // on the next upload. A new email's stored row is deleted first.
                if (!EmailService.Send(iCalEmail))
                {
                    // The server id is cleared and PendingSend restored, so the saved row looks
                    // like an email that has not been uploaded.
                    iCalEmail.TrySetValue(EmailModel.Schema.renvaren_emailid, null);
                    iCalEmail.TrySetValue(EmailModel.Schema.renvaren_statuscode, EmailStatusCode.PendingSend);

                    if (iCalEmail.IsNew)
                        Database.Instance.ExecuteSingleNonQuery("DELETE FROM [renvaren_email] WHERE [renvaren_activityid] = ?", iCalEmail.Id);
                }
            }
            // Saved untracked in every path, including after a successful send.
            iCalEmail.IsTracked = false;
            EmailService.SaveEntity(Database.Instance, iCalEmail);
        }

        /// <summary>
        /// Copies only when both entities have the property. A null is copied only when the
        /// destination property is nullable.
        /// </summary>
        static void SafeSetValue(string propertyName, DynamicEntity src, DynamicEntity dst)
        {
            object val;
            int propertyIndex;
            if (src.TryGetValue(propertyName, out val) && dst.TryGetPropertyIndex(propertyName, out propertyIndex))
            {
                if (val != null || dst.Meta[propertyIndex].IsNullable)
                    dst.SetPropertyValue(propertyIndex, val);
            }
        }

        /// <summary>
        /// The destination list is cleared and refilled with the same party objects. If either
        /// entity lacks its field, nothing changes.
        /// </summary>
        static void CopyPartyList(DynamicEntity srcEntity, string srcField, DynamicEntity dstEntity, string dstField)
        {
            object srcObj, dstObj;
            if (srcEntity.TryGetValue(srcField, out srcObj) && dstEntity.TryGetValue(dstField, out dstObj))
            {
                var src = (ActivityPartyList)srcObj;
                var dst = (ActivityPartyList)dstObj;
                dst.Clear();
                foreach (var s in src)
                {
                    dst.Add(s);
                }
            }
        }

        /// <summary>
        /// The organizer address comes from the organizer party or the emails map. If neither
        /// supplies one, the configured user name is used when it has an '@' after its first
        /// character, and a fixed placeholder otherwise. Start and end are converted to UTC in the
        /// basic yyyyMMddTHHmmssZ form. Returns null when no attendee line was written.
        /// </summary>
        static string GetIcalStringFromEntity(DynamicEntity appointment, IList<IReference> organizer, IList<IReference> required, IList<IReference> optional, Dictionary<Guid, string> emails)
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("BEGIN:VCALENDAR");
            str.AppendLine("METHOD:" + (appointment.StatusValue == 4 /* cancelled */ ? "CANCEL" : "REQUEST"));
            str.AppendLine("PRODID:MobileCRM");
            str.AppendLine("VERSION:2.0");
            str.AppendLine("BEGIN:VEVENT");
            string email;
            if (!GetEntityEmail(organizer.FirstOrDefault(), emails, out email))
            {
                string user = Configuration.Instance.Settings.UserName;
                if (!string.IsNullOrEmpty(user) && user.IndexOf('@') > 0)
                    email = user;
                else
                    email = "noReply@mobilecrm.example";
            }
            str.Append("ORGANIZER:mailto:").AppendLine(email);
            str.AppendLine("DTSTART:" + appointment.TryGetValue<DateTime>("scheduledstart").ToUniversalTime().ToString("yyyyMMdd\\THHmmss\\Z"));
            str.AppendLine("DTEND:" + appointment.TryGetValue<DateTime>("scheduledend").ToUniversalTime().ToString("yyyyMMdd\\THHmmss\\Z"));
            AppendInvitationLine(str, appointment, "LOCATION", "location");

            // list of required, then optional attendees
            if (AppendAttendees(str, true, required, emails) + AppendAttendees(str, false, optional, emails) == 0)
                return null;

            AppendInvitationLine(str, appointment, "DESCRIPTION;ENCODING=ESCAPED-CHAR:", "description");
            AppendInvitationLine(str, appointment, "SUMMARY", appointment.Meta.PrimaryFieldName);

            AppendPriority(str, appointment);

            // UID is the appointment id, so a later CANCEL carries the same UID as the earlier
            // REQUEST for that appointment.
            str.Append("UID:").AppendLine(appointment.Id.ToString("N"));

            str.AppendLine("CLASS:PUBLIC");
            str.AppendLine("SEQUENCE:0");
            str.AppendLine("TRANSP:OPAQUE");
            str.AppendLine("STATUS:CONFIRMED");
            str.AppendLine("X-MICROSOFT-CDO-BUSYSTATUS:TENTATIVE");
            str.AppendLine("X-MICROSOFT-CDO-INTENDEDSTATUS:BUSY");
            str.AppendLine("X-MICROSOFT-CDO-INSTTYPE:0");
            str.AppendLine("BEGIN:VALARM");
            //default 15 minutes
            str.AppendLine("TRIGGER:-PT15M");
            str.AppendLine("ACTION:DISPLAY");
            str.AppendLine("DESCRIPTION:Reminder");
            str.AppendLine("END:VALARM");
            str.AppendLine("END:VEVENT");
            str.AppendLine("END:VCALENDAR");
            return str.ToString();
        }

        /// <summary>
        /// Writes one ATTENDEE line per attendee with a resolvable address, with role
        /// REQ-PARTICIPANT or OPT-PARTICIPANT. An empty primary name falls back to the address for
        /// CN. Returns how many lines were written.
        /// </summary>
        private static int AppendAttendees(StringBuilder str, bool required, IList<IReference> attendees, Dictionary<Guid, string> emails)
        {
            int count = 0;
            foreach (var attendee in attendees)
            {
                string mail;
                if (GetEntityEmail(attendee, emails, out mail))
                {
                    string name = attendee.PrimaryName;
                    if (string.IsNullOrEmpty(name))
                        name = mail;
                    string role = required ? "REQ" : "OPT";
                    str.Append("ATTENDEE;ROLE=").Append(role).Append("-PARTICIPANT;PARTSTAT=NEEDS-ACTION;CN=\"").Append(EncodeName(name)).Append("\";RSVP=TRUE:mailto:").AppendLine(mail);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// CN is written inside double quotes, so double quotes in the name become single quotes.
        /// </summary>
        private static string EncodeName(string name)
        {
            if (name.IndexOf('"') >= 0)
                name = name.Replace("\"", "'");
            return name;
        }

        /// <summary>
        /// Outgoing takes the implicit value 1.
        /// </summary>
        internal enum DirectionCode { Incoming = 0, Outgoing }
        internal enum StatusCode
        {
            Sent = 3, 
            Received =4, 
        }


        /// <summary>
        /// Index is the appointment prioritycode 0, 1 or 2; values are iCalendar PRIORITY, where 1
        /// is highest.
        /// </summary>
        static readonly int[] AppointmentToVCalendarPriority = new[] { 9, 5, 1 };

        /// <summary>
        /// A missing or null priority counts as 1, giving PRIORITY:5. The value is clamped to 0..2,
        /// so 7 gives 1 and -3 gives 9.
        /// </summary>
        private static void AppendPriority(StringBuilder str, DynamicEntity entity)
        {
            object priorityCode;
            if (!entity.TryGetValue("prioritycode", out priorityCode) || priorityCode == null)
                priorityCode = 1;
            var priority = Math.Min(Math.Max((int)priorityCode, 0), 2);
            str.AppendLine("PRIORITY:" + AppointmentToVCalendarPriority[priority]);
        }

        /// <summary>
        /// Enum values are written as their number. Backslashes are escaped first so the
        /// backslashes added later are not doubled. For example, "a;b", a newline, then "c" becomes
        /// "a\;b\nc". An empty or missing value writes no line.
        /// </summary>
        static void AppendInvitationLine(StringBuilder str, DynamicEntity entity, string keyName, string propertyName)
        {
            object val;
            if (entity.TryGetValue(propertyName, out val) && val != null)
            {
                string ps = val.ToString();
                if (val.GetType().IsEnum)
                    ps = ((int)val).ToString();
                if (!string.IsNullOrEmpty(ps))
                {
                    ps = ps.Replace(@"\", @"\\").Replace("\n", @"\n").Replace(";", @"\;").Replace(",", @"\,");
                    str.Append(keyName).Append(":").AppendLine(ps);
                }
            }
        }

        /// <summary>
        /// A non-empty ActivityParty address wins; otherwise the reference id is looked up in the
        /// emails map. A null reference returns false with a null email.
        /// </summary>
        static bool GetEntityEmail(IReference r, Dictionary<Guid, string> emails, out string email)
        {
            email = null;
            if (r == null)
                return false;

            var ap = r as ActivityParty;
            if (ap != null && !string.IsNullOrEmpty(ap.AddressUsed))
            {
                email = ap.AddressUsed;
                return true;
            }

            return emails.TryGetValue(r.Id, out email);
        }

		private static EmailService CreateEmailService(IDatabase db, DynamicEntity email)
        {
            return CreateEmailService(db, email.TryGetValue<int?>(EmailModel.Schema.renvaren_source));
        }

        /// <summary>
        /// Only Exchange gets the Exchange service; every other value, null included, gets a new
        /// Google service created with a null argument.
        /// </summary>
        private static EmailService CreateEmailService(IDatabase db, int? source)
        {
            if (source == (int)Source.Exchange)
                return Exchange.ExchangeEmailService.CreateInstance(db);
            else
                return new Google.GoogleEmailService(null);
        }

		/// <summary>
		/// Inserts when the entity is new and updates by Id otherwise, writing through SaveTo into
		/// the record. The writer is disposed before Commit; if SaveTo throws, Commit is not
		/// reached.
		/// </summary>
		public static void SaveEntity(IDatabase db, DynamicEntity entity)
		{
			using (var tran = db.BeginTransaction()) {
				using (var writer = db.OpenTableOnPrimaryKey(entity.EntityName, null)) {
					IWritableDataRecord rec;
					if (entity.IsNew)
						rec = writer.CreateInsertRecord();
					else
						rec = writer.CreateUpdateRecord(entity.Id);
					entity.SaveTo(rec);
				}
				tran.Commit();
			}
		}

        /// <summary>
        /// Returns 0 when the email entity is disabled or renvaren_folderitem is not enabled. The
        /// scalar comes back as a long and is cast to int.
        /// </summary>
        public static int UnreadCount(IDatabase database, Guid folderId)
		{
            if(!EmailModel.IsEmailEntityEnabled)
                return 0;
            
            //EmailModel requires renvaren_folderitem which is not in EmailModel.Schema
            long count = 0;
            if(Metadata.IsEntityEnabled("renvaren_folderitem"))
                count = (long)database.ExecuteSingleScalar(EmailModel.Query.SqlGetUnreadMessagesCount, folderId);
            return (int)count;
		}

        /// <summary>
        /// Turns the unsent-email fetch into a count query. The clone is changed rather than the
        /// fetch returned by the query helper. Its attributes are replaced by one distinct count of
        /// the primary key aliased "total", then the fetch is translated to SQL with its parameters
        /// collected in pars.
        /// </summary>
        public static int UnsentCount(IDatabase database, Source? source)
		{
            if(!EmailModel.IsEmailEntityEnabled)
                return 0;
            
            var fetch = EmailModel.Query.GetFetchLocalUnsentEmails(source);
			fetch = fetch.Clone();
			fetch.IsAggregate = true;
			fetch.Entity.Attributes.Clear();
			var a = fetch.Entity.AddAttribute(fetch.Entity.Meta.PrimaryKeyName, false);
			a.Aggregate = "count";
			a.Distinct = true;
			a.Alias = "total";

			var pars = new List<object>();
			var sql = FetchXmlToSql.Translate(fetch, pars);

			return (int)(long)database.ExecuteSingleScalar(sql, pars.ToArray());
		}
	}
}
