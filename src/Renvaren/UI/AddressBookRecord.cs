using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    /// <summary>
    /// A contact from the device address book or parsed from a vCard/MeCard. Phones, emails and
    /// faxes are kept in PropertyList in the order added; several values may share a kind.
    /// </summary>
    public class AddressBookRecord
    {
        public AddressBookRecord(string recordId)
        {
            RecordId = recordId;
            PropertyList = new List<KeyValuePair<AddressBookRecordPropertyType, string>>();
        }

        public string RecordId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public string NickName { get; set; }
        public string JobTitle { get; set; }
        public string Organization { get; set; }
        public string Url { get; set; }
        public DateTime? BirthDay { get; set; }
        /// <summary>
        /// Latitude and longitude, in that order.
        /// </summary>
        public double[] Geo { get; set; }
        public CivicAddress[] Addresses { get; set; }

        public List<KeyValuePair<AddressBookRecordPropertyType, string>> PropertyList { get; private set; }

        public void AddProperty(AddressBookRecordPropertyType kind, string value)
        {
            PropertyList.Add(new KeyValuePair<AddressBookRecordPropertyType, string>(kind, value));
        }
    }
}
