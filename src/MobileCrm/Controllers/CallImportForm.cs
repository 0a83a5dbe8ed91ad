/*
 * Drives the call import list. It shows recent phone log entries and lets the user associate a
 * caller's number with a CRM record, import the call as a new or existing activity, or hide it.
 * One static instance owns the form: Show builds it on first use, picking the Salesforce or the
 * standard subclass depending on whether sf_task is enabled. LoadDataSource creates a CallImport
 * that loads entries in batches from the last processed call time, fills _DataSource with the
 * entries that are not hidden, and starts background processing. Its Finished event reloads the
 * list on the UI thread, and closing the form aborts the import and clears the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.UI.SystemViews;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
	public abstract class CallImportForm : ListController
	{
		/// <summary>
		/// The screen the list lives on. Subclasses use it for messages and as the owner of their
		/// dialogs.
		/// </summary>
		protected IForm m_form;

		private CallImport _CallImport;

		/// <summary>
		/// Rows bound to the list. OnButtonClick indexes it directly with the list row number.
		/// </summary>
		private List<CallInfo> _DataSource;

		private const string ImportBtn = "Import";
		private const string AssociateBtn = "Associate";
		private const string HideBtn = "Hide";

		protected abstract string[] AssociateTargets { get; }

		protected abstract string MainEntityName { get; }

		/// <summary>
		/// Batch size for both the first load and every "MoreCalls" request.
		/// </summary>
		private const int MaxLoadEntries = 15;

		private static CallImportForm _instance;

		/// <summary>
		/// Static, so it outlives the form. It is read from AppSettings only while it still holds
		/// DateTime.MinValue.
		/// </summary>
		private static DateTime LastProcessedCallTime = DateTime.MinValue;

		public class CallInfo
		{
			private const string DirectionIconIncoming = "CallDirection.Incoming.png";
			private const string DirectionIconOutgoing = "CallDirection.Outgoing.png";

			public CallInfo (CallImport.QueryItem item)
			{
				Item = item;
				var entry = Item.Entry;
				// Every entry type other than Outgoing gets the incoming icon.
				DirectionIcon = entry.Type == CallLogEntry.EntryType.Outgoing ? DirectionIconOutgoing : DirectionIconIncoming;
				StartTime = TimeToText (entry.StartTime);
				var duration = entry.Duration;
				// Shows whole minutes from one minute up and seconds below that: 90 s gives "1m",
				// 45 s gives "45s", 239 s gives "3m".
				Duration = duration.TotalMinutes >= 1 ? string.Format ("{0}m", (int)duration.TotalMinutes) : string.Format ("{0}s", (int)duration.TotalSeconds);
			}

			public string Name { get { return Item.Name; } }

			/// <summary>
			/// Shows the log entry's name when it has one, otherwise the raw number.
			/// </summary>
			public string PhoneNumber { get { return !string.IsNullOrEmpty (Item.Entry.Name) ? Item.Entry.Name : Item.Entry.Number; } }

			public string StartTime { get; set; }

			public string Duration { get; set; }

			public string DirectionIcon { get; set; }

			public CallImport.QueryItem Item { get; private set; }

			public PhoneCallStatus PhoneCallStatus { get { return Item.Entry.Type == CallLogEntry.EntryType.Outgoing ? PhoneCallStatus.Made : PhoneCallStatus.Received; } }

			public bool DirectionCode
			{
				get { return Item.Entry.Type == CallLogEntry.EntryType.Outgoing; }
			}

			/// <summary>
			/// The local variable holds midnight today. Times in the future or more than 7 days
			/// before that show as a short date, times from today show only the clock time, and
			/// anything between shows the abbreviated weekday plus the time.
			/// </summary>
			private string TimeToText (DateTime time)
			{
				DateTime yesterday = DateTime.Today;
				if (time > DateTime.Now || time < yesterday - TimeSpan.FromDays (7))
					return time.ToShortDateString ();
				string sDay = time.ToShortTimeString ();
				if (time >= yesterday)
					return sDay;
				return string.Format ("{0:ddd}, {1}", time, sDay);
			}
		}

		public CallImportForm (IForm form)
		{
			m_form = form;
			if (LastProcessedCallTime == DateTime.MinValue)
				LastProcessedCallTime = AppSettings.Instance.LastProcessedCallTime;
		}

		public static void Show ()
		{
			UsageLogger.LogUiNavigation ("CallImport");
			// A second Show reuses the existing form, only marking it loaded again.
			if (_instance == null)
			{
				IForm form = FormFactory.Create ();
				form.Caption = Localization.Get ("CallImport");

				var list = form.AddFilterListView ();
				list.IsFilterVisible = false;

				// The choice between Salesforce tasks and standard phonecalls is made once per
				// instance.
				if (Metadata.IsEntityEnabled ("sf_task")) // salesforce
					_instance = new CallImportSalesforceForm (form);
				else
					_instance = new CallImportDefaultForm (form);

				form.PrimaryCommand = Command.Create (form, "MoreCalls", _instance.OnMoreCalls);
				_instance.ListButtons = new[] { ImportBtn, AssociateBtn, HideBtn };
				_instance.InitializeTemplates ();

				_instance.SetupView (true, list);
				_instance.IsLoaded = true;

				form.EndCreate ();
				// OnFormClosed disposes the form and clears _instance, so the next Show builds
				// everything again.
				form.FormClosed += _instance.OnFormClosed;
			}
			else
				_instance.IsLoaded = true;
			_instance.m_form.Show ();
		}

		public static void Close ()
		{
			// Does nothing when no instance is open.
			_instance?.m_form.Close ();
		}

		private void InitializeTemplates ()
		{
			StreamReader templateReader = null;
			try {
				const string sTemplateName = "Controllers\\CallImportForm";
				var config = Configuration.Instance;
				var externalDir = config.ExternalConfiguration;
				// A template in the external configuration directory is tried first when one is
				// configured, with the built-in template as the fallback.
				templateReader = config.OpenUIConfig (typeof (CallImportForm), sTemplateName, !string.IsNullOrEmpty (externalDir), externalDir);
				if (templateReader == null)
					templateReader = config.OpenUIConfig (typeof (CallImportForm), sTemplateName);
				RowTemplates = new List<ListTemplateManager.RowInfo> ();
				ListTemplateManager.Deserialize (RowTemplates, templateReader, true);
			} finally {
				// The reader is disposed even if deserializing the template throws.
				templateReader?.Dispose ();
			}
		}

		/***********************************************/
		/*             View Data loader                */
		/***********************************************/
		protected override object LoadDataSource (IFilterListView view)
		{
			// The list is built once per instance. HideCallInfo and OnMoreCalls then change it in
			// place, and later calls return the same list.
			if (_DataSource == null) {
				_DataSource = new List<CallInfo> ();

				if (_CallImport == null) {
					_CallImport = new CallImport ();
					_CallImport.Finished += OnCallImportFinished;

					// Entries load asynchronously and OnEntriesLoaded fills the list when they
					// arrive. The else branch reuses entries already loaded.
					_CallImport.LoadEntries (MaxLoadEntries, LastProcessedCallTime, OnEntriesLoaded);
				} else {
					OnEntriesLoaded ();
				}
			}

			return _DataSource;
		}

		private void OnEntriesLoaded ()
		{
			// Hidden entries are skipped, so calls dismissed earlier do not come back.
			foreach (CallImport.QueryItem entry in _CallImport.Entries) {
				if (!entry.Hidden)
					_DataSource.Add (new CallInfo (entry));
			}

			// Processing starts and the last processed time is saved only when at least one row is
			// shown. The saved value is the start time of the first entry.
			if (_DataSource.Count > 0) {
				_CallImport.Start ();
				AppSettings.Instance.LastProcessedCallTime = _CallImport.Entries [0].Entry.StartTime;
			}
		}

		private void OnCallImportFinished (object sender, EventArgs e)
		{
			// Reload is marshalled onto the UI thread because the handler is invoked through the
			// CallImport event rather than from the form.
			m_form.InvokeOnUIThread<object> (_ => Reload (), null);
		}

		protected void HideCallInfo (CallInfo callInfo)
		{
			if (callInfo != null)
			{
				// The item is flagged as well as removed, so the Hidden checks in OnEntriesLoaded
				// and OnMoreCalls skip it too.
				callInfo.Item.Hidden = true;
				_DataSource.Remove (callInfo);
				Reload ();
			}
		}
		/***********************************************/
		/*                Asociate, Import             */
		/***********************************************/
		private string FieldValueText (string field, string value)
		{
			// An empty value gives just the field label, for example "Mobile Phone"; otherwise the
			// result is "Mobile Phone: value".
			return string.IsNullOrEmpty (value) ? field : string.Format ("{0}: {1}", field, value);
		}


		private void ShowEntityDialog (DynamicEntity entity, CallInfo info, string field, string value)
		{
			// The nested "@initialize" dictionary prefills the chosen phone field with the call's
			// number.
			var initializer = new Dictionary<string, object> { { "@initialize", new Dictionary<string, object> { { field, value } } } };
			var form = FormManager.Instance.ShowEditDialog (entity, null, initializer, m_form);
			EventHandler editFormClosedHandler = null;
			// This one-shot handler runs on Cleared. It links the call to the entity only when the
			// instance has no unsaved changes and the field still holds the call's number. It then
			// stores the entity on the item, passes the phone number and entity to AssignPhone,
			// and reloads.
			editFormClosedHandler = (sender, args) => {
				form.Cleared -= editFormClosedHandler;
				object valueObj;
				var entityInstance = form.EntityInstance;
				if (entityInstance != null && !entityInstance.IsDirty && entityInstance.TryGetValue (field, out valueObj) && (string)valueObj == value) {
					CallImport.QueryItem item = info.Item;
					item.SetEntity (entity.Id, entity.EntityName, entity.PrimaryName);
					_CallImport.AssignPhone (item.PhoneNumber, entity);
					Reload ();
				}
			};
			form.Cleared += editFormClosedHandler;
		}
		private void ChooseExistingPhoneCall (CallInfo callInfo)
		{
			CallImport.QueryItem item = callInfo.Item;
			// Only calls already associated with a record, with both ID and entity name set, can
			// pick an existing activity.
			if (item.ID != Guid.Empty && !string.IsNullOrEmpty (item.Logical))
				LookupForm.SelectEntityDialog (null, (entityReference) => {
					ModifyPhoneCallEntity (entityReference, callInfo);
				}, false, new[] { MainEntityName });
		}

		protected override void OnButtonClick (object sender, ListButtonEventArgs args)
		{
			base.OnButtonClick (sender, args);
			int row = args.Row;
			if (row >= 0)
			{
				CallInfo callInfo;
				switch (args.Name)
				{
					case ImportBtn:
						// Importing requires an association first. Choice 0 makes a new activity,
						// 1 picks an existing one, and Cancel does nothing.
						callInfo = _DataSource [row];
						if (callInfo != null) {
							if (callInfo.Item.ID == Guid.Empty)
								m_form.SayText (Localization.Get ("CallImport.AssocBeforeImport"));
							else
								m_form.MessageBox (menuSel => {
									switch (menuSel) {
										case 0: MakeNewPhoneCall(callInfo); break;
										case 1: ChooseExistingPhoneCall(callInfo); break;
									}
									return;
								  }, "CallImport.ImportCall", "Cmd.Cancel", new[] {"CallImport.NewCall", "CallImport.ExistingCall"});
						}
						break;
					case AssociateBtn:
						// Associating is refused while CallImport reports background processing.
						if (_CallImport.BackgroundProcessing)
							m_form.SayText (Localization.Get ("CallImport.BkgProcessRunning"));
						else {
							callInfo = _DataSource [row];
							if (callInfo != null)
								LookupForm.SelectEntityDialog (null, reference => {
									// The lookup result is handled on the UI thread before the
									// record is loaded.
									m_form.InvokeOnUIThread<object> (__ => UpdateEntity (reference, callInfo), null);
								}, false, AssociateTargets);
							break;
						}
						break;
					case HideBtn:
						if (row >= 0)
							HideCallInfo (_DataSource [row]);
						break;
				}
			}
		}

		protected abstract void MakeNewPhoneCall (CallInfo callInfo);

		protected abstract void ModifyPhoneCallEntity (IReference entityReference, CallInfo callInfo);

		protected abstract void ModifyPhoneCallEntity (DynamicEntity entity, CallInfo callInfo, Relationship regarding, bool changeRegarding = false);

		private void UpdateEntity (IReference reference, CallInfo info)
		{
			DynamicRepository.LoadInstanceById (Configuration.Instance.IsOnline, reference.EntityName, null, reference.Id,
				(entity, e) => {
					string errorMsg = null;
					if (e != null)
						errorMsg = e.ToString ();
					else if (entity == null)
						errorMsg = "Entity not found:" + reference;
					if (!string.IsNullOrEmpty (errorMsg))
						m_form.SayText (errorMsg);
					else {
						var meta = entity.Meta;
						var fields = new List<string> ();
						var fieldValues = new List<string> ();
						// Every property formatted as a phone number is offered. fields and
						// fieldValues are filled in parallel, so the selected index picks from
						// both.
						foreach (var p in meta.Properties) {
							if (p.Format == CrmDisplayFormat.PhoneNumber) {
								var field = p.Name;
								var value = entity.TryGetValue<string> (field);
								fields.Add (field);
								fieldValues.Add (FieldValueText (Localization.Get (entity.EntityName, field), value));
							}
						}
						// A record with no phone fields shows no choice, and the call stays
						// unassociated.
						if (fields.Count > 0)
							m_form.MessageBox (iSel => {
								// A negative selection means the user cancelled.
								if (iSel >= 0)
									ShowEntityDialog (entity, info, fields [iSel], info.Item.Entry.Number);
								return;
							}, "CallImport.ChooseField", "Cmd.Cancel", fieldValues.ToArray ());
						return;
					}
				},
				() => m_form.ShowLocalizedWait ("Msg.Loading"));
		}

		/***********************************************/
		/*                Form Evendts                 */
		/***********************************************/
		private void OnFormClosed (object sender, EventArgs e)
		{
			if (_CallImport != null) {
				// Unsubscribing before Abort means a Finished event raised during the abort cannot
				// reload the closing form.
				_CallImport.Finished -= OnCallImportFinished;
				_CallImport.Abort ();
				_CallImport = null;
			}
			IForm form = (IForm)sender;
			form.Dispose ();
			// Clearing the static makes the next Show create a fresh form and CallImport.
			_instance = null;
		}

		private void OnMoreCalls (IForm form)
		{
			var callEntries = _CallImport.Entries;
			// The count before loading marks where new entries begin. For example, with 15 entries
			// already loaded and 12 more arriving, indices 15 to 26 are appended, skipping hidden
			// ones.
			int nEntries = callEntries.Count;
			_CallImport.LoadEntries (MaxLoadEntries, () => {
				// If the batch added nothing, there is no reload and processing is not restarted.
				if (nEntries == callEntries.Count)
					return;
				for (int i = nEntries; i < callEntries.Count; i++)
				{
					CallImport.QueryItem item = callEntries[i];
					if (!item.Hidden)
						_DataSource.Add(new CallInfo(item));
				}
				Reload ();
				_CallImport.Start ();
			});
		}

	}
}
