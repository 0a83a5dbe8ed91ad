/*
 * Connects the shared UI layer to WinUI and Windows Runtime services on the desktop. Initialize
 * puts an instance of this class into Renvaren.UI.Platform and registers static callbacks there
 * for image loading, styling, colors and keeping the screen on. After that, shared code reaches
 * the platform through the IPlatform members. Execute turns generic actions into tel:, sms:,
 * mailto: and web URIs or shell launches. GetService hands out nested service objects, such as
 * location, certificate store and network checks, that wrap Windows APIs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using MsgKit;
using Renvaren.UI;
using Renvaren.UI.WindowsRT;
using Renvaren.UI.WindowsRT.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Chat;
using Windows.ApplicationModel.Contacts;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.VoiceCommands;
using Windows.Data.Xml.Dom;
using Windows.Devices.Geolocation;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Networking.Connectivity;
using Windows.Security.Authentication.Web;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Display;
using Windows.UI;
using Windows.UI.Core;
using w = Windows;
using ClientCertificate = Renvaren.Controls.OutlookControls.ClientCertificate;

namespace Renvaren.UI.WindowsRT
{
    public partial class Platform : IPlatform
    {
        /// <summary>
        /// Must run before shared code touches Renvaren.UI.Platform, because it installs the
        /// platform instance and every delegate the shared layer calls back into. The live-preview
        /// indicator and screen scale are taken from whatever top-level form and root frame exist
        /// at call time. If neither exists yet, the indicator delegate is left null and ScreenScale
        /// keeps its previous value.
        /// </summary>
        public static void Initialize(System.Reflection.Assembly assembly)
        {
            Renvaren.UI.Platform.Instance = new Platform();
            Renvaren.UI.Platform.ImageExistsCallback = ImageExists;
            Renvaren.UI.Platform.LoadImage = LoadImageFromBytes;
            Renvaren.UI.Platform.LoadImageAsync = LoadImageFromBytesAsync;
            // Decoded images need no explicit release here, so disposal is a no-op.
            Renvaren.UI.Platform.DisposeImage = delegate(object img) { };
            Renvaren.UI.Platform.CreateAppStyleDelegate = CreateAppStyle;
            AppColor<SolidColorBrush>.GetColor = GetColorBrush;
            DetailViewItemStyle.Create = delegate { return new DetailViewItemStyle<SolidColorBrush>(); };
            Renvaren.UI.Platform.PreventScreenOff = OnPreventScreenOff;
            var topForm = BaseForm.TopLevelParent;
            Renvaren.UI.Platform.CreateLivePreviewIndicator = topForm != null ? topForm.CreateLivePreviewIndicator : (Func<Action, System.IDisposable>)null;
            var rootFrame = BaseApplication.GetRootFrame();
            if (rootFrame != null)
                Renvaren.UI.Platform.ScreenScale = (float)rootFrame.RasterizationScale;
        }

        /// <summary>
        /// Fits the source size sw×sh inside the requested box, keeping the aspect ratio, and
        /// returns true only when scaling is needed. A zero on one side means the caller leaves
        /// that side free. Examples for an 800×600 source: a 400×0 request gives 400×300; a 400×400
        /// request gives 400×300, because 800·400 &gt; 600·400 makes width the limiting side; a
        /// 0×300 request gives 400×300. If the request is 0×0, or at least 800×600 on both sides,
        /// it is replaced by 800×600 and false is returned, so images are never scaled up.
        /// </summary>
        private static bool CalcImageTransformation(int sw, int sh, ref int width, ref int height)
        {
            if ((width == 0 && height == 0) || (width >= sw && height >= sh))
            {
                width = sw;
                height = sh;
                return false;
            }
            if (width != 0 && (height == 0 || sw * height > sh * width))
                height = sh * width / sw;
            else
                width = sw * height / sh;
            return true;
        }

        /// <summary>
        /// Asynchronous counterpart of LoadImageFromBytes that produces a XAML BitmapImage. Any
        /// failure is passed to the callback as the exception argument rather than thrown. Being
        /// async void, it returns to the caller at the first await, and the callback may run later.
        /// </summary>
        private static async void LoadImageFromBytesAsync(byte[] bytes, int width, int height, int colorize, Action<object, Exception> callback)
        {
            try
            {
                InMemoryRandomAccessStream stream = null;
                stream = new InMemoryRandomAccessStream();

                await stream.WriteAsync(bytes.AsBuffer());
                // The stream is rewound before each consumer, whether decoder, chunk reader or
                // image source, because each of them reads from the current position.
                stream.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(stream);
                _ = decoder.OrientedPixelWidth;
                _ = decoder.OrientedPixelHeight;

                var img = new BitmapImage();
                // The image cache is bypassed, so each call decodes these bytes afresh rather than
                // reusing an earlier decode.
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // The target size is worked out from the EXIF-oriented dimensions. Decode sizes
                // are set only when CalcImageTransformation asks for scaling; otherwise the image
                // decodes at full size.
                if (CalcImageTransformation((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight, ref width, ref height))
                {
                    img.DecodePixelWidth = width;
                    img.DecodePixelHeight = height;
                }

                stream.Seek(0);
                // Colorization is applied only to images whose PNG data carries the colorization
                // chunk.
                if (ImageFactory.PngChunkReader.HasColorizationChunk(stream.AsStreamForRead()))
                {
                    await ImageFactory.ColorizeImage(stream, colorize);
                }

                stream.Seek(0);
                await img.SetSourceAsync(stream);

                callback(img, null);
            }
            catch (Exception ex)
            {
                callback(null, ex);
            }
        }

        /// <summary>
        /// Synchronous decode into a writable BGRA8 pixel buffer, blocking the calling thread on
        /// the Windows Runtime async calls. The returned size is the one CalcImageTransformation
        /// produced, or the source size when no scaling was needed.
        /// </summary>
        private static object LoadImageFromBytes(byte[] bytes, int width, int height, int colorize)
        {
            var ms = new System.IO.MemoryStream(bytes);
            var decoder = BitmapDecoder.CreateAsync(System.IO.WindowsRuntimeStreamExtensions.AsRandomAccessStream(ms)).AsTask().GetAwaiter().GetResult();
            int sw = (int)decoder.OrientedPixelWidth, sh = (int)decoder.OrientedPixelHeight;
            var transform = new BitmapTransform();
            if (CalcImageTransformation(sw, sh, ref width, ref height))
            {
                transform.InterpolationMode = BitmapInterpolationMode.Cubic;
                transform.ScaledWidth = (uint)width;
                transform.ScaledHeight = (uint)height;
                // With an EXIF rotation of a quarter turn, the oriented height differs from the
                // raw height. In that case the scale sizes, which were computed from the oriented
                // dimensions, are swapped into the raw frame's axes.
                if (decoder.OrientedPixelHeight != decoder.PixelHeight)
                {
                    var tmp = transform.ScaledWidth;
                    transform.ScaledWidth = transform.ScaledHeight;
                    transform.ScaledHeight = tmp;
                }
            }

            var pixelProv = decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage
                ).AsTask().GetAwaiter().GetResult();
            var pixels = pixelProv.DetachPixelData();

            // Rewinds the source stream so the PNG chunk check reads from the start. Pixels are
            // colorized only when a nonzero colorize value was passed and the chunk is present.
            ms.Position = 0;
            if (colorize != 0 && ImageFactory.PngChunkReader.HasColorizationChunk(ms))
            {
                ImageFactory.ColorizePixels(pixels, colorize);
            }

            return new PlatformImageWritable(pixels, width, height);
        }

        private static bool ImageExists(string name)
        {
            return BaseForm.ImageProvider.ImageExists(name);
        }

        /// <summary>
        /// The width of the screen.
        /// </summary>
        public int ScreenWidth
        {
            // Returns 0 when there is no current window; otherwise it returns the window bounds
            // width, truncated to an integer.
            get
            {
                var w = BaseApplication.GetCurrentWindow();
                return w == null ? 0 : (int)w.Bounds.Width;
            }
        }

        /// <summary>
        /// The height of the screen.
        /// </summary>
        public int ScreenHeight
        {
            // Returns 0 when there is no current window, like ScreenWidth, and otherwise the
            // bounds height, truncated.
            get
            {
                var w = BaseApplication.GetCurrentWindow();
                return w == null ? 0 : (int)w.Bounds.Height;
            }
        }

        /// <summary>
        /// Each call builds a new service instance, so callers own what they get and nothing is
        /// shared between calls. For IDocumentService, param is cast to IForm, and a non-null param
        /// that is not an IForm throws InvalidCastException. Unknown types, and the barcode scanner
        /// when it is not available, yield null.
        /// </summary>
        public object GetService(Type type, object param)
        {
            if (type == typeof(IDeviceInfo)) return new DeviceInfo();
            if (type == typeof(INetworkInfo)) return new NetworkInfo();
            if (type == typeof(IReminderService)) return new ReminderService();
            if (type == typeof(ILocationService)) return new LocationService();
            if (type == typeof(IBarcodeScanner) && BarcodeScanner.IsAvailable) return new BarcodeScanner();
            if (type == typeof(ILiveTileService)) return new LiveTileService();
            if (type == typeof(IDocumentService)) return new DocumentService((IForm)param);
            if (type == typeof(ICertificateStore)) return new CertificateStore();
            if (type == typeof(IEmailService)) return new EmailService();
            return null;
        }

        private string _CustomImagePath;
        public string CustomImagePath
        {
            get { return _CustomImagePath; }
            // Clearing the image cache makes images already resolved under the old path load again
            // from the new one.
            set
            {
                _CustomImagePath = value;
                BaseForm.ImageProvider.ClearCache();
            }
        }

        private string _customFontPath;

        public string CustomFontPath
        {
            get { return _customFontPath; }
            // Setting the path reloads the custom fonts straight away.
            set
            {
                _customFontPath = value;
                BaseForm.SetupCustomFonts();
            }
        }

        /// <summary>
        /// If the device uses a metric system (for example Europe) return true, if it is a non-metric system return false.
        /// </summary>
        public bool UsesMetricSystem
        {
            // Uses the current region's metric flag but reports false for the region code GB.
            get
            {
                var region = System.Globalization.RegionInfo.CurrentRegion;
                //default for GB is false, but for Eu is true
                return region.IsMetric && region.TwoLetterISORegionName != "GB";
            }
        }

        public bool AccessibilityModeActive
        {
            get
            {
                return false;
            }
        }

        private static IAppStyle CreateAppStyle()
        {
            return new AppStyle<SolidColorBrush>();
        }

        /// <summary>
        /// Unpacks a 0xAARRGGBB value byte by byte. For example, 0xFF336699 becomes A=255, R=0x33,
        /// G=0x66, B=0x99.
        /// </summary>
        internal static SolidColorBrush GetColorBrush(uint argb)
        {
            Color color = Windows.UI.Color.FromArgb((byte)((argb >> 24) & 0xff), (byte)((argb >> 16) & 0xff), (byte)((argb >> 8) & 0xff), (byte)(argb & 0xff));
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Signed variant. The arithmetic right shift fills with sign bits, but masking with 0xff
        /// leaves the same bytes as the unsigned form, so -1 gives an opaque white brush.
        /// </summary>
        internal static SolidColorBrush GetColorBrush(int argb)
        {
            Color color = Windows.UI.Color.FromArgb((byte)((argb >> 24) & 0xff), (byte)((argb >> 16) & 0xff), (byte)((argb >> 8) & 0xff), (byte)(argb & 0xff));
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Scales only the alpha byte by alphaCoef, and the cast truncates. For example, alpha 255
        /// with coefficient 0.5 gives 127.5, which becomes 127.
        /// </summary>
        internal static SolidColorBrush GetLowerOpacityBrush(uint argb, double alphaCoef)
        {
            Color color = Windows.UI.Color.FromArgb((byte)(((argb >> 24) & 0xff) * alphaCoef), (byte)((argb >> 16) & 0xff), (byte)((argb >> 8) & 0xff), (byte)(argb & 0xff));
            return new SolidColorBrush(color);
        }

        IAppStyle IPlatform.AppStyle
        {
            get { return _appStyle; }
            // After a style change, colors are pushed to the top-level form, if there is one, and
            // to the forms in general, so visible UI picks up the new style.
            set
            {
                _appStyle = value;
                BaseForm.TopLevelParent?.UpdateColors();
                BaseForm.SetFormColors();
            }
        }
        private IAppStyle _appStyle;

        /// <summary>
        /// Access the style of the application.
        /// </summary>
        public static AppStyle<SolidColorBrush> AppStyle { get { return (AppStyle<SolidColorBrush>)Renvaren.UI.Platform.Instance.AppStyle; } }

        public bool IsDarkMode
        {
            get
            {
                return Application.Current.RequestedTheme == Microsoft.UI.Xaml.ApplicationTheme.Dark;
            }
        }

        public int ScreenDensity
        {
            get { return 96; }
        }

        public bool IsMultiPanel { get { return BaseForm.TopLevelParent.MaxPanelCount > 1; } }

        /// <summary>
        /// A single shared display request, created on the first keep-awake call and reused from
        /// then on.
        /// </summary>
        private static Windows.System.Display.DisplayRequest _displayRequest;

        /// <summary>
        /// Reads its parameters from args by key. A missing key yields null for that value, and
        /// actions with no case here are ignored. A null dictionary throws, and this happens before
        /// any action is looked at.
        /// </summary>
        public void Execute(PlatformAction action, Dictionary<string, string> args)
        {
            if (args == null)
                throw new ArgumentNullException("args");
            string s;
            switch (action)
            {
                case PlatformAction.Dialer:
                    {
                        args.TryGetValue("Address", out s);
                        MakeCall(s);
                        break;
                    }
                case PlatformAction.Email:
                    {
                        args.TryGetValue("Address", out s);
                        args.TryGetValue("Body", out var b);
                        args.TryGetValue("Subject", out var subj);
                        args.TryGetValue("MimeType", out var mime);
                        // An HTML body is turned into plain text only when MimeType equals
                        // "text/html", compared without regard to case.
                        SendEmail(s, b, mime != null && string.Equals("text/html", mime, StringComparison.OrdinalIgnoreCase), subj);
                        break;
                    }
                case PlatformAction.Sms:
                    {
                        args.TryGetValue("Address", out s);
                        args.TryGetValue("Body", out var b);
                        SendSms(s, b);
                        break;
                    }
                case PlatformAction.Browser:
                    {
                        args.TryGetValue("Address", out s);
                        BrowseWeb(s);
                        break;
                    }
                case PlatformAction.Navigation:
                    {
                        args.TryGetValue("Address", out var loc);
                        // The address is appended to the maps directions URL as given, with no
                        // escaping.
                        var dst = "https://www.google.com/maps/dir/?api=1&destination=" + loc;
                        BrowseWeb(dst);
                        break;
                    }
                case PlatformAction.OpenDocument:
                    {
                        args.TryGetValue("Address", out var val);
                        args.TryGetValue("Subject", out var arg);
                        OpenDocument(val, arg);
                        break;
                    }
            }
        }

        public IList<KeyValuePair<string, object>> InstalledPhoneApplications => null;

        public string PhoneApplication { get; set; }

        public string ApplicationState => BaseApplication.ApplicationState.ToString();

        public DeviceCapability Capabilities
        {
            get
            {
                return
                    DeviceCapability.PhoneCalls |
                    DeviceCapability.Browsing |
                    DeviceCapability.Email;
            }
        }

        /// <summary>
        /// Each call with true requests the display to stay active again. Display requests
        /// accumulate, so every true needs its own false to release it. A false call before any
        /// true does nothing, because no request object exists yet.
        /// </summary>
        private static void OnPreventScreenOff(bool prevent)
        {
            if (prevent)
            {
                if (_displayRequest == null)
                    _displayRequest = new DisplayRequest();
                _displayRequest.RequestActive();
            }
            else
            {
                if (_displayRequest != null)
                    _displayRequest.RequestRelease();
            }
        }

        public string DeviceIdentifier => DeviceInfo.DeviceIdentifier;

        /// <summary>
        /// Returns the values of the local settings container "Managed.App.Settings", or null when
        /// that container does not exist.
        /// </summary>
        public static IDictionary<string, object> GetMDMConfig()
        {
            if (ApplicationData.Current.LocalSettings.Containers.TryGetValue("Managed.App.Settings", out ApplicationDataContainer appContainer))
                return appContainer.Values;
            return null;
        }

        private static void MakeCall(string number)
        {
            var action = new Uri("tel:" + number);
            LaunchUriAsync(action);
        }

        /// <summary>
        /// The body is percent-escaped and added as a query parameter only when it is non-empty.
        /// </summary>
        private static void SendSms(string telNumber, string body)
        {
            var uriStr = "sms:" + telNumber;
            if (!String.IsNullOrEmpty(body))
                uriStr += "?body=" + EscapeUrlQueryString(body);
            var uri = new Uri(uriStr);
            LaunchUriAsync(uri);
        }

        /// <summary>
        /// Builds a mailto URI. The first ';'-separated address becomes the recipient and the rest
        /// go into cc. param holds '?' until the first query parameter is added and '&amp;' after
        /// that. For example, "a@x;b@y" with subject "Hi" gives "mailto:a@x?cc=b@y&amp;subject=Hi".
        /// </summary>
        private static void SendEmail(string address, string body, bool htmlBody, string subject)
        {
            char param = '?';
            var cmd = "mailto:";
            if (!String.IsNullOrEmpty(address))
            {
                var parts = address.Split(';');
                cmd += parts[0];
                if (parts.Length > 1)
                {
                    cmd += param + "cc=" + string.Join(";", parts, 1, parts.Length - 1);
                    param = '&';
                }
            }
            if (!String.IsNullOrEmpty(subject))
            {
                cmd += param + "subject=" + EscapeUrlQueryString(subject);
                param = '&';
            }
            if (!String.IsNullOrEmpty(body))
            {
                if (htmlBody)
                    body = HtmlToPlainText(body);

                cmd += param + "body=" + Renvaren.Data.HttpUtility.UrlEncode(body);
                param = '&';
            }
            Uri uri;
            // When the full URI cannot be created, the command is cut to 65519 characters and
            // built again.
            if (!Uri.TryCreate(cmd, UriKind.Absolute, out uri))
            {
                if (cmd.Length > 65519)
                    cmd = cmd.Substring(0, 65519);
                uri = new Uri(cmd);
            }
            LaunchUriAsync(uri);
        }

        private static string EscapeUrlQueryString(string s)
        {
            return Uri.EscapeDataString(s);
        }

        /// <summary>
        /// In some cases plain HTML marked as text/plain, we must strip it to readable text
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            // Works in four steps. First HTML entities are decoded. Then runs of non-word
            // characters and line breaks between a tag end and the next '<' are collapsed. Then
            // opening or self-closing br, p and div tags become newlines. Finally all remaining
            // tags are removed. For example, "<p>Hi</p>\n<br/>Bob" becomes a newline, "Hi", a
            // newline and "Bob".
            var br = new Regex("<(br|BR|p|div|P|DIV)\\s{0,1}\\/{0,1}>", RegexOptions.Multiline);
            var tags = new Regex(@"<[^>]*(>|$)", RegexOptions.Multiline);
            var trimmer = new Regex(@"(>|$)(\W|\n|\r)+<", RegexOptions.Multiline);
            var txt = html;
            txt = WebUtility.HtmlDecode(txt);
            txt = trimmer.Replace(txt, "><");
            txt = br.Replace(txt, Environment.NewLine);
            txt = tags.Replace(txt, string.Empty);
            return txt;
        }

        private static void BrowseWeb(string address)
        {
            try
            {
                if (address.IndexOf(':') < 0)
                    address = "https://" + address;

                var uri = new Uri(address);
                LaunchUriAsync(uri);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the path through the shell with the "open" verb, so the file type's associated
        /// application handles it. Failures show up as a toast carrying the exception message
        /// rather than being thrown.
        /// </summary>
        async private static void OpenDocument(string path, string arguments = null)
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Verb = "open",
                };

                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                FormFactory.ShowToastInfo(ex.Message, "Cmd.Error");
            }
        }

        /// <summary>
        /// The launch is not awaited; whether it succeeds is not reported back to the caller.
        /// </summary>
        private static void LaunchUriAsync(Uri uri)
        {
            Windows.System.Launcher.LaunchUriAsync(uri, new Windows.System.LauncherOptions { TreatAsUntrusted = false });
        }

        public float CalculateFontSize(float lineHeight)
        {
            // line height in xaml does not correspond to the physical font height.
            return lineHeight;
        }

        public DocumentAction QueryDocumentActions => DocumentService.QueryEmptyActions();

        public string AppIdentifier => w.ApplicationModel.Package.Current.Id.FullName;

        public IList<KeyValuePair<string, object>> InstalledNavigationApplications => new List<KeyValuePair<string, object>>();

        public string NavigateApplication { get; set; }

        public string DebugHtmlRoot { get; set; }

        private static bool _chromiumEdgeBrowser;
        /// <summary>
        /// Only an actual change is acted on. Switching it to true starts the installation check,
        /// and repeating the same value does nothing.
        /// </summary>
        public static bool ChromiumEdgeBrowser
        {
            set
            {
                if (value != _chromiumEdgeBrowser)
                {
                    _chromiumEdgeBrowser = value;
                    if (value)
                        EdgeWebView.CheckIfInstalled();
                }
            }
            get
            {
                return _chromiumEdgeBrowser;
            }
        }

        /// <summary>
        /// Gets one position fix and then follows position changes. Every update is reported on the
        /// UI thread through LocationUpdated, and so is the first failure.
        /// </summary>
        class LocationService : ILocationService
        {
            /// <summary>
            /// Returns true as soon as the asynchronous start has begun, which is before any fix or
            /// error exists.
            /// </summary>
            public bool Start()
            {
                StartWatching();
                return true;
            }

            public bool? IsStarted
            {
                get
                {
                    return _isStarted;
                }
            }

            bool _isStarted;

            /// <summary>
            /// _isStarted is set before the first await, so a Stop during the wait for a fix turns
            /// the later event into a no-op. The PositionChanged handler is attached only after the
            /// first fix arrives. Timeout is in milliseconds, and 0 or less means no time limit.
            /// </summary>
            async void StartWatching()
            {
                var timeout = (int)Timeout;
                var start = Environment.TickCount;
                try
                {
                    _cts = new CancellationTokenSource();
                    m_geo = new Geolocator();
                    // Accuracy below 1 metre is not passed on, which leaves the Geolocator's
                    // default in place.
                    if (DesiredAccuracy >= 1.0)
                        m_geo.DesiredAccuracyInMeters = (uint)DesiredAccuracy;
                    _isStarted = true;

                    if (timeout > 0)
                        _cts.CancelAfter(timeout);
                    var pos = await m_geo.GetGeopositionAsync().AsTask(_cts.Token);
                    m_geo.PositionChanged += Geo_PositionChanged;
                    OnLocationUpdated(pos);
                }
                catch (UnauthorizedAccessException)
                {
                    ErrorDescription = Renvaren.UI.Platform.GetLocalizedString("Alert.LocationPermission.Windows");
                    OnLocationUpdated(null);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation is reported as a timeout only when a timeout was set and more
                    // than that many milliseconds have passed. Otherwise it is reported as a user
                    // cancel, which covers cancellation through Stop.
                    ErrorDescription = Renvaren.UI.Platform.GetLocalizedString((timeout > 0 && (Environment.TickCount - start > timeout)) ? "Err.OppTimedOut" : "Alert.CanceledByUser");
                    OnLocationUpdated(null);
                }
                catch (Exception ex)
                {
                    ErrorDescription = Renvaren.UI.Platform.GetLocalizedString("GPS.Error") + "\n" + Renvaren.UI.Platform.GetLocalizedString("GPS.Reason") + " " + ex.Message;
                    OnLocationUpdated(null);
                }
                finally
                {
                    // Drops the cancellation source once the first fix attempt ends, so a later
                    // Stop has nothing left to cancel.
                    _cts = null;
                }
            }

            /// <summary>
            /// MaxAge is in seconds, and NaN or a value of 0 or less turns the filter off. For
            /// example, with MaxAge 30, a position stamped 45 seconds ago is dropped.
            /// </summary>
            void Geo_PositionChanged(Geolocator sender, PositionChangedEventArgs args)
            {
                if (!double.IsNaN(MaxAge) && MaxAge > 0)
                {
                    var diff = DateTimeOffset.Now - args.Position.Coordinate.Timestamp;
                    if (diff.TotalSeconds > MaxAge)
                        return;
                }
                var pos = args.Position;
                OnLocationUpdated(pos);
            }

            /// <summary>
            /// Detaches the change handler and cancels any pending first fix. Because _isStarted is
            /// already false, the cancellation that follows raises no event.
            /// </summary>
            public void Stop()
            {
                _isStarted = false;
                if (m_geo != null)
                {
                    m_geo.PositionChanged -= Geo_PositionChanged;
                    m_geo = null;
                }
                if (_cts != null)
                {
                    _cts.Cancel(false);
                    _cts = null;
                }
            }

            public event System.EventHandler LocationUpdated;

            /// <summary>
            /// A null position keeps the previous coordinates and timestamp, and only the event is
            /// raised. The event is moved to the UI thread.
            /// </summary>
            void OnLocationUpdated(Geoposition pos)
            {
                if (pos != null)
                {
                    var coords = pos.Coordinate;
                    var coord = coords.Point.Position;
                    Latitude = coord.Latitude;
                    Longitude = coord.Longitude;
                    LocationTimeStamp = coords.Timestamp.DateTime;
                }
                BaseApplication.RunOnUIThread(OnLocationUpdated);
            }

            /// <summary>
            /// Raises the event only while started. Once an error description is set, the service
            /// marks itself stopped, so this is the last event from that start.
            /// </summary>
            void OnLocationUpdated()
            {
                if (_isStarted)
                {
                    if (!string.IsNullOrEmpty(ErrorDescription))
                        _isStarted = false;
                    LocationUpdated?.Invoke(this, EventArgs.Empty);
                }
            }

            public double Longitude { get; private set; }
            public double Latitude { get; private set; }
            public DateTime? LocationTimeStamp { get; private set; }
            public string ErrorDescription { get; private set; }
            public double DesiredAccuracy { get; set; }
            public double MaxAge { get; set; }
            public long Timeout { get; set; }

            public void Dispose()
            {
                Stop();
            }

            Geolocator m_geo;
            CancellationTokenSource _cts;
        }

        class CertificateStore : ICertificateStore
        {
            /// <summary>
            /// Blocks until the store query finishes and returns every installed certificate whose
            /// enhanced key usage includes ClientCertificate.OID.
            /// </summary>
            public List<ClientCertificate> LoadAvailable()
            {
                var installedCertificates = CertificateStores.FindAllAsync(new CertificateQuery()
                {
                    EnhancedKeyUsages = { ClientCertificate.OID }
                }).AsTask().Result;

                return installedCertificates.Select(c => CreateCertificateWrapper(c)).ToList();
            }

            /// <summary>
            /// Expects the thumbprint as hex bytes joined by '-', the same form
            /// CreateCertificateWrapper produces with BitConverter.ToString, for example
            /// "0A-1B-2C". Any part that is not valid hex makes the method return null. When
            /// several certificates match, the first one is returned.
            /// </summary>
            public ClientCertificate Load(string thumbprint)
            {
                if (string.IsNullOrEmpty(thumbprint))
                    return null;

                var parts = thumbprint.Split('-');

                byte[] thumb = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    if (byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                        thumb[i] = b;
                    else
                        return null;
                }

                var installedCertificates = CertificateStores.FindAllAsync(new CertificateQuery()
                {
                    Thumbprint = thumb
                }).AsTask().Result;

                if (installedCertificates.Count > 0)
                {
                    return CreateCertificateWrapper(installedCertificates[0]);
                }

                return null;
            }

            /// <summary>
            /// Wraps the certificate's subject, its hash as a dash-separated thumbprint and an
            /// X509Certificate2 built from the raw certificate blob.
            /// </summary>
            static ClientCertificate CreateCertificateWrapper(Certificate certificate)
            {
                string subject = certificate.Subject;
                string thumbprint = BitConverter.ToString(certificate.GetHashValue());
                return new ClientCertificate(subject, thumbprint, new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.GetCertificateBlob().ToArray()));
            }
        }

        class NetworkInfo : INetworkInfo
        {
            public bool IsConnected
            {
                get
                {
                    return IsNetworkAvailable(10000000);
                }
            }

            class CancelIndicator : IDisposable
            {
                public void Dispose()
                {
                    IsCanceled = true;
                }

                public bool IsCanceled { get; private set; }
            }

            /// <summary>
            /// Calls the callback synchronously before returning. Any connection is reported as
            /// Wifi whatever its actual type, and null is returned, so there is no handle to
            /// cancel.
            /// </summary>
            public IDisposable CheckConnection(string url, Action<NetworkType> callback)
            {
                callback(IsConnected ? NetworkType.Wifi : NetworkType.None);

                return null;
            }

            /// <summary>
            /// On a phone this always reports true. Otherwise it is true when an internet
            /// connection profile exists and its connectivity level is anything other than None.
            /// </summary>
            private static bool IsNetworkAvailable(long minimumSpeed)
            {
                if (AppForm.IsPhone)
                    return true;
                var profile = NetworkInformation.GetInternetConnectionProfile();
                return
                    profile != null &&
                    profile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None;
            }
        }
    }
}
