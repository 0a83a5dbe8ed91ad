using System;
using MobileCrm.Model;

namespace MobileCrm.Util
{
	/// <summary>
	/// State the field service forms share while the application runs: the open service call and
	/// equipment list, the technician, the time log state and the purchase order number sequence.
	/// </summary>
	public static class Globals
	{
		/// <summary>
		/// Whether the technician is clocked in (TimeIn) or not (TimeOut, at start).
		/// </summary>
		public enum TimeState
		{
			TimeOut,
			TimeIn
		}

		public static object CurrentEquipmentList { get; set; }
		public static servicecall CurrentServiceCall { get; set; }
		public static appointment CurrentAppointment { get; set; }
		public static systemuser CurrentUser { get; set; }

		public static string GPTechnicianId { get; set; }
		public static string GPEmployeeId { get; set; }

		public static TimeState TimeLogState { get; set; }
		public static DateTime TimeIn { get; set; }
		public static DateTime TimeOut { get; set; }

		/// <summary>
		/// Minute of the last purchase order number and the sequence within that minute.
		/// </summary>
		public static int PO_LastMinute { get; set; }
		public static int PO_SequenceCounter { get; set; }
	}
}
