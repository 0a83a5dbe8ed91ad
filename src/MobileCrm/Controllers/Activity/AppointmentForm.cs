/*
 * Drives the appointment form: it adds a command that turns an appointment regarding a campaign
 * activity into a campaign response, and limits editing of external appointments that have no
 * regarding record. It also copies service-interval values from a chosen asset and can send
 * meeting invitations when an appointment is saved. When invitations apply, Save passes base.Save
 * a wrapped continuation that runs SendMeetingRequest before the caller's continuation. GetEmails
 * groups attendee references into one OR-filtered fetch per entity type. ResolveEmails runs those
 * fetches one at a time, filling a shared Guid-to-address dictionary before the notification is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Common;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Data.Integration;

namespace MobileCrm.Controllers.Activity
{
	public class AppointmentForm : IntegratedActivityForm<Appointment>
	{
		const string CmdPromoteAsResponse = "PromoteAsResponse";

		protected override void InitializeCommand(string configuration)
		{
			if (configuration == null)
				configuration = "ConvertOpportunity|||ConvertCase|||" + CmdPromoteAsResponse + "|||ChangeState||1;2";
			base.InitializeCommand(configuration);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			if (command.Name == CmdPromoteAsResponse)
			{
				Validate(() => 
				{
					// Required attendees supply the customer and 5 is passed as the channel code;
					// a null result means no customer was found, so no editor opens.
					var response = PromoteAsResponse(Entity, "requiredattendees", 5);
					if (response != null && ControllerFactory.Instance.HasEditor(response.EntityName))
						FormManager.Instance.ShowEditDialog(response, null, null, null);
				});
			}
			else
				base.OnExecuteCommand(command);
		}

		protected override bool CanExecuteCommand(FormCommand command)
		{
			// Because && binds tighter than ||, every command, base ones included, is disabled for
			// an external appointment whose regarding record is empty.
			if (Entity == null || Entity.IsExternal && Entity.RegardingObjectId == null)
				return false;

			bool can = base.CanExecuteCommand(command);
			if (can && command.Name == CmdPromoteAsResponse)
				can = CanPromoteEntityAsResponse(Entity);
			return can;
		}

		protected override void OnDetailViewItemChanged(Renvaren.UI.IDetailItem item)
		{
			base.OnDetailViewItemChanged(item);

			string name = item.Name;
			if (name == "regardingobjectid")
			{
				// Before load finishes, regarding changes only reach the base handler; afterwards
				// command availability is re-evaluated.
				if (IsLoaded)
				{
					OnCanExecuteChanged();

					if (Entity.IsExternal)
					{
						// A null predicate first re-enables every item; OnEntityStateChanged then
						// calls UpdateEditableState, which locks all but the regarding field again
						// if regarding is still empty.
						SetupEditableState(null);
						OnEntityStateChanged();
					}
				}
			}
			else if (name == "fs_assetid")
			{
				// Asset values are copied for loaded or new appointments, and each field is copied
				// only when the asset actually holds that value.
				if (IsLoaded || Entity.IsNew)
				{
					DynamicEntity asset = item.Value as DynamicEntity;
					if (asset != null)
					{
						object value;
						if (asset.TryGetValue("serviceinterval", out value))
							base.EntityInstance.TrySetValue("fs_repeats", value);
						if (asset.TryGetValue("serviceintervalevery", out value))
							base.EntityInstance.TrySetValue("fs_repeatevery", value);
					}
				}
			}
		}

		protected override void Load(Dictionary<string, object> options)
		{
			// Every item is enabled before the base load runs, so a restriction from an earlier
			// entity does not carry over.
			SetupEditableState(null);

			if (Entity.IsNew)
			{
				// Only an existing but empty organizer list gets the current system user; a
				// missing list is left as is.
				var organizers = Entity.TryGetValue<IList<IReference>>("organizer");
				if (organizers != null && organizers.Count == 0)
					organizers.Add(Metadata.SystemUserId);
			}
			base.Load(options);
		}

		protected override void OnEntityStateChanged()
		{
			base.OnEntityStateChanged();
			UpdateEditableState();
		}

		void UpdateEditableState()
		{
			// Only narrows editing; re-enabling is done by SetupEditableState(null) on load or on
			// a regarding change.
			if (Entity.IsExternal && Entity.RegardingObjectId == null)
				SetupEditableState(dv => dv.Name == "regardingobjectid");
		}

		void SetupEditableState(Func<IDetailItem, bool> canEditItem)
		{
			foreach (var view in DetailViews)
			{
				for (int i = 0; i < view.Count; i++)
				{
					var dv = view[i];
					// With a null predicate every item is enabled; the view itself is always left
					// enabled.
					dv.IsEnabled = canEditItem == null || canEditItem(dv);
				}
				view.IsEnabled = true;
			}
		}

		protected override bool NeedSave(bool onUserAction)
		{
			// External appointments skip the base save rules and save only when the form is dirty.
			if (EntityInstance != null && EntityInstance.IsExternal)
				return IsDirty;

			return base.NeedSave(onUserAction);
		}

		protected override void OnUpdateCaption()
		{
			base.OnUpdateCaption();

			string entityName = Entity?.SourceLabel;
			if (!string.IsNullOrEmpty(entityName))
				Form.Caption = Form.Caption + " " + entityName;
		}

		protected override void Save(Action continueWith)
		{
			// All three switches must be on, and canceled or completed appointments never send an
			// invitation.
			if (AppSettings.Instance.SendAppointmentInvitation && Synchronization.IsEmailEnabled && Configuration.Instance.Exchange.Email)
			{
				if (Entity.StatusCode != AppointmentStatus.Canceled && Entity.StatusCode != AppointmentStatus.Completed)
				{
					bool canSend = IsPropertyChanged(ScheduledStartField) ||
								   IsPropertyChanged(ScheduledEndField) ||
								   IsPropertyChanged("requiredattendees") || 
								   IsPropertyChanged("optionalattendees") ||
								   IsPropertyChanged("prioritycode") ||
								   IsPropertyChanged("description");

					if (canSend)
					{
						// The original continuation is copied to a local because the lambda would
						// otherwise capture the reassigned parameter and call itself.
						var nextAction = continueWith;
						continueWith = () => SendMeetingRequest(Entity, nextAction);
					}
				}
			}
			base.Save(continueWith);
		}

		bool IsPropertyChanged(string name)
		{
			int index;
			// A name the entity does not know counts as unchanged.
			return Entity.TryGetPropertyIndex(name, out index) && Entity.IsPropertyChanged(index);
		}

		static void SendMeetingRequest(Appointment entity, Action continueWith)
		{
			var attendees = entity.TryGetValue<IList<IReference>>("requiredattendees") ?? new List<IReference>();
			var optional = entity.TryGetValue<IList<IReference>>("optionalattendees") ?? new List<IReference>();
			// With no required or optional attendees nothing is looked up, the organizer included,
			// and the continuation runs at once.
			if (attendees.Count > 0 || optional.Count > 0)
			{
				var users = new List<IReference>();
				users.AddRange(attendees);
				users.AddRange(optional);

				var organizer = entity.TryGetValue<IList<IReference>>("organizer") ?? new List<IReference>();
				users.AddRange(organizer);

				var emails = new System.Collections.Generic.Dictionary<Guid, string>();
				// The dictionary is filled asynchronously, so sending and the continuation run
				// only inside the completion callback.
				GetEmails(entity.IsOnline, users, emails, delegate
				{
					EmailService.SendMeetingNotification(entity, organizer, attendees, optional, emails);
					if (continueWith != null)
						continueWith();
				});
			}
			else if (continueWith != null)
			{
				continueWith();
			}
		}

		static void GetEmails(bool online, List<IReference> users, Dictionary<Guid, string> emails, Action continueWith)
		{
			var fetches = new Dictionary<string, Fetch>();
			for (int i = 0; i < users.Count; i++)
			{
				var reference = users[i];
				if (reference == null)
					continue;

				// Parties that already carry an address, and entity types unknown to metadata, are
				// not queried.
				var ap = reference as ActivityParty;
				if (ap != null && !string.IsNullOrEmpty(ap.AddressUsed))
					continue;

				var entityName = reference.EntityName;
				var entity = Metadata.TryGetEntity(entityName);
				if (entity == null)
					continue;

				Fetch fetch;
				if (!fetches.TryGetValue(entityName, out fetch))
				{
					fetch = new Fetch(entityName);
					fetch.Entity.AddAttributes();
					fetch.Entity.Filter.Operator = "or";
					fetches[entityName] = fetch;
				}
				// For example, two contacts and one system user give two fetches: contact with two
				// OR-ed id conditions and systemuser with one.
				fetch.Entity.Filter.Where(entity.PrimaryKeyName, reference.Id);
			}

			ResolveEmails(online, emails, fetches.Values.ToList(), 0, continueWith);
		}
		
		static void ResolveEmails(bool online, Dictionary<Guid, string> emails, List<Fetch> fetches, int i, Action continueWith)
		{
			if (i < fetches.Count)
			{
				var rep = new DynamicRepository(fetches[i], null, false, null);
				rep.LoadList(online, delegate(List<DynamicEntity> results, Exception ex, bool completed)
				{
					// Intermediate callbacks are ignored; an error still processes whatever
					// results arrived and moves on to the next fetch.
					if (completed || ex != null)
					{
						foreach (var de in results ?? new List<DynamicEntity>())
						{
							string email = null;
							// The first non-empty of the three standard address fields wins;
							// otherwise any property formatted as an email address is tried, and
							// records with none are left out.
							string[] props = new string[] { "emailaddress1", "emailaddress2", "emailaddress3" };
							foreach (var p in props)
							{
								email = de.TryGetValue<string>(p);
								if (!string.IsNullOrEmpty(email))
									break;
							}
							if (string.IsNullOrEmpty(email))
							{
								foreach(var f in de.Meta.Properties.Where(f => f.Format == CrmDisplayFormat.EmailAddress))
								{
									email = de.TryGetValue<string>(f.Name);
									if (!string.IsNullOrEmpty(email))
										break;
								}
							}
							if (!string.IsNullOrEmpty(email))
								emails[de.Id] = email;
						}
						// Fetches run one after another. The next one starts only from this
						// callback, once this load reports completion or an error.
						ResolveEmails(online, emails, fetches, i + 1, continueWith);
					}
					return false;
				}, null);
			}
			else
			{
				// Reached after the last fetch, or immediately when no fetch was built.
				continueWith();
			}
		}

		public static bool CanPromoteEntityAsResponse(DynamicEntity entity)
		{
			var reference = entity.TryGetValue<IReference>("regardingobjectid");
			// Besides the regarding record being a campaign activity, metadata must know both the
			// response and campaign-activity entities.
			return reference != null && reference.EntityName == "campaignactivity" && Metadata.Entities.ContainsKey("campaignresponse") && Metadata.Entities.ContainsKey("campaignactivity");
		}

		public static DynamicEntity PromoteAsResponse(DynamicEntity activity, string customerProperty, int channel)
		{
			object oCustomer;
			// The property may hold a single reference or a list; for a list only its first entry
			// becomes the customer.
			if (!activity.TryGetValue(customerProperty, out oCustomer) || oCustomer == null)
				return null;

			IReference customer = oCustomer as IReference;
			if (customer == null)
			{
				var attendees = oCustomer as IList<IReference>;
				if (attendees != null)
					customer = attendees.FirstOrDefault();
			}

			if (customer == null)
				return null;

			object campaign = null;
			var regarding = (IReference)activity["regardingobjectid"];
			// The campaign activity's own regarding record becomes the response's campaign; if it
			// cannot be loaded, the campaign stays null.
			var campaignActivity = DynamicRepository.GetInstance(regarding.EntityName, null, false).LoadInstanceById(regarding.Id);
			if (campaignActivity != null)
				campaignActivity.TryGetValue("regardingobjectid", out campaign);

			DynamicEntity response = new DynamicEntity("campaignresponse");
			response.InitializeNewEntity(null);
			object subject;
			if (activity.TryGetValue("subject", out subject))
				response.TrySetValue("subject", subject);
			object oCustomers;
			// The customer is added only when the new response already holds a list under this
			// property.
			if (response.TryGetValue("customer", out oCustomers))
			{
				var customers = oCustomers as IList<IReference>;
				if (customers != null)
					customers.Add(customer);
			}

			response.TrySetValue("originatingactivityid", activity);
			response.TrySetValue("regardingobjectid", campaign);
			response.TrySetValue("receivedon", DateTime.Today);
			response.TrySetValue("channeltypecode", channel);
			// The response is saved before being returned, so callers receive a persisted record.
			response.Save();
            return response;
        }
    }
}
