namespace Renvaren.UI
{
    /// <summary>
    /// An attachment handed to the platform mail composer as raw bytes; MimeType may be empty,
    /// leaving the composer to guess it from FileName.
    /// </summary>
    public class EmailAttachment
    {
        public EmailAttachment(byte[] data, string mimeType, string fileName)
        {
            Data = data;
            MimeType = mimeType;
            FileName = fileName;
        }

        public byte[] Data { get; private set; }
        public string MimeType { get; private set; }
        public string FileName { get; private set; }
    }
}
