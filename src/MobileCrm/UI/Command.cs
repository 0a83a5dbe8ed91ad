/*
 * Builds localized UI commands and carries out the app's communication actions: calls, emails,
 * record-link emails, email attachments, favorites and opening links. For email, Communication
 * checks the outgoing email method, and in Execute also whether the email entity is enabled, to
 * choose between a new in-app email form (via FormManager) and the platform's handler (Platform or
 * IEmailService). Execute and ExecuteCall report each performed action through the shared Started
 * hook. FormCommand turns a pipe-separated configuration into command entries and expands
 * status-change entries from the entity's state map. FormCommandAdapter presents an array of those
 * entries as one command, and asks the user to pick one when several exist and none is selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.AddressBook;

namespace MobileCrm.UI
{
	public static class Command
    {
		#region ICommand

		/// <summary>
		/// The fixed id "Action" is used both as the command id and as the "Cmd" localization key
		/// for the label.
		/// </summary>
		public static ICommand CreateAction<T>(T obj, Action<T> cmd)
		{
			return Create(obj, "Action", cmd);
        }

		public static ICommand Create<T>(T obj, string locId, Action<T> cmd)
		{
			// The same locId serves as the localization key within the "Cmd" group and as the
			// command identifier passed to CommandFactory.
			string text = Localization.Get("Cmd", locId);
			return CommandFactory.Create(obj, locId, text, cmd);
        }

        public static ICommand CreateNewAction<T>(T obj, string entityName, Action<T> cmd)
		{
            // Only the label depends on the entity; the command identifier is always "New".
            string label = Localization.FormatParameters("Cmd.FmtNew", entityName);
			return CommandFactory.Create(obj, "New", label, cmd);
        }
		#endregion
	}

	public static class Communication
	{
		/// Called when an action is started
		public static Action<IReference, PlatformAction, string> Started;

		/// Occurs when external (notification) invokes action and requires to launch.
		public static Action<string, object> HandleLaunch;

		#region Platform

		public static void Call(DynamicEntity entity, string propertyName)
		{
			InternalExecute(entity, PlatformAction.Tel, propertyName, null);
		}

		public static void SendEmail(DynamicEntity entity, string propertyName)
		{
			InternalExecute(entity, PlatformAction.Email, propertyName, null);
		}

		public static void SendEmail(DynamicEntity entity, string propertyName, IForm owner)
		{
			InternalExecute(entity, PlatformAction.Email, propertyName, owner);
		}

		/// <summary>
		/// A missing property does nothing, and a non-string value becomes null through the cast,
		/// so Execute then returns without acting.
		/// </summary>
		private static void InternalExecute(DynamicEntity entity, PlatformAction action, string propertyName, IForm owner)
		{
			object value;
			if (entity.TryGetValue(propertyName, out value))
			{
				Execute(entity, action, value as string, owner);
			}
		}

		/// Execute Platform action
		/// <param name="entity">Entity for log</param>
		/// <param name="action">Platform action</param>
		/// <param name="address">Reference to shown document</param>
		/// <param name="owner">Form to open new email on (can be null)</param>
		public static void Execute(IReference entity, PlatformAction action, string address, IForm owner)
		{
            // An empty address means no form, no platform call and no Started notification.
            if (!string.IsNullOrEmpty(address))
            {
                bool executed = false;
				// The in-app email form is used only for Email actions, only while the email
				// entity is enabled, and only when the outgoing method is not Native; Tel actions
				// always fall through to the platform.
				if (action == PlatformAction.Email && ((entity != null || !string.IsNullOrEmpty(address)) && Metadata.IsEntityEnabled(EmailModel.Schema.EntityName) && Configuration.Instance.Settings.OutgoingEmailMethod != OutgoingEmailMethodType.Native))
				{
					Dictionary<string, object> data = new Dictionary<string, object>();

					if (entity != null)
					{
						// For contact-type entities the address travels inside the activity party,
						// so it is cleared to keep it out of "toaddress".
						if (ContactHelper.ContactEntities.Contains(entity.EntityName))
						{
                            var ap = new ActivityParty(entity.Id, entity.EntityName, 0, entity.PrimaryName)
                            {
                                AddressUsed = address
                            };
                            
							address = null;
							data[EmailModel.Schema.to] = ap;
                        }
                        // Every non-null entity, contact or not, becomes the regarding record of
                        // the new email.
                        data[EmailModel.Schema.regardingobjectid] = entity;
                    }

                    if (!string.IsNullOrEmpty(address))
                    {
                        data["toaddress"] = address;
                    }

                    FormManager.Instance.ShowNewDialog(EmailModel.Schema.EntityName, null, data, owner);
                    executed = true;
                }

                if (!executed)
                {
                    // Reached for Tel actions and for emails the in-app form did not handle; the
                    // raw address goes to the platform.
                    Platform.Execute(action, address);
                }

                if (Started != null)
                {
                    Started(entity, action, address);
                }
            }
		}

		/// Execute Call action
		/// <param name="entity">Entity for log</param>
		/// <param name="address">Phone number</param>
		public static void ExecuteCall(IReference entity, string address, string scheme)
		{
			// Unlike Execute, there is no empty-address check, so the platform call and Started
			// always happen; the scheme goes with the address in the data dictionary.
			PlatformAction action = PlatformAction.Tel;

			Dictionary<string, string> data = new Dictionary<string, string>();
			data["Address"] = address;
			data["Scheme"] = scheme;

			Platform.Instance.Execute(action, data);

			if (Started != null)
			{
				Started(entity, action, address);
			}
		}

        #endregion

        #region Send Email Link

        public static void SendEmailLink(DynamicEntity entity)
		{
			SendEmailLink(new[] { entity });
        }

		/// <summary>
		/// Each entity contributes three links to the body: a web record link, an app-scheme link
		/// and an Android web link, each keyed by entity name and id.
		/// </summary>
		public static void SendEmailLink(IList<DynamicEntity> entityList)
		{
			string url = Configuration.Instance.Settings.OrganizationUrl;
			StringBuilder sb = new StringBuilder();

			foreach (var it in entityList)
			{
				if (url.IndexOf("://", StringComparison.Ordinal) < 0)
				{
					url = "http://" + url;
				}
				string recordUrl = url + "/main.aspx?etn=";
				AppendWebLink(sb, it, recordUrl + it.EntityName + "&pagetype=entityrecord&id=" + it.Id);

				sb.Append("\nOpen in MobileCRM: ");
				sb.Append("mobilecrm");
				sb.Append("://open?");
				sb.Append(it.EntityName);
				sb.Append(';');
				sb.Append(it.Id);

				sb.Append("\nOpen in MobileCRM (Android): ");
				sb.Append("http://vendor.example/schemes/mobilecrm");
				sb.Append("?");
				sb.Append(it.EntityName);
				sb.Append(';');
				sb.Append(it.Id);
				sb.Append("\n");
			}

			string desc = sb.ToString();
			string subj = string.Empty;
			// A subject is set only for a single record; multiple records leave it empty.
			if (entityList.Count == 1)
			{
				subj = entityList[0].PrimaryName;
			}

			// The in-app form gets "subject"/"description", while the platform handler expects
			// "Subject"/"Body".
			if (Metadata.IsEntityEnabled("email") && Configuration.Instance.Settings.OutgoingEmailMethod != OutgoingEmailMethodType.Native)
			{
				var data = new Dictionary<string, object>();
				data["subject"] = subj;
				data["description"] = desc;

				FormManager.Instance.ShowNewDialog("email", null, data, null);
			}
			else
			{
				Dictionary<string, string> data = new Dictionary<string, string>();
				data["Subject"] = subj;
				data["Body"] = desc;

				Platform.Instance.Execute(PlatformAction.Email, data);
			}
        }

        private static void AppendWebLink(StringBuilder sb, IReference entity, string url)
		{
			// The leading newline separates each record's block from the previous one.
			sb.Append("\n");
			sb.Append(entity.PrimaryName);

			sb.Append("\nOpen on Web: ");
			sb.Append(url);
        }

		#endregion

		#region AddToFavorites

		/// Adds given entity to favorites.
		/// <param name="entity">Entity to add</param>
		/// <param name="callback">Completion callback.</param>
		public static void AddToFavorites(IReference entity, Action<IReference> callback, IForm form)
		{
			FavoritesItem.Add(Configuration.Instance, entity, r =>
			{
				// A null result from FavoritesItem.Add counts as success and shows an optional
				// toast; any other result is passed to the callback unchanged.
				if (r == null)
				{
					FormFactory.ShowToastInfo?.Invoke("Favorite Added", "Cmd.Favorite.png");
					callback(null);
				}
				else
				{
					callback(r);
				}
			}, form);
		}

		#endregion

		#region Email Attachments

		public static bool CanEmailAttachment
		{
			get
			{
				LoginInfo settings = Configuration.Instance.Settings;
				// Native, or None without CRM email, means sending through the platform email
				// service, which must exist; any other setting needs the default attachment entity
				// plus create rights on both email and that attachment entity.
				if (settings.OutgoingEmailMethod == OutgoingEmailMethodType.Native || (settings.OutgoingEmailMethod == OutgoingEmailMethodType.None && !settings.UseCrmEmail))
				{
					return Platform.GetService<IEmailService>() != null;
				}

				MetaEntity attachmentEntity = Metadata.GetDefaultEmailAttachmentEntity();
				return attachmentEntity != null && Metadata.CanCreateEntity(EmailModel.Schema.EntityName) && Metadata.CanCreateEntity(attachmentEntity.Name);
			}
		}

		/// <summary>
		/// Items in files may be IReference records or string paths; items of any other type, and
		/// missing sources, are skipped.
		/// </summary>
		public static void SendEmailAttachments(IList files, Relationship relationship = null, IForm formOwner = null, string subject = null, string body = null, string address = null, IReference entity = null)
		{
			LoginInfo settings = Configuration.Instance.Settings;
			// Same condition as CanEmailAttachment, so both agree on which path is taken.
			if (settings.OutgoingEmailMethod == OutgoingEmailMethodType.Native || (settings.OutgoingEmailMethod == OutgoingEmailMethodType.None && !settings.UseCrmEmail))
			{
				List<EmailAttachment> attachments = null;
				if (files != null)
				{
					attachments = new List<EmailAttachment>();
					Configuration config = Configuration.Instance;
					foreach (object file in files)
					{
						IReference reference = file as IReference;
						string path = file as string;
						bool exists = false;
						byte[] content = null;

						if (reference != null)
						{
							// Blob storage is checked first; when the blob is missing, the bytes
							// come from the database, and a null result skips the item.
							exists = BlobStore.Exists(config, reference.EntityName, reference.Id);
							if (!exists)
							{
								content = DocumentController.GetDatabaseBytes(reference);
							}
						}
						else if (path != null)
						{
							exists = File.Exists(path);
						}

						if (!exists && content == null)
						{
							continue;
						}

						// The name comes from the entity's file-name property, then its primary
						// name, or from the path's file name; otherwise "File" plus the next
						// position, e.g. "File3" when two attachments were already added.
						string fileName = null;
						string mimeType = string.Empty;
						if (reference != null)
						{
							DynamicEntity dynamicEntity = reference as DynamicEntity;
							if (dynamicEntity != null)
							{
								object value;
								if (dynamicEntity.TryGetValue(Metadata.GetFileNameProperty(dynamicEntity.Meta), out value))
								{
									// string.Concat turns a null value into an empty string, so
									// the result is never null.
									fileName = string.Concat(value) ?? string.Empty;
								}
								if (dynamicEntity.TryGetValue(Metadata.GetMimeTypeProperty(dynamicEntity.Meta), out value))
								{
									mimeType = string.Concat(value) ?? string.Empty;
								}
							}
							if (string.IsNullOrEmpty(fileName))
							{
								fileName = reference.PrimaryName;
							}
						}
						else
						{
							fileName = Path.GetFileName(path);
						}

						if (string.IsNullOrEmpty(fileName))
						{
							fileName = "File" + (attachments.Count + 1);
						}

						// Content is still null only when the blob or file exists, so it is read
						// completely into memory here.
						if (content == null)
						{
							using (MemoryStream buffer = new MemoryStream())
							{
								if (reference != null)
								{
									using (Stream source = BlobStore.OpenRead(config, reference.EntityName, reference.Id))
									{
										source.CopyTo(buffer);
									}
								}
								else
								{
									using (FileStream source = File.OpenRead(path))
									{
										source.CopyTo(buffer);
									}
								}
								content = buffer.ToArray();
							}
						}

						attachments.Add(new EmailAttachment(content, mimeType, fileName));
					}
				}

				IEmailService emailService = Platform.GetService<IEmailService>();
				// Without an email service the attachments are prepared but nothing is sent; usage
				// is logged before sending.
				if (emailService != null)
				{
					UsageLogger.LogFeature("IEmailService", null, null);
					emailService.SendEmail(address, subject, body, attachments);
				}
			}
			else
			{
				// The CRM email form receives the original files list as-is; subject and body are
				// added only when non-empty.
				Dictionary<string, object> data = new Dictionary<string, object>();
				if (!string.IsNullOrEmpty(subject))
				{
					data["subject"] = subject;
				}
				if (!string.IsNullOrEmpty(body))
				{
					data["description"] = body;
				}

				if (entity != null)
				{
					// The contact-recipient handling mirrors Execute: contacts become an activity
					// party and the plain address is dropped.
					if (ContactHelper.ContactEntities.Contains(entity.EntityName))
					{
						var ap = new ActivityParty(entity.Id, entity.EntityName, 0, entity.PrimaryName)
						{
							AddressUsed = address
						};

						address = null;
						data["to"] = ap;
					}
					data["regardingobjectid"] = entity;
				}

				if (!string.IsNullOrEmpty(address))
				{
					data["toaddress"] = address;
				}
				if (files != null)
				{
					data["attachments"] = files;
				}

				FormManager.Instance.ShowNewDialog(EmailModel.Schema.EntityName, relationship, data, formOwner);
			}
		}

		#endregion

		#region Links

		/// <summary>
		/// The checks run in order: mailto, app scheme, http/https, then a confirmation dialog for
		/// anything else.
		/// </summary>
		public static void OpenUrl(IReference entity, string address, IForm owner)
		{
			if (string.IsNullOrEmpty(address))
			{
				return;
			}

			string appScheme = "mobilecrm";
			string mailtoPrefix = "mailto:";
			if (address.StartsWith(mailtoPrefix, StringComparison.Ordinal))
			{
				// The "mailto:" prefix is removed and the rest, including any query part, is used
				// as the address.
				Execute(entity, PlatformAction.Email, address.Substring(mailtoPrefix.Length), null);
				return;
			}
			if (!string.IsNullOrEmpty(appScheme) && address.StartsWith(appScheme))
			{
				HandleLaunch("reminder=" + address.Substring(address.IndexOf('?') + 1), null);
				return;
			}
			if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				Platform.Execute(PlatformAction.Url, address);
				return;
			}

			// The link opens only when the dialog result is 0; any other result does nothing.
			FormExtensions.MessageBox(owner, r => { if (r == 0) Platform.Execute(PlatformAction.Url, address); }, "Alert.OpenLink", "Cmd.Cancel", new[] { "Cmd.OpenExternal" });
		}

		public static string ConvertUrlsToLinks(string msg)
		{
			// A URL runs up to the first whitespace or angle bracket; mailto links lack "://" and
			// are wrapped in the second pass instead.
			msg = new Regex(@"(http|https|ftp|file|mobilecrm)\://[^ \f\n\r\t\v<>]+", RegexOptions.IgnoreCase).Replace(msg, m =>
				string.Format("<a href=\"{0}\" title=\"Click to open in a new window or tab\" target=\"&#95;blank\">{0}</a>", m.ToString()));
			msg = new Regex(@"mailto:[^ \f\n\r\t\v<>]+", RegexOptions.IgnoreCase).Replace(msg, m =>
				string.Format("<a href=\"{0}\" title=\"Click to open in a new window or tab\" target=\"&#95;blank\">{0}</a>", m.ToString()));
			return msg;
		}

		#endregion
    }

    public class FormCommand
    {
		/// <summary>
		/// ChangeState entries also produce commands named ChangeStatus; only the filtering
		/// differs.
		/// </summary>
		public const string CmdChangeStatus = "ChangeStatus";
		private const string CmdChangeState = "ChangeState";
		
		public FormCommand()
		{
			// Commands start enabled unless changed later.
			IsEnabled = true;
		}

		public string Name { get; set; }
		public string Label { get; set; }
		/// <summary>
		/// Holds a numeric configuration parameter or, for status commands, the target status code.
		/// </summary>
		public int Param { get; set; }
		/// <summary>
		/// Holds the parameter text only when it is non-empty and not an integer.
		/// </summary>
		public string ParamString { get; set; }
		public bool Handled { get; set; }
		public bool IsEnabled { get; set; }
		public bool? ForcedEnabled { get; set; }
		public bool IsSecondary { get; set; }

		public static void Parse(List<FormCommand> commands, string entityName, string configuration)
		{
			if (string.IsNullOrEmpty(configuration))
			{
				return;
			}
			string[] cmdList = configuration.Split('|');
			// The configuration is read in name|label|param triples, and a trailing incomplete
			// group is ignored; e.g. 7 parts give 6 usable parts and two commands.
			int valid = cmdList.Length / 3 * 3;
			int ix = 0;
			while (ix < valid)
			{
				string name = cmdList[ix++];
				string loc = cmdList[ix++];
				string param = cmdList[ix++];

				if (name == CmdChangeState || name == CmdChangeStatus)
				{
					AddStatusCommands(commands, entityName, param, name == CmdChangeState);
					continue;
				}

				#region normal cmd

				// With no label key, the name is looked up in the "Cmd" group; otherwise the key
				// is looked up as given.
				if (string.IsNullOrEmpty(loc))
				{
					loc = Localization.Get("Cmd", name);
				}
				else
				{
					loc = Localization.Get(loc);
				}

				int popArg = 0;
				// "5" gives Param 5 and ParamString null; "" gives 0 and null; "abc" gives Param 0
				// (a failed TryParse yields 0) and ParamString "abc".
				if (string.IsNullOrEmpty(param) || int.TryParse(param, out popArg))
				{
					param = null;
				}

				FormCommand cmd = new FormCommand();
				cmd.Name = name;
				cmd.Label = loc;
				cmd.Param = popArg;
				cmd.ParamString = param;
				commands.Add(cmd);

				#endregion
			}
        }

		/// <summary>
		/// allowedStates lists integers split by sep, and int.Parse throws on any other part;
		/// filterState compares them with state codes, otherwise with status codes, and an empty
		/// list allows every row.
		/// </summary>
		public static void AddStatusCommands(List<FormCommand> commands, string entityName, string allowedStates, bool filterState, char sep = ';')
		{
			var entityDef = Metadata.FindEntity(entityName, true);
			var statusField = entityDef.StatusField;
			if (statusField == null)
			{
				// Entities without a status field get no status commands.
				return;
			}

			IList<int> values = null;
			if (!string.IsNullOrEmpty(allowedStates))
			{
				values = allowedStates.Split(sep).Select(x => int.Parse(x)).ToArray();
			}

			var rows = Metadata.GetStateMap(entityName).ToList();
			// Rows are ordered by state, then status, so commands appear grouped by state.
			rows.Sort((a, b) =>
			{
				int c = a.State - b.State;
				if (c == 0)
					c = a.Status - b.Status;
				return c;
			});

			// These prefixes build localization keys such as "<entity>.statecode.<state>" and
			// "<entity>.<status field>.<status>".
			var sp = entityName + ".statecode" + ".";
			var pp = entityName + "." + statusField.Name + ".";
			foreach (var row in rows)
			{
				if (values != null && ((filterState && !values.Contains(row.State)) || (!filterState && !values.Contains(row.Status))))
				{
					continue;
				}
				var locId = entityName + ".ChangeStatus." + row.Status;
				// An entity-specific "<entity>.ChangeStatus.<status>" text takes precedence over
				// the composed label.
				var locText = Localization.GetTextOrDefault(locId, null);
				if (locText == null)
				{
					locText = Localization.Get(pp + row.Status);

					// The state text is prepended only when its state has other statuses and the
					// texts differ, giving "<state text> - <status text>".
					if (rows.Any(x => x.State == row.State && x.Status != row.Status))
					{
						var prefix = Localization.Get(sp + row.State);

						if (prefix != locText)
						{
							locText = prefix + " - " + locText;
						}
					}
				}
				// Param carries the status code to apply.
				commands.Add(new FormCommand() { Name = CmdChangeStatus, Label = locText, Param = row.Status });
			}
		}
    }

    public class FormCommandAdapter : IMultiCommand, ICommand
    {
        /// <summary>
        /// Text of the cancel option in the selection dialog; when unset, the localized
        /// "Cmd.Cancel" is used.
        /// </summary>
        private string m_defaultText;
        private Action<FormCommand> m_executeCommand;
        private IForm m_form;

        private string m_name;

        /// <summary>
        /// name is the command's name (and "Cmd." + name its label) while it holds several commands.
        /// </summary>
        public FormCommandAdapter(IForm form, Action<FormCommand> executeCommand, FormCommand[] commands, string name = "Action")
        {
            m_name = name;
            m_form = form;
            m_executeCommand = executeCommand;
            Commands = commands;
        }

        #region IMultiCommand

        /// <summary>
        /// Null means the user must choose when more than one command exists.
        /// </summary>
        public int? Selection
        {
            get;
            set;
        }

        public FormCommand[] Commands
        {
            get;
            set;
        }

        public string Name
        {
            get
            {
                // A single command shows its own name and label; zero, several or null commands
                // show the adapter's name and the "Cmd." + name label.
                if (Commands == null || Commands.Length != 1)
                {
                    return m_name;
                }
                else
                {
                    return Commands[0].Name;
                }
            }
        }

        public string[] Labels
        {
            get
            {
                // Labels keep the order of Commands, so a dialog result index maps straight back
                // to a command.
                return Commands.Select(o => o.Label).ToArray();
            }
        }

        public string DefaultText
        {
            get
            {
                return m_defaultText ?? Localization.Get("Cmd.Cancel");
            }
            set
            {
                m_defaultText = value;
            }
        }

        public string Label
        {
            get
            {
                if (Commands == null || Commands.Length != 1)
                {
                    return Localization.Get("Cmd." + m_name);
                }
                else
                {
                    return Commands[0].Label;
                }
            }
        }

        public void Execute()
        {
            // With several commands and no selection, the labels are offered in a message box
            // whose result index is passed to ExecuteCommand; otherwise the selection, or 0 when
            // none, runs at once.
            if (!Selection.HasValue && Commands != null && Commands.Length > 1)
            {
                m_form.MessageBox(ExecuteCommand, Label, false, DefaultText, Labels);               
            }
            else
            {
                // The selected command's name is logged when Selection points to a non-null entry;
                // otherwise the adapter's Name is logged.
                Platform.LogUiCommand(((!Selection.HasValue) || (Commands == null) || (Selection.Value >= Commands.Length) || (Commands[Selection.Value] == null)) ? Name : Commands[Selection.Value].Name, m_executeCommand == null ? null : m_executeCommand.Target);
				ExecuteCommand(Selection.GetValueOrDefault());
            }
        }

        private void ExecuteCommand(int value)
        {
            var commands = Commands;
            // A negative or too-large index, such as a dialog result outside the list, runs
            // nothing.
            if (value >= 0 && value < commands.Length)
            {
                m_executeCommand(commands[value]);
            }
		}
        #endregion
    }
}
