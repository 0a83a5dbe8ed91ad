namespace Renvaren.UI
{
    /// <summary>
    /// One postal address of an address-book record; Kind tells a work address from a home one
    /// and stays default when the source did not say.
    /// </summary>
    public class CivicAddress
    {
        public AddressBookRecordPropertyType Kind { get; set; }
        public string PostOfficeBox { get; set; }
        public string RoomNumber { get; set; }
        public string AddressLine { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }
}
