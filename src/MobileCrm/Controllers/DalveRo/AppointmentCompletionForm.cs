using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Appointment completion screen (Controllers\appointmentcompletion.form): the appointment with its tasks,
	/// time logs, labor/expense transactions, consumed inventory and purchase orders, plus the checks the report
	/// list runs before an appointment is completed.
	/// </summary>
	public class AppointmentCompletionForm : DynamicEntityForm<appointment>
	{
		/// <summary>
		/// The appointment's time log without a time-out (null or 1900-01-01), or null. An open log means the
		/// technician is clocked in, so the global state becomes TimeOut with the log's time-in.
		/// </summary>
		public static timelog CheckTimeLogState(appointment appt)
		{
			var fetch = new Fetch("timelog");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("appointmentid", appt.Id);
			var open = DynamicRepository.ExecuteFetch<timelog>(fetch)
				.FirstOrDefault(t => t.gptimeout == null || t.gptimeout == new DateTime(1900, 01, 01, 00, 00, 00));
			if (open != null)
			{
				Globals.TimeLogState = Globals.TimeState.TimeOut;
				Globals.TimeIn = open.gptimein ?? DateTime.Now;
			}
			return open;
		}

		/// <summary>
		/// The localized messages of the fields tracked at the level, in the same order (a tapped index maps back).
		/// </summary>
		public static List<string> GenerateValidationMessages(ValidationLevel level, Dictionary<ValidationLevel, List<string>> trackedFields)
		{
			List<string> fields;
			if (!trackedFields.TryGetValue(level, out fields))
				return new List<string>();
			return fields.Select(Localization.Get).ToList();
		}

		/// <summary>
		/// Opens the completion form of the appointment on the view where the selected missing data is entered.
		/// </summary>
		public static void OnMessageSelected(string field, IForm owner, appointment appt)
		{
			string view;
			switch (field)
			{
				case "AppointmentCompletion.TaskCompletion": view = "task"; break;
				case "AppointmentCompletion.LaborTransactions":
				case "AppointmentCompletion.TravelTransactions":
				case "AppointmentCompletion.ExpenseTransactions": view = "laborexpense"; break;
				case "AppointmentCompletion.InventoryTransactions": view = "consumedinventory"; break;
				case "AppointmentCompletion.timelog": view = "timelog"; break;
				case "AppointmentCompletion.PurchaseOrder": view = "purchaseorder"; break;
				default: view = null; break;	// callresolution: on the first (detail) view
			}

			var f = BaseEntityForm.CreateInstance("appointment", typeof(AppointmentCompletionForm), @"Controllers\appointmentcompletion.form", true);
			FormManager.Instance.RegisterRunningEditor(f, owner);
			f.ShowEditDialog(appt, null, null);
			if (view != null && !f.IsFlexiForm)
				f.Form.FindAndSetViewIndex(view);
		}
	}
}
