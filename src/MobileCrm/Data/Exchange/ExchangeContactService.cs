/*
 * Copies Exchange contacts into the CRM "renvaren_contact" entity as one step of an Exchange sync.
 * Sync builds a service carrying the contact property set and hands control to SyncInternal in the
 * base class. CopyFields fills a CRM entity from one contact. For multi-valued Exchange data
 * (emails, addresses, phones, faxes) it takes the first entry found, searching a fixed priority
 * order of keys held in static arrays.
 */
using Microsoft.Exchange.WebServices.Data;
using System;

namespace MobileCrm.Data.Exchange
{
	class ExchangeContactService : ExchangeServiceBase<Contact>
	{
		/// <summary>
		/// Private, so instances only come from Sync.
		/// </summary>
		private ExchangeContactService(ExchangeSyncContext context)
			: base(context, ContactProperties, 500, -1)
		{
			this.SyncTitle = "Exchange: Contacts";
			this.Meta = Metadata.Entities["renvaren_contact"];
			this.FolderClass = MobileCrm.Data.Exchange.FolderClass.Contact;
		}

		/// <summary>
		/// Each call builds a new service, so nothing carries over between sync runs.
		/// </summary>
		public static void Sync(ExchangeSyncContext context)
		{
			var service = new ExchangeContactService(context);
			service.SyncInternal();
		}

		/// <summary>
		/// Handed to the base class as the properties to load. The email, address and phone
		/// collections read in CopyFields draw on the entries listed here.
		/// </summary>
		private static readonly PropertySet ContactProperties = new PropertySet()
		{
			ContactSchema.Surname,
			ContactSchema.GivenName,
			ContactSchema.DisplayName,
			ContactSchema.JobTitle,
			ContactSchema.EmailAddress1,
			ContactSchema.CompanyName,
			ContactSchema.BusinessAddressCity,
			ContactSchema.BusinessAddressCountryOrRegion,
			ContactSchema.BusinessAddressPostalCode,
			ContactSchema.BusinessAddressState,
			ContactSchema.BusinessAddressStreet,
			ContactSchema.HomeAddressCity,
			ContactSchema.HomeAddressCountryOrRegion,
			ContactSchema.HomeAddressPostalCode,
			ContactSchema.HomeAddressState,
			ContactSchema.HomeAddressStreet,
			ContactSchema.OtherAddressCity,
			ContactSchema.OtherAddressCountryOrRegion,
			ContactSchema.OtherAddressPostalCode,
			ContactSchema.OtherAddressState,
			ContactSchema.OtherAddressStreet,
			ContactSchema.PrimaryPhone,
			ContactSchema.MobilePhone,
			ContactSchema.BusinessPhone,
			ContactSchema.HomePhone,
			ContactSchema.BusinessFax,
			ContactSchema.HomeFax,
			ContactSchema.OtherFax,
		};

		protected override void CopyFields(DynamicEntity entity, Contact contact)
		{
			entity.TrySetValue("firstname", contact.GivenName);
			entity.TrySetValue("lastname", contact.Surname);
			entity.TrySetValue("jobtitle", contact.JobTitle);
			entity.TrySetValue("companyname", contact.CompanyName);

			var emails = contact.EmailAddresses;
			var email = ExchangeContactService.GetEmail(emails);
			// A null email leaves the entity's email field untouched instead of clearing it.
			if (email != null) entity.TrySetValue("emailaddress1", email);

			// Takes the whole first address found, so city, street and the other parts never mix
			// values from different addresses.
			var address = ExchangeContactService.GetAddress(contact.PhysicalAddresses);
			if (address != null)
			{
				entity.TrySetValue("address1_city", address.City);
				entity.TrySetValue("address1_country", address.CountryOrRegion);
				entity.TrySetValue("address1_line1", address.Street);
				entity.TrySetValue("address1_postalcode", address.PostalCode);
				entity.TrySetValue("address1_stateorprovince", address.State);
			}

			string value;
			// The mobile number is mapped on its own here, because PhoneNumberKeys leaves it out.
			if (contact.PhoneNumbers.TryGetValue(PhoneNumberKey.MobilePhone, out value)) entity.TrySetValue("mobilephone", value);

			var phone = ExchangeContactService.GetPhone(contact.PhoneNumbers);
			if (phone != null) entity.TrySetValue("telephone1", phone);

			var fax = ExchangeContactService.GetFax(contact.PhoneNumbers);
			if (fax != null) entity.TrySetValue("fax", fax);

			// The name falls back from DisplayName to CompanyName to email. For example, an empty
			// display name with company "Acme" gives "Acme". If all three are empty, the email
			// value (possibly null) is written.
			var name = contact.DisplayName;
			if (String.IsNullOrEmpty(name)) name = contact.CompanyName;
			if (String.IsNullOrEmpty(name)) name = email;
			entity.TrySetValue("fullname", name);
			// Stores the Exchange item's UniqueId so the CRM record stays tied to its source
			// contact.
			entity.TrySetValue("renvaren_externalid", contact.Id.UniqueId);
		}

		/// <summary>
		/// The array order is the search priority used by GetEmail.
		/// </summary>
		private static readonly EmailAddressKey[] EmailAddressKeys = new[] 
		{ 
			EmailAddressKey.EmailAddress1,
			EmailAddressKey.EmailAddress2,
			EmailAddressKey.EmailAddress3,
		};

		/// <summary>
		/// Returns the Address of the first key present, or null when none is.
		/// </summary>
		private static string GetEmail(EmailAddressDictionary emails)
		{
			EmailAddress email;
			foreach (var key in EmailAddressKeys)
			{
				if (emails.TryGetValue(key, out email))
					return email.Address;
			}
			return null;
		}

		private static readonly PhysicalAddressKey[] PhysicalAddressKeys = new[] 
		{ 
			PhysicalAddressKey.Business,
			PhysicalAddressKey.Home,
			PhysicalAddressKey.Other,
		};

		/// <summary>
		/// Prefers a business address, then home, then other. Returns null if none exists.
		/// </summary>
		private static PhysicalAddressEntry GetAddress(PhysicalAddressDictionary addresses)
		{
			PhysicalAddressEntry address;
			foreach (var key in PhysicalAddressKeys)
			{
				if (addresses.TryGetValue(key, out address))
					return address;
			}
			return null;
		}

		private static readonly PhoneNumberKey[] PhoneNumberKeys = new[] 
		{ 
			PhoneNumberKey.PrimaryPhone,
			PhoneNumberKey.BusinessPhone,
			PhoneNumberKey.HomePhone,
		};

		/// <summary>
		/// Returns the first of primary, business or home phone that is present, or null.
		/// </summary>
		private static string GetPhone(PhoneNumberDictionary phones)
		{
			string value;
			foreach (var key in PhoneNumberKeys)
			{
				if (phones.TryGetValue(key, out value))
					return value;
			}
			return null;
		}

		private static readonly PhoneNumberKey[] FaxNumberKeys = new[] 
		{ 
			PhoneNumberKey.BusinessFax,
			PhoneNumberKey.HomeFax,
			PhoneNumberKey.OtherFax,
		};

		/// <summary>
		/// Uses its own key list, so fax numbers never end up in telephone1.
		/// </summary>
		private static string GetFax(PhoneNumberDictionary faxes)
		{
			string value;
			foreach (var key in FaxNumberKeys)
			{
				if (faxes.TryGetValue(key, out value))
					return value;
			}
			return null;
		}
	}
}
