/*
 * Lists the reports attached to a related record and lets the user request report previews, open a
 * report's note, and refresh report status. Reload seeds reports once for an appointment target
 * and shows a Refresh command while any report is still requested. The template selector picks row
 * buttons from the report's status and stores them in ListButtons, which row and button clicks
 * then read. For the field invoice report on an appointment, AppointmentCompletionValidation first
 * checks completion data and sorts gaps into required or warning lists. The chosen message then
 * leads either to the completion form or to GenerateRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.Util;
using MobileCrm.UI;
using Renvaren.UI;
using ViewMode = MobileCrm.UI.ViewMode;

namespace MobileCrm.Controllers.DalveRo
{
	public class ReportList : DynamicEntityList<report>
	{
		#region Custom Members

		/// <summary>
		/// Button names shown on selected rows; OnButtonClick switches on the same strings, so a
		/// label change must keep both in step.
		/// </summary>
		private const string MoreButton		= "View";
		private const string PreviewButton	= "Request";
		/// <summary>
		/// Template indices returned by ListTemplateManager in SetupTemplates and handed back by
		/// the template selector.
		/// </summary>
		private int _templateRow;
		private int _templateRowSelected;
		private int _templateRowSelectedI;
		private int _templateRowSelectedII;
		private bool _doReportCheck = true;

		public ReportList()
		{
			// With no buttons set, a row click opens the report's note until the template selector
			// assigns buttons.
			ListButtons = null;
		}

		/// <summary>
		/// Asks for a sync when reports for the target are still pending, and sets IsReportSync
		/// only if one is IN PROGRESS.
		/// </summary>
		private void Refresh(Relationship relationship)
		{
			// if background sync is running then do not allow this from of commands
			if( Configuration.Instance.IsBackgroundSync == true )
				return;

			// Reload wires this as the Refresh command, but it can still run with no related
			// record, so it does nothing then.
			if(relationship == null || relationship.Target == null)
				return;

			// Check to see if there are any reports that are in request state.
			var fetch = new Fetch("report");
			fetch.Entity.AddAttribute("id", true);
			fetch.Entity.AddAttribute("status", true);
			fetch.Entity.Filter.Where("objectid", relationship.Target.Id);
			fetch.Entity.Filter.In("status", new object[]{"IN PROGRESS", "REQUESTED"});
			var reports = DynamicRepository.ExecuteFetch<report>(fetch).ToList();

			if (reports.Any())
			{
				// For example, one REQUESTED and one IN PROGRESS report gives true, while only
				// REQUESTED reports give false.
				Configuration.Instance.IsReportSync = reports.Any(r => r.status == "IN PROGRESS");
				HomeForm.Instance.Synchronize();
			}
		}

		/// <summary>
		/// Starts a full sync, not a report-only one, and flags HomeForm to reload reports
		/// afterwards.
		/// </summary>
		private void RequestPreview()
		{
			Configuration.Instance.IsReportSync = false;
			HomeForm.Instance.Synchronize();
			HomeForm.Instance.RefreshReports = true;
		}

		/// <summary>
		/// Seeds report records for the appointment on the first load only, then offers Refresh
		/// when something can change.
		/// </summary>
		public override void Reload()
		{
			if(_doReportCheck)
			{
				// Cleared before loading so that later reloads of this instance skip
				// InitializeReports.
				_doReportCheck = false;
				var entity	= (Relationship == null || Relationship.Target == null) ? null : DynamicEntity.Load<appointment>(Relationship.Target.Id);
				if(entity != null)
					ReportUtil.InitializeReports(entity);
			}
			base.Reload();

			if(Relationship == null || Relationship.Target == null)
				return;

			// A splitter view always gets Refresh; otherwise it shows only while some report is
			// still REQUESTED.
			this.Command = AnyInRequestedState() || this.ListView.Form.SelectedView is ISplitterView ? CommandFactory.Create<ReportList>(this, "Refresh", form => form.Refresh(form.Relationship)) : null;
		}

		/// <summary>
		/// True when at least one report for the current target has status REQUESTED; callers must
		/// ensure Relationship.Target is set.
		/// </summary>
		private bool AnyInRequestedState()
		{
			var fetch = new Fetch("report");
			fetch.Entity.AddAttribute("id", true);
			fetch.Entity.Filter.Where("objectid", Relationship.Target.Id);
			fetch.Entity.Filter.Where("status", "REQUESTED");

			return DynamicRepository.ExecuteFetch(fetch).ToList().Any();
		}
		#endregion

		#region Overrides

		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			base.SetView(mode, listView);
			// The search box is hidden, though its placeholder text is still set.
			listView.EmptyFilterText = Localization.Format("FmtSearch", Localization.GetPlural("report"));
			listView.IsFilterVisible = false;
		}

		protected override void SetupTemplates(IFilterListView listView)
		{
			base.SetupTemplates(listView);

			// Four templates from the same row layout: plain, selected without buttons, selected
			// with both buttons, and selected with only the request button.
			_templateRow				= ListTemplateManager.AddTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0]);
			_templateRowSelected		= ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1);
			_templateRowSelectedI		= ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1, new [] {PreviewButton, MoreButton});
			_templateRowSelectedII		= ListTemplateManager.AddSelectedTemplate(listView, ControllerFactory.Instance.ListStyles, RowTemplates[0], -1, new[] {PreviewButton});

			listView.TemplateSelector	= (s, o, b, l) =>
			{
				// When b is false the plain row template is used and ListButtons keeps its current
				// value.
				if(!b)
					return _templateRow;

				if(o != null)
				{
					var _report = o as report;
					// READY reports can be viewed as well as requested; any other status,
					// including null, offers only Request.
					if(_report.status != null && _report.status.Equals("READY"))
					{
						ListButtons = new [] { PreviewButton, MoreButton };
						return _templateRowSelectedI;
					}
					if(_report.status == null || !_report.status.Equals("READY"))
					{
						ListButtons = new [] {PreviewButton};
						return _templateRowSelectedII;
					}
				}
				// Reached only when o is null; clearing ListButtons lets OnRowClick open the note.
				ListButtons = null;
				return _templateRowSelected;
			};
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			// Selected report rows always have buttons set, so this opens the note only when the
			// selector has cleared ListButtons.
			if (ListButtons == null && Selected != null)
			{
				var annotation = MobileCrm.Model.annotation.GetByObjectId(Selected.Id);
				if(annotation != null)
				{
					var editor = ControllerFactory.Instance.CreateEntityForm("annotation", false);
					FormManager.Instance.RegisterRunningEditor(editor); 
					editor.ShowEditDialog(annotation, null, null);
				}
			}
		}

		/// <summary>
		/// Does nothing if the report has no note, for either button.
		/// </summary>
		protected override void OnButtonClick(IListView view, string buttonName, report entity, int row)
		{
			var annotation = MobileCrm.Model.annotation.GetByObjectId(entity.Id);
			if(annotation != null)
			{
				switch (buttonName)
				{
					case PreviewButton:
						// Only the field invoice report on an appointment goes through completion
						// checks; other reports are requested at once.
						if (Relationship.Target.EntityName.Equals("appointment") && entity.name.Equals("Field Invoice Report"))
						{
							AppointmentCompletionValidation(view, (appointment) Relationship.Target, entity);
						}
						else
						{
							GenerateRequest(view, entity);
						}
						break;
					case MoreButton:
						var editor = ControllerFactory.Instance.CreateEntityForm("annotation", false);
						FormManager.Instance.RegisterRunningEditor(editor);
						editor.ShowEditDialog(annotation, null, null);
						break;
				}
			}
		}

		/// <summary>
		/// Marks the report for preview, then syncs now or, when sync needs a login, only tells the
		/// user the preview is being generated.
		/// </summary>
		private void GenerateRequest(IListView view, report entity)
		{
			ReportUtil.RequestPreview(entity, false);
			// In a splitter view Reload already keeps Refresh visible, so the form command is
			// updated only outside it.
			if (!(ListView.Form.SelectedView is ISplitterView))
				view.Form.PrimaryCommand = AnyInRequestedState() ? CommandFactory.Create<ReportList>(this, "Refresh", form => form.Refresh(form.Relationship)) : null;
			if (!AppSettings.Instance.RequireSyncLogin)
				RequestPreview();
			else
				SayText(false, Localization.Get("Alert.PreviewGenerate"));
		}

		/// <summary>
		/// Collects missing completion data by the validation level set for each check. Each key is
		/// added to the list of its configured level, so the same check can be required at one site
		/// and only a warning at another.
		/// </summary>
		private void AppointmentCompletionValidation(IListView view, appointment appt, report entity)
		{
			var UseTimeLog = SetupOptionLookup.GetSetupOptionValue("UseTimeLog", false);
			var UseLabor = SetupOptionLookup.GetSetupOptionValue("UseLabor", true);
			var UseTravel = SetupOptionLookup.GetSetupOptionValue("UseTravel", true);
			var UseExpense = SetupOptionLookup.GetSetupOptionValue("UseExpense", true);
			var UseInventory = SetupOptionLookup.GetSetupOptionValue("UseInventory", true);
			var UsePurchaseOrder = SetupOptionLookup.GetSetupOptionValue("UsePurchaseOrder", true);
			var ResolutionValidationLevel = SetupOptionLookup.GetSetupOptionValue("ResolutionValidationLevel", ValidationLevel.Optional);
			var PurchaseOrderValidationLevel = SetupOptionLookup.GetSetupOptionValue("PurchaseOrderValidationLevel", ValidationLevel.Optional);
			var TaskValidationLevel = SetupOptionLookup.GetSetupOptionValue("TaskValidationLevel", ValidationLevel.Warning);
			var LaborValidationLevel = SetupOptionLookup.GetSetupOptionValue("LaborValidationLevel", ValidationLevel.Optional);
			var TravelValidationLevel = SetupOptionLookup.GetSetupOptionValue("TravelValidationLevel", ValidationLevel.Optional);
			var ExpenseValidationLevel = SetupOptionLookup.GetSetupOptionValue("ExpenseValidationLevel", ValidationLevel.Optional);
			var InventoryValidationLevel = SetupOptionLookup.GetSetupOptionValue("InventoryValidationLevel", ValidationLevel.Optional);

			Dictionary<ValidationLevel, List<string>> trackedValidationFields = new Dictionary<ValidationLevel, List<string>>
			{
				{ValidationLevel.Optional, new List<string>()},
				{ValidationLevel.Required, new List<string>()},
				{ValidationLevel.Warning, new List<string>()}
			};

			var appointment = Relationship.Target as appointment;

			if (appointment != null)
			{
				// Each list is reset so keys from an earlier run cannot build up.
				trackedValidationFields[ValidationLevel.Optional] = new List<string>();
				trackedValidationFields[ValidationLevel.Required] = new List<string>();
				trackedValidationFields[ValidationLevel.Warning] = new List<string>();

				// Validation
				if (appointment.gpappointmenttype != 2 && appointment.servicecallid != null)
				{
					var serviceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", appointment.servicecallid.Id);

					// Tasks
					if (servicecall.HasOpenTask(serviceCall.Id))
						trackedValidationFields[TaskValidationLevel].Add("AppointmentCompletion.TaskCompletion");

					// Resolution
					if (serviceCall.callresolutionid == null)
						trackedValidationFields[ResolutionValidationLevel].Add($"{"AppointmentCompletion"}.{"callresolution"}");
				}

				// Time Log
				if (UseTimeLog)
				{
					// Kept in a field; only a time log in the TimeOut state counts as missing and
					// is always required.
					_timeLog = AppointmentCompletionForm.CheckTimeLogState(appointment);
					if (_timeLog != null && Globals.TimeLogState == Globals.TimeState.TimeOut)
						trackedValidationFields[ValidationLevel.Required].Add($"{"AppointmentCompletion"}.{"timelog"}");
				}

				// Labor
				if (UseLabor)
					if (!MobileCrm.Model.appointment.GetLaborExpenseByCostType(appointment.Id, LaborExpenseCostType.Labor).Any())
						trackedValidationFields[LaborValidationLevel].Add($"{"AppointmentCompletion"}.{LaborExpenseCostType.Labor}{"Transactions"}");

				// Travel
				if (UseTravel)
					if (!MobileCrm.Model.appointment.GetLaborExpenseByCostType(appointment.Id, LaborExpenseCostType.Travel).Any())
						trackedValidationFields[TravelValidationLevel].Add($"{"AppointmentCompletion"}.{LaborExpenseCostType.Travel}{"Transactions"}");

				// Expenses
				if (UseExpense)
					if (!MobileCrm.Model.appointment.GetLaborExpenseByCostType(appointment.Id, LaborExpenseCostType.Expense).Any())
						trackedValidationFields[ExpenseValidationLevel].Add($"{"AppointmentCompletion"}.{LaborExpenseCostType.Expense}{"Transactions"}");

				// Inventory Transactions
				if (UseInventory)
					if (!MobileCrm.Model.appointment.HasConsumedInventory(appointment.Id))
						trackedValidationFields[InventoryValidationLevel].Add("AppointmentCompletion.InventoryTransactions");

				// Purchase Order
				if (UsePurchaseOrder && appointment.gpappointmenttype != 2 && appointment.servicecallid != null)
				{
					if (!servicecall.HasPurchaseOrderDetail(appointment.servicecallid.Id))
						trackedValidationFields[PurchaseOrderValidationLevel].Add("AppointmentCompletion.PurchaseOrder");
				}

				// Validate Preview Invoice First
				trackedValidationFields[ValidationLevel.Warning].Add("AppointmentEmailCompletion.PreviewInvoice");

				// Required
				if (trackedValidationFields[ValidationLevel.Required].Count > 0)
				{
					// First display a message box then send them to the selected field
					if (ListView != null)
					{
						ListView.Form.MessageBox(action =>
						{
							// The choice index maps back into the same list that built the
							// messages, so the two must stay in the same order.
							_selectedValidationField = trackedValidationFields[ValidationLevel.Required][action];
							OnMessageSelected(appointment, view, entity);
						}, Localization.Get("Alert.MissingRequiredData"), true, null, AppointmentCompletionForm.GenerateValidationMessages(ValidationLevel.Required, trackedValidationFields).ToArray()
						);
					}
					else
					{
						// Without a list view the messages are joined one per line and shown as
						// text.
						List<String> value = AppointmentCompletionForm.GenerateValidationMessages(ValidationLevel.Required, trackedValidationFields);
						String text = String.Empty;
						foreach (String item in value)
						{
							if (text.Length == 0)
							{
								text = item;
							}
							else
							{
								text = text + Environment.NewLine + item;
							}
						}
						SayText(false, text);
					}

				}
					// Recommended
				else if (trackedValidationFields[ValidationLevel.Warning].Count > 1)
				{
					if (ListView != null)
					{
						ListView.Form.MessageBox(action =>
						{
							_selectedValidationField = trackedValidationFields[ValidationLevel.Warning][action];
							OnMessageSelected(appointment, view, entity);
						}, Localization.Get("Alert.MissingRecommendedData"), true, Localization.Get("Cmd.Cancel"), AppointmentCompletionForm.GenerateValidationMessages(ValidationLevel.Warning, trackedValidationFields).ToArray()
						);
					}
					else
					{
						List<String> value = AppointmentCompletionForm.GenerateValidationMessages(ValidationLevel.Warning, trackedValidationFields);
						String text = String.Empty;
						foreach (String item in value)
						{
							if (text.Length == 0)
							{
								text = item;
							}
							else
							{
								text = text + Environment.NewLine + item;
							}
						}
						SayText(false, text);
					}
				}
				else
				{
					GenerateRequest(view, entity);
				}
			}
		}

		/// <summary>
		/// Known completion keys open the completion form at that field; any other key, such as the
		/// preview invoice, requests the preview.
		/// </summary>
		private void OnMessageSelected(appointment entityAppointment, IListView view, report entityReport)
		{
			switch (_selectedValidationField)
			{
				case "AppointmentCompletion.TaskCompletion":
				case "AppointmentCompletion.callresolution":
				case "AppointmentCompletion.LaborTransactions":
				case "AppointmentCompletion.TravelTransactions":
				case "AppointmentCompletion.ExpenseTransactions":
				case "AppointmentCompletion.InventoryTransactions":
				case "AppointmentCompletion.timelog":
				case "AppointmentCompletion.PurchaseOrder":
					AppointmentCompletionForm.OnMessageSelected(
						_selectedValidationField,
						ListView.Form,
						entityAppointment
						);
					break;
				default:
					GenerateRequest(view, entityReport);
					break;
			}
		}

		private string _selectedValidationField;
		private timelog _timeLog;

		#endregion
	}
}
