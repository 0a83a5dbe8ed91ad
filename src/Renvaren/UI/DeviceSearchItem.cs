namespace Renvaren.UI
{
    /// <summary>
    /// One record offered to the device-wide search index. ItemIdentifier is the id used to remove
    /// it again; the contact arrays stay null when the record has none.
    /// </summary>
    public class DeviceSearchItem
    {
        public string ItemIdentifier { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string[] Keywords { get; set; }
        public string[] EmailAddresses { get; set; }
        public string[] PhoneNumbers { get; set; }
        public bool SupportsPhoneCall { get; set; }
    }
}
