// Stands in for the property definitions and schemas of the Exchange Web Services Managed API.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
	public abstract class PropertyDefinitionBase
	{
	}

	/// <summary>A named property of an Exchange item or folder (its EWS field URI).</summary>
	public class PropertyDefinition : PropertyDefinitionBase
	{
		/// <summary>
		/// Unlike the EWS Managed API, where PropertyDefinition is abstract and callers cannot
		/// construct one, this stub has a public constructor that takes any URI string.
		/// </summary>
		public PropertyDefinition(string uri) { Uri = uri; }
		public string Uri { get; private set; }
		public string Name { get { return Uri.Substring(Uri.IndexOf(':') + 1); } }
		public override string ToString() { return Uri; }
	}

	/// <summary>
	/// Unlike the EWS API's PropertySet, which is not a List and always carries a base property set
	/// (IdOnly when none is given), this stub is a plain list with no base set, so it holds only
	/// the properties added to it.
	/// </summary>
	public class PropertySet : List<PropertyDefinitionBase>
	{
		public PropertySet() { }
		public PropertySet(params PropertyDefinitionBase[] properties) : base(properties) { }
		public PropertySet(IEnumerable<PropertyDefinitionBase> properties) : base(properties) { }
		/// <summary>Largest body (in characters) the server returns; null: the whole body.</summary>
		public int? MaximumBodySize { get; set; }
	}

	public static class ItemSchema
	{
		public static readonly PropertyDefinition Subject = new PropertyDefinition("item:Subject");
		public static readonly PropertyDefinition Body = new PropertyDefinition("item:Body");
		public static readonly PropertyDefinition TextBody = new PropertyDefinition("item:TextBody");
		public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition("item:DateTimeCreated");
		public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("item:DateTimeSent");
		public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("item:DateTimeReceived");
		public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("item:HasAttachments");
		public static readonly PropertyDefinition Attachments = new PropertyDefinition("item:Attachments");
		public static readonly PropertyDefinition IconIndex = new PropertyDefinition("item:IconIndex");
		public static readonly PropertyDefinition IsFromMe = new PropertyDefinition("item:IsFromMe");
	}

	public static class EmailMessageSchema
	{
		public static readonly PropertyDefinition InternetMessageId = new PropertyDefinition("message:InternetMessageId");
		public static readonly PropertyDefinition IsRead = new PropertyDefinition("message:IsRead");
		public static readonly PropertyDefinition From = new PropertyDefinition("message:From");
		public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("message:ToRecipients");
		public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("message:CcRecipients");
		public static readonly PropertyDefinition BccRecipients = new PropertyDefinition("message:BccRecipients");
		public static readonly PropertyDefinition References = new PropertyDefinition("message:References");
	}

	public static class MeetingMessageSchema
	{
		public static readonly PropertyDefinition ICalUid = new PropertyDefinition("calendar:UID");
	}

	public static class MeetingResponseSchema
	{
		public static readonly PropertyDefinition Start = new PropertyDefinition("calendar:Start");
		public static readonly PropertyDefinition Location = new PropertyDefinition("calendar:Location");
	}

	public static class FolderSchema
	{
		public static readonly PropertyDefinition DisplayName = new PropertyDefinition("folder:DisplayName");
		public static readonly PropertyDefinition FolderClass = new PropertyDefinition("folder:FolderClass");
		public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("folder:ParentFolderId");
		public static readonly PropertyDefinition WellKnownFolderName = new PropertyDefinition("folder:DistinguishedFolderId");
	}

	public static class ContactSchema
	{
		public static readonly PropertyDefinition DisplayName = new PropertyDefinition("contacts:DisplayName");
		public static readonly PropertyDefinition GivenName = new PropertyDefinition("contacts:GivenName");
		public static readonly PropertyDefinition Surname = new PropertyDefinition("contacts:Surname");
		public static readonly PropertyDefinition JobTitle = new PropertyDefinition("contacts:JobTitle");
		public static readonly PropertyDefinition CompanyName = new PropertyDefinition("contacts:CompanyName");
		/// <summary>
		/// The EWS API models e-mail addresses and phone numbers as indexed properties with a
		/// separate key; this stub folds the key into the URI string instead.
		/// </summary>
		public static readonly PropertyDefinition EmailAddress1 = new PropertyDefinition("contacts:EmailAddress:EmailAddress1");
		public static readonly PropertyDefinition PrimaryPhone = new PropertyDefinition("contacts:PhoneNumber:PrimaryPhone");
		public static readonly PropertyDefinition MobilePhone = new PropertyDefinition("contacts:PhoneNumber:MobilePhone");
		public static readonly PropertyDefinition HomePhone = new PropertyDefinition("contacts:PhoneNumber:HomePhone");
		public static readonly PropertyDefinition HomeFax = new PropertyDefinition("contacts:PhoneNumber:HomeFax");
		public static readonly PropertyDefinition BusinessPhone = new PropertyDefinition("contacts:PhoneNumber:BusinessPhone");
		public static readonly PropertyDefinition BusinessFax = new PropertyDefinition("contacts:PhoneNumber:BusinessFax");
		public static readonly PropertyDefinition OtherFax = new PropertyDefinition("contacts:PhoneNumber:OtherFax");
		/// <summary>
		/// In this stub the business, home and other address fields share one URI per part, so
		/// their Uri and Name cannot tell them apart; in the EWS API each is an indexed property
		/// keyed by Business, Home or Other.
		/// </summary>
		public static readonly PropertyDefinition BusinessAddressStreet = new PropertyDefinition("contacts:PhysicalAddress:Street");
		public static readonly PropertyDefinition BusinessAddressCity = new PropertyDefinition("contacts:PhysicalAddress:City");
		public static readonly PropertyDefinition BusinessAddressState = new PropertyDefinition("contacts:PhysicalAddress:State");
		public static readonly PropertyDefinition BusinessAddressPostalCode = new PropertyDefinition("contacts:PhysicalAddress:PostalCode");
		public static readonly PropertyDefinition BusinessAddressCountryOrRegion = new PropertyDefinition("contacts:PhysicalAddress:CountryOrRegion");
		public static readonly PropertyDefinition HomeAddressStreet = new PropertyDefinition("contacts:PhysicalAddress:Street");
		public static readonly PropertyDefinition HomeAddressCity = new PropertyDefinition("contacts:PhysicalAddress:City");
		public static readonly PropertyDefinition HomeAddressState = new PropertyDefinition("contacts:PhysicalAddress:State");
		public static readonly PropertyDefinition HomeAddressPostalCode = new PropertyDefinition("contacts:PhysicalAddress:PostalCode");
		public static readonly PropertyDefinition HomeAddressCountryOrRegion = new PropertyDefinition("contacts:PhysicalAddress:CountryOrRegion");
		public static readonly PropertyDefinition OtherAddressStreet = new PropertyDefinition("contacts:PhysicalAddress:Street");
		public static readonly PropertyDefinition OtherAddressCity = new PropertyDefinition("contacts:PhysicalAddress:City");
		public static readonly PropertyDefinition OtherAddressState = new PropertyDefinition("contacts:PhysicalAddress:State");
		public static readonly PropertyDefinition OtherAddressPostalCode = new PropertyDefinition("contacts:PhysicalAddress:PostalCode");
		public static readonly PropertyDefinition OtherAddressCountryOrRegion = new PropertyDefinition("contacts:PhysicalAddress:CountryOrRegion");
	}

	public abstract class SearchFilter
	{
		public class IsGreaterThanOrEqualTo : SearchFilter
		{
			public IsGreaterThanOrEqualTo(PropertyDefinitionBase property, object value)
			{
				Property = property;
				Value = value;
			}

			public PropertyDefinitionBase Property { get; private set; }
			public object Value { get; private set; }
		}
	}
}
