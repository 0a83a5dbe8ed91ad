namespace MobileCrm.Data;

/// <summary>
/// The activity party's participation type options.
/// </summary>
public enum ParticipationTypeCode
{
	/// <summary>
	/// This is a negative sentinel. Invalid follows it implicitly and so gets 0.
	/// </summary>
	XrmUseFieldName = -1,
	/// <summary>
	/// Invalid author.
	/// </summary>
	Invalid,
	/// <summary>
	/// The activity was sent by the party through Microsoft Dynamics CRM.
	/// </summary>
	Sender = 1,
	/// <summary>
	/// The activity is addressed to the party.
	/// </summary>
	ToRecipient,
	/// <summary>
	/// The activity is copied to the party.
	/// </summary>
	CcRecipient,
	/// <summary>
	/// The activity is blind copied to the party.
	/// </summary>
	BccRecipient,
	/// <summary>
	/// The activity was sent to a required attendee.
	/// </summary>
	Requiredattendee,
	/// <summary>
	/// The activity was sent to an optional attendee.
	/// </summary>
	Optionalattendee = 6,
	/// <summary>
	/// The activity is scheduled for the party.
	/// </summary>
	Organizer,
	/// <summary>
	/// These continue implicitly from Organizer (7): Regarding 8, Owner 9, Resource 10, Customer
	/// 11, Partner 12.
	/// </summary>
	Regarding,
	Owner,
	Resource,
	Customer,
	Partner
}
