/*
 * Records logged phone calls as standard "phonecall" records. MakeNewPhoneCall opens a new-record
 * dialog filled in from the call log entry and links it to the call's associated record. The two
 * ModifyPhoneCallEntity overloads work as a pair: the first loads the phonecall the user picked
 * and checks its status and regarding record, then calls the second to open an edit dialog with
 * the call's times. Each dialog gets a one-shot FormClosed handler that hides the call from the
 * base class's import list once the record is saved or no longer editable.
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

	public class CallImportDefaultForm : CallImportForm
	{
		/// <summary>
		/// Entity types the base class offers in the Associate lookup, returned through
		/// AssociateTargets.
		/// </summary>
		private string[] m_onButtonClickEntities = { "contact", "lead", "account" };

		public CallImportDefaultForm (IForm form)
			: base (form) { }

		protected override string[] AssociateTargets { get { return m_onButtonClickEntities; } }

		/// <summary>
		/// The base class limits the "existing call" lookup to records of this type.
		/// </summary>
		protected override string MainEntityName { get { return "phonecall"; } }

		protected override void MakeNewPhoneCall (CallInfo callInfo)
		{
			CallImport.QueryItem queryItem = callInfo.Item;
			var entry = queryItem.Entry;
			// Duration is truncated to whole minutes, so a 2m45s call stores 2 and a 40 s call
			// stores 0. directioncode is true only for outgoing calls.
			var initialValues = new Dictionary<string, object>
			{
				{ "scheduledstart", entry.StartTime },
				{ "scheduledend", entry.EndTime },
				{ "actualdurationminutes", (int)entry.Duration.TotalMinutes },
				{ "directioncode", callInfo.DirectionCode },
				{ "statuscode", callInfo.PhoneCallStatus },
			};
			Relationship regarding = null;
			// A regarding link is made only when the call has been associated with a record,
			// meaning both its ID and its entity name are set.
			if (queryItem.ID != Guid.Empty && !string.IsNullOrEmpty (queryItem.Logical))
				regarding = new Relationship ("regardingobjectid") { Target = queryItem.Reference };
			var form = FormManager.Instance.ShowNewDialog ("phonecall", regarding, initialValues, m_form);
			var editedEntity = form.EntityInstance;
			// The handler starts as null so the lambda can refer to itself and unsubscribe after
			// the first close.
			EventHandler editFormClosedHandler = null;
			editFormClosedHandler = (sender, args) => {
				// IsNew is still true if the dialog closed without saving, and then the call stays
				// in the list.
				if (!editedEntity.IsNew)
					HideCallInfo (callInfo);
				form.Form.FormClosed -= editFormClosedHandler;
			};
			form.Form.FormClosed += editFormClosedHandler;
		}

		protected override void ModifyPhoneCallEntity (IReference entityReference, CallInfo callInfo)
		{
			// The record picked in the lookup is loaded online or from local data, depending on
			// Configuration.IsOnline. The last lambda shows a loading message while the load runs.
			DynamicRepository.LoadInstanceById (Configuration.Instance.IsOnline, entityReference.EntityName, null, entityReference.Id,
				(fullEntity, e) => {
					string errorMsg = null;
					if (e != null)
						errorMsg = e.ToString ();
					else if (fullEntity == null)
						errorMsg = "Entity not found:" + entityReference;
					// A load error or a missing record is reported to the user, and no dialog
					// opens.
					if (!string.IsNullOrEmpty (errorMsg))
						m_form.SayText (errorMsg);
					else {
						object status;
						// Only phonecalls whose statuscode is still editable can take the imported
						// call. A closed one gets the CallAlreadyClosed message.
						if (fullEntity.TryGetValue ("statuscode", out status) && Entity.IsEditableStatus ("phonecall", (int)status))
						{
							CallImport.QueryItem queryItem = callInfo.Item;
							if (fullEntity != null)
							{
								// If the phonecall already regards the call's record, it is edited
								// directly. Otherwise the user chooses: 0 keeps the current
								// regarding (null relationship), 1 replaces it with the call's
								// record, and Cancel does nothing.
								if (fullEntity.Id == queryItem.ID && fullEntity.EntityName == queryItem.Logical)
									ModifyPhoneCallEntity (fullEntity, callInfo, new Relationship ("regardingobjectid") { Target = queryItem.Reference });
								else
									m_form.MessageBox ((int iSel) => {
										Relationship relationship = null;
										if (iSel == 1)
											relationship = new Relationship ("regardingobjectid") { Target = queryItem.Reference };
										if (iSel == 0 || iSel == 1)
											ModifyPhoneCallEntity (fullEntity, callInfo, relationship);
									}, Localization.Get ("CallImport.DifferentRegarding"), "Cmd.Cancel", new string[]
									{
										string.Format(Localization.Get ("CallImport.Keep"), fullEntity.PrimaryName),
										string.Format(Localization.Get ("CallImport.ChangeTo"), queryItem.Name)
									});
							}
						}
						else
							m_form.SayText (Localization.Get ("CallImport.CallAlreadyClosed"));
						return;
					}
				},
				() => m_form.ShowLocalizedWait ("Msg.Loading"));
		}

		protected override void ModifyPhoneCallEntity (Entity entity, CallInfo callInfo, Relationship regarding, bool changeRegarding = false)
		{
			CallImport.QueryItem queryItem = callInfo.Item;
			var entry = queryItem.Entry;
			var fm = FormManager.Instance;
			var entityPhone = (PhoneCall)entity;
			// directioncode is left out of these values, unlike in MakeNewPhoneCall.
			var initValues = new Dictionary<string, object>
			{
				{ "scheduledstart", entry.StartTime },
				{ "scheduledend", entry.EndTime },
				{ "actualdurationminutes", (int)entry.Duration.TotalMinutes },
				{ "statuscode", callInfo.PhoneCallStatus },
			};
			var form = fm.ShowEditDialog (entityPhone, null, initValues, m_form);
			var editedEntity = form.EntityInstance;
			// The regarding value is written onto the dialog's own entity instance rather than
			// passed in initValues.
			if (regarding != null)
				editedEntity.TrySetValue (regarding.SourceProperty, regarding.Target);
			EventHandler editFormClosedHandler = null;
			editFormClosedHandler = (sender, args) => {
				object value;
				// The call is hidden only if the status is no longer editable when the dialog
				// closes, for example once the call is completed. A phonecall that is still open
				// leaves the call listed.
				if (editedEntity.TryGetValue ("statuscode", out value) && !Entity.IsEditableStatus ("phonecall", (int)value))
					HideCallInfo (callInfo);
				form.Form.FormClosed -= editFormClosedHandler;
			};
			form.Form.FormClosed += editFormClosedHandler;
		}
	}
}
