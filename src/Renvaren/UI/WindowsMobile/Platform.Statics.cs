using System;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// The shared platform settings, reachable under this platform's Platform class so that its
    /// views read them without qualifying the shared class.
    /// </summary>
    public partial class Platform
    {
        public static IPlatform Instance => Renvaren.UI.Platform.Instance;

        public static bool IsRightToLeft => Renvaren.UI.Platform.IsRightToLeft;

        public static Func<string, string> GetLocalizedString => Renvaren.UI.Platform.GetLocalizedString;

        public static void ExceptionLogger(string message) => Renvaren.UI.Platform.ExceptionLogger?.Invoke(new Exception(message));

        public static MaximumImageSize MaxImageSize => Renvaren.UI.Platform.MaxImageSize;

        public static MaximumImageSize MaxUploadImageSize => Renvaren.UI.Platform.MaxUploadImageSize;

        public static Quality RecordQuality => Renvaren.UI.Platform.RecordQuality;

        /// <summary>
        /// Whether photos taken with the camera are also saved to the user's Pictures folder.
        /// </summary>
        public static bool SaveCapturedImagesToGallery { get; set; }

        /// <summary>
        /// Runs the application's image query for data; returns null when no query handler is set.
        /// The colorize value is not part of the shared handler's signature.
        /// </summary>
        public static object ExecuteImageQuery(object data, string query, int width, int height, int colorize)
        {
            var handler = Renvaren.UI.Platform.ExecuteImageQuery;
            return handler != null ? handler(data, query, width, height) : null;
        }
    }
}
