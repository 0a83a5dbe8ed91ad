/*
 * Works as the data source and controller for a calendar view of CRM records shown beside an
 * entity list (the paired list). SetView wires the view's events, applies constraints from the
 * list's calendar setup, picks a start mode and adds a filter for device calendars. The view then
 * pulls records through GetRange and GetBindingValue. These requests fill a cache covering about
 * three months, loaded through the paired list's fetch with an added date filter; device calendar
 * events are merged into the cache and duplicates of CRM appointments are removed. Clicks, drags,
 * filter changes and application events go back to the paired list, the form manager or the device
 * calendar service, and then reload the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvaren.UI;
using MobileCrm.Data;
using System.Diagnostics;
using System.Globalization;
using MobileCrm.Data.FetchXml;
using System.IO;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Workflow;
using Renvaren.Data;

namespace MobileCrm.UI.Calendar
{
	public class EntityCalendar : ViewController<IAppointmentView>, IAppointmentDataSource
	{
		// ------------ Properties ------------

		private readonly Renvaren.UI.FilterGroup m_filterGroup;
		public Renvaren.UI.FilterGroup FilterGroup
		{
			get { return m_filterGroup; }
		}

		protected BaseEntityList m_listController;
		/// <summary>
		/// Key under which a color rule that applies to every entity type is cached in
		/// m_colorWorkflows; an entity-specific key is tried first.
		/// </summary>
		public const string GlobalRuleName = "@";
		/// <summary>
		/// Entity name that OnCreateNewEntity treats as a request to create a device calendar event
		/// instead of a CRM record.
		/// </summary>
		public const string PrivateActivityName = "@@PrivateEvent";

		private bool m_allowCreateNew;
		/// <summary>
		/// Color rules keyed by entity name or GlobalRuleName; after a successful run
		/// GetEntityColor stores the rule object that Engine.Execute hands back in place of the
		/// first one.
		/// </summary>
		private readonly Dictionary<string, object> m_colorWorkflows;
		/// <summary>
		/// Variables shared by every color rule run; created on first use and then retargeted to
		/// each entity in turn.
		/// </summary>
		private Dictionary<string, IVariable> m_ruleVars;

		public Dictionary<string, object> ColorWorkflows
		{
			get { return m_colorWorkflows; }
		}

		public EntityCalendar()
		{
			m_colorWorkflows = new Dictionary<string, object>();
			m_filterGroup = new Renvaren.UI.FilterGroup();
		}

		public BaseEntityList PairedList
		{
			get { return m_listController; }
			set { m_listController = value; }
		}

		/// <summary>
		/// Returns null unless the list is dynamic, its entity has metadata, and the list either
		/// defines calendar views or its entity is marked as an activity.
		/// </summary>
		public static EntityCalendar TryCreate(BaseEntityList listController)
		{
			MetaEntity meta;
			if (listController is IDynamicEntityList
				&& Metadata.Entities.TryGetValue(listController.EntityName, out meta)
				&& (listController.HasCalendarViews || (meta.Attributes & EntityAttributes.Activity) != 0))
			{
				return new EntityCalendar() { PairedList = listController };
			}
			return null;
		}


		public Action<int, bool> FlipView
		{
			get;
			set;
		}

		private List<IListSearchButton> _searchButtons = new List<IListSearchButton>
		{
			new MonthButton(),
			new YearButton()
		};


		public override IView CreateView(IForm form, string name, string label)
		{
			IAppointmentView view = (IAppointmentView)base.CreateView(form, name, label);
			SetView(view);
			return view;
		}

		/// <summary>
		/// ReadConstraints runs before Mode is set, so GetCalendarMode already sees the
		/// allowed-modes mask when it checks the saved mode.
		/// </summary>
		public void SetView(IAppointmentView view)
		{
			View = view;
			view.AppointmentClick += OnEntityClick;
			view.AppointmentBeginDrag += OnEntityDragStarted;
			view.AppointmentDragEnded += OnEntityDragFinished;
			view.AgendaView.ButtonClick += OnAgendaButtonClick;
			view.AgendaView.EditingStart += OnAgendaEditingStart;
			view.AgendaView.EditingFinish += OnAgendaEditingFinish;
			view.AgendaView.RowClick += OnAgendaRowClick;

			view.FilterGroup = m_filterGroup;
			view.FilterChanged += OnFilterChanged;

			if (m_listController != null && m_listController.CalendarSetup != null)
			{
				ReadConstraints(m_listController.CalendarSetup);
			}

			view.Mode = GetCalendarMode(Configuration.Instance.Settings.AppointmentViewMode);

			IListSearchButtons buttonsView = view as IListSearchButtons;
			if (buttonsView != null)
			{
				buttonsView.SearchButtons = _searchButtons;
				buttonsView.SearchButtonClick += OnListSearchButtonClick;
			}

			// Adds the "private" filter for device calendars to the group only when at least one
			// calendar is available.
			LoadPersonalCalendars(FilterGroup);
		}

		protected void PersistCurrentViewMode()
		{
			Configuration.Instance.Settings.AppointmentViewMode = (int)View.Mode;
		}

		/// <summary>
		/// Expects exactly five lines in this order: min date, max date, business hours, day mask,
		/// mode mask; both masks must be integer text or int.Parse throws.
		/// </summary>
		public void ReadConstraints(TextReader reader)
		{
			string minDateStr = reader.ReadLine();
			string maxDateStr = reader.ReadLine();
			string timeRange = reader.ReadLine();
			int dayMask = int.Parse(reader.ReadLine());
			int modeMask = int.Parse(reader.ReadLine());
			SetupConstraints(minDateStr, maxDateStr, timeRange, dayMask, modeMask);
		}

		/// <summary>
		/// BusinessDaysMask and ViewsMask must be present and hold integer text; a value of 0 falls
		/// back to all days or all views.
		/// </summary>
		public void ReadConstraints(Dictionary<string, string> setup)
		{
			string minDateStr = TryGetValue(setup, "MinDate");
			string maxDateStr = TryGetValue(setup, "MaxDate");
			string timeRange = TryGetValue(setup, "BusinessHours");
			int dayMask = int.Parse(TryGetValue(setup, "BusinessDaysMask"));
			if (dayMask == 0) dayMask = 127; // default

			int modeMask = int.Parse(TryGetValue(setup, "ViewsMask"));
			if (modeMask == 0) modeMask = 15; // default

			SetupConstraints(minDateStr, maxDateStr, timeRange, dayMask, modeMask);
		}

		/// <summary>
		/// The mode mask is kept even when the view has no extended interface, because
		/// GetCalendarMode and OnEntityClick read it too.
		/// </summary>
		private void SetupConstraints(string minDateStr, string maxDateStr, string timeRange, int dayMask, int modeMask)
		{
			DateTime? minDate = ReadDateTime(minDateStr);
			DateTime? maxDate = ReadDateTime(maxDateStr);
			m_allowedModes = modeMask;

			IAppointmentViewEx viewEx = View as IAppointmentViewEx;
			if (viewEx != null)
			{
				viewEx.SetAllowedRange(minDate, maxDate);
				viewEx.SetBusinessDays(dayMask);
				viewEx.SetAllowedViews(m_allowedModes);
				if (!string.IsNullOrEmpty(timeRange))
				{
					// Business hours are written as two integers joined by '-', for example "8-17"
					// gives SetBusinessHours(8, 17).
					string[] timeRangeParts = timeRange.Split('-');
					viewEx.SetBusinessHours(int.Parse(timeRangeParts[0]), int.Parse(timeRangeParts[1]));
				}
			}
		}

		static string TryGetValue(Dictionary<string, string> d, string key)
		{
			string result;
			d.TryGetValue(key, out result);
			return result;
		}

		/// <summary>
		/// Empty or null text means no bound; any other text must parse as a date or DateTime.Parse
		/// throws.
		/// </summary>
		static DateTime? ReadDateTime(string s)
		{
			if (!string.IsNullOrEmpty(s))
			{
				return DateTime.Parse(s);
			}
			return null;
		}

		/// <summary>
		/// Bit n allows mode n; the starting value allows every mode until constraints are read.
		/// </summary>
		int m_allowedModes = 0xFFFFFF;

		public void ShowToday()
		{
			View.CurrentDate = DateTime.Today;
		}

		/// <summary>
		/// Starts at the requested mode and walks forward with wrap-around until it finds an
		/// allowed bit. Example: mode 2 with mask 3 tests mode 2 (bit 4) and mode 3 (bit 8), then
		/// mode 0 (bit 1), which is set, so mode 0 comes back. If no bit is set, Day is returned.
		/// </summary>
		public AppointmentViewMode GetCalendarMode(int mode)
		{
			for (int i = 0; i < 4; i++)
			{
				int m = ((mode + i) % 4);
				if ((m_allowedModes & (1 << m)) != 0)
				{
					return (AppointmentViewMode)m;
				}
			}
			return AppointmentViewMode.Day;
		}

		/// <summary>
		/// Agenda templates are set before the data source is attached, so the agenda has templates
		/// for both CRM rows and device events by the time rows are requested.
		/// </summary>
		protected override void Load(MobileCrm.Data.DynamicEntity entity)
		{
			SetupAgendaTemplates();
			View.ViewModeChanged += OnViewModeChanged;
			View.DataSource = this;
			View.CurrentDate = DateTime.Today;
			UpdateCaption();
			if (PairedList != null)
			{
				string s = PairedList.EntityName;
				MobileCrm.Data.Logging.Usage.UsageLogger.LogUiNavigation("Calendar." + View.Mode, null, s);
			}
		}

		protected void OnCreateNewEntity(BaseEntityList listController, string entityName, DateTime startDate, DateTime endDate, string subject = null, string description = null)
		{
			if (entityName == PrivateActivityName)
			{
				using (Renvaren.UI.ICalendarService cal = Platform.GetService<Renvaren.UI.ICalendarService>())
				{
					if (cal != null)
					{
						cal.ShowNewEventDialog(null, startDate, endDate, null, Reload);
					}
				}
				return;
			}

			if (!Metadata.CanCreateEntity(entityName))
			{
				return;
			}

			Dictionary<string, object> preset = new Dictionary<string, object>();
			Dictionary<string, object> typeHints = new Dictionary<string, object>();
			typeHints["@initialize"] = preset;

			string startField;
			string endField;
			GetCalendarFields(listController, out startField, out endField);

			preset[startField] = startDate;
			// Calendars that use one field for both start and end receive only the start date.
			if (startField != endField)
			{
				preset[endField] = endDate;
			}
			if (!string.IsNullOrEmpty(subject))
			{
				preset[Metadata.Entities[entityName].PrimaryFieldName] = subject;
			}
			if (!string.IsNullOrEmpty(description))
			{
				// The description is only preset when the entity's metadata has a "description"
				// property.
				MetaProperty descProp = Metadata.Entities[entityName]["description"];
				if (descProp != null)
				{
					preset[descProp.Name] = description;
				}
			}

			BaseEntityForm editForm = FormManager.Instance.ShowNewDialog(entityName, listController.Relationship, typeHints, View.Form);
			if (editForm != null)
			{
				// Once the form is cleared, the calendar reloads so a newly saved record appears.
				editForm.Cleared += editForm_Cleared;
			}
		}

		/// <summary>
		/// The handler removes itself, so each new-record dialog triggers at most one reload. It
		/// skips the reload when the calendar has been cleared, since Clear sets DataSource to
		/// null.
		/// </summary>
		void editForm_Cleared(object sender, EventArgs e)
		{
			((BaseEntityForm)sender).Cleared -= editForm_Cleared;
			if (IsLoaded && View.DataSource != null)
			{
				Reload();
			}
		}

		/// <summary>
		/// The view handler is always removed before being added again, so repeated true
		/// assignments never subscribe it twice. View must already be set.
		/// </summary>
		public bool AllowCreateNew
		{
			get
			{
				return m_allowCreateNew;
			}
			set
			{
				if (m_allowCreateNew != value)
				{
					m_allowCreateNew = value;
					View.AppointmentCreate -= InternalCreateNewEntity;
					if (value)
					{
						View.AppointmentCreate += InternalCreateNewEntity;
					}
				}
			}
		}

		void InternalCreateNewEntity(object sender, AppointmentCreateArgs e)
		{
			OnCreateNewEntity(e.StartDate, e.EndDate, null, null);
		}

		protected virtual void OnCreateNewEntity(DateTime startDate, DateTime endDate, string subject, string description)
		{
			OnCreateNewEntity(PairedList, PairedList.EntityName, startDate, endDate, subject, description);
		}

		/// <summary>
		/// Device events take the view/import path. CRM rows open a detail form through the list's
		/// "More" button, but only when the list handles row clicks and a detail controller exists
		/// for the entity.
		/// </summary>
		private void OnAgendaRowClick(object sender, EventArgs e)
		{
			IFilterListView agendaView = View.AgendaView;
			int idx = agendaView.SelectedIndex;
			DynamicEntity entity = agendaView.GetItemValue(idx) as DynamicEntity;
			PersonalAppointment pe = entity as PersonalAppointment;
			if (pe != null)
			{
				OnPersonalEventClick(pe);
			}
			else if (entity != null)
			{
				BaseEntityList listController = GetEntityListController(entity);
				if (listController.HandleRowClick && ControllerFactory.Instance.HasDetail(entity.EntityName))
				{
					listController.OnButtonClick(agendaView, "More", entity, idx);
				}
			}
		}

		/// <summary>
		/// Device event rows only react to "More"; all other buttons on them are ignored. Every
		/// other row passes the button to the list controller that owns its entity.
		/// </summary>
		private void OnAgendaButtonClick(object sender, ListButtonEventArgs e)
		{
			IFilterListView agendaView = View.AgendaView;
			string name = e.Name;
			DynamicEntity entity = agendaView.GetItemValue(e.Row) as DynamicEntity;

			PersonalAppointment pe = entity as PersonalAppointment;
			if (pe != null)
			{
				if (name == "More")
				{
					OnPersonalEventClick(pe);
				}
				return;
			}

			BaseEntityList listController = GetEntityListController(entity);
			listController.OnButtonClick(agendaView, name, entity, e.Row);
		}

		private void OnAgendaEditingStart(object sender, EditingStartEventArgs e)
		{
			if (e.Row >= 0)
			{
				DynamicEntity entity = View.AgendaView.GetItemValue(e.Row) as DynamicEntity;
				BaseEntityList listController = GetEntityListController(entity);
				listController.OnListEditingStart(sender, e);
			}
		}

		private void OnAgendaEditingFinish(object sender, EditingFinishEventArgs e)
		{

			if (e.Row >= 0)
			{
				DynamicEntity entity = View.AgendaView.GetItemValue(e.Row) as DynamicEntity;
				BaseEntityList listController = GetEntityListController(entity);
				listController.OnListEditingFinish(sender, e);
			}
		}

		/// <summary>
		/// Returns the paired list for every entity here; subclasses can return a different list
		/// per entity, and the calendar-field and color lookups all go through this method.
		/// </summary>
		protected virtual BaseEntityList GetEntityListController(DynamicEntity entity)
		{
			return m_listController;
		}

		/// <summary>
		/// A click on an appointment opens it. A click on an empty day in month view drills down
		/// into that day.
		/// </summary>
		protected virtual void OnEntityClick(object sender, AppointmentClickArgs e)
		{
			IReference refObj = (IReference)e.Appointment;
			if (refObj != null)
			{
				PersonalAppointment pe = refObj as PersonalAppointment;
				if (pe != null)
				{
					OnPersonalEventClick(pe);
				}
				else
				{
					FormManager.Instance.TryShowDetailDialog(refObj, View.Form);
				}
			}
			else
			{
				if (e.Date.HasValue && View.Mode == AppointmentViewMode.Month)
				{
					DateTime dt = e.Date.Value.Date;
					// With a FlipView callback, the paired list is filtered to records that start
					// before the end of the clicked day and end on or after its start (both in
					// UTC). The fetch is installed as its chart filter, and the display flips to
					// view 0.
					if (FlipView != null)
					{
						BaseEntityList bel = PairedList;
						string c1, c2;
						GetCalendarFields(bel, out c1, out c2);
						Fetch fetch = new Fetch(bel.EntityName);
						if (fetch.Entity.Meta[c1] != null)
						{
							fetch.Entity.Filter.Where(c1, "le", dt.AddDays(1).ToUniversalTime());
							fetch.Entity.Filter.Where(c2, "ge", dt.ToUniversalTime());
							string xml = fetch.Serialize();
							bel.ListView.SetFilterText("⚡", false);
							bel.ChartFilter = xml;
							FlipView(0, true);
						}
					}
					else
					{
						// Without FlipView, the calendar switches to the day view only when bit 0
						// (Day) is allowed.
						if ((m_allowedModes & 1) != 0)
						{
							View.Mode = AppointmentViewMode.Day;
							View.CurrentDate = dt;
						}
					}
				}
			}
		}

		/// <summary>
		/// A missing start defaults to the next full hour (at 14:20 this is 15:00), and a missing
		/// end defaults to 30 minutes after the start.
		/// </summary>
		private void ImportPersonalEvent(PersonalAppointment item)
		{
			DateTime now = DateTime.Now;
			DateTime startDate = item.StartDate ?? now.Date.AddHours(now.Hour + 1);
			DateTime endDate = item.EndDate ?? startDate.AddMinutes(30);
			OnCreateNewEntity(startDate, endDate, item.Title, item.Description);
		}

		/// <summary>
		/// When importing is enabled and ask is true, a message box offers the choice. The callback
		/// calls this method again with ask false when it gets 0, which opens the event, and
		/// imports the event for any other value.
		/// </summary>
		private void OnPersonalEventClick(PersonalAppointment item, bool ask = true)
		{
			if (ask && Configuration.Instance.Settings.AllowPersonalEventImport)
			{
				View.Form.MessageBox(delegate(int f)
				{
					if (f == 0)
					{
						OnPersonalEventClick(item, false);
					}
					else
					{
						ImportPersonalEvent(item);
					}
				}, item.Title, "Cmd.Cancel", new string[] { "Cmd.View", "Cmd.Import" });
				return;
			}
			using (Renvaren.UI.ICalendarService cal = Platform.GetService<Renvaren.UI.ICalendarService>())
			{
				cal.ShowEventDialog(item.PersonalEventId, Reload);
			}
		}

		/// <summary>
		/// Device events can always be dragged. For CRM records an "IsReadOnly" rule variable wins
		/// when present; without one, the drag is cancelled for records that are not editable or
		/// are external.
		/// </summary>
		protected virtual void OnEntityDragStarted(object sender, AppointmentBeginDragArgs e)
		{
			DynamicEntity entity = (DynamicEntity)e.Appointment;
			if (entity is PersonalAppointment)
			{
				e.Cancel = false;
				return;
			}
			bool? isReadOnly = GetEntityRuleVariable(entity, "IsReadOnly") as bool?;
			if (isReadOnly.HasValue)
			{
				e.Cancel = isReadOnly.Value;
			}
			else
			{
				e.Cancel = !entity.IsEditable || entity.IsExternal;
			}
		}

		/// <summary>
		/// Nothing is saved while data is read-only (during sync). A device event is moved through
		/// the calendar service and then reloaded.
		/// </summary>
		protected virtual void OnEntityDragFinished(object sender, AppointmentDragEndedArgs e)
		{
			if (Configuration.IsDataReadOnly)
			{
				View.Form.SayLocalizedText("CantSaveWhileSync");
				return;
			}

			DateTime newStart = e.StartDate, newEnd = e.EndDate;
			DynamicEntity entity = (DynamicEntity)e.Appointment;
			PersonalAppointment pe = entity as PersonalAppointment;
			if (pe != null)
			{
				using (Renvaren.UI.ICalendarService cal = Platform.GetService<Renvaren.UI.ICalendarService>())
				{
					cal.MoveEvent(pe.PersonalEventId, newStart, newEnd);
					Reload();
				}
				return;
			}
			string startField;
			string endField;
			GetCalendarFields(GetEntityListController(entity), out startField, out endField);
			// A single-field calendar keeps end equal to start, so both writes below store the
			// dropped start.
			if (startField == endField)
			{
				newEnd = newStart;
			}

			// An open edit dialog for the same record gets the new dates, so its later save
			// carries them too.
			BaseEntityForm editDlg = FormManager.Instance.FindEditDialog(entity);
			if (editDlg != null)
			{
				//update instance of active edit dialog if present
				DynamicEntity instance = editDlg.EntityInstance;
				instance.TrySetValue(startField, newStart);
				instance.TrySetValue(endField, newEnd);
				//must keep scheduledstart synchronized
				instance.TrySetValue("startdate", newStart);
			}
			//update database
			DynamicRepository repo = DynamicRepository.GetInstance(entity.Meta);
			// Arguments are the online flag, record id, the change to apply, an error callback
			// that reports only non-null errors, and a callback that shows the wait message.
			repo.UpdateEntity(
				entity.IsOnline,
				entity.Id,
				instance =>
				{
					instance.TrySetValue(startField, newStart);
					instance.TrySetValue(endField, newEnd);
					//must keep scheduledstart synchronized
					instance.TrySetValue("startdate", newStart);
				},
				ex =>
				{
					if (ex != null)
					{
						View.Form.SayError(ex);
					}
				},
				() => View.Form.ShowLocalizedWait("Msg.Loading"));
		}

		protected virtual void OnEntityModified(object sender, EntityModifiedEventArgs args)
		{
			OnEntityModified(PairedList, args.Entity);
		}

		/// <summary>
		/// Applies only when the reference matches the list's entity, or when the list shows
		/// "activity" and the record is an activity type. A bare reference forces a full reload. A
		/// loaded entity moves the view to its start date, or its end date if there is no start.
		/// Returns true when handled.
		/// </summary>
		protected bool OnEntityModified(BaseEntityList listController, IReference obj)
		{
			string entityName = listController.EntityName;

			if (obj != null && (obj.EntityName == entityName || (entityName == "activity" && (obj.Meta.Attributes & EntityAttributes.Activity) != 0)))
			{
				DynamicEntity entity = obj as DynamicEntity;
				if (entity == null)
				{
					Reload();
					return true;
				}
				else
				{
					string startField, endField;
					GetCalendarFields(listController, out startField, out endField);
					DateTime? date = entity.TryGetValue<DateTime?>(startField) ?? entity.TryGetValue<DateTime?>(endField);
					if (date.HasValue)
					{
						View.CurrentDate = date.Value;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same path as a filter change, so the cache is dropped and the view pulls fresh
		/// data.
		/// </summary>
		public void Reload()
		{
			OnFilterChanged(null, new FilterChangedEventArgs(FilterChangeKind.Other));
		}

		/// <summary>
		/// Events are ignored until the controller is loaded.
		/// </summary>
		public override void OnApplicationEvent(ApplicationEvent e)
		{
			if (IsLoaded)
			{
				if(e.Kind == ApplicationEventKind.BackgroundSyncCompleted)
				{
					Reload();
				}
				else if (e.Kind == ApplicationEventKind.EntityModified)
				{
					OnEntityModified(this, (EntityModifiedEventArgs)e.Arguments);
				}
			}
		}

		/// <summary>
		/// After the cache is dropped, View.Refresh makes the view request ranges again, and
		/// GetRange reloads through EnsureLoaded. The device calendar selection is saved on every
		/// change.
		/// </summary>
		public virtual void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			ClearCache();
			View.Refresh();
			UpdateCaption();
			FilterItem fi = FilterGroup.Filters.FirstOrDefault(f => f.Name == "private");
			if (fi != null)
			{
				SerializePersonalCalendarFilter(fi, false);
			}
		}

		/// <summary>
		/// Templates are only copied when the agenda is a separate view from the list's own.
		/// Personal templates are then added after the list's templates, which fixes
		/// m_personalTemplateIndex.
		/// </summary>
		private void SetupAgendaTemplates()
		{
			IFilterListView agendaView = View.AgendaView;
			if (m_listController != null && m_listController.ListView != agendaView)
			{
				agendaView.ClearTemplates();
				m_listController.InternalSetTemplates(agendaView);
				LoadPersonalTemplates();
			}
		}

		/// <summary>
		/// The caption comes from the selected "View" filter text, then the list caption, then the
		/// localized entity name.
		/// </summary>
		public virtual void UpdateCaption()
		{
			string caption = null;
			FilterItem fi = FilterGroup.Filters.FirstOrDefault(f => f.Name == "View");
			if (fi != null)
			{
				caption = fi.SelectedText;
			}
			if(string.IsNullOrEmpty(caption))
			{
				caption = m_listController.Caption;
			}
			if (string.IsNullOrEmpty(caption))
			{
				caption = Localization.Get(m_listController.EntityName);
			}
			View.Caption = caption;
		}

		/// <summary>
		/// The ViewModeChanged handler is removed here because Load adds it, which keeps load/clear
		/// cycles balanced.
		/// </summary>
		protected override void Clear()
		{
			View.ViewModeChanged -= OnViewModeChanged;
			ClearCache();
			View.DataSource = null;
		}

		protected virtual void OnViewModeChanged(object sender, EventArgs args)
		{
			AppointmentViewChangedArgs vcArgs = args as AppointmentViewChangedArgs;
			if (vcArgs != null)
			{
				View.EmptyFilterText = MakeLocalizedDateString(View.Mode, vcArgs.Date);
				UpdateSearchButtons(vcArgs.Date);
			}

			PersistCurrentViewMode();
		}

		/// <summary>
		/// The week label uses the week's first day and its week number under the configured week
		/// rule. The month label formats the date directly, and other modes use the day label.
		/// </summary>
		public static string MakeLocalizedDateString(AppointmentViewMode mode, DateTime date)
		{
			string label;
			switch (mode)
			{
				case AppointmentViewMode.Week:
					date = FetchXmlToSql.StartOfWeek(date);
					int wy = Renvaren.Data.DateTimeExt.GetWeekOfYear(date, Configuration.Instance.Settings.CalendarWeekRule);
					label = Localization.Format("Calendar.WeekLabelFmt", date, wy);
					break;
				case AppointmentViewMode.Month:
					label = Localization.Format("Calendar.MonthLabelFmt", date);
					break;
				default:
					label = MakeLocalizedDateString(date);
					break;
			}
			return label;
		}

		/// <summary>
		/// The date is compared with today: if adding one day gives today it is yesterday, and if
		/// subtracting one day gives today it is tomorrow. Other days use the "Calendar.FmtDay"
		/// pattern or the weekday-and-short-date default.
		/// </summary>
		public static string MakeLocalizedDateString(DateTime date)
		{
			DateTime today = DateTime.Today;
			date = date.Date;
			string specDayName;
			if (date == today)
			{
				specDayName = "Today";
			}
			else if (date.AddDays(1) == today)
			{
				specDayName = "Yesterday";
			}
			else if (date.AddDays(-1) == today)
			{
				specDayName = "Tomorrow";
			}
			else
			{
				return string.Format(Localization.GetTextOrDefault("Calendar.FmtDay", "{0:dddd}, {0:d}"), date);
			}
			return GetSpecialDateLabel(date, specDayName);
		}

		/// <summary>
		/// A localized pattern such as "Calendar.FmtToday" is used when present. Otherwise the name
		/// goes through two lookups, "Operator.Date" plus the name and then "DateTime." plus that
		/// result, each falling back to its input.
		/// </summary>
		private static string GetSpecialDateLabel(DateTime date, string dayName)
		{
			string pattern = Localization.GetTextOrDefault("Calendar.Fmt" + dayName, null);
			if (!string.IsNullOrEmpty(pattern))
			{
				return string.Format(CultureInfo.CurrentCulture, pattern, date);
			}
			string textOrDefault = Localization.GetTextOrDefault("Operator.Date" + dayName, dayName);
			return Localization.GetTextOrDefault("DateTime." + textOrDefault, textOrDefault);
		}

		/// <summary>
		/// Indexes match the order of _searchButtons: 0 is the month button, 1 is the year button.
		/// </summary>
		protected void UpdateSearchButtons(DateTime dt)
		{
			((BaseCalendarSearchButton)_searchButtons[0]).Value = dt.Month;
			((BaseCalendarSearchButton)_searchButtons[1]).Value = dt.Year;
		}

		private void OnListSearchButtonClick(object sender, SearchButtonClickEventArgs e)
		{
			((BaseCalendarSearchButton)e.Button).OnClick(this);
		}

		// ------------ Loading ------------

		protected List<DynamicEntity> m_list;

		/// <summary>
		/// First and last instant of the cached window; device events are also fetched for this
		/// range.
		/// </summary>
		protected DateTime m_start;

		protected DateTime m_end;

		/// <summary>
		/// Set by SetDataSource as soon as a source is attached, even while an asynchronous source
		/// is still delivering rows.
		/// </summary>
		private bool m_bLoaded;

		private IAsyncEnumerable m_asyncEnumerable;

		private IEnumerator m_asyncEnumerator;

		/// <summary>
		/// Column index used for appointment captions, or -1 to fall back to the primary name.
		/// </summary>
		private int m_captionBinding;

		protected static readonly DateTime DefaultDate = new DateTime(2000, 1, 1);

		/// <summary>
		/// For a date in some month, the window runs from seven days before that month's first day
		/// to the first day of the third month after it, so nearby weeks and a month switch need no
		/// new fetch.
		/// </summary>
		protected virtual void LoadCache(DateTime date)
		{
			DateTime firstDay = new DateTime(date.Year, date.Month, 1);
			Trace.WriteLine("Load" + date.Year + "/" + date.Month);
			DateTime start = firstDay.AddDays(-7);
			DateTime end = firstDay.AddMonths(3);

			BaseEntityList listController = PairedList;
			View.AgendaView.TemplateSelector = TemplateSelector;

			object source = LoadListDataSource(listController, start, end, null);

			m_captionBinding = GetListCaptionBinding(listController);
			SetupAgendaTemplates();

			SetDataSource(source, start, end);
			LoadPersonalEvents();
		}

		protected static void GetCalendarFields(BaseEntityList listController, out string startField, out string endField)
		{
			string[] fields = listController.CalendarFields;
			if (fields != null)
			{
				startField = fields[0];
				endField = fields[1];
			}
			else
			{
				startField = "scheduledstart";
				endField = "scheduledend";
			}
		}

		/// <summary>
		/// The list's chart filter is set aside and a fetch customizer is installed only for this
		/// one LoadDataSource call; both are restored afterwards so the list's own view is not
		/// affected.
		/// </summary>
		protected object LoadListDataSource(BaseEntityList listController, DateTime start, DateTime end, object tag)
		{
			string filterText = View.FilterText;
			var chartFilter = listController.ChartFilter;
			listController.ChartFilter = null;
			listController.CustomizeFetch = (o, f) =>
			{
				f.ApplySearchText(filterText);
				f.Tag = tag;
				string startField, endField;
				BaseEntityList el = (BaseEntityList)o;
				GetCalendarFields(el, out startField, out endField);
				MetaEntity meta = f.Entity.Meta;
				// When the entity has the end field, an OR group is added. One branch holds start
				// at or before the window end together with end at or after the window start; the
				// other is the end field lying between the window bounds.
				if (meta[endField] != null)
				{
					Filter f2 = f.Entity.Filter;
					if (!string.IsNullOrEmpty(startField) && (startField != endField) && meta[startField] != null)
					{
						Filter subFilter = new Filter();
						subFilter.Where(startField, "le", end);
						subFilter.Where(endField, "ge", start);

						Filter group = new Filter();
						if (f2.Filters == null) f2.Filters = new List<Filter>();
						f2.Filters.Add(group);
						group.Filters = new List<Filter>() { subFilter };
						group.Operator = "or";

						f2 = group;
					}
					f2.Between(endField, start, end);
				}
				else
				{
					// An entity without the end field is given a primary-key-is-null condition, so
					// the fetch returns no rows.
					f.Entity.Filter.Where(meta.PrimaryKeyName, "null", null);
				}
			};
			object source = listController.LoadDataSource();
			listController.CustomizeFetch = null;
			listController.ChartFilter = chartFilter;
			return source;
		}

		/// <summary>
		/// Any previous asynchronous source is detached first. A new asynchronous source is pumped
		/// once right away, and the rest arrives through MoveNextCompleted.
		/// </summary>
		protected void SetDataSource(object source, DateTime start, DateTime end)
		{
			m_list = new List<DynamicEntity>();
			ClearAsyncSource();
			m_asyncEnumerable = source as IAsyncEnumerable;
			if (m_asyncEnumerable != null)
			{
				m_asyncEnumerable.MoveNextCompleted += AsyncSource_MoveNextCompleted;
				m_asyncEnumerator = m_asyncEnumerable.GetEnumerator();
				AsyncSource_MoveNextCompleted(null, null);
			}
			else
			{
				IEnumerable items = source as IEnumerable;
				if (items != null)
				{
					foreach (object def in items)
					{
						m_list.Add((DynamicEntity)def);
					}
				}
			}
			m_start = start;
			m_end = end;
			m_bLoaded = true;
		}

		/// <summary>
		/// A null Current means the next row is still loading; the method returns and runs again on
		/// the next MoveNextCompleted. After the last row, the source is detached, duplicates are
		/// removed and the view is refreshed.
		/// </summary>
		void AsyncSource_MoveNextCompleted(object sender, EventArgs e)
		{
			if (m_asyncEnumerator != null)
			{
				while (m_asyncEnumerator.MoveNext())
				{
					object current = m_asyncEnumerator.Current;
					if (current == null)
					{
						return; // still loading
					}
					DynamicEntity def = current as DynamicEntity;
					if (def != null)
					{
						m_list.Add(def);
					}
				}
				ClearAsyncSource();
				ClearDuplicates();
				View.Refresh();
			}
		}

		private void ClearAsyncSource()
		{
			IDisposable del = m_asyncEnumerator as IDisposable;
			if (del != null)
			{
				del.Dispose();
			}
			if (m_asyncEnumerable != null)
			{
				m_asyncEnumerable.MoveNextCompleted -= AsyncSource_MoveNextCompleted;
				m_asyncEnumerable = null;
			}
		}

		/// <summary>
		/// Drops a device event when a CRM appointment has the same title, scheduled start and
		/// scheduled end. It runs after device events are merged, which happens in EnsureLoaded for
		/// synchronous sources and when loading finishes for asynchronous ones.
		/// </summary>
		private void ClearDuplicates()
		{
			List<PersonalAppointment> personalEvents = m_list.OfType<PersonalAppointment>().ToList();
			if (personalEvents.Count > 0)
			{
				List<PersonalAppointment> toDelete = new List<PersonalAppointment>();
				foreach (DynamicEntity entity in m_list)
				{
					if (!(entity is PersonalAppointment) && entity.EntityName == "appointment")
					{
						string caption = entity.PrimaryName;
						DateTime? start = entity.TryGetValue<DateTime?>("scheduledstart");
						DateTime? end = entity.TryGetValue<DateTime?>("scheduledend");
						toDelete.AddRange(personalEvents.Where((x) => x.Title == caption && x.StartDate == start && x.EndDate == end));
					}
				}
				if (toDelete.Count > 0)
				{
					m_list.RemoveAll(delegate(MobileCrm.Data.DynamicEntity e)
					{
						PersonalAppointment p = e as PersonalAppointment;
						return p != null && toDelete.Contains(p);
					});
				}
			}
		}

		/// <summary>
		/// Takes the first non-constant cell styled "primary" in the first row template. A numeric
		/// data member of 1000 or more is reduced by 1000, so "1005" gives 5. Anything else gives
		/// -1.
		/// </summary>
		protected static int GetListCaptionBinding(BaseEntityList listController)
		{
			int result = -1;
			ListTemplateManager.CellInfo ci = listController.RowTemplates[0].CellTemplates.FirstOrDefault(f => !f.Constant && string.Compare(f.Style, "primary", StringComparison.OrdinalIgnoreCase) == 0);
			if (ci != null && !string.IsNullOrEmpty(ci.DataMember))
			{
				int dm;
				if (NumberParser.IntTryParse(ci.DataMember, out dm))
				{
					if (dm >= 1000) dm -= 1000;
					result = dm;
				}
			}
			return result;
		}

		void IAppointmentDataSource.Refresh()
		{
			ClearCache();
		}

		public void ClearCache()
		{
			ClearAsyncSource();
			if (m_list != null)
			{
				m_list.Clear();
			}
			m_list = null;
			m_bLoaded = false;
		}

		/// <summary>
		/// Reloads when nothing is cached or the requested range leaves the cached window, starting
		/// from the first day of the requested start month.
		/// </summary>
		private void EnsureLoaded(DateTime start, DateTime end)
		{
			if (!m_bLoaded || start < m_start || end > m_end)
			{
				LoadCache(new DateTime(start.Year, start.Month, 1));
				ClearDuplicates();
			}
		}

		public IEnumerable GetRange(DateTime start, DateTime end)
		{
			EnsureLoaded(start, end);
			// ToList iterates over a copy, so rows added by an asynchronous load do not break this
			// lazy enumeration.
			foreach (DynamicEntity entity in m_list.ToList())
			{
				DateTime s, e;

				GetEntityDates(entity, out s, out e);

				if((e-s).TotalMinutes < 30) // skratky eventy musia byt minimalne 30 minut dlhe, inak nevieme vybrat
				{
					e = s.AddMinutes(30);
				}

				// Standard overlap test after padding: an event from 10:00 to 10:10 counts as
				// ending at 10:30, so a range starting at 10:15 still includes it.
				if ((s < end) && (e > start))
				{
					yield return entity;
				}
			}
		}

		public virtual object GetBindingValue(object instance, AppointmentProperty part)
		{
			DynamicEntity entity = (DynamicEntity)instance;
			switch (part)
			{
				case AppointmentProperty.Start:
				{
					DateTime s, e;
					GetEntityDates(entity, out s, out e);
					return s;
				}
				case AppointmentProperty.End:
				{
					DateTime s, e;
					GetEntityDates(entity, out s, out e);

					// Same 30-minute padding as GetRange, so the drawn block matches the range
					// used to select it.
					if ((e - s).TotalMinutes < 30)
					{
						e = s.AddMinutes(30);
					}
					return e;
				}
				case AppointmentProperty.Caption:
				{
					PersonalAppointment pe = entity as PersonalAppointment;
					if (pe != null)
					{
						return pe.Title;
					}
					// The template workflow runs before the bound column is read, which lets it
					// fill computed values first.
					if (m_captionBinding >= 0)
					{
						((IDynamicEntityList)PairedList).SelectTemplateWorkflow(null, entity, false, null);
						object b = entity.GetPropertyValue(m_captionBinding, true);
						if (b != null)
						{
							return b.ToString();
						}
						return string.Empty;
					}
					return entity.PrimaryName ?? string.Empty;
				}
				case AppointmentProperty.Status:
				{
					return entity.State ?? string.Empty;
				}
				case AppointmentProperty.Color:
				{
					 return GetEntityColor(entity);
				}
			}
			return null;
		}

		/// <summary>
		/// Device events use their own dates. CRM records fill a missing start from the end and a
		/// missing end from the start. Only when both are missing does DefaultDate apply.
		/// </summary>
		private void GetEntityDates(DynamicEntity entity, out DateTime start, out DateTime end)
		{
			PersonalAppointment pe = entity as PersonalAppointment;
			if (pe != null)
			{
				start = pe.StartDate ?? DefaultDate;
				end = pe.EndDate ?? DefaultDate;
			}
			else
			{
				string startField, endField;
				GetCalendarFields(GetEntityListController(entity), out startField, out endField);
				DateTime? s = entity.TryGetValue<DateTime?>(startField);
				DateTime? e = entity.TryGetValue<DateTime?>(endField);
				start = s ?? e ?? DefaultDate;
				end = e ?? s ?? DefaultDate;
			}
		}

		/// <summary>
		/// Device events and external records get one fixed color. Otherwise an entity-specific or
		/// global rule runs. Without a rule, a "Color" value from the entity or its template
		/// workflow is used, falling back to a color derived from the regarding record.
		/// </summary>
		private int GetEntityColor(DynamicEntity entity)
		{
			if (entity is PersonalAppointment || entity.IsExternal)
			{
				return unchecked((int)0xFFCCCCCC);
			}
			string entityName = entity.EntityName;
			object rule = null;
			string ruleKey = entityName;
			// global and local rules are cached separately
			if (!m_colorWorkflows.TryGetValue(ruleKey, out rule))
			{
				ruleKey = GlobalRuleName;
				m_colorWorkflows.TryGetValue(ruleKey, out rule);
			}
			int color = 0;
			// if no rule is available use a hashed GUID value as a default color
			if (rule == null)
			{
				string preColor = GetEntityRuleVariable(entity, "Color") as string;
				if (!TryParseColor(preColor, out color))
				{
					color = DefaultGetItemColor(entity);
				}
			}
			else
			{
				// prepare rule arguments
				if (m_ruleVars == null)
				{
					m_ruleVars = new Dictionary<string, IVariable>();
					m_ruleVars["Entity"] = new EntityVariable(entity);
					m_ruleVars["configuration"] = new ConfigurationVariable(Configuration.Instance.Settings);
				}
				else
				{
					((EntityVariable)m_ruleVars["Entity"]).Entity = entity;
				}
				// Before each run, Color is reset to its default text and IsReadOnly to false, so
				// no value carries over from the previous entity.
				var colorVar = PrepareVariable("Color", "0xFFFF0000");
				var isReadOnlyVar = PrepareVariable("IsReadOnly", false);
				// The color is only taken when Execute reports success, so otherwise the result is
				// 0; the read-only outcome is passed on either way.
				if (Engine.Execute(ref rule, entityName, m_ruleVars, null))
				{
					m_colorWorkflows[ruleKey] = rule;
					TryParseColor((string)colorVar.Value, out color);
				}
				SetEntityReadOnly(entity, true.Equals(isReadOnlyVar.Value));
			}

			return color;
		}

		/// <summary>
		/// Accepts hex with an optional "#" or "0x" prefix, for example "#FF8800" is parsed as
		/// "FF8800". Empty or null text returns false and 0.
		/// </summary>
		private bool TryParseColor(string colString, out int result)
		{
			result = 0;
			if (!string.IsNullOrEmpty(colString))
			{
				if (colString[0] == '#')
				{
					colString = colString.Substring(1);
				}
				else if (colString.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
				{
					colString = colString.Substring(2);
				}
				return NumberParser.HexTryParse(colString, out result);
			}
			return false;
		}

		/// <summary>
		/// Reads the variable from the entity. If it is missing, the list's template workflow runs
		/// once to set it and the entity is read again. Returns null when it is still missing.
		/// </summary>
		private object GetEntityRuleVariable(DynamicEntity entity, string variableName)
		{
			object variableValue;
			if (!entity.TryGetValue(variableName, out variableValue))
			{
				// process target rule
				var listController = GetEntityListController(entity);
				((IDynamicEntityList)listController).SelectTemplateWorkflow(null, entity, false, null);
				entity.TryGetValue(variableName, out variableValue);
			}
			return variableValue;
		}

		public virtual bool GetEntityReadOnly(DynamicEntity entity)
		{
			return !entity.IsEditable;
		}

		/// <summary>
		/// Does nothing here; subclasses can override it to receive the IsReadOnly result from a
		/// color rule.
		/// </summary>
		public virtual void SetEntityReadOnly(DynamicEntity entity, bool isReadOnly)
		{
		}

		private SimpleVariable PrepareVariable(string name, object value)
		{
			SimpleVariable result;
			IVariable item;
			if (m_ruleVars.TryGetValue(name, out item))
			{
				result = (SimpleVariable)item;
				result.Value = value;
			}
			else
			{
				m_ruleVars[name] = result = new SimpleVariable(name, value);
			}
			return result;
		}

		/// <summary>
		/// Each channel takes one byte of the regarding reference's hash, halves it and adds 127,
		/// which keeps it between 127 and 254 at full alpha. Example: hash 0x00804020 gives r=64,
		/// g=32, b=16, so the channels are 191, 159 and 143. A missing regarding reference returns
		/// 0.
		/// </summary>
		private int DefaultGetItemColor(DynamicEntity item)
		{
			IReference related = item.TryGetValue<IReference>("regardingobjectid");
			if (related == null)
			{
				return 0;
			}
			int hash = related.GetHashCode();
			int r = (hash & 0xff0000) >> 17;
			int g = (hash & 0xff00) >> 9;
			int b = (hash & 0xff) >> 1;
			return unchecked((int)0xff000000) + ((r + 127) << 16) + ((g + 127) << 8) + b + 127;
		}

		#region IAppointmentDataSource Members

		string IAppointmentDataSource.MakeLocalizedDateString(DateTime date)
		{
			return MakeLocalizedDateString(date);
		}

		public string GetModeLocalizedString(AppointmentViewMode mode)
		{
			return Localization.Get("Cmd." + mode);
		}

		#endregion

		/// <summary>
		/// Index of the normal device event template in the agenda; the selected variant is
		/// expected at the next index.
		/// </summary>
		int m_personalTemplateIndex = 0;

		/// <summary>
		/// Device events use the personal templates. Every other row uses the paired list's
		/// template workflow.
		/// </summary>
		protected virtual int TemplateSelector(object sender, object d, bool selected, IList<ListViewCell> cellStyles)
		{
			if (d is PersonalAppointment)
			{
				return m_personalTemplateIndex + (selected ? 1 : 0);
			}
			else
			{
				return ((IDynamicEntityList)m_listController).SelectTemplateWorkflow(sender, d, selected, cellStyles);
			}
		}

		/// <summary>
		/// Row template text in the ListTemplateManager format, with one row holding an icon, a
		/// title and a subtitle cell.
		/// </summary>
		const string PersonalTemplateConfig =
@"V1
T;;320;48;320;48
I;Icon;0;ImageCellStyle;4;4;40;40;5
S;Title;0;primary;48;4;260;25;13
S;SubTitle;0;gray9;48;29;260;15;13
";

		/// <summary>
		/// Collects the calendar IDs of the options selected in the "private" filter. Nothing
		/// happens when that filter was never added.
		/// </summary>
		private void LoadPersonalEvents()
		{
			FilterItem personalCal = m_filterGroup.Filters.FirstOrDefault(f => f.Name == "private");
			if (personalCal != null)
			{
				HashSet<string> calendars = new HashSet<string>();
				foreach (int i in personalCal.SelectedItems)
				{
					calendars.Add((string)personalCal.Values[i].Value);
				}
				LoadPersonalCalendarEvents(calendars);
			}
		}

		/// <summary>
		/// Depends on m_list, m_start and m_end being set by SetDataSource first. Each event in the
		/// window becomes a PersonalAppointment in the cache. Only the first event per calendar is
		/// traced.
		/// </summary>
		protected void LoadPersonalCalendarEvents(HashSet<string> calendars)
		{
			if (calendars.Count == 0)
			{
				return;
			}

			using (Renvaren.UI.ICalendarService cal = Platform.GetService<Renvaren.UI.ICalendarService>())
			{
				if (cal != null)
				{
					MobileCrm.Data.Logging.Usage.UsageLogger.LogFeature(typeof(Renvaren.UI.ICalendarService).Name, null, null);
					foreach (Renvaren.UI.ICalendar c in cal.GetCalendars())
					{
						if (calendars.Contains(c.CalendarId))
						{
							Trace.WriteLine("Loading Personal for:" + m_start.ToShortDateString() + " - " + m_end.ToShortDateString());
							bool first = true;
							foreach (Renvaren.UI.ICalendarEvent evt in c.GetItems(this.m_start, this.m_end))
							{
								PersonalAppointment pa = new PersonalAppointment();
								pa.Title = evt.Title;
								pa.StartDate = evt.Start;
								pa.EndDate = evt.End;
								pa.Description = evt.Description;
								pa.PersonalEventId = evt.ItemId;
								this.m_list.Add(pa);
								if (first)
								{
									first = false;
									Trace.WriteLine("--- :" + evt.Title + ":" + evt.Start.ToShortDateString() + " - " + evt.End.ToShortDateString());
								}
							}
						}
					}
				}
			}
		}

		public void LoadPersonalTemplates()
		{
			List<ListTemplateManager.RowInfo> personalTemplates = new List<ListTemplateManager.RowInfo>();
			using (System.IO.StringReader sr = new System.IO.StringReader(PersonalTemplateConfig))
			{
				ListTemplateManager.Deserialize(personalTemplates, sr, true);
			}
			IFilterListView lv = View.AgendaView;
			string[] tag = null;
			int idx = ListTemplateManager.AddTemplate(lv, ControllerFactory.Instance.ListStyles, personalTemplates[0], tag);
			ListTemplateManager.AddSelectedTemplate(lv, ControllerFactory.Instance.ListStyles, personalTemplates[0], idx, tag);
			m_personalTemplateIndex = idx;
		}

		private void LoadPersonalCalendars(FilterGroup filterGroup)
		{
			// Every calendar starts out selected; the saved selection, if any, then replaces that
			// choice.
			FilterItem f = new FilterItem("private", Localization.Get("Setup.ShowSystemCalendars")) { IsMultiSelect = true };
			if (LoadPersonalCalendars(f))
			{
				for (int j = 0; j < f.Values.Count; j++)
				{
					f.SelectedItems.Add(j);
				}
				filterGroup.Filters.Add(f);
				SerializePersonalCalendarFilter(f, true);
			}
		}

		/// <summary>
		/// Only runs when system calendars are enabled in settings. The calendar whose ID is stored
		/// in CalendarReminders.txt is left out. Returns true only if at least one option was
		/// added.
		/// </summary>
		protected bool LoadPersonalCalendars(FilterItem filterItem)
		{
			bool result = false;
			if (Configuration.Instance.Settings.ShowSystemCalendars)
			{
				using (Renvaren.UI.ICalendarService cal = Platform.GetService<Renvaren.UI.ICalendarService>())
				{
					if (cal != null)
					{
						string reminderCalendar = LoadSaveFile("CalendarReminders.txt", true, null);
						foreach (Renvaren.UI.ICalendar c in cal.GetCalendars())
						{
							if (c.CalendarId == reminderCalendar)
								continue;
							result = true;
							filterItem.AddOption(c.CalendarName, c.CalendarId);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The selection is stored as calendar IDs joined with ';'. On read, only options whose
		/// values are in the saved list are selected, so IDs that no longer exist are ignored. An
		/// empty saved value selects nothing, and a missing file keeps the current selection.
		/// </summary>
		private static void SerializePersonalCalendarFilter(FilterItem item, bool read)
		{
			string fileName = "PersonalCalendar.txt";
			if (!read)
			{
				StringBuilder sb = new StringBuilder();
				foreach (int i in item.SelectedItems)
				{
					if (sb.Length > 0) sb.Append(';');
					sb.Append(item.Values[i].Value);
				}
				string value = sb.ToString();
				LoadSaveFile(fileName, false, value);
			}
			else
			{
				string value = LoadSaveFile(fileName, true);
				if (value != null)
				{
					item.SelectedItems.Clear();
					Dictionary<string, string> selected = new Dictionary<string, string>();
					foreach (string c in value.Split(';'))
					{
						selected[c] = null;
					}
					for (int i = 0; i < item.Values.Count; i++)
					{
						if (selected.ContainsKey((string)item.Values[i].Value))
						{
							item.SelectedItems.Add(i);
						}
					}
				}
			}
		}

		/// <summary>
		/// The file format is the line "V1" followed by one line of value. A read returns that
		/// value, or null when the file is missing or the first line differs. A write always
		/// returns null.
		/// </summary>
		internal static string LoadSaveFile(string fileName, bool read, string value = null)
		{
			Configuration config = Configuration.Instance;
			if (read)
			{
				if (config.FileExists(fileName))
				{
					using (StreamReader sr = Configuration.Instance.OpenStorageReader(fileName))
					{
						string first = sr.ReadLine();
						if (first == "V1")
						{
							return sr.ReadLine();
						}
					}
				}
			}
			else
			{
				using (StreamWriter sw = config.OpenStorageWriter(fileName, false))
				{
					sw.WriteLine("V1");
					sw.WriteLine(value);
				}
			}
			return null;
		}
	}
}
