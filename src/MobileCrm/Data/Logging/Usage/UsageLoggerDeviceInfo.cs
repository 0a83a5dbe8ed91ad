using System.Runtime.CompilerServices;

namespace MobileCrm.Data.Logging.Usage
{
    /// <summary>
    /// Describes a device primarily based on its
    /// operating system flavour, model and version
    /// </summary>
    public class UsageLoggerDeviceInfo
    {
        /// <summary>
        /// OS version such as 11.0.2, 8.0.0, 19.10.1236,
        /// </summary>
        public string OsVersion { get; set; }

        /// <summary>
        /// Device model such as Huawei P9 Lite, Samsung GT-I9300, 
        /// iPhone18,5, CD-PLAYER, etc...
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Platform name, such as Windows / Android / iOS
        /// </summary>
        public string Platform { get; set; }
    }
}
