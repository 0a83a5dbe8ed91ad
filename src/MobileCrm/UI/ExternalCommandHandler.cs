/*
 * Turns external launch requests (launch arguments, URL queries, notification taps and VoIP
 * pushes) into LaunchRecord objects and runs them against the ILaunchController held by the single
 * Instance. Initialize must run before the static entry points do anything; until then, and after
 * Destroy, they are silently ignored. HandleLaunchRecord runs a record at once when the controller
 * reports CanRunExternalCommand, otherwise keeps it as the one pending record, which
 * ExecutePendingCommands later runs and clears. LaunchRecord.Execute dispatches on the action,
 * falling back to the custom handler table for actions without their own case, and logs any
 * exception instead of rethrowing it.
 */
using System;
using System.Collections.Generic;

using Renvaren.UI;
using Renvaren.Workflow;

using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.Integration;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.UI.AddressBook;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI
{
	public class ExternalCommandHandler
	{
		private ILaunchController _ctrl;
		/// <summary>
		/// Handlers for actions that LaunchRecord.Execute has no case for; Initialize seeds
		/// BadgeReceived so that badge notifications reach ctrl.OnAppBadgeChanged.
		/// </summary>
		private Dictionary<LaunchAction, Action<string, object>> _customHandlers;
		/// <summary>
		/// Holds at most one deferred record; a second record deferred before the first runs
		/// replaces it.
		/// </summary>
		private LaunchRecord _pendingLaunchRec = null;

		/// <summary>
		/// Private, so instances come only from Initialize; it subscribes this instance to the
		/// platform notification events, which Destroy removes again, and subscribes to nothing
		/// when no notification center exists.
		/// </summary>
		private ExternalCommandHandler()
		{
			INotificationCenter notifCenter = Platform.NotificationCenter;
			if (notifCenter != null)
			{
				notifCenter.NotificationReceived += NotifCenter_NotificationReceived;
				notifCenter.NotificationClicked += NotifCenter_NotificationClicked;
				notifCenter.VoIPNotificationReceived += NotifCenter_VoIPNotificationReceived;
			}
		}

		public static void Initialize(ILaunchController ctrl)
		{
			// The object initializer assigns _ctrl and the handler table after the constructor has
			// already subscribed to notifications.
			Instance = new ExternalCommandHandler
			{
				_ctrl = ctrl,
				_customHandlers = new Dictionary<LaunchAction, Action<string, object>>()
				{
					{ LaunchAction.BadgeReceived, (o, e) => ctrl.OnAppBadgeChanged() },
				}
			};
		}

		public static void Destroy()
		{
			INotificationCenter notifCenter = Platform.NotificationCenter;
			if (notifCenter != null && Instance != null)
			{
				notifCenter.NotificationReceived -= Instance.NotifCenter_NotificationReceived;
				notifCenter.NotificationClicked -= Instance.NotifCenter_NotificationClicked;
				notifCenter.VoIPNotificationReceived -= Instance.NotifCenter_VoIPNotificationReceived;
			}
			// Cleared even when there is no notification center, so every static entry point
			// becomes a no-op afterwards.
			Instance = null;
		}

		public static ExternalCommandHandler Instance { get; private set; }

		/// <summary>
		/// Reference of the edit dialog that a scanned business card should fill; when it is null
		/// or no such dialog is open, HandleBusinessCard shows a separate contact form instead.
		/// </summary>
		public static IReference EntityScanned;
     
		public void DiscardCommands()
		{
			_pendingLaunchRec = null;
		}

		/// <summary>
		/// Passing a null handler removes the entry, so this also unregisters, including the seeded
		/// BadgeReceived handler.
		/// </summary>
		public void RegisterCustomHandler(LaunchAction action, Action<string, object> handler)
		{
			if (handler != null)
			{
				_customHandlers[action] = handler;
			}
			else
			{
				_customHandlers.Remove(action);
			}
		}

		public static void HandleLaunch(string args, object extra = null)
		{
			if (Instance != null)
			{
				LaunchRecord rec;
				// Only four argument shapes are recognised; anything else returns without creating
				// a record. For "reminder=account;<guid>" the prefix is stripped and
				// "account;<guid>" is parsed like a URL query.
				if (args.StartsWith("reminder=", StringComparison.Ordinal))
				{
					rec = LaunchRecord.FromUrlQuery(args.Substring("reminder=".Length), extra);
				}
				else if (args.StartsWith("vcf=", StringComparison.Ordinal))
				{
					// Keeps everything after "vcf=" (four characters), which Execute later checks
					// for an "error=" prefix.
					rec = new LaunchRecord(LaunchAction.HandleBusinessCard, args.Substring(4));
				}
				else if (args == "voice")
				{
					rec = new LaunchRecord(LaunchAction.VoiceCommand, extra: extra);
				}
				else if (args.StartsWith("certificate=", StringComparison.Ordinal))
				{
					string pDFAxCertificateContent = args.Substring("certificate=".Length);
					rec = new LaunchRecord(LaunchAction.ProcessCertificate, pDFAxCertificateContent);
				}
				else
					return;
				if(rec != null)
					Instance.HandleLaunchRecord(rec);
			}
		}

		public static void OnUrlCommand(string query, object extra = null)
		{
			if (Instance != null)
			{
				Instance.HandleLaunchRecord(LaunchRecord.FromUrlQuery(query, extra));
			}
		}

		public static void RaiseCommand(LaunchAction action, string parameters = null, object extra = null)
		{
			if (Instance != null)
			{
				Instance.HandleLaunchRecord(new LaunchRecord(action, parameters, extra));
			}
		}

		/// <summary>
		/// The choice between running now and deferring depends on CanRunExternalCommand at the
		/// moment the record arrives.
		/// </summary>
		private void HandleLaunchRecord(LaunchRecord rec)
		{
			var config = Configuration.Instance.Settings;
			if (_ctrl.CanRunExternalCommand)
			{
				rec.Execute(_ctrl);
			}
			else
			{
				_pendingLaunchRec = rec;
			}
		}

		/// <summary>
		/// The record is cleared only after Execute returns; since Execute logs instead of
		/// throwing, a failing record is still dropped.
		/// </summary>
		public void ExecutePendingCommands()
		{
			if (_pendingLaunchRec != null)
			{
				_pendingLaunchRec.Execute(_ctrl);
				_pendingLaunchRec = null;
			}
		}
        
		private void NotifCenter_NotificationReceived(object sender, NotificationEventArgs e)
		{
			// A chat notification counts as handled only when commands can run and
			// ChatterForm.Update accepts the new post; the badge check below runs either way.
			if (e.Type == "chat" && _ctrl.CanRunExternalCommand && ChatterForm.Update(ChatUpdateType.NewPost, e.Channel, 1))
			{
				e.Handled = true;
			}
			if (e.Badge != null && e.Badge.Value > 0)
			{
				// Goes through the normal record path, so while commands are blocked the badge
				// update waits as the pending record.
				RaiseCommand(LaunchAction.BadgeReceived);
			}
		}

		private void NotifCenter_NotificationClicked(object sender, NotificationEventArgs e)
		{
			// Entity references from notifications get the sync check by default; only reminder
			// taps that carry the reference in their arguments skip it.
			bool requiresSync = true;
			string entityRef = e.Entity;
			string action = e.ButtonAction;
			if (e.Type == "reminder")
			{
				string args = e.Arguments;
				if (args != null && args.StartsWith("reminder=", StringComparison.OrdinalIgnoreCase))
				{
					// For arguments "reminder=contact;<guid>" this leaves "contact;<guid>",
					// replacing any e.Entity.
					entityRef = args.Substring("reminder=".Length);
					requiresSync = false;
				}
			}
			else if (e.Type == "chat")
			{
				// A chat tap lacking either an entity or a button action just opens the chat
				// channel.
				if (string.IsNullOrEmpty(entityRef) || string.IsNullOrEmpty(action))
				{
					HandleLaunchRecord(new LaunchRecord(LaunchAction.OpenChatChannel, e.Channel));
					return;
				}
			}
			else if (e.Type == "jsbridge")
			{
				string args = e.Arguments;
				// Both values are packed into one JSON object for the web page's handleLaunch
				// method; no entity is opened for this type.
				string json = Json.Stringify(new Dictionary<string, string>
					{
						{ "args", args },
						{ "btnAction", action }
					});
				HandleLaunchRecord(new LaunchRecord(LaunchAction.LaunchJavascript, json));
				return;
			}
			if (!string.IsNullOrEmpty(entityRef))
			{
				// support for old format for notification of connected entities
				entityRef = entityRef.Replace(',', ';');
				if (!string.IsNullOrEmpty(action))
				{
					action = "btnaction/" + action;
				}
				// The button action, prefixed as for example "btnaction/approve", travels as the
				// record's extra and later opens the edit dialog with that button action.
				HandleLaunchRecord(new LaunchRecord(LaunchAction.OpenEntity, entityRef, action) { RequiresSync = requiresSync });
			}
		}

		private void NotifCenter_VoIPNotificationReceived(object sender, VoIPNotificationEventArgs e)
		{
			// The call id and chat channel travel as an object array, which Execute casts back to
			// Guid and string in that order.
			HandleLaunchRecord(new LaunchRecord(LaunchAction.VoIP, e.Arguments, new object[] { e.CallId, e.ChatChannel }));
		}

		/// <summary>
		/// The message box callback stores rec as the pending record whatever the choice, then
		/// starts going online or a sync only if commands may run at that point.
		/// </summary>
		private void AskGoOnline(string title, LaunchRecord rec)
		{
			if (_ctrl.CanGoOnline())
			{
				_ctrl.Form.MessageBox(opt =>
					{
						_pendingLaunchRec = rec;
						if (_ctrl.CanRunExternalCommand)
						{
							// Option 0 goes online; any other option reported here starts a sync.
							if (opt == 0)
								_ctrl.GoOnline();
							else
								_ctrl.Synchronize();
						}
					}, title, "Cmd.Cancel", "Cmd.Online", "Cmd.Sync"
				);
			} else {
				_ctrl.Form.MessageBox(opt =>
					{
						_pendingLaunchRec = rec;
						// Without the online option, only option 0 starts a sync.
						if (_ctrl.CanRunExternalCommand && opt == 0)
						{
							_ctrl.Synchronize();
						}
					}, title, "Cmd.Cancel", "Cmd.Sync"
				);
			}
		}

		/// <summary>
		/// One command: an action, an optional string parameter and an untyped extra whose meaning
		/// depends on the action.
		/// </summary>
		private class LaunchRecord
		{
			private LaunchAction _action;
			private string _parameters;
			private object _extra;
			public bool RequiresSync { get; set; }

			public LaunchRecord(LaunchAction action, string parameters = null, object extra = null)
			{
				_action = action;
				_parameters = parameters;
				_extra = extra;
			}

			/// <summary>
			/// Prefixes "sendlog" and "jsbridge;" match case-insensitively, OAuth responses are
			/// detected by the base form, and anything else is an entity reference. Example:
			/// "account;&lt;guid&gt;&amp;requiresync" gives an OpenEntity record with parameters
			/// "account;&lt;guid&gt;" and RequiresSync true.
			/// </summary>
			public static LaunchRecord FromUrlQuery(string args, object extra = null)
			{
				LaunchRecord rec;
				if (args.StartsWith("sendlog", StringComparison.OrdinalIgnoreCase))
				{
					rec = new LaunchRecord(LaunchAction.SendLog, args);
				}
				else if (args.StartsWith("jsbridge;", StringComparison.OrdinalIgnoreCase))
				{
					string json = args.Substring("jsbridge;".Length);
					rec = new LaunchRecord(LaunchAction.LaunchJavascript, json);
				}
				else if (BaseOAuthCodeReceiverForm.IsResponseUriQuery(args))
				{
					rec = new LaunchRecord(LaunchAction.OAuthResponse, args);
				}
				else
				{
					bool requiresSync = false;
					if (args.Contains("&requiresync"))
					{
						args = args.Replace("&requiresync", "");
						requiresSync = true;
					}
					rec = new LaunchRecord(LaunchAction.OpenEntity, args, extra) { RequiresSync = requiresSync };
				}
				return rec;
			}

			public void Execute(ILaunchController ctrl)
			{
				try
				{
					switch (_action)
					{
						case LaunchAction.SendLog:
							// The web service route is forced when "forceWebService" appears
							// anywhere in the parameters, in any case.
							ctrl.SendLog(_parameters.IndexOf("forceWebService", StringComparison.OrdinalIgnoreCase) >= 0);
							break;

						case LaunchAction.LaunchJavascript:
							ctrl.InvokeGlobalIFrameMethod("handleLaunch", _parameters, null);
							break;

						case LaunchAction.HandleBusinessCard:
							if (_parameters.StartsWith("error=", StringComparison.Ordinal))
							{
								// The six characters of "error=" are dropped and the rest is shown
								// as the error text.
								ctrl.Form.SayText("Error\n" + _parameters.Substring(6));
							}
							else
							{
								// The extra counts as the save-image flag only when it is a bool;
								// otherwise the image is not saved.
								HandleBusinessCard(_parameters, _extra is bool ? (bool)_extra : false);
							}
							break;

						case LaunchAction.VoiceCommand:
							break;

						case LaunchAction.OpenEntity:
							this.OpenEntity(ctrl);
							break;

						case LaunchAction.OpenChatChannel:
							// The channel is forced and announced before the chat home item is
							// shown.
							ChatterForm.ForcedChannel = _parameters;
							ChatterForm.Update(ChatUpdateType.ChannelChangeRequested, _parameters, 1);
							ctrl.ShowHomeItemByName("@Chatter");
							break;

						case LaunchAction.VoIP:
							// An object array comes from NotifCenter_VoIPNotificationReceived and
							// answers that call; any other extra starts an outgoing call instead.
							if (_extra is object[])
							{
								ctrl.HandleHoustonCall(
									(Guid)((object[])_extra)[0],
									(string)((object[])_extra)[1],
									_parameters);
							}
							else
							{
								ctrl.InitiateHoustonCall();
							}
							break;

						default:
							// Actions without their own case go to the registered custom handler,
							// if any; unmatched actions do nothing.
							Action<string, object> h;
							if (ExternalCommandHandler.Instance != null &&
							    ExternalCommandHandler.Instance._customHandlers != null &&
							    ExternalCommandHandler.Instance._customHandlers.TryGetValue(_action, out h))
							{
								h(_parameters, _extra);
							}
							break;
					}
				}
				catch (Exception ex)
				{
					// Failures inside a command end here, so callers such as
					// ExecutePendingCommands do not see them.
					FormExtensions.Logger(ex, false);
				}
			}

			/// <summary>
			/// Splits "entity;rest": a Guid rest opens that record, while a non-Guid rest shows a
			/// home item, so "account;*" or "account;" shows "account" and "account;list" shows
			/// "account:list". With no ';' or a leading ';', the whole text is the entity name and
			/// the id stays empty, which opens a new-record dialog.
			/// </summary>
			private void OpenEntity(ILaunchController ctrl)
			{
				string reference = _parameters;
				int sep = reference.IndexOf(';');
				string entityName;
				Guid id = Guid.Empty;
				if (sep > 0)
				{
					entityName = reference.Substring(0, sep);
					string strId = reference.Substring(sep + 1);
					if (!Guid.TryParse(strId, out id))
					{
						// support for launching home page programmatically, such as entityName;
						string homeItemName = entityName;
						if (!string.IsNullOrEmpty(strId) && strId != "*")
						{
							homeItemName = homeItemName + ":" + strId;
						}
						ctrl.ShowHomeItemByName(homeItemName);
						return;
					}
				}
				else
				{
					entityName = reference;
				}
				// open editor
				this.OpenEntityRecord(ctrl, entityName, id);
			}

			/// <summary>
			/// An empty id opens a new record; being online or not requiring sync opens the
			/// reference directly; otherwise the stored record is compared with the server copy
			/// first.
			/// </summary>
			private void OpenEntityRecord(ILaunchController ctrl, string entityName, Guid id)
			{
				// open new entity dialog
				if (id.Equals(Guid.Empty))
				{
					FormManager.Instance.ShowNewDialogAsync(entityName, form: ctrl.Form);
					return;
				}
				// show detail in freshest known version
				if (Configuration.Instance.IsOnline || !this.RequiresSync)
				{
					Reference reference = new Reference(id, entityName);
					this.OpenEntity(ctrl.Form, reference);
					return;
				}
				// presume the notification of latest version arrived before user interaction
				DynamicRepository.LoadInstanceById<DynamicEntity>(false, entityName, id,
					// with DynamicEntity from storage, load actual web service instance
					(DynamicEntity entity, Exception exc) =>
					{
						// entity missing on device; ask to go online
						this.RequiresSync = false;
						// Clearing RequiresSync above means that when AskGoOnline stores this
						// record as pending, its re-run opens the record without repeating this
						// check.
						if (exc != null || entity == null)
						{
							ExternalCommandHandler.Instance.AskGoOnline("Alert.EntityNotFound", this);
							return;
						}
						// version on device; ask to go online if latest version not found or not matching
						object offlineVersion;
						const string propName = "modifiedon";
						// The stored modifiedon value is the offline version; without it there is
						// nothing to compare.
						if (!entity.TryGetValue(propName, out offlineVersion))
						{
							ExternalCommandHandler.Instance.AskGoOnline("Alert.EntityVersionNotFound", this);
							return;
						}
						DynamicRepository.LoadInstanceById<DynamicEntity>(true, entityName, id,
							(DynamicEntity onlineEntity, Exception onlineExc) =>
							{
								if (onlineExc != null || onlineEntity == null)
								{
									ExternalCommandHandler.Instance.AskGoOnline("Alert.EntityVersionNotFound", this);
									return;
								}
								// Only a strictly newer server value prompts; an equal or older
								// one opens the stored entity. The server value must implement
								// IComparable against the stored one.
								if (((IComparable)onlineEntity[propName]).CompareTo(offlineVersion) > 0)
								{
									ExternalCommandHandler.Instance.AskGoOnline("Alert.EntityVersionOld", this);
									return;
								}
								this.OpenEntity(ctrl.Form, entity);
							}, () => ctrl.Form.ShowPleaseWait("Loading"));
					}, () => ctrl.Form.ShowPleaseWait("Loading"));
			}

			private void OpenEntity(IForm form, IReference reference)
			{
				string entityName = reference.EntityName;
				// Entities without a detail controller are not opened at all.
				if (ControllerFactory.Instance.HasDetail(entityName))
				{
					// "btnaction/" is ten characters, so "btnaction/approve" passes "approve",
					// while "btnaction/" alone or a non-string extra falls back to the detail
					// dialog.
					string action = _extra as string;
					if (action != null && action.StartsWith("btnaction/", StringComparison.OrdinalIgnoreCase) && action.Length > 10)
					{
						var options = new Dictionary<string, object>()
						{
							{ "iFrameOptions", new Dictionary<string, object>() { { "btnAction", action.Substring(10) } } }
						};
						FormManager.Instance.ShowEditDialog(reference, options: options);
					}
					else
					{
						FormManager.Instance.ShowDetailDialog(reference);
					}
				}
			}

			private static void HandleBusinessCard(string vcfWithImage, bool saveImage)
			{
				int startImage = "image=".Length;
				int endImage = vcfWithImage.IndexOf('|');
				// When ParseText returns null, nothing is shown.
				AddressBookRecord record = ContactHelper.ParseText(vcfWithImage.Length > endImage + 1 ? vcfWithImage.Substring(endImage + 1) : string.Empty);
				if(record == null)
					return;

				if (EntityScanned != null)
				{
					var form = FormManager.Instance.FindEditDialog(EntityScanned);
					if (form != null)
					{
						var entity = form.EntityInstance;
						// The scan fills the open dialog's entity rather than creating a new
						// contact.
						ContactHelper.InitializeContactFromExternal(entity, record);

						string imageFile = vcfWithImage.Substring(startImage, endImage - startImage);
						var config = Configuration.Instance;
						// The image is attached only when requested and the file exists; it
						// becomes the attachment body, is registered as the BusinessCardImage
						// child collection, and the local file is then deleted.
						if (saveImage && !string.IsNullOrEmpty(imageFile) && config.FileExists(imageFile))
						{
							var attModel = Metadata.Models.GetAttachmentModel(entity.EntityName);
							var attCollection = new DynamicEntityCollection();
							var attachment = attModel.CreateNew(entity, attCollection);
							attachment.IsOnline = entity.IsOnline;
							var rel = new Relationship(attModel.ParentPropertyName)
							{
								Target = entity
							};
							DocumentController.SaveDocumentBody(attachment, imageFile, false, rel);
							entity.SetChildrenCollection(attCollection, "BusinessCardImage", attachment.EntityName);
							attCollection.Add(attachment);
							config.DeleteFile(imageFile);
						}
						return;
					}
				}

				// With no target edit dialog open, the parsed card is shown in its own form,
				// disposed on close.
				var contactForm = new ExternalContactForm
				{
					Record = record,
					DisposeOnClose = true,
				};
				contactForm.Show();
			}
		}
	}
}
