/*
 * Reports device and operating system details for the IDeviceInfo interface. Name and Model read
 * from one EasClientDeviceInformation instance created along with the object. OSVersion unpacks
 * the packed device family version into dotted form, and UserAgent builds on OSVersion by adding
 * an architecture token. DeviceIdentifier is static, creates its own instance, and gives null if
 * reading the id throws.
 */
using System;
using Renvaren;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;
using System.Runtime.InteropServices;

namespace Renvaren.UI.WindowsRT
{
    class DeviceInfo : IDeviceInfo
    {
        public DeviceInfo()
        {
        }

        /// <summary>
        /// Any exception while reading the id is swallowed, so callers must handle a null
        /// identifier.
        /// </summary>
        public static string DeviceIdentifier
        {
            get
            {
                try
                {
                    Guid id = new EasClientDeviceInformation().Id;
                    return id.ToString();

                }
                catch(Exception) { }
                return null;
            }
        }

        public string Name
        {
            get
            {
                return _deviceInfo.FriendlyName;
            }
        }

        public string OSVersion
        {
            get
            {
                // DeviceFamilyVersion is a decimal string of a 64-bit value holding four 16-bit
                // fields. For example, 2814751014977536 splits into 10, 0, 19041 and 0, giving
                // "10.0.19041.0 (2814751014977536)". If parsing fails, the raw string is kept
                // unchanged.
                var deviceFamilyVersion = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
                if(ulong.TryParse(deviceFamilyVersion, out ulong v))
                {
                    var major = (v & 0xFFFF000000000000L) >> 48;
                    var minor = (v & 0x0000FFFF00000000L) >> 32;
                    var build = (v & 0x00000000FFFF0000L) >> 16;
                    var revision = v & 0x000000000000FFFFL;
                    deviceFamilyVersion = $"{major}.{minor}.{build}.{revision} ({deviceFamilyVersion})";
                }
                return $"Windows NT {deviceFamilyVersion} ({RuntimeInformation.ProcessArchitecture}, {RuntimeInformation.OSArchitecture})";
            }
        }

        public string Model
        {
            get
            {
                return _deviceInfo.SystemProductName;
            }
            
        }

        public string Platform
        {
            get
            {
                return "WINUI";
            }
        }

        public string UserAgent
        {
            get
            {
                string uaString;
                // x64 yields "Windows NT …; Win64; x64". Architectures not listed fall back to the
                // bare OSVersion text.
                switch (RuntimeInformation.OSArchitecture)
                {
                    case Architecture.X64:
                        uaString = $"{this.OSVersion}; Win64; x64";
                        break;
                    case Architecture.X86:
                        uaString = $"{this.OSVersion}; Win32; x86";
                        break;
                    case Architecture.Arm64:
                        uaString = $"{this.OSVersion}; ARM64";
                        break;
                    case Architecture.Arm:
                        uaString = $"{this.OSVersion}; ARM";
                        break;
                    default:
                        uaString = this.OSVersion;
                        break;
                }
                return uaString;
            }
        }

        public string BuildInfo { get => null; }

        private EasClientDeviceInformation _deviceInfo = new EasClientDeviceInformation();
    }
}
