/*
 * Implements the Windows desktop back end of the shared platform interface. Initialize must run
 * first: it installs this instance and fills the shared image, color and style delegates with the
 * static helpers defined here. Image bytes are decoded, optionally colorized and scaled down by
 * LoadImageFromBytes, and are written back out by SaveImageToBytes. Execute takes an action plus a
 * string dictionary and hands off to shell launches or the MAPI mail dialog. GetService builds the
 * nested device, network and certificate helpers on request. Device facts come from WMI through
 * GetSystemInfo, and the results are cached in instance or static fields.
 */
using CefSharp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    using ClientCertificate = Renvaren.Controls.OutlookControls.ClientCertificate;

    public partial class Platform : IPlatform
    {
        /// <summary>
        /// User preference for the Chromium browser; the public ChromiumWebBrowser getter also
        /// requires ChromiumInstalled.
        /// </summary>
        private static bool _chromiumWebView = true;
        private string _CustomImagePath;
        private string _customFontPath;
        /// <summary>
        /// Null means the install check has not run yet; after the first read it holds the cached
        /// answer for the whole process.
        /// </summary>
        private static bool? _chromiumInstalled = null;
        private IAppStyle _appStyle;
        /// <summary>
        /// Each entry's key is handed back as the value, and its value as the display key, by
        /// InstalledPhoneApplications.
        /// </summary>
        private static Dictionary<string, string> SupportedPhoneAppUrlSchemes = new Dictionary<string, string>
        {
            { "Skype", "Skype" }
        };
        /// <summary>
        /// Computed once in Initialize, so changing the theme setting afterwards does not change
        /// Capabilities.
        /// </summary>
        private static DeviceCapability _capabilities;

        /// <summary>
        /// Must run before any code reads Renvaren.UI.Platform.Instance or the image delegates,
        /// because each of them is assigned only here.
        /// </summary>
        public static void Initialize(Assembly assembly)
        {
            Renvaren.UI.Platform.Instance = new Renvaren.UI.WindowsMobile.Platform();
            Renvaren.UI.Platform.ImageExistsCallback = ImageExists;
            Renvaren.UI.Platform.LoadImage = LoadImageFromBytes;
            Renvaren.UI.Platform.SaveImage = SaveImageToBytes;
            Renvaren.UI.Platform.DisposeImage = img => ((Bitmap)img).Dispose();
            Renvaren.UI.Platform.CreateAppStyleDelegate = CreateAppStyle;
            Renvaren.UI.Platform.CreateLivePreviewIndicator = clickHandler => AppForm.Instance.CreateLivePreviewIndicator(clickHandler);
            AppColor<Color>.GetColor = GetColorBrush;
            DetailViewItemStyle.Create = () => new DetailViewItemStyle<Color>();
            // DynamicStyleChange is added only when the theme registry value could be read (0 or
            // 1); a missing value or a failed read yields -1 and leaves it out.
            _capabilities = DeviceCapability.DoubleBuffering | DeviceCapability.SoftKeyWithClearText | (AppsUseLightTheme() >= 0 ? DeviceCapability.DynamicStyleChange : 0);
        }

        /// <summary>
        /// Decodes, applies EXIF rotation and optionally colorizes, then shrinks to fit
        /// width×height while keeping the aspect ratio. A zero dimension means "unconstrained", and
        /// images are never enlarged. The caller owns the returned Bitmap.
        /// </summary>
        private static object LoadImageFromBytes(byte[] bytes, int width, int height, int colorize)
        {
            Bitmap img = null;
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    img = new Bitmap(stream);
                    img.ApplyExifRotation();

                    if (colorize != 0)
                    {
                        // Building the Bitmap consumed the stream, so it is rewound before the PNG
                        // chunk scan reads it from the start.
                        stream.Position = 0;
                        if (PngChunkReader.HasColorizationChunk(stream))
                        {
                            using (Bitmap _tmp = img)
                            {
                                // Cleared before colorizing so that if ColorizeBitmap throws, the
                                // finally block does not dispose the bitmap the using block
                                // already disposes.
                                img = null;
                                img = ImageFactory.ColorizeBitmap(_tmp, colorize);
                            }
                        }
                    }
                }

                int imgWidth = img.Width;
                int imgHeight = img.Height;
                // Returned as is when no size is requested, or when the image already fits, e.g. a
                // 300×200 image with a 400×400 request.
                if ((width == 0 && height == 0) || (width >= imgWidth && height >= imgHeight))
                {
                    Bitmap result = img;
                    // Nulling img transfers ownership to the caller and keeps the finally block
                    // from disposing the returned bitmap.
                    img = null;
                    return result;
                }

                // Picks the limiting side with integer math. For an 800×600 image and a 400×400
                // box, 800*400 > 600*400, so height becomes 600*400/800 = 300 and the result is
                // 400×300. A 0×150 request takes the else branch and gives width 800*150/600 =
                // 200.
                if (width != 0 && (height == 0 || imgWidth * height > imgHeight * width))
                    height = imgHeight * width / imgWidth;
                else
                    width = imgWidth * height / imgHeight;

                // The scaled copy is returned, and the full-size original is disposed in finally.
                return new Bitmap(img, new Size(width, height));
            }
            finally
            {
                img?.Dispose();
            }
        }

        /// <summary>
        /// Lossless requests are encoded as PNG, all others as JPEG.
        /// </summary>
        private static byte[] SaveImageToBytes(object imageObj, bool lossless)
        {
            Image img = (Image)imageObj;
            using (MemoryStream stream = new MemoryStream())
            {
                ImageFormat format = lossless ? ImageFormat.Png : ImageFormat.Jpeg;
                img.Save(stream, format);
                return stream.ToArray();
            }
        }

        private static bool ImageExists(string name)
        {
            return BaseForm.ImageProvider.ImageExists(name);
        }

        public int ScreenWidth => Screen.PrimaryScreen.WorkingArea.Width;

        public int ScreenHeight => Screen.PrimaryScreen.WorkingArea.Height;

        public int ScreenDensity => 96;

        public bool IsMultiPanel => true;

        /// <summary>
        /// Setting the path clears the image cache so that later lookups reload from the new
        /// location.
        /// </summary>
        public string CustomImagePath
        {
            get { return _CustomImagePath; }
            set { _CustomImagePath = value; BaseForm.ImageProvider.ClearCache(); }
        }

        public string CustomFontPath
        {
            get { return _customFontPath; }
            // Re-runs font setup so that the new path takes effect immediately.
            set { _customFontPath = value; BaseForm.SetupCustomFonts(); }
        }
        /// <summary>
        /// Reports metric when the current region does, except for GB, which is forced to
        /// non-metric.
        /// </summary>
        public bool UsesMetricSystem => RegionInfo.CurrentRegion.IsMetric && RegionInfo.CurrentRegion.TwoLetterISORegionName != "GB";

        public bool AccessibilityModeActive => false;

        public static bool ChromiumWebBrowser
        {
            get { return _chromiumWebView && ChromiumInstalled; }
            set { _chromiumWebView = value; }
        }

        /// <summary>
        /// Probes ChromiumFactory once. Any exception is swallowed and cached as false, so a failed
        /// probe is not retried.
        /// </summary>
        public static bool ChromiumInstalled
        {
            get
            {
                if (!_chromiumInstalled.HasValue)
                {
                    try
                    {
						_chromiumInstalled = ChromiumFactory.IsInstalled;
						return _chromiumInstalled.Value;
                    }
                    catch
                    {

                    }
                    _chromiumInstalled = false;
                }
                return _chromiumInstalled.Value;
            }
        }

        public string ApplicationState => AppForm.IsApplicationActivated ? "Active" : "Inactive";

        private static IAppStyle CreateAppStyle() => new AppStyle<Color>();

        /// <summary>
        /// Any nonzero alpha becomes fully opaque with the same RGB, and zero alpha becomes
        /// Transparent. 0x80FF0000 yields opaque red (255,255,0,0), while 0x00FF0000 yields
        /// Transparent.
        /// </summary>
        internal static Color GetColorBrush(uint argb) => (argb & 0xFF000000) != 0 ? Color.FromArgb((byte)(0xff), (byte)((argb & 0xff0000) >> 0x10), (byte)((argb & 0xff00) >> 8), (byte)(argb & 0xff)) : Color.Transparent;

        IAppStyle IPlatform.AppStyle
        {
            get { return _appStyle; }
            // Storing a new style reapplies form colors through BaseForm.SetFormColors.
            set
            {
                _appStyle = value;
                BaseForm.SetFormColors();
            }
        }

        /// <summary>
        /// Needs Initialize to have run and the stored style to be an AppStyle&lt;Color&gt;; any
        /// other IAppStyle makes the cast throw.
        /// </summary>
        public static Renvaren.UI.AppStyle<Color> AppStyle => (Renvaren.UI.AppStyle<Color>)Renvaren.UI.Platform.Instance.AppStyle;

        public bool IsDarkMode => AppsUseLightTheme() == 0;

        /// <summary>
        /// Returns the registry value: 0 for dark, 1 for light, and -1 when the value is absent. If
        /// the key itself is missing, GetValue returns null and the int cast throws, which is
        /// caught and also yields -1.
        /// </summary>
        private static int AppsUseLightTheme()
        {
            try
            {
                return (int)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", -1);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Every call creates a fresh helper, except the reminder service, which is a shared
        /// instance. An unknown type, or a barcode request on an unsupported device, returns null.
        /// </summary>
        public object GetService(Type type, object param)
        {
            if (type == typeof(IDeviceInfo))
                return new DeviceInfo();

            if (type == typeof(INetworkInfo))
                return new NetworkInfo();

            if (type == typeof(ILocationService))
                return new LocationService();
            
            if (type == typeof(IBarcodeScanner) && BarcodeScanner.IsSupported)
                return new BarcodeScanner();

            if (type == typeof(IEmailService))
                return new MAPI();

            if (type == typeof(IDocumentService))
                return new DocumentService((IForm)param);
            
            if (type == typeof(ICertificateStore))
                return new CertificateStore();

            if (type == typeof(IReminderService))
                return ReminderService.Instance;

            return null;
        }

        /// <summary>
        /// Keys that are missing leave their locals null and are passed on as such. Action values
        /// without a case are ignored.
        /// </summary>
        public void Execute(PlatformAction action, Dictionary<string, string> args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            switch (action)
            {
                case PlatformAction.MakeCall:
                    args.TryGetValue("Address", out var number);
                    MakeCall(number);
                    break;

                case PlatformAction.SendEmail:
                    args.TryGetValue("Address", out var emailRecipients);
                    args.TryGetValue("Subject", out var subject);
                    args.TryGetValue("Body", out var body);
                    args.TryGetValue("MimeType", out var mimeType);

                    // The MIME type check is case-insensitive, so "TEXT/HTML" also selects the
                    // HTML body path.
                    SendEmail(emailRecipients, subject, body, string.Equals("text/html", mimeType, StringComparison.OrdinalIgnoreCase));
                    break;

                case PlatformAction.SendSms:
                    args.TryGetValue("Address", out number);
                    args.TryGetValue("Body", out body);
                    SendSms(number, body);
                    break;

                case PlatformAction.BrowseWeb:
                    args.TryGetValue("Address", out var url);
                    BrowseWeb(url);
                    break;

                case PlatformAction.OpenMap:
                    args.TryGetValue("Address", out url);
                    // The address is appended as given, unencoded, as the destination query value
                    // of a maps directions URL.
                    url = "https://www.google.com/maps/dir/?api=1&destination=" + url;
                    BrowseWeb(url);
                    break;

                case PlatformAction.OpenDocument:
                    args.TryGetValue("Address", out var path);
                    // For OpenDocument, the "Subject" key carries the command-line arguments.
                    args.TryGetValue("Subject", out var arguments);
                    OpenDocument(path, arguments);
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Builds a new list on every read, so callers may modify it freely.
        /// </summary>
        public IList<KeyValuePair<string, object>> InstalledPhoneApplications
        {
            get
            {
                List<KeyValuePair<string, object>> _result = new List<KeyValuePair<string, object>>();
                foreach (var pair in SupportedPhoneAppUrlSchemes)
                    _result.Add(new KeyValuePair<string, object>(pair.Value, pair.Key));
                return _result;
            }
        }

        public string PhoneApplication { get; set; }

        public DocumentAction QueryDocumentActions => DocumentService.QueryEmptyActions();

        public DeviceCapability Capabilities => _capabilities;

        /// <summary>
        /// Describes the host machine from WMI and RuntimeInformation; every member is evaluated on
        /// each read with no caching.
        /// </summary>
        private class DeviceInfo : IDeviceInfo
        {
            public string Name => Environment.MachineName;

            public string OSVersion
            {
                get
                {
                    string arch = null;
                    // WMI returns the processor architecture as a numeric code in text form. Off
                    // Windows the lookup is skipped, arch stays null and the default branch is
                    // taken.
                    GetSystemInfo(ref arch, "Win32_Processor", "Architecture");
                    switch (arch)
                    {
                        case "0":
                            arch = "x86";
                            break;
                        case "9":
                            arch = "x64";
                            break;
                        case "5":
                            arch = "ARM";
                            break;
                        case "12":
                            arch = "ARM64";
                            break;
                        default:
                            arch = RuntimeInformation.OSArchitecture.ToString();
                            break;
                    }
                    // Produces "<OS description> (<process arch>, <machine arch>)", so a 32-bit
                    // process on a 64-bit machine shows "(X86, x64)".
                    return string.Format("{0} ({1}, {2})", RuntimeInformation.OSDescription, RuntimeInformation.ProcessArchitecture, arch);
                }
            }

            public string Platform => "Desktop";
            public string RunningPlatform => "Desktop";

            public string Model
            {
                get
                {
                    try
                    {
                        ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * From Win32_ComputerSystem");
                        // Only the first row is used. Any WMI failure, or no rows at all, ends in
                        // the empty string.
                        foreach (ManagementObject mob in mos.Get())
                        {
                            var manufacturer = Convert.ToString(mob["Manufacturer"]);
                            var model = Convert.ToString(mob["Model"]);
                            return manufacturer + " " + model;
                        }
                    }
                    catch
                    { }
                    return string.Empty;
                }
            }

            public string BuildInfo => null;

            public string UserAgent
            {
                get
                {
                    // Builds a browser-style platform token by rewriting "Windows" to "Windows NT"
                    // and appending architecture tokens, e.g. "; Win64; x64" for X64.
                    var desc = RuntimeInformation.OSDescription.Replace("Windows", "Windows NT");
                    switch (RuntimeInformation.OSArchitecture)
                    {
                        case Architecture.X64:
                            return desc + "; Win64; x64";

                        case Architecture.X86:
                            return desc + "; Win32; x86";

                        case Architecture.Arm64:
                            return desc + "; ARM64";

                        case Architecture.Arm:
                            return desc + "; ARM";

                        default:
                            return desc;
                    }
                }
            }
        }

        private class NetworkInfo : INetworkInfo
        {
            private class CancelIndicator : IDisposable
            {
                /// <summary>
                /// Disposing marks the indicator canceled; nothing else changes.
                /// </summary>
                public void Dispose() => IsCanceled = true;
                public bool IsCanceled { get; private set; }
            }

            public bool IsConnected => IsNetworkAvailable(10000000);

            public IDisposable CheckConnection(string url, Action<NetworkType> callback)
            {
                // The callback runs synchronously before this returns, and any available network
                // is reported as Wlan. The null return gives the caller nothing to dispose.
                callback(IsConnected ? NetworkType.Wlan : NetworkType.NoNetwork);
                return null;
            }

            private static bool IsNetworkAvailable(long minimumSpeed)
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Queries WMI only while value is null or empty, so chained calls keep the first value
        /// found. Convert.ToString turns a null column into the empty string. Only the first row of
        /// the table is read.
        /// </summary>
        private static string GetSystemInfo(ref string value, string baseTable, string column)
        {
            // WMI exists on Windows only (Mono has no System.Management implementation); elsewhere the value stays unknown.
            if (string.IsNullOrEmpty(value) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * From " + baseTable);
                foreach (ManagementObject mob in mos.Get())
                {
                    value = Convert.ToString(mob[column]);
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Tries sources in order: baseboard serial, then system UUID, then processor UniqueId,
        /// then ProcessorId. Each later source is queried only while value is still null or empty.
        /// A null result is not cached as found, so the WMI queries repeat on the next read.
        /// </summary>
        public string DeviceIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(m_deviceId))
                {
                    int time = Environment.TickCount;

                    string value = null;
                    GetSystemInfo(ref value, "Win32_BaseBoard", "SerialNumber");
                    // Serials equal to "0" or "none", or containing both "serial" and "number",
                    // are discarded.
                    if (value == "0" || string.Compare(value, "none", StringComparison.OrdinalIgnoreCase) == 0)
                        value = null;
                    else if (!string.IsNullOrEmpty(value) && value.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("number", StringComparison.OrdinalIgnoreCase) >= 0)
                        value = null;

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        GetSystemInfo(ref value, "Win32_ComputerSystemProduct", "UUID");
                        if (!string.IsNullOrEmpty(value))
                        {
                            Guid g;
                            // The UUID is kept only if it parses as a GUID and is not Guid.Empty.
                            if (!Guid.TryParse(value, out g) || g == Guid.Empty)
                                value = null;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(value)) GetSystemInfo(ref value, "Win32_Processor", "UniqueId");
                    if (string.IsNullOrWhiteSpace(value)) GetSystemInfo(ref value, "Win32_Processor", "ProcessorId");

                    if (string.IsNullOrWhiteSpace(value)) value = null;
                    m_deviceId = value;
                    // Logs how many milliseconds the lookup took, as a TickCount difference.
                    Trace.WriteLine("DeviceId:" + (Environment.TickCount - time));
                }
                return m_deviceId;
            }
        }

        private string m_deviceId = null;

        public string AppIdentifier => string.Empty;

        public IList<KeyValuePair<string, object>> InstalledNavigationApplications => new List<KeyValuePair<string, object>>();

        public string NavigateApplication { get; set; }

        /// <summary>
        /// Shell-opens a "TEL: " URI so the registered handler places the call.
        /// </summary>
        private static void MakeCall(string number) => OpenDocument("TEL: " + number);

        private static void SendSms(string number, string body)
        {
        }

        private static void SendEmail(string address, string subject, string body, bool htmlBody)
        {
            // An empty subject is replaced with a fixed default.
            if (string.IsNullOrEmpty(subject)) subject = "Renvaren";

            var mapi = new MAPI();
            if (!string.IsNullOrEmpty(address))
            {
                // Recipients are separated by ';', and empty entries such as those from "a;;b" are
                // dropped.
                foreach (var recipient in address.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    mapi.AddRecipientTo(recipient);
            }
            if (htmlBody)
            {
                // The HTML body is written as UTF-8 to a fixed temp file that is overwritten on
                // each send. The file is then attached and the text body cleared.
                string bodyPath = Path.Combine(Path.GetTempPath(), "MailContent.html");
                using (var file = File.Open(bodyPath, FileMode.Create))
                {
                    var buffer = Encoding.UTF8.GetBytes(body);
                    file.Write(buffer, 0, buffer.Length);
                }
                mapi.AddAttachment(bodyPath, true);
                body = "";
            }
            mapi.SendMailPopup(subject, body);
        }

        private static void BrowseWeb(string address)
        {
            if (!address.Contains("://") && !address.StartsWith("mailto:"))
                address = "http://" + address;
            OpenDocument(address);
        }

        /// <summary>
        /// Launches through the shell with the "open" verb. Any failure is shown in a message box
        /// owned by AppForm.Instance instead of being thrown, which requires the main form to
        /// exist.
        /// </summary>
        public static void OpenDocument(string path, string arguments = null)
        {
            try
            {
                var info = new ProcessStartInfo(path);
                info.UseShellExecute = true;
                info.Verb = "open";
                info.Arguments = arguments ?? string.Empty;

                Process.Start(info);
            }
            catch (Exception ex)
            {
                MessageBox.Show(AppForm.Instance, "Error Launching Application\n" + ex, AppForm.Instance.Title);
            }
        }

        /// <summary>
        /// Each call registers another filter, and none is removed here, so the action runs once
        /// per registered filter.
        /// </summary>
        public static void SetUIMessageFilter(Action action)
        {
            Application.AddMessageFilter(new UIMsgFilter(action));
        }

        public float CalculateFontSize(float lineHeight) => lineHeight;

        private class UIMsgFilter : IMessageFilter
        {
            private Action _action;
            public UIMsgFilter(Action a)
            {
                _action = a;
            }
            bool IMessageFilter.PreFilterMessage(ref Message m)
            {
                // Clearing the low nibble groups the message ranges 0x100–0x10F (keyboard) and
                // 0x200–0x20F (mouse) under their base value.
                var cmd = m.Msg & 0xfff0;
                if (cmd == 0x100 || cmd == 0x200) //keypress or mousedown
                {
                    _action();
                }
                // Returning false lets every message continue to its window; the filter only
                // observes.
                return false;
            }
        }

        /// <summary>
        /// Accepts and discards every reminder.
        /// </summary>
        private class DebugReminderService : IReminderService
        {
            public void Add(string name, string context, string title, string message, DateTime start, DateTime end)
            {
            }

            public void Remove(string name)
            {
            }
        }

        private class DebugAddressBookService : IAddressBookService, IDisposable
        {
            /// <summary>
            /// Scans the sample records for an exact, case-sensitive RecordId match, or returns
            /// null.
            /// </summary>
            public AddressBookRecord GetContact(string recordId) => QueryContacts(AddressBookRecordPropertyType.Unknown).FirstOrDefault(r => r.RecordId == recordId);

            private class AddressBookRecordEx : AddressBookRecord
            {
                public AddressBookRecordEx(string id, string first, string last, string homeEmail, string workEmail, string workPhone, string mobilePhone) : base(id)
                {
                    RecordId = id;
                    FirstName = first;
                    LastName = last;
                    if (!string.IsNullOrEmpty(homeEmail)) AddProperty(AddressBookRecordPropertyType.HomeEmail, homeEmail);
                    if (!string.IsNullOrEmpty(workEmail)) AddProperty(AddressBookRecordPropertyType.WorkEmail, workEmail);
                    if (!string.IsNullOrEmpty(workPhone)) AddProperty(AddressBookRecordPropertyType.WorkPhone, workPhone);
                    if (!string.IsNullOrEmpty(mobilePhone)) AddProperty(AddressBookRecordPropertyType.MobilePhone, mobilePhone);
                }
            }

            /// <summary>
            /// Returns the same two freshly built sample records for any kind; filtering is left to
            /// callers such as FindContact.
            /// </summary>
            public IEnumerable<AddressBookRecord> QueryContacts(AddressBookRecordPropertyType kind)
            {
                var data = new AddressBookRecordEx[]
                {
                    new AddressBookRecordEx("1", "Alex", "Sample", "alex.sample@mail.example", "a.sample@work.example", "+10000000001", "0900000001"),
                    new AddressBookRecordEx("2", "Chris", "Sample", "chris.sample@mail.example", "chris.sample@office.example", "+10000000002", "0900000002")
                };
                data[0].Addresses = new[] { new CivicAddress { City = "Civic City" } };
                data[0].AddProperty(AddressBookRecordPropertyType.BusinessCard, "1123244");

                return data;
            }

            /// <exception cref="NotSupportedException">This method is not used.</exception>
            public IEnumerable<AddressBookRecord> GetContacts(DateTime? minimalModificationDate)
            {
                throw new NotSupportedException();
            }

            public AddressBookRecord FindContact(AddressBookRecordPropertyType kind, string value)
            {
                return QueryContacts(kind).FirstOrDefault(person =>
                {
                    foreach (var property in person.PropertyList)
                    {
                        // Property types are tested as bit flags, so kind may combine several
                        // types. Values compare case-insensitively in the current culture.
                        // Searching WorkPhone for the second record's work number returns record
                        // "2".
                        if (!string.IsNullOrEmpty(property.Value) && (property.Key & kind) != 0 && string.Compare(value, property.Value, StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            }

            public void Dispose()
            {
            }
        }

        public string DebugHtmlRoot { get; set; }

        private class CertificateStore : ICertificateStore
        {
            /// <summary>
            /// Lists the current user's personal certificates whose application policy matches
            /// ClientCertificate.OID. validOnly is false, so expired or untrusted ones are
            /// included.
            /// </summary>
            public List<ClientCertificate> LoadAvailable()
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The store is closed right after the search; wrapping works on the certificates
                // already returned.
                var certificates = store.Certificates.Find(X509FindType.FindByApplicationPolicy, ClientCertificate.OID, false);
                store.Close();

                return certificates.OfType<X509Certificate2>().Select(c => CreateCertificateWrapper(c)).ToList();
            }

            public ClientCertificate Load(string thumbprint)
            {
                if (string.IsNullOrEmpty(thumbprint)) return null;

                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // validOnly is true here, so a thumbprint match is returned only if the
                // certificate validates. The first match wins, and no match gives null.
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                store.Close();

                if (certificates.Count > 0)
                    return CreateCertificateWrapper(certificates[0]);

                return null;
            }

            private static ClientCertificate CreateCertificateWrapper(X509Certificate2 certificate)
            {
                // Wraps the certificate with its simple subject name and thumbprint, keeping the
                // X509Certificate2 for later use.
                return new ClientCertificate(certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.Thumbprint, certificate);
            }
        }
    }
}
