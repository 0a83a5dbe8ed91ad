/*
 * Shows a full-window camera preview in a popup and keeps decoding frames with ZXing until it
 * finds barcodes that pass the RequiredLength filter, then raises ScanCompleted with their texts
 * and closes the popup. The camera list and the index of the chosen camera are static, so all
 * instances share them: the list is built once, and a camera switch carries over to later scans.
 * StartScan builds the UI and hands the preview element to the async Start loop. That loop treats
 * the current _popup reference as its session token and stops as soon as _popup is replaced or
 * cleared. Closing the popup with its Closed handler still attached reports an empty array. The
 * browse button instead raises Browse, and OnBrowseCompleted decodes a still image from a file
 * path.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage.Streams;
using ZXing;
using Renvaren.Controls;
using Renvaren.Data;
using Windows.Devices.Enumeration;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Renvaren.UI.WindowsRT
{
    /// <summary>
    /// Must be disposed to detach the window SizeChanged handler added in the constructor; until
    /// then the window keeps a reference to the instance.
    /// </summary>
    public class BarcodeScanner : Disposable, IBarcodeScanner
    {
        /// <summary>
        /// The popup of the running scan session, or null. Start compares its captured popup with
        /// this field after each await to learn whether it should stop.
        /// </summary>
        private Popup _popup;

        /// <summary>
        /// Enumeration task shared by all instances. Start awaits it so the device list is complete
        /// before any device is indexed.
        /// </summary>
        private static Task FindVideoDevicesTask;
        /// <summary>
        /// Null until enumeration begins. After that it holds only enabled capture devices, in the
        /// order the system returned them.
        /// </summary>
        private static List<VideoDeviceInfo> _videoDevices;
        private class VideoDeviceInfo
        {
            public string Id;
            /// <summary>
            /// True for devices mounted on the front panel.
            /// </summary>
            public bool Mirror;
        }
        /// <summary>
        /// Index into _videoDevices of the camera to use. It is -1 during enumeration until the
        /// first enabled device is added.
        /// </summary>
        private static int _activeVideoDevice;

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        private void OnScanCompleted(string[] results)
        {
            // Copies the delegate to a local so that a handler removed between the null check and
            // the call cannot leave a null to invoke.
            EventHandler<ScanCompletedEventArgs> evnt = this.ScanCompleted;
            if (evnt != null)
            {
                evnt(this, new ScanCompletedEventArgs()
                {
                    Barcodes = results
                });
            }
        }

        public event EventHandler<EventArgs> Browse;

        /// <summary>
        /// Returns null when FilePath is null or when no decoded text passes the length filter;
        /// otherwise returns the matching texts. The pixels are converted to straight-alpha Bgra8
        /// because Decode reads the bytes as BGRA32, at 4 bytes per pixel.
        /// </summary>
        public async Task<string[]> OnBrowseCompleted(DocumentReadyEventArgs e)
        {
            if (e.FilePath != null)
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(e.FilePath);
                using (var fileStream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(fileStream);
                    var bitmap = await decoder.GetSoftwareBitmapAsync();
                    try
                    {
                        if (bitmap.BitmapPixelFormat != Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8 || bitmap.BitmapAlphaMode != Windows.Graphics.Imaging.BitmapAlphaMode.Straight)
                        {
                            var converted = Windows.Graphics.Imaging.SoftwareBitmap.Convert(bitmap, Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Straight);
                            // The original bitmap is disposed before the reference is replaced, so
                            // the finally block only has to dispose the converted one.
                            bitmap.Dispose();
                            bitmap = converted;
                        }
                        // One byte per channel, four channels: a 640x480 image needs 4*640*480 =
                        // 1,228,800 bytes.
                        byte[] data = new byte[4 * bitmap.PixelWidth * bitmap.PixelHeight];
                        bitmap.CopyToBuffer(data.AsBuffer());
                        BarcodeReaderGeneric barcodeReader = CreateBarcodeReader();
                        return Decode(barcodeReader, data, bitmap.PixelWidth, bitmap.PixelHeight)?.ToArray();
                    }
                    finally
                    {
                        bitmap?.Dispose();
                    }
                }
            }
            return null;
        }

        public BarcodeScanner()
        {
            BaseApplication.GetCurrentWindow().SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// The first call starts enumeration and returns true before anything is known. A call made
        /// while enumeration is still running sees the list that is already assigned but partly
        /// filled, so it can return false. Later calls report whether any enabled camera was found.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                if (_videoDevices == null)
                {
                    FindVideoDevicesTask = FindVideoDevices();
                    return true; //we assume availability
                }
                return _videoDevices.Count > 0;
            }
        }

        /// <summary>
        /// Gets or sets the lenght of the scanned barcode in characters. 
        /// If is is non-zero, only barcodes of the specified length are scanned. Otherwise, all barcodes are scanned.
        /// </summary>
        public int RequiredLength { get; set; }

        /// <summary>
        /// Gets or sets the address for the rfid scanner.
        /// </summary>
        public string RfidDeviceAddress { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether a browse button (Select from photos) should be shown. 
        /// Used to import barcodes from an existing picture. 
        /// </summary>
        public bool ShowBrowseButton { get; set; }

        /// <summary>
        /// Any earlier popup is closed first. This also stops a Start loop still running for it,
        /// because its captured popup no longer equals _popup.
        /// </summary>
        public void StartScan()
        {
            if (_popup != null)
            {
                ClosePopup();
            }
            // The grid is sized to the window now, and OnSizeChanged keeps it matched afterwards.
            Rect screen = BaseApplication.GetCurrentWindow().Bounds;

            var grid = new Grid() { Width = screen.Width, Height = screen.Height, Background = new SolidColorBrush(Colors.Black) };

            SimpleImageButton button = new SimpleImageButton() // use SimpleImageButton instead of PhoneImageButton for icons with more colors
            {
                Margin = new Thickness(15),
                Source = BaseForm.ImageProvider.GetImage("Cmd.Back.png"),
                BorderThickness = new Thickness(0),
                PressedBackground = new SolidColorBrush(Colors.LightGray),
                PointerOverBackground = new SolidColorBrush(Colors.DarkGray),
                Stretch = Stretch.None,
                Padding = new Thickness(0),
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            button.Click += OnBackClicked;

            var captureElement = new MediaPlayerElement()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.UniformToFill,
            };

            // Children added later are drawn on top, so the preview is added first.
            grid.Children.Add(captureElement);  // video under all buttons
            grid.Children.Add(button);

            // Here the switch button is only added if enumeration has already finished with more
            // than one device.
            if (_videoDevices != null && _videoDevices.Count > 1)
            {
                grid.Children.Add(CreateCameraSwitchBtn());
            }
            if (ShowBrowseButton)
            {
                grid.Children.Add(CreateBrowseBtn());
            }

            _popup = new Popup();
            // Any close that does not go through ClosePopup reaches OnPopupClosed, which reports
            // an empty result.
            _popup.Closed += this.OnPopupClosed;
            _popup.Child = grid;
            _popup.ShowPopup(BaseApplication.GetRootFrame());

            // Start is async void and returns at its first await, so StartScan returns with the
            // popup showing while capture starts.
            Start(captureElement);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BaseApplication.GetCurrentWindow().SizeChanged -= OnSizeChanged;
                if (_popup != null)
                {
                    ClosePopup();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Detaches the Closed handler before closing, so this path raises no empty ScanCompleted.
        /// Clearing _popup ends the capture loops.
        /// </summary>
        private void ClosePopup()
        {
            if (_popup != null)
            {
                _popup.Closed -= this.OnPopupClosed;
                _popup.IsOpen = false;
                _popup = null;
            }
        }

        private void OnSizeChanged(Object sender, WindowSizeChangedEventArgs e)
        {
            if (_popup != null)
            {
                Size screen = e.Size;
                if (_popup.Child is FrameworkElement pageFramework)
                {
                    pageFramework.Width = screen.Width;
                    pageFramework.Height = screen.Height;
                }
            }
        }

        /// <summary>
        /// Closes the popup directly and leaves Closed attached, so OnPopupClosed reports an empty
        /// array and clears _popup.
        /// </summary>
        private void OnBackClicked(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            btn.Click -= OnBackClicked;
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }

        private void OnPopupClosed(object sender, object e)
        {
            OnScanCompleted(new string[0]);
            Popup pop = (Popup)sender;
            pop.Closed -= OnPopupClosed;
            // A popup that closes after a newer scan has started must not clear the newer
            // session's reference.
            if (pop == _popup)
            {
                _popup = null;
            }
        }

        /// <summary>
        /// The last enabled device that meets a condition wins. Example: A (front), B (back), C
        /// (front, default) gives index 0 for A because nothing is chosen yet, then 1 for B because
        /// it is on the back, then 2 for C because it is the default.
        /// </summary>
        private static async Task FindVideoDevices()
        {
            if (_videoDevices == null)
            {
                // The list is assigned before the first await, so callers see it as non-null while
                // devices are still being added.
                _videoDevices = new List<VideoDeviceInfo>();
                _activeVideoDevice = -1;
                var videoDevices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture); //Loading all available video capture devices
                foreach (DeviceInformation device in videoDevices)
                {
                    if (device.IsEnabled)
                    {
                        bool mirror = device.EnclosureLocation != null && device.EnclosureLocation.Panel == Windows.Devices.Enumeration.Panel.Front;

                        if (_activeVideoDevice == -1 || device.IsDefault || (device.EnclosureLocation != null && device.EnclosureLocation.Panel == Windows.Devices.Enumeration.Panel.Back))
                        {
                            _activeVideoDevice = _videoDevices.Count;
                        }
                        _videoDevices.Add(new VideoDeviceInfo { Id = device.Id, Mirror = mirror });
                    }
                }
            }
        }

        private FrameworkElement CreateCameraSwitchBtn()
        {
            PhoneImageButton switchBtn = new PhoneImageButton()
            {
                Margin = new Thickness(15),
                Source = BaseForm.ImageProvider.GetImage("Cmd", "SwitchCamera"),
                BorderThickness = new Thickness(0),
                PressedBackground = new SolidColorBrush(Colors.LightGray),
                PointerOverBackground = new SolidColorBrush(Colors.DarkGray),
                Stretch = Stretch.None,
                Padding = new Thickness(0),
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The click only moves the shared index forward, wrapping around: with 3 devices, 2
            // becomes 0. Start's inner loop sees the change and reopens capture on the new device.
            switchBtn.Click += (object o, RoutedEventArgs e) =>
            {
                _activeVideoDevice = (_activeVideoDevice + 1) % _videoDevices.Count;
            };
            return switchBtn;
        }

        private FrameworkElement CreateBrowseBtn()
        {
            PhoneImageButton browseBtn = new PhoneImageButton()
            {
                Margin = new Thickness(15),
                Source = BaseForm.ImageProvider.GetImage("Cmd", "SelectPhoto", (int)Platform.AppStyle.WhiteColor),
                BorderThickness = new Thickness(0),
                PressedBackground = new SolidColorBrush(Colors.LightGray),
                PointerOverBackground = new SolidColorBrush(Colors.DarkGray),
                Stretch = Stretch.None,
                Padding = new Thickness(0),
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            browseBtn.Click += (object o, RoutedEventArgs e) =>
            {
                // Closing through ClosePopup stops the Start loop without raising an empty
                // ScanCompleted before Browse fires.
                ClosePopup();
                Browse?.Invoke(this, EventArgs.Empty);
            };
            return browseBtn;
        }



        /// <summary>
        /// Outer loop: one VideoCapture per device selection. Inner loop: one frame per pass. Both
        /// stop when the session's popup stops being _popup, which happens on a match, a close or a
        /// new scan.
        /// </summary>
        private async void Start(MediaPlayerElement captureElement)
        {
            // Snapshot of the session's popup. Each comparison with _popup after an await detects
            // that the session has ended.
            Popup popup = _popup;
            try
            {
                if (_videoDevices == null && FindVideoDevicesTask == null)
                {
                    FindVideoDevicesTask = FindVideoDevices();
                }
                if (FindVideoDevicesTask != null)
                {
                    await FindVideoDevicesTask;
                    // The session was closed or replaced during enumeration, so the method returns
                    // without touching the popup.
                    if (popup != _popup)
                    {
                        return;
                    }
                }
                if (_videoDevices == null)
                {
                    return;
                }
                if (_videoDevices.Count > 1)
                {
                    ((Grid)captureElement.Parent).Children.Add(CreateCameraSwitchBtn());
                }
                // With no devices the loop never runs, and the code after it closes the popup; the
                // still-attached Closed handler then reports an empty result.
                while (_videoDevices.Count > 0 && popup == _popup)
                {
                    // Snapshot of the index, so the inner loop condition notices a click on the
                    // switch button.
                    int activeVideoDevice = _activeVideoDevice;
                    var VideoCapture = new VideoCapture();
                    try
                    {
                        byte[] data = null;
                        List<string> results = null;
                        BarcodeReaderGeneric barcodeRreader = null;

                        VideoDeviceInfo info = _videoDevices[activeVideoDevice];

                        await VideoCapture.AssociateVideoPlayerElement(captureElement, info.Id);

                        await VideoCapture.SetStreamProps(1280, 1024);

                        var FocusControl = VideoCapture.MediaCapture.VideoDeviceController.FocusControl;
                        // When focus control is available it is set to continuous, full-range
                        // autofocus, and each frame also asks for a focus pass.
                        if (FocusControl.Supported)
                        {
                            await FocusControl.UnlockAsync();
                            var FocusSettings = new Windows.Media.Devices.FocusSettings();
                            FocusSettings.Mode = Windows.Media.Devices.FocusMode.Continuous;
                            FocusSettings.AutoFocusRange = Windows.Media.Devices.AutoFocusRange.FullRange;
                            FocusControl.Configure(FocusSettings);
                        }

                        // Keeps the display on while frames are being captured; it is released
                        // after the inner loop ends.
                        var DisplayRequest = new Windows.System.Display.DisplayRequest();
                        DisplayRequest.RequestActive();

                        {
                            IBuffer buffer = null;
                            data = null;
                            results = null;

                            barcodeRreader = CreateBarcodeReader();
                            while (popup == _popup && activeVideoDevice == _activeVideoDevice)
                            {
                                if (FocusControl.Supported)
                                {
                                    await FocusControl.FocusAsync();
                                }
                                // Hands back the previous frame's byte array and buffer. Item1 and
                                // Item2 are passed to Decode as width and height, Item3 as the
                                // pixel bytes, and Item4 is kept for the next call.
                                var frame = await VideoCapture.GetVideoFrameAsync(data, buffer);
                                buffer = frame.Item4;
                                if (popup == _popup)
                                {
                                    data = frame.Item3;
                                    if (data != null)
                                    {
                                        // Decoding runs on the thread pool so the UI thread stays
                                        // free while the next frame is awaited.
                                        results = await Task.Run(() => Decode(barcodeRreader, data, frame.Item1, frame.Item2));
                                    }

                                    if (popup == _popup)
                                    {
                                        if (results?.Count > 0)
                                        {
                                            // The event is raised on the UI thread. ClosePopup
                                            // right after detaches Closed, so no empty result
                                            // follows, and it clears _popup, so the outer loop
                                            // ends too.
                                            BaseApplication.RunOnUIThread(() => OnScanCompleted(results.ToArray()));
                                            ClosePopup();
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }

                        DisplayRequest.RequestRelease();

                        // The preview is detached before the capture object is disposed in
                        // finally, so the next device can attach to the same element.
                        captureElement.Source = null;
                        FocusControl = null;
                        DisplayRequest = null;
                    }
                    finally
                    {
                        if (VideoCapture != null)
                        {
                            VideoCapture.Dispose();
                            VideoCapture = null;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Thrown when camera access is refused; after the message, control falls through
                // to close the popup.
                await VideoCapture.ShowCameraPermissionError(ex);
            }
            catch (Exception)
            {
            }
            // If the popup is still open with its handler attached, closing it raises Closed,
            // which reports an empty result.
            popup.IsOpen = false;
            popup.Child = null;
        }

        /// <summary>
        /// A new reader is made per session or image. AutoRotate also tries rotated orientations
        /// and TryHarder spends more time per image, trading speed for more hits.
        /// </summary>
        private ZXing.BarcodeReaderGeneric CreateBarcodeReader()
        {
            var barcodeReader = new BarcodeReader<Windows.Graphics.Imaging.SoftwareBitmap>(bitmap => new SoftwareBitmapLuminanceSource(bitmap))
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions()
                {
                    TryHarder = true
                }
            };
            return barcodeReader;
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing qualifies. With RequiredLength 13,
        /// "4006381333931" is kept and "ABC" is dropped; zero or a negative value keeps every
        /// non-empty text. Duplicate texts are kept.
        /// </summary>
        private List<String> Decode(BarcodeReaderGeneric barcodeRreader, byte[] data, int width, int height)
        {
            List<string> result = null;
            ZXing.Result[] results = barcodeRreader.DecodeMultiple(data, width, height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            if (results != null && results.Length > 0)
            {
                foreach (var item in results)
                {
                    string text = item.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        if (this.RequiredLength <= 0 || text.Length == this.RequiredLength)
                        {
                            if (result == null)
                            {
                                result = new List<string>();
                            }
                            result.Add(text);
                        }
                    }
                }
            }
            return result;
        }
    }
}
