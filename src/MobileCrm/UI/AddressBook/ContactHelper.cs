/*
 * Converts contacts between CRM entities and address-book records, and parses vCard and MECARD
 * text into such records. Reading an entity into a record (InitializeExternalFromContact) and
 * writing a record back (InitializeContactFromExternal) each branch on the Salesforce connection
 * setting, which selects a different set of field names. On the write path, phone, email and fax
 * values are spread over the entity's fields in the order GetFields produces. Every write goes
 * through TrySetProperty, which skips fields absent from metadata and trims strings to their
 * maximum length. ImportFromText chains ParseText into the write path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using MobileCrm.Data;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.UI.AddressBook
{
	public static class ContactHelper
	{
		#region Public Static Properties
		/// <summary>
		/// Returns null when the personal-contacts setting is off, so callers must handle a null
		/// result.
		/// </summary>
		public static IAddressBookService GetService()
		{
			if (Configuration.Instance.Settings.ShowPersonalContacts)
				return Platform.GetService<IAddressBookService>();

			return null;
		}

		private static readonly string[] XrmContactEntities =
			{
				"systemuser", "contact", "lead", "account", "queue"
			};

		private static readonly string[] SalesforceContactEntities =
			{
				"sf_user", "sf_contact", "sf_lead", "sf_account"
			};

		/// <summary>
		/// Returns the Salesforce list when the configuration reports a Salesforce connection,
		/// otherwise the XRM list; the setting is re-read on each access.
		/// </summary>
		public static string[] ContactEntities
		{
			get
			{
				if (IsConnectedToSalesforce)
					return SalesforceContactEntities;

				return XrmContactEntities;
			}
		}

		private static bool IsConnectedToSalesforce
		{
			get
			{
				return Configuration.Instance.Settings.IsConnectedToSalesforce;
			}
		}
		#endregion

		#region Private Static Properties
		/// <summary>
		/// Candidate field names grouped by channel. GetFields picks a range of this array through
		/// StartAndCount, so the order of entries matters and inserting a name shifts every range.
		/// </summary>
		private static readonly string[] BuiltInFields =
			{
				"email", "emailaddress1", "emailaddress2", "emailaddress3", "mobilephone", "telephone1", "telephone2", "telephone3", "phone", "fax"
			};
		/// <summary>
		/// Pairs are read as [start, end) into BuiltInFields, one pair per GetFields index. Email
		/// 0..4 gives email and emailaddress1-3; phone 4..9 gives mobilephone, telephone1-3 and
		/// phone; card 5..9 is the same without mobilephone; fax 9..10 gives only fax.
		/// </summary>
		private static readonly int[] StartAndCount =
			{
				0, 4, 4, 9, 5, 9, 9, 10
			};
		private static char[] SemiColon = { ';' };
		private static char[] Colon = { ':' };
		private static char[] Comma = { ',' };
		#endregion

		#region Public Static Methods
		/// <summary>
		/// Builds the ordered list of fields that can hold a value of the given channel. Matching
		/// built-in names that exist in metadata come first, then, for email and phone-style
		/// channels, any other property with the same display format, without duplicates.
		/// </summary>
		public static List<string> GetFields(MobileCrm.Data.MetaEntity meta, AddressBookRecordPropertyType kind)
		{
			List<string> list = new List<string>();
			int index;
			CrmDisplayFormat format;

			// Only the channel bits are compared, so Work, Home or Mobile flags are ignored. A
			// kind with no channel bit, or with two, falls to default and yields an empty list.
			switch (kind & (AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.OnCard | AddressBookRecordPropertyType.OnFax))
			{
				case AddressBookRecordPropertyType.OnEmail:
					index = 0;
					format = CrmDisplayFormat.Email;
					break;

				case AddressBookRecordPropertyType.OnPhone:
					index = 1;
					format = CrmDisplayFormat.Phone;
					break;

				// Card uses the phone format too, so its list differs from the phone list only by
				// lacking mobilephone among the built-ins.
				case AddressBookRecordPropertyType.OnCard:
					index = 2;
					format = CrmDisplayFormat.Phone;
					break;

				// Fax has format None, which skips the metadata scan below, so fax values can land
				// only in the built-in fax field.
				case AddressBookRecordPropertyType.OnFax:
					index = 3;
					format = CrmDisplayFormat.None;
					break;

				default:
					return list;
			}
			int start = StartAndCount[index * 2];
			int end = StartAndCount[index * 2 + 1];

			for (int i = start; i < end; i++)
			{
				string name = BuiltInFields[i];
				// Built-in names missing from this entity's metadata are dropped, keeping array
				// order for the rest.
				if (meta[name] != null)
					list.Add(name);
			}

			if (format != CrmDisplayFormat.None)
			{
				// Extra fields follow the built-ins in metadata order; the Contains check keeps a
				// built-in that also has the matching format from appearing twice.
				foreach (MobileCrm.Data.MetaProperty p in meta.Properties)
				{
					if (p.Format == format && !list.Contains(p.Name))
						list.Add(p.Name);
				}
			}

			return list;
		}

		/// <summary>
		/// Copies name, job, birthday, organization, web address, phone, email, fax and at most one
		/// postal address from a CRM entity into a new record with an empty identifier; missing or
		/// empty values are not set.
		/// </summary>
		public static AddressBookRecord InitializeExternalFromContact(DynamicEntity contact)
		{
			AddressBookRecord person = new AddressBookRecord(string.Empty);
			if (IsConnectedToSalesforce)
			{
				person.FirstName = contact.TryGetValue<string>("firstname");
				person.LastName = contact.TryGetValue<string>("lastname");
				person.JobTitle = contact.TryGetValue<string>("title");
				person.Prefix = contact.TryGetValue<string>("salutation");
				person.BirthDay = contact.TryGetValue<DateTime?>("birthdate");
				person.Organization = contact.TryGetValue<string>("company");
				person.Url = contact.TryGetValue<string>("website");

				// Salesforce supplies one email, one phone and one fax field, each tagged Work;
				// mobilephone is tagged Mobile.
				TrySetContactProperty(person, contact, "email", AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.Work);
				TrySetContactProperty(person, contact, "mobilephone", AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Mobile);
				TrySetContactProperty(person, contact, "phone", AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Work);
				TrySetContactProperty(person, contact, "fax", AddressBookRecordPropertyType.OnFax | AddressBookRecordPropertyType.Work);

				// Address fields are read with an entity-dependent prefix, for example billingcity
				// on sf_account or mailingcity on sf_contact.
				var prefix = GetSalesforceAddressPrefix(contact);

				var city = contact.TryGetValue<string>(prefix + "city");
				var country = contact.TryGetValue<string>(prefix + "country");
				var line = contact.TryGetValue<string>(prefix + "street");
				var zip = contact.TryGetValue<string>(prefix + "postalcode");
				var state = contact.TryGetValue<string>(prefix + "state");

				// An address is attached only if at least one of the five parts has text; the
				// record then holds exactly one address, and PostOfficeBox, RoomNumber and Kind
				// are not assigned here.
				if (!string.IsNullOrEmpty(city) || !string.IsNullOrEmpty(country) || !string.IsNullOrEmpty(line) || !string.IsNullOrEmpty(zip) || !string.IsNullOrEmpty(state))
				{
					CivicAddress addr = new CivicAddress();
					addr.AddressLine = line;
					addr.City = city;
					addr.Country = country;
					addr.PostalCode = zip;
					addr.StateOrProvince = state;
					person.Addresses = new CivicAddress[] { addr };
				}
			}
			else
			{

				person.FirstName = contact.TryGetValue<string>("firstname");
				person.MiddleName = contact.TryGetValue<string>("middlename");
				person.LastName = contact.TryGetValue<string>("lastname");
				person.JobTitle = contact.TryGetValue<string>("jobtitle");
				person.Prefix = contact.TryGetValue<string>("salutation");
				person.Suffix = contact.TryGetValue<string>("suffix");
				person.NickName = contact.TryGetValue<string>("nickname");
				person.BirthDay = contact.TryGetValue<DateTime?>("birthdate");
				person.Organization = contact.TryGetValue<string>("companyname");
				person.Url = contact.TryGetValue<string>("websiteurl");

				TrySetContactProperty(person, contact, "emailaddress1", AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.Work);
				// emailaddress2 is tagged None instead of Work; emailaddress3, telephone2 and
				// telephone3 are not copied.
				TrySetContactProperty(person, contact, "emailaddress2", AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.None);
				TrySetContactProperty(person, contact, "mobilephone", AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Mobile);
				TrySetContactProperty(person, contact, "telephone1", AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Work);
				TrySetContactProperty(person, contact, "fax", AddressBookRecordPropertyType.OnFax | AddressBookRecordPropertyType.Work);

				// The XRM branch always reads the address1_ fields, whatever the entity type.
				var city = contact.TryGetValue<string>("address1_city");
				var country = contact.TryGetValue<string>("address1_country");
				var line = contact.TryGetValue<string>("address1_line1");
				var zip = contact.TryGetValue<string>("address1_postalcode");
				var state = contact.TryGetValue<string>("address1_stateorprovince");

				if (!string.IsNullOrEmpty(city) || !string.IsNullOrEmpty(country) || !string.IsNullOrEmpty(line) || !string.IsNullOrEmpty(zip) || !string.IsNullOrEmpty(state))
				{
					CivicAddress addr = new CivicAddress();
					addr.AddressLine = line;
					addr.City = city;
					addr.Country = country;
					addr.PostalCode = zip;
					addr.StateOrProvince = state;
					person.Addresses = new CivicAddress[] { addr };
				}
			}

			return person;
		}

		/// <summary>
		/// sf_account maps to billing and sf_contact to mailing. Any other entity gets an empty
		/// prefix, so unprefixed names such as city are used.
		/// </summary>
		private static string GetSalesforceAddressPrefix(DynamicEntity contact)
		{
			switch (contact.EntityName)
			{
				case "sf_account":
					return "billing";

				case "sf_contact":
					return "mailing";
			}

			return string.Empty;
		}

		/// <summary>
		/// Adds a record property only when the entity has the field, its value is not null and its
		/// text form is non-empty; non-string values are added through ToString.
		/// </summary>
		static void TrySetContactProperty(AddressBookRecord person, DynamicEntity entity, string propertyName, AddressBookRecordPropertyType propType)
		{
			object value;
			if (entity.TryGetValue(propertyName, out value))
			{
				if (value != null)
				{
					string text = value.ToString();
					if (!string.IsNullOrEmpty(text))
						person.AddProperty(propType, text);
				}
			}
		}

		/// <summary>
		/// Writes a record into an existing entity: scalar fields first, then the primary name and
		/// one address. Phone, email, card and fax values are then spread over free fields. The
		/// property loop never overwrites a field that already holds text.
		/// </summary>
		public static void InitializeContactFromExternal(DynamicEntity contact, AddressBookRecord rec)
		{
			if (IsConnectedToSalesforce)
			{
				string fname = rec.FirstName;
				string lname = rec.LastName;

				// A record with only a first name is stored with that name as the last name. For
				// example, FirstName Ann with an empty LastName becomes lastname Ann and firstname
				// null.
				if (string.IsNullOrEmpty(rec.LastName) && !string.IsNullOrEmpty(rec.FirstName))
				{
					lname = rec.FirstName;
					fname = null;
				}

				TrySetProperty(contact, "firstname", fname);
				TrySetProperty(contact, "lastname", lname);
				TrySetProperty(contact, "title", rec.JobTitle);
				TrySetProperty(contact, "salutation", rec.Prefix);
				TrySetProperty(contact, "birthdate", rec.BirthDay);
				TrySetProperty(contact, "company", rec.Organization);
				TrySetProperty(contact, "website", rec.Url);

				// Geo is written only as an exact latitude/longitude pair, using the same prefix
				// as reading, e.g. mailinglatitude on sf_contact.
				double[] geo = rec.Geo;
				if (geo != null && geo.Length == 2)
				{
					var prefix = GetSalesforceAddressPrefix(contact);
					TrySetProperty(contact, prefix + "latitude", geo[0]);
					TrySetProperty(contact, prefix + "longitude", geo[1]);
				}

				// The primary name is composed from last, first and middle name. A Salesforce
				// account whose metadata lacks firstname takes the organization instead, when one
				// is given.
				string name = Metadata.MakeFullName(lname, fname, rec.MiddleName);
				if (!string.IsNullOrEmpty(rec.Organization) && contact.EntityName == "sf_account" && contact.Meta.FindProperty("firstname") == null)
					name = rec.Organization;

				// The primary field name comes from metadata; if that field is not defined,
				// TrySetProperty returns false without writing.
				TrySetProperty(contact, contact.Meta.PrimaryFieldName, name);

			}
			else
			{
				TrySetProperty(contact, "firstname", rec.FirstName);
				TrySetProperty(contact, "lastname", rec.LastName);
				TrySetProperty(contact, "middlename", rec.MiddleName);
				TrySetProperty(contact, "jobtitle", rec.JobTitle);
				TrySetProperty(contact, "salutation", rec.Prefix);
				TrySetProperty(contact, "suffix", rec.Suffix);
				TrySetProperty(contact, "nickname", rec.NickName);
				TrySetProperty(contact, "birthdate", rec.BirthDay);
				TrySetProperty(contact, "companyname", rec.Organization);
				TrySetProperty(contact, "websiteurl", rec.Url);

				double[] geo = rec.Geo;
				if (geo != null && geo.Length == 2)
				{
					TrySetProperty(contact, "address1_latitude", geo[0]);
					TrySetProperty(contact, "address1_longitude", geo[1]);
				}

				string name = Metadata.MakeFullName(rec.LastName, rec.FirstName, rec.MiddleName);
				// On the XRM side only the account entity uses the organization as its primary
				// name.
				if (contact.EntityName == "account" && !string.IsNullOrEmpty(rec.Organization))
					name = rec.Organization;

				TrySetProperty(contact, contact.Meta.PrimaryFieldName, name);
			}

			if (rec.Addresses != null && rec.Addresses.Length > 0)
			{
				// in contacts only one address is used, prioritize working address
				CivicAddress civicAddress = rec.Addresses.FirstOrDefault(add => add.Kind == (AddressBookRecordPropertyType.OnMap | AddressBookRecordPropertyType.Work)) ?? rec.Addresses[0];
				// Fields are passed in a fixed order: street line, room number, city, postal code,
				// state, country and an empty last entry. PostOfficeBox is not passed.
				contact.UpdateAddressFields(new string[] { civicAddress.AddressLine, civicAddress.RoomNumber, civicAddress.City, civicAddress.PostalCode, civicAddress.StateOrProvince, civicAddress.Country, "" });
			}

			// Sorting by numeric key fixes the order in which fields are claimed. Lower enum
			// values take the first free slot in a list, and later values of the same channel fall
			// to the next one.
			var list = rec.PropertyList.ToList();
			list.Sort((a, b) => (int)a.Key - (int)b.Key);

			var meta = contact.Meta;
			var emailProps = GetFields(meta, AddressBookRecordPropertyType.OnEmail);
			var faxProps = GetFields(meta, AddressBookRecordPropertyType.OnFax);
			// Card and phone lists share telephone1-3 and phone, so whichever channel sorts first
			// fills those shared fields before the other.
			var cardProps = GetFields(meta, AddressBookRecordPropertyType.OnCard);
			var phoneProps = GetFields(meta, AddressBookRecordPropertyType.OnPhone);

			foreach (var item in list)
			{
				// As in GetFields, only channel bits choose the target list; keys with no single
				// channel bit are skipped by the default branch.
				AddressBookRecordPropertyType kind = item.Key & (AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.OnCard | AddressBookRecordPropertyType.OnFax);
				List<string> props = null;
				switch (kind)
				{
					case AddressBookRecordPropertyType.OnEmail:
						props = emailProps;
						break;
					case AddressBookRecordPropertyType.OnFax:
						props = faxProps;
						break;
					case AddressBookRecordPropertyType.OnCard:
						props = cardProps;
						break;
					case AddressBookRecordPropertyType.OnPhone:
						props = phoneProps;
						break;
					default:
						continue;
				}
				string val = item.Value;
				// The value goes into the first field that is still empty and accepts the write;
				// once every field in the list holds text, further values of that channel are
				// dropped. For example, with emailaddress1 already filled, a second email goes to
				// emailaddress2.
				foreach (string pname in props)
				{
					var propVal = contact.TryGetValue<string>(pname);
					if (string.IsNullOrEmpty(propVal))
						if (TrySetProperty(contact, pname, val))
							break;
				}
			}
		}

		/// <summary>
		/// Returns false if the field is undefined in metadata, otherwise the result of
		/// TrySetValue. A string longer than the field's Maximum is cut to it; for example, 120
		/// characters against Maximum 100 keeps the first 100. Other value types pass through
		/// untouched.
		/// </summary>
		static bool TrySetProperty(DynamicEntity contact, string propertyName, object propertyValue)
		{
			var prop = contact.Meta[propertyName];
			if (prop != null)
			{
				if (prop.Maximum.HasValue)
				{
					var max = (int)prop.Maximum.Value;
					var s = propertyValue as string;
					if (!string.IsNullOrEmpty(s) && s.Length > max)
						propertyValue = s.Substring(0, max);
				}

				return contact.TrySetValue(propertyName, propertyValue);
			}
				
			return false;
		}
		/// <summary>
		/// Returns false and leaves the entity unchanged when the text is neither vCard nor MECARD.
		/// </summary>
		public static bool ImportFromText(DynamicEntity entity, string text)
		{
			AddressBookRecord rec = ParseText(text);
			if (rec != null)
			{
				InitializeContactFromExternal(entity, rec);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Chooses the parser by a case-insensitive prefix; null or empty text and any other prefix
		/// give null. Text that starts with MECARD but lacks the following colon still yields a
		/// record, which stays empty.
		/// </summary>
		public static AddressBookRecord ParseText(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				AddressBookRecord record = new AddressBookRecord(string.Empty);

				if (text.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
				{
					ParseVCard(record, text);
				}
				else if (text.StartsWith("MECARD", StringComparison.OrdinalIgnoreCase))
				{
					ParseMeCard(record, text);
				}
				else
					return null;

				return record;
			}
			return null;
		}

		public static void ParseVCard(AddressBookRecord record, string vcard)
		{
			using (var reader = new StringReader(vcard))
				ParseVCard(record, reader);
		}

		/// <summary>
		/// Matches a property name only when it is followed by ':' or ';', ignoring case. So N
		/// matches N:Doe;Ann but not NOTE:x or NICKNAME:x.
		/// </summary>
		private static bool VCardLineStartsWith(string line, string pattern)
		{
			if (string.IsNullOrEmpty(line)
				|| string.IsNullOrEmpty(pattern))
			{
				return false;
			}

			if (line.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
				&& line.Length > pattern.Length)
			{
				var end = line[pattern.Length];
				return end == ':' || end == ';'; // Sample: "NOTE:Text" or "NOTE;TYPE=WORK:Text"
			}

			return false;
		}

		static void ParseVCard(AddressBookRecord record, TextReader reader)
		{
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (line.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
					continue;
				if (line.StartsWith("END:VCARD", StringComparison.OrdinalIgnoreCase))
					break;
				if (line.StartsWith("VERSION:", StringComparison.OrdinalIgnoreCase))
					continue;
				 
				// The line is split at its first colon only, so the value may contain colons.
				// TEL;TYPE=WORK:+123 gives the name TEL;TYPE=WORK and the value +123; lines
				// without a colon are ignored.
				var v = line.Split(Colon, 2);
				if (v.Length >= 2)
				{
					var varName = v[0];
					var value = v[1];

					if (VCardLineStartsWith(line, "N"))
					{
						SetupVCardName(record, value, SemiColon);
					}
					else if (VCardLineStartsWith(line, "TITLE"))
					{
						record.JobTitle = value;
					}
					else if (VCardLineStartsWith(line, "ORG"))
					{
						if (!string.IsNullOrEmpty(value))
						{
							// Organization units separated by semicolons become spaces, e.g.
							// Acme;Sales gives Acme Sales.
							value = value.Replace(';', ' ').Trim();
							record.Organization = value;
						}
					}
					else if (VCardLineStartsWith(line, "TEL"))
					{
						if (!string.IsNullOrEmpty(value))
						{
							var kind = AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.None;

							// Later checks win. HOME is tested independently of WORK, and CELL and
							// FAX are tested only when HOME is absent. So TYPE=WORK,CELL becomes
							// Mobile and TYPE=WORK,FAX becomes a fax with None.
							if (varName.IndexOf("WORK", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Work;
							if (varName.IndexOf("HOME", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Home;
							else if (varName.IndexOf("CELL", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Mobile;
							else if (varName.IndexOf("FAX", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnFax | AddressBookRecordPropertyType.None;


							record.AddProperty(kind, value);
						}
					}
					else if (varName.IndexOf("EMAIL", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						// Email is matched anywhere in the name with parameters, not by
						// VCardLineStartsWith, so a prefixed name such as item1.EMAIL is also
						// taken; HOME wins over WORK when both appear.
						if (!string.IsNullOrEmpty(v[1]))
						{
							var kind = AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.None;

							if (varName.IndexOf("WORK", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.Work;
							if (varName.IndexOf("HOME", StringComparison.OrdinalIgnoreCase) >= 0)
								kind = AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.Home;


							record.AddProperty(kind, value);
						}
					}
					else if (VCardLineStartsWith(line, "ADR"))
					{
						SetupVCardAddress(record, value, SemiColon, varName);
					}
					else if (VCardLineStartsWith(line, "GEO"))
					{
						// GEO is read as latitude;longitude; if either number fails to parse, Geo
						// keeps its previous value.
						string[] latlon = value.Split(SemiColon);
						double lat, lon;
						if (latlon.Length >= 2 && NumberParser.DoubleTryParse(latlon[0], out lat) && NumberParser.DoubleTryParse(latlon[1], out lon))
							record.Geo = new double[] { lat, lon };
					}
					else if (VCardLineStartsWith(line, "URL"))
					{
						record.Url = value;
					}
					else if (VCardLineStartsWith(line, "NICKNAME"))
					{
						// Only the first entry of a comma-separated nickname list is kept.
						record.NickName = value.Split(Comma).FirstOrDefault();
					}
					else if (VCardLineStartsWith(line, "BDAY"))
					{
						try
						{
							// The yyyy-MM-dd form is tried first, then a general invariant-culture
							// parse; if both fail, the birthday keeps its previous value.
							record.BirthDay = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
						} 
						catch
						{
							try
							{
								record.BirthDay = DateTime.Parse(value, CultureInfo.InvariantCulture);
							}
							catch
							{
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Splits into at most five parts in vCard N order: family, given, additional, prefix,
		/// suffix. Missing parts become null, and the fifth part keeps any extra separators. MECARD
		/// passes a comma, so Doe,Ann sets LastName Doe and FirstName Ann.
		/// </summary>
		private static void SetupVCardName(AddressBookRecord record, string fieldValue, char[] separator)
		{
			String[] parts = fieldValue.Split(separator, 5);

			record.LastName = parts.ElementAtOrDefault(0);
			record.FirstName = parts.ElementAtOrDefault(1);
			record.MiddleName = parts.ElementAtOrDefault(2);
			record.Prefix = parts.ElementAtOrDefault(3);
			record.Suffix = parts.ElementAtOrDefault(4);
		}

		/// <summary>
		/// Appends one address per call, growing the array by one, with parts in vCard ADR order:
		/// post office box, extended address, street, city, region, postal code, country. Kind
		/// comes from WORK or HOME in the name, WORK first; without either, or when called from
		/// MECARD, it is not assigned.
		/// </summary>
		private static void SetupVCardAddress(AddressBookRecord record, string fieldValue, char[] separator, string xtype = null)
		{
			CivicAddress ca = new CivicAddress();
			String[] parts = fieldValue.Split(separator, 7);

			ca.PostOfficeBox = TryGetValue(parts, 0);
			ca.RoomNumber = TryGetValue(parts, 1);
			ca.AddressLine = TryGetValue(parts, 2);
			ca.City = TryGetValue(parts, 3);
			ca.StateOrProvince = TryGetValue(parts, 4);
			ca.PostalCode = TryGetValue(parts, 5);
			ca.Country = TryGetValue(parts, 6);

			if (!string.IsNullOrEmpty(xtype))
			{
				if (xtype.IndexOf("WORK", StringComparison.OrdinalIgnoreCase) >= 0)
					ca.Kind = AddressBookRecordPropertyType.OnMap | AddressBookRecordPropertyType.Work;
				else if (xtype.IndexOf("HOME", StringComparison.OrdinalIgnoreCase) >= 0)
					ca.Kind = AddressBookRecordPropertyType.OnMap | AddressBookRecordPropertyType.Home;
			}

			var adrs = record.Addresses;
			int n = adrs != null ? adrs.Length : 0;
			Array.Resize(ref adrs, n + 1);
			adrs[n] = ca;

			record.Addresses = adrs;
		}

		/// <summary>
		/// Returns null for a missing index and turns each literal backslash-n into a real line
		/// break.
		/// </summary>
		private static string TryGetValue(string[] parts, int index)
		{
			var part = parts.ElementAtOrDefault(index);
			if (!string.IsNullOrEmpty(part))
				part = part.Replace("\\n", "\n");
			return part;
		}

		/// <summary>
		/// Fields are split on every semicolon and each is read as NAME:value. Telephone and email
		/// values are always tagged Work, and address parts are separated by commas.
		/// </summary>
		private static void ParseMeCard(AddressBookRecord record, string mecard)
		{
			if (!mecard.StartsWith("MECARD:", StringComparison.OrdinalIgnoreCase))
				return;

			var splitted = mecard.Substring("MECARD:".Length).Split(SemiColon);
			foreach (var field in splitted)
			{
				var v = field.Split(Colon, 2);
				if (v.Length >= 2)
				{
					var varName = v[0];
					var value = v[1];

					if (varName.Equals("N", StringComparison.OrdinalIgnoreCase)) // name can be upper case or lower case
					{
						SetupVCardName(record, value, Comma);
					}
					else if (varName.StartsWith("TEL", StringComparison.OrdinalIgnoreCase))
						record.AddProperty(AddressBookRecordPropertyType.OnPhone | AddressBookRecordPropertyType.Work, value);
					else if (varName.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase))
						record.AddProperty(AddressBookRecordPropertyType.OnEmail | AddressBookRecordPropertyType.Work, value);
					else if (varName.StartsWith("ADR", StringComparison.OrdinalIgnoreCase))
						SetupVCardAddress(record, value, Comma);
				}
			}
		}
		#endregion
	}
}
