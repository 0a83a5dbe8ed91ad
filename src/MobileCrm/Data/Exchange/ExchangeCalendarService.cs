/*
 * Copies Exchange calendar items into local appointment records. Sync builds one service,
 * configured with the appointment property set, the value 500 and the context's
 * CalendarDaysToSync, and then hands control to the inherited SyncInternal. CopyFields is the
 * override that maps a single EWS Appointment onto a DynamicEntity: times in UTC, party lists, and
 * a status code derived from cancellation, end time and free/busy state.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Synchronizes the Exchange (EWS) calendar folders into the appointment table, items dated from
	/// CalendarDaysToSync days back.
	/// </summary>
	class ExchangeCalendarService : ExchangeServiceBase<Appointment>
	{
		/// <summary>
		/// CopyFields reads these properties plus the item Id, and the set is handed to the base
		/// constructor.
		/// </summary>
		static readonly PropertySet AppointmentProperties = new PropertySet()
		{
			ItemSchema.Subject,
			ItemSchema.Body,
			AppointmentSchema.Start,
			AppointmentSchema.End,
			AppointmentSchema.Location,
			AppointmentSchema.IsAllDayEvent,
			AppointmentSchema.IsCancelled,
			AppointmentSchema.LegacyFreeBusyStatus,
			AppointmentSchema.Organizer,
			AppointmentSchema.RequiredAttendees,
			AppointmentSchema.OptionalAttendees,
		};

		private ExchangeCalendarService(ExchangeSyncContext context)
			: base(context, AppointmentProperties, 500, context.CalendarDaysToSync)
		{
			SyncTitle = "Exchange: Appointments";
			Meta = Metadata.Entities["appointment"];
			FolderClass = MobileCrm.Data.Exchange.FolderClass.Appointment;
			DateTimeProperty = AppointmentSchema.Start;
		}

		public static void Sync(ExchangeSyncContext context)
		{
			var service = new ExchangeCalendarService(context);
			service.SyncInternal();
		}

		protected override void CopyFields(DynamicEntity entity, Appointment appointment)
		{
			// The same limits as the other calendar services: 200 characters for subject and location, 2000 for
			// the body.
			entity.TrySetStringValue(entity.Meta.PrimaryFieldName, appointment.Subject, 200);
			entity.TrySetStringValue("location", appointment.Location, 200);
			if (appointment.Body != null)
				entity.TrySetStringValue("description", appointment.Body.Text, 2000);
			// Start and end are stored in UTC; the past-appointment check below converts End the
			// same way before comparing it with DateTime.UtcNow.
			entity.TrySetValue("scheduledstart", appointment.Start.ToUniversalTime());
			entity.TrySetValue("scheduledend", appointment.End.ToUniversalTime());
			entity.TrySetValue("isalldayevent", appointment.IsAllDayEvent);

			m_context.AddParty(entity, "organizer", appointment.Organizer);
			if (appointment.RequiredAttendees.Count > 0)
				m_context.AddPartyList(entity, "requiredattendees", appointment.RequiredAttendees);
			if (appointment.OptionalAttendees.Count > 0)
				m_context.AddPartyList(entity, "optionalattendees", appointment.OptionalAttendees);

			// Cancelled 4, past (when so configured) completed 3, tentative 2, busy 5, out of office 6, else 1.
			int statusCode = 1;
			// The first matching branch wins: a cancelled appointment that already ended gets 4,
			// not 3, and a past busy one gets 3 rather than 5 when MarkPastAppointmentAsCompleted
			// is set.
			if (appointment.IsCancelled)
				statusCode = 4;
			else if (appointment.End.ToUniversalTime() < DateTime.UtcNow && m_context.MarkPastAppointmentAsCompleted)
				statusCode = 3;
			else if (appointment.LegacyFreeBusyStatus == LegacyFreeBusyStatus.Tentative)
				statusCode = 2;
			else if (appointment.LegacyFreeBusyStatus == LegacyFreeBusyStatus.Busy)
				statusCode = 5;
			else if (appointment.LegacyFreeBusyStatus == LegacyFreeBusyStatus.OOF)
				statusCode = 6;
			// External records keep their existing status code, while the other fields above are
			// still overwritten.
			if (!entity.IsExternal)
				entity.TrySetValue("statuscode", statusCode);

			entity.TrySetValue("modifiedon", DateTime.UtcNow);
			entity.TrySetValue("renvaren_externalid", appointment.Id.UniqueId);
		}
	}
}
