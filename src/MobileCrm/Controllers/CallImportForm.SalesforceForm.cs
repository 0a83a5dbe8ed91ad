/*
 * Records logged calls as Salesforce "sf_task" records, which link to people and records through
 * whoid and whatid instead of a regarding relationship. For a new task, an sf_account goes into
 * whatid, while a contact or lead goes into whoid and its accountid goes into whatid. Editing an
 * existing task first loads it and compares its whoid and whatid with the call's record. If they
 * differ, the user is asked whether to keep them or take the call's record, and the second
 * ModifyPhoneCallEntity then opens the edit dialog. Each dialog gets a one-shot FormClosed handler
 * that hides the call from the base class's list.
 */
namespace MobileCrm.Controllers
{
	using System;
	using System.Collections.Generic;
	using MobileCrm.Data;
	using MobileCrm.UI;
	using Renvaren.UI;
	using MobileCrm.Model;

	using Entity = MobileCrm.Data.DynamicEntity;

	public class CallImportSalesforceForm : CallImportForm
	{
		private string[] m_onButtonClickEntities = { "sf_contact", "sf_lead", "sf_account" };

		public CallImportSalesforceForm (IForm form)
			: base (form) { }

		protected override string[] AssociateTargets { get { return m_onButtonClickEntities; } }

		protected override string MainEntityName { get { return "sf_task"; } }

		protected override void MakeNewPhoneCall (CallInfo callInfo)
		{
			CallImport.QueryItem queryItem = callInfo.Item;
			var entry = queryItem.Entry;
			IReference who;
			IReference what;
			if (queryItem.Reference.EntityName == "sf_account")
			{
				who = null;
				what = queryItem.Reference;
			}
			else
			{
				who = queryItem.Reference;
				// accountid is read from the contact or lead itself and can be null when the
				// record has no account.
				what = who.GetAs<Entity>().TryGetValue<IReference>("accountid");
			}
			// A contact or lead with no account keeps whoid and leaves whatid empty. Only when
			// neither is set does the associated record go into whatid alone.
			if (what == null && who == null)
			{
				who = null;
				what = queryItem.Reference;
			}
			var initialValues = new Dictionary<string, object>
			{
				{ "activitydate", entry.StartTime },
				{ "subject", "Call" },
				{ "tasksubtype", "Call" },
				{ "calltype", entry.Type == CallLogEntry.EntryType.Outgoing ? "Outbound" : "Inbound" },
				{ "whatid", what },
				{ "whoid", who },
			};
			// The JSON is built after the dictionary is filled, so it holds all six fields but not
			// the iFrameOptions key itself.
			initialValues ["iFrameOptions"] = Json.Stringify (initialValues);
			// No Relationship is passed; the links travel in whatid and whoid.
			var form = FormManager.Instance.ShowNewDialog ("sf_task", null, initialValues, m_form);
			var editedEntity = form.EntityInstance;
			EventHandler editFormClosedHandler = null;
			editFormClosedHandler = (sender, args) => {
				if (!editedEntity.IsNew)
					HideCallInfo (callInfo);
				form.Form.FormClosed -= editFormClosedHandler;
			};
			form.Form.FormClosed += editFormClosedHandler;
		}

		protected override void ModifyPhoneCallEntity (IReference entityReference, CallInfo callInfo)
		{
			DynamicRepository.LoadInstanceById (Configuration.Instance.IsOnline, entityReference.EntityName, null, entityReference.Id,
				(fullEntity, e) => {
					string errorMsg = null;
					if (e != null)
						errorMsg = e.ToString ();
					else if (fullEntity == null)
						errorMsg = "Entity not found:" + entityReference;
					if (!string.IsNullOrEmpty (errorMsg))
						m_form.SayText (errorMsg);
					else if (Metadata.IsEntityEnabled ("sf_task"))
					{
						CallImport.QueryItem queryItem = callInfo.Item;
						var sfWhoId = fullEntity.TryGetValue<IReference> ("whoid");
						var sfWhatId = fullEntity.TryGetValue<IReference> ("whatid");
						// The user is asked only when a non-null whoid or whatid points to a
						// record other than the call's. Null references count as matching.
						// Example: a task with whoid set to the call's contact and whatid set to
						// that contact's account differs on whatid, so the prompt appears.
						if ((sfWhoId != null && (sfWhoId.Id != queryItem.ID || sfWhoId.EntityName != queryItem.Logical)) ||
							(sfWhatId != null && (sfWhatId.Id != queryItem.ID || sfWhatId.EntityName != queryItem.Logical)))
							m_form.MessageBox ((int iSel) => {
								// Choice 1 rebuilds whoid and whatid from the call's record, 0
								// keeps the task's values, and Cancel does nothing.
								if (iSel == 1)
									ModifyPhoneCallEntity (fullEntity, callInfo, null, true); // change regarding
								else if (iSel == 0)
									ModifyPhoneCallEntity (fullEntity, callInfo, null);
								return;
							}, Localization.Get ("CallImport.DifferentRegarding"), "Cmd.Cancel", new[]
								{
									string.Format (Localization.Get ("CallImport.Keep"), sfWhoId != null ? sfWhoId.PrimaryName : sfWhatId.PrimaryName),
									string.Format (Localization.Get ("CallImport.ChangeTo"), queryItem.Name)
								});
						else
							ModifyPhoneCallEntity (fullEntity, callInfo, null, true); // change regarding
					}
					else
						m_form.SayText (Localization.Get ("Alert.EntityNotFound"));
				},
				() => m_form.ShowLocalizedWait ("Msg.Loading"));
		}

		protected override void ModifyPhoneCallEntity (Entity entity, CallInfo callInfo, Relationship regarding, bool changeRegarding = false)
		{
			CallImport.QueryItem queryItem = callInfo.Item;
			var entry = queryItem.Entry;
			IReference who;
			IReference what;
			// With changeRegarding, who and what are rebuilt from the call's record using the same
			// split as for a new task. As in MakeNewPhoneCall, whoid is kept when the
			// account is null. Without changeRegarding, the task's current values are kept.
			if (changeRegarding)
			{
				if (queryItem.Reference.EntityName == "sf_account")
				{
					who = null;
					what = queryItem.Reference;
				}
				else
				{
					who = queryItem.Reference;
					what = who.GetAs<Entity>().TryGetValue<IReference>("accountid");
				}
			}
			else
			{
				// The kept references go into initValues unchanged, so they also appear in the
				// iFrameOptions JSON.
				who = entity.TryGetValue<IReference> ("whoid");
				what = entity.TryGetValue<IReference> ("whatid");
			}
			var fm = FormManager.Instance;
			// Editing sets only the date, call type and references; subject and tasksubtype keep
			// the task's values.
			var initValues = new Dictionary<string, object>
			{
				{ "activitydate", entry.StartTime },
				{ "calltype", entry.Type == CallLogEntry.EntryType.Outgoing ? "Outbound" : "Inbound" },
				{ "whatid", what },
				{ "whoid", who },
			};
			initValues ["iFrameOptions"] = Json.Stringify (initValues);
			var form = fm.ShowEditDialog (entity, null, initValues, m_form);
			var editedEntity = form.EntityInstance;
			EventHandler editFormClosedHandler = null;
			editFormClosedHandler = (sender, args) => {
				// Unlike the standard variant, this handler checks IsEditable on the instance
				// rather than a statuscode value.
				if (!editedEntity.IsEditable)
					HideCallInfo (callInfo);
				form.Form.FormClosed -= editFormClosedHandler;
			};
			form.Form.FormClosed += editFormClosedHandler;
		}
	}
}
