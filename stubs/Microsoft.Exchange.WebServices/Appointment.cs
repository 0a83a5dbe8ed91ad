// Stands in for the Appointment item and its schema of the Exchange Web Services Managed API, which no registry
// serves: a property bag filled by ExchangeService (whose server calls throw in this stand-in).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
	public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }

	public class Appointment : Item
	{
		public Appointment(ExchangeService service) : base(service)
		{
			// Both attendee lists start empty and only this constructor sets them; the EWS Managed
			// API types them as AttendeeCollection.
			RequiredAttendees = new EmailAddressCollection();
			OptionalAttendees = new EmailAddressCollection();
		}

		/// <summary>
		/// Read-only here, whereas in the EWS Managed API Start, End, Location and IsAllDayEvent
		/// also have setters.
		/// </summary>
		public DateTime Start { get { return Get<DateTime>(AppointmentSchema.Start); } }
		public DateTime End { get { return Get<DateTime>(AppointmentSchema.End); } }
		public string Location { get { return Get<string>(AppointmentSchema.Location); } }
		public bool IsAllDayEvent { get { return Get<bool>(AppointmentSchema.IsAllDayEvent); } }
		public bool IsCancelled { get { return Get<bool>(AppointmentSchema.IsCancelled); } }
		public LegacyFreeBusyStatus LegacyFreeBusyStatus { get { return Get<LegacyFreeBusyStatus>(AppointmentSchema.LegacyFreeBusyStatus); } }
		public EmailAddress Organizer { get { return Get<EmailAddress>(AppointmentSchema.Organizer); } }
		public EmailAddressCollection RequiredAttendees { get; private set; }
		public EmailAddressCollection OptionalAttendees { get; private set; }
	}

	public static class AppointmentSchema
	{
		public static readonly PropertyDefinition Start = new PropertyDefinition("calendar:Start");
		public static readonly PropertyDefinition End = new PropertyDefinition("calendar:End");
		public static readonly PropertyDefinition Location = new PropertyDefinition("calendar:Location");
		public static readonly PropertyDefinition IsAllDayEvent = new PropertyDefinition("calendar:IsAllDayEvent");
		public static readonly PropertyDefinition IsCancelled = new PropertyDefinition("calendar:IsCancelled");
		public static readonly PropertyDefinition LegacyFreeBusyStatus = new PropertyDefinition("calendar:LegacyFreeBusyStatus");
		public static readonly PropertyDefinition Organizer = new PropertyDefinition("calendar:Organizer");
		public static readonly PropertyDefinition RequiredAttendees = new PropertyDefinition("calendar:RequiredAttendees");
		public static readonly PropertyDefinition OptionalAttendees = new PropertyDefinition("calendar:OptionalAttendees");
	}
}
