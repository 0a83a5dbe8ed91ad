/*
 * Wraps one MediaCapture and one MediaPlayer to show a live camera preview in a XAML
 * MediaPlayerElement, pick photo and video-record stream formats, grab single uncompressed BGRA
 * frames, and report a missing camera permission. AssociateVideoPlayerElement has to run first: it
 * initializes the capture device, which the stream setters and frame capture all use. It also
 * stores the preview frame format whose size GetVideoFrameAsync reports. Dispose releases the
 * player, the capture and the frame-based media source together.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Popups;

namespace Renvaren.UI.WindowsRT {
    class VideoCapture : IDisposable {
        MediaCapture _mediaCapture;
        MediaPlayer _mediaPlayer;
        MediaSource _mediaSource;
        /// <summary>
        /// Set only in AssociateVideoPlayerElement, so GetVideoFrameAsync depends on that method
        /// having run; the stream setters below do not reassign it.
        /// </summary>
        VideoMediaFrameFormat _frameFormat;

        public MediaCapture MediaCapture {
            get { return this._mediaCapture; }
        }

        public VideoCapture() {
            _mediaCapture = new MediaCapture();
            _mediaPlayer = new MediaPlayer();
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // The player is paused and disposed before the capture device and the media source
                // it reads from are released.
                this._mediaPlayer?.Pause();
                this._mediaPlayer?.Dispose();
                this._mediaCapture?.Dispose();
                this._mediaSource?.Dispose();
            }
        }

        public async Task AssociateVideoPlayerElement(MediaPlayerElement playerElement, string deviceId = null) {
            // A null or empty id selects the first enumerated video capture device; with no
            // devices the id stays null and is passed on as is.
            if (string.IsNullOrEmpty(deviceId)) {
                // get any available video device
                var devs = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                deviceId = devs.FirstOrDefault()?.Id;
            }

            // Exclusive control is requested, which the stream-property setters below rely on to
            // change formats.
            MediaCaptureInitializationSettings captureInitSettings = new MediaCaptureInitializationSettings() {
                VideoDeviceId = deviceId,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Auto
            };

            await this._mediaCapture.InitializeAsync(captureInitSettings);

            // First throws InvalidOperationException if the device exposes no VideoRecord frame
            // source.
            var frameSource = this._mediaCapture.FrameSources
                .First(source => source.Value.Info.MediaStreamType == MediaStreamType.VideoRecord).Value;

            this._mediaPlayer.RealTimePlayback = true;
            this._mediaPlayer.AutoPlay = true;
            // The source is kept in a field only so Dispose can release it.
            this._mediaPlayer.Source = this._mediaSource = MediaSource.CreateFromMediaFrameSource(frameSource);

            playerElement.SetMediaPlayer(this._mediaPlayer);

            this._frameFormat = frameSource.CurrentFormat.VideoFormat;
        }

        /// <summary>
        /// Picks the smallest photo format, by pixel count, that covers both requested sides, else
        /// the largest available. Example: asking 1000x700 among 640x480, 1280x720 and 1920x1080
        /// selects 1280x720; asking 4000x3000 selects 1920x1080. Returns the chosen size.
        /// </summary>
        internal async Task<Tuple<uint, uint>> SetStreamProps(int width, int height) {
            var ordered = this._mediaCapture.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.Photo)
                .OfType<VideoEncodingProperties>()
                .OrderBy(p => p.Width * p.Height);

            var eps = ordered.FirstOrDefault(p => p.Width >= width && p.Height >= height)
                ?? ordered.LastOrDefault();

            await this._mediaCapture.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.Photo, eps);

            return new Tuple<uint, uint>(eps.Width, eps.Height);
        }

        internal async Task<Tuple<uint, uint>> SetVideoStreamProps(Renvaren.UI.Quality quality) {
            var allProps = this._mediaCapture.VideoDeviceController
                .GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord)
                .OfType<VideoEncodingProperties>()
                .Where(IsMp4Compatible)
                .ToList();

            // Only formats passing IsMp4Compatible count, so a device offering just MJPEG lands
            // here.
            if (allProps.Count == 0)
                throw new InvalidOperationException("No MP4-compatible video stream formats are available on this device.");

            // Deduplicate by resolution, keeping the highest frame-rate variant for each,
            // then sort ascending by pixel count.
            var candidates = allProps
                .GroupBy(p => p.Width * p.Height)
                .OrderBy(g => g.Key)
                .Select(g => g.OrderByDescending(GetFrameRate).First())
                .ToList();

            // Grouping is by pixel count, so two shapes with equal area, such as 1280x720 and
            // 960x960, collapse into one candidate with the higher frame rate.
            VideoEncodingProperties eps;
            switch (quality) {
                case Quality.Lowest: eps = candidates.First(); break;
                case Quality.Highest: eps = candidates.Last(); break;
                // Any other quality takes the upper middle entry: five candidates give index 2,
                // four give index 2 as well.
                default: eps = candidates[candidates.Count / 2]; break;
            }

            await this._mediaCapture.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.VideoRecord, eps);
            return new Tuple<uint, uint>(eps.Width, eps.Height);
        }

        static bool IsMp4Compatible(VideoEncodingProperties p) {
            // Subtypes are matched case-insensitively against an allow-list; anything not listed,
            // including MJPEG, is rejected.
            if (string.IsNullOrEmpty(p.Subtype))
                return false;

            // MJPEG requires Media Foundation MJPEG decode support, absent on many ARM Windows
            // devices — the default HEVC / H.264 formats can silently be replaced by MJPEG if
            // the system considers them unavailable, so exclude it explicitly.
            if (string.Equals(p.Subtype, MediaEncodingSubtypes.Mjpg, StringComparison.OrdinalIgnoreCase))
                return false;

            // H.264 and HEVC are universally available and preferred for MP4 output.
            // Raw uncompressed formats carry no codec-availability risk.
            return string.Equals(p.Subtype, MediaEncodingSubtypes.H264, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Subtype, MediaEncodingSubtypes.Hevc, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Subtype, MediaEncodingSubtypes.Nv12, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Subtype, MediaEncodingSubtypes.Yuy2, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Subtype, "YV12", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Subtype, "IYUV", StringComparison.OrdinalIgnoreCase);
        }

        static double GetFrameRate(VideoEncodingProperties p) {
            // Missing or zero-denominator rates return 0 so such formats sort last within their
            // resolution group; 30000/1001 gives about 29.97.
            if (p.FrameRate != null && p.FrameRate.Denominator != 0)
                return (double)p.FrameRate.Numerator / p.FrameRate.Denominator;
            return 0;
        }

        /// <summary>
        /// Captures one photo as uncompressed BGRA into memory and copies it into the caller's
        /// buffer. Width and height come from the stored preview format, not from the photo, and
        /// the second argument is returned untouched.
        /// </summary>
        public async Task<Tuple<int, int, byte[], IBuffer>> GetVideoFrameAsync(byte[] data, IBuffer unused) {
            using var memStream = new InMemoryRandomAccessStream();
            await this._mediaCapture.CapturePhotoToStreamAsync(ImageEncodingProperties.CreateUncompressed(MediaPixelFormat.Bgra8), memStream);
            await memStream.FlushAsync();
            // Rewinds after the write so the copy starts at the first byte.
            memStream.Seek(0);

            // A buffer of at least the stream size is reused, so it may be longer than the frame;
            // otherwise one of exactly that size is allocated.
            if (data == null || data.Length < (int)memStream.Size)
                data = new byte[memStream.Size];

            using var readStream = memStream.AsStreamForRead();
            await readStream.ReadAsync(data, 0, (int)memStream.Size);

            return new Tuple<int, int, byte[], IBuffer>((int)this._frameFormat.Width, (int)this._frameFormat.Height, data, unused);
        }

        /// <summary>
        /// The message joins the localized text, or an English fallback, with the first line of the
        /// exception message.
        /// </summary>
        public static async Task ShowCameraPermissionError(System.UnauthorizedAccessException exc) {
            // "App is missing Camera permission.\r\nAllow access to camera.  (0x80070005)"
            var dlg = new MessageDialog((Platform.GetLocalizedString("Alert.PermissionCapabilityCamera") ?? "App is missing Camera permission.") + "\r\n" + exc.Message.Split('\r', '\n')[0]
                , Platform.GetLocalizedString("Alert.CameraAccessTitle"));
            BaseApplication.AssociatePopup(dlg);
            await dlg.ShowAsync();
            // Runs only after the dialog is dismissed, opening the system camera privacy settings.
            await Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-webcam"));
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer is suppressed because all cleanup happens here.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
