using System.Collections.Generic;

namespace Renvaren.UI
{
    /// <summary>
    /// What a document view currently shows. ImageWidth and ImageHeight are 0 when the content is
    /// not an image; Exif is null unless the platform read metadata such as GPS from the image.
    /// </summary>
    public class DocumentInfo
    {
        [JsonProperty]
        public DocumentKind DocumentKind { get; set; }
        [JsonProperty]
        public int FileSize { get; set; }
        [JsonProperty]
        public int ImageWidth { get; set; }
        [JsonProperty]
        public int ImageHeight { get; set; }
        [JsonProperty]
        public Dictionary<string, object> Exif { get; set; }
    }
}
