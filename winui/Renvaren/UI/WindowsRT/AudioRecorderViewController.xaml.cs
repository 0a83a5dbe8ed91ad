/*
 * Hosts an audio recorder that captures from a supplied MediaCapture into an MP3 file in the app's
 * temporary folder and reports the result to its owner. The constructor builds the controls in
 * code through ViewDidLoad and wires their events; tapping the round button alternates between
 * Start and Stop, while a DispatcherTimer refreshes the elapsed-time label. Recording, _stopping,
 * _path and _startTime are the state shared across these handlers. Save or Cancel stop any running
 * capture, then raise Finished with the recorded path or null. Dispose(bool) detaches the UI
 * handlers, disposes the capture and can delete the temporary file.
 */
using System;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.Media.Capture;
using Windows.Media;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics.Display;

namespace Renvaren.UI.WindowsRT
{
    public sealed partial class AudioRecorderViewController : UserControl
    {
        /// <summary>
        /// Set by Start and read on every timer tick, so the label shows time since the last
        /// recording began.
        /// </summary>
        DateTime _startTime;
        public event EventHandler<DocumentReadyEventArgs> Finished;

        private DispatcherTimer _timer { get; set; }
        private Border _recordButton { get; set; }
        private TextBlock _timeLabel { get; set; }
        private MediaCapture _capture { get; set; }
        public Quality audioQuality { get; set; }
        public bool Recording { get; set; }
        /// <summary>
        /// Set only while StopRecordAsync is pending, so a second Stop call from a tap, a button or
        /// the limitation event returns at once.
        /// </summary>
        private bool _stopping;

        /// <summary>
        /// Full path of the file created by the latest Start; it stays null until a recording has
        /// begun.
        /// </summary>
        private string _path
        {
            get; set;
        }

        public Button SaveButton
        {
            get; set;
        }

        public Button CancelButton
        {
            get; set;
        }


        public AudioRecorderViewController(MediaCapture capture)
            : base()
        {
            this.InitializeComponent();
            this._capture = capture;
            this._timer = new DispatcherTimer();
            // The controls are added and their handlers attached here, so the instance is ready
            // once the constructor returns.
            this.ViewDidLoad();
        }


        public void ViewDidLoad()
        {
            _titleBackground.Background = (SolidColorBrush)Platform.AppStyle.TitleBackground;
            _titleTextBlock.Foreground = (SolidColorBrush)Platform.AppStyle.TitleForeground;
            _titleTextBlock.Text = Platform.GetLocalizedString("Cmd.RecordAudio");

            // A Border serves as the record button; a corner radius of half its 100-pixel width
            // (50) makes it a circle, which Start squares off and later code restores.
            this._recordButton = new Border();
            this._recordButton.Background = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0));
            this._recordButton.Width = 100;
            this._recordButton.Height = 100;
            this._recordButton.HorizontalAlignment = HorizontalAlignment.Center;
            this._recordButton.CornerRadius = new CornerRadius(this._recordButton.Width / 2);
            this._recordButton.Margin = new Thickness { Left = 3, Top = 3, Right = 3, Bottom = 3 };
            // Grid layout: row 1 holds the button, row 2 the time label, both spanning the two
            // columns; row 3 holds Cancel in column 0 and Save in column 1.
            Grid.SetColumnSpan(this._recordButton, 2);
            Grid.SetRow(this._recordButton, 1);
            this.audioRecorderGrid.Children.Add(this._recordButton);

            this._timeLabel = new TextBlock();
            this._timeLabel.Text = "00:00";
            this._timeLabel.HorizontalAlignment = HorizontalAlignment.Center;
            this._timeLabel.Margin = new Thickness { Left = 3, Top = 3, Right = 3, Bottom = 3 };
            this._timeLabel.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumnSpan(this._timeLabel, 2);
            Grid.SetRow(this._timeLabel, 2);
            this.audioRecorderGrid.Children.Add(this._timeLabel);


            this.SaveButton = new Button();
            // Save stays disabled until a recording has been stopped, so a saved path normally
            // points at a finished file.
            this.SaveButton.IsEnabled = false;
            this.SaveButton.Content = Platform.GetLocalizedString("Cmd.Save");
            this.SaveButton.Margin = new Thickness { Left = 3, Top = 3, Right = 3, Bottom = 3 };
            this.SaveButton.HorizontalAlignment = HorizontalAlignment.Stretch;

            this.CancelButton = new Button();
            this.CancelButton.Content = Platform.GetLocalizedString("Cmd.Cancel");
            this.CancelButton.Margin = new Thickness { Left = 3, Top = 3, Right = 3, Bottom = 3 };
            this.CancelButton.HorizontalAlignment = HorizontalAlignment.Stretch;

            Grid.SetColumn(this.SaveButton, 1);
            Grid.SetRow(this.SaveButton, 3);
            Grid.SetColumn(this.CancelButton, 0);
            Grid.SetRow(this.CancelButton, 3);
            this.audioRecorderGrid.Children.Add(this.SaveButton);
            this.audioRecorderGrid.Children.Add(this.CancelButton);

            this._recordButton.Tapped += OnRecordStopButtonClick;
            this._timer.Tick += ev_TimeElapsed;
            this.SaveButton.Click += OnSaveCliked;
            this.CancelButton.Click += OnCancelCliked;
            // The capture can raise these events from outside the UI thread; both handlers marshal
            // their work onto the DispatcherQueue.
            _capture.RecordLimitationExceeded += ev_RecordLimitationExceeded;
            _capture.Failed += ev_Failed;
        }

        private void DeleteTempFile()
        {
            // Exceptions from the delete are swallowed, so clean-up never interrupts Dispose.
            if (!string.IsNullOrEmpty(this._path) && System.IO.File.Exists(this._path))
            {
                try
                {
                    System.IO.File.Delete(this._path);
                }
                catch { }
            }
        }


        public void OnRecordStopButtonClick(object sender, TappedRoutedEventArgs args)
        {
            // Recording is the only state consulted, so every tap alternates between Start and
            // Stop.
            if (!this.Recording)
            {
                this.Start();
            }
            else { this.Stop(); }
        }

        

        public void OnSaveCliked(object sender, RoutedEventArgs args)
        {
            if (this.Recording)
            {
                this.Stop();
            }
            // If no recording was ever started, _path is still null and the owner receives a null
            // path and a null MIME type.
            OnFinished(this._path); // inform owner
        }

        public void OnCancelCliked(object sender, RoutedEventArgs args)
        {
            if (this.Recording)
                this.Stop();
            // Passing null tells the owner that no document was produced, even when a temporary
            // file exists.
            OnFinished(null); // inform owner
        }

        public void ev_TimeElapsed(object sender, object args)
        {
            // Minutes come from the truncated TotalMinutes, so they go past 59 instead of
            // wrapping; for example, 125 seconds gives 2 and 5, shown as "02:05".
            TimeSpan timeDifference = DateTime.Now - this._startTime;
            this._timeLabel.Text = string.Format("{0:00}:{1:00}", (int)timeDifference.TotalMinutes, timeDifference.Seconds);
        }

        /// <summary>
        /// Raised by the capture outside the UI thread, so the UI is reset and the message shown
        /// on the dispatcher queue.
        /// </summary>
        public void ev_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            string message = string.Format("Code: {0}. {1}", errorEventArgs.Code, errorEventArgs.Message);
            this.DispatcherQueue.TryEnqueue(() =>
            {
                _recordButton.CornerRadius = new CornerRadius(this._recordButton.Width / 2);
                this._timer.Stop();
                Recording = false;
                BaseForm.MessageBox("Error", message);
            });
        }

        public void ev_RecordLimitationExceeded(MediaCapture sender)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                // The Recording check skips Stop when the capture has already ended through
                // another path.
                if (this.Recording)
                    this.Stop();
            });
        }



        public async void Start()
        {
            try
            {
                this._startTime = DateTime.Now;
                // The name uses day, month and year without padding, so day 5 of month 3 gives
                // Rec_5_3_ followed by the year; GenerateUniqueName picks a different name when
                // another recording on the same day already used it.
                var fileName = $"Rec_{_startTime.Day}_{_startTime.Month}_{_startTime.Year}.mp3";
                var storageFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);
                _path = storageFile.Path;
                // Any Quality value other than Low, Medium or High leaves the encoder on Auto.
                AudioEncodingQuality quality = AudioEncodingQuality.Auto;
                switch (audioQuality)
                {
                    case Quality.Low:
                        quality = AudioEncodingQuality.Low;
                        break;
                    case Quality.Medium:
                        quality = AudioEncodingQuality.Medium;
                        break;
                    case Quality.High:
                        quality = AudioEncodingQuality.High;
                        break;
                    default:
                        break;
                }

                Recording = true;

                // Save is disabled again so the previous file cannot be handed over while a new
                // one is being written.
                if (SaveButton.IsEnabled)
                    SaveButton.IsEnabled = false;

                // A default CornerRadius is zero, turning the circle into a square while the
                // capture is running.
                _recordButton.CornerRadius = new CornerRadius();
                this._timer.Start();
                // The timer and button shape change before this await; if it throws, the catch
                // resets Recording, the timer and the button and shows a message.
                await this._capture.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateMp3(quality), storageFile);
            }
            catch (Exception e)
            {
                // Only the text before the first '(' is shown; if the message contains no '(', it
                // is shown whole.
                string message = e.Message.Split('(')[0];
                Recording = false;
                this._timer.Stop();
                _recordButton.CornerRadius = new CornerRadius(this._recordButton.Width / 2);
                BaseForm.MessageBox("Error", message);
            }
        }

        private async void Stop()
        {
            if (_stopping)
                return;
            _stopping = true;
            // The button returns to a circle at once, before the capture has actually stopped.
            _recordButton.CornerRadius = new CornerRadius(this._recordButton.Width / 2);
            try
            {
                await this._capture.StopRecordAsync();
            }
            finally
            {
                // The finally clears the guard even when StopRecordAsync throws, so a later Stop
                // can try again.
                _stopping = false;
            }
            // Save is enabled only after StopRecordAsync has completed, and Recording stays true
            // until then.
            if (!this.SaveButton.IsEnabled)
                this.SaveButton.IsEnabled = true;
            this._timer.Stop();
            Recording = false;
        }


        private void OnFinished(string path)
        {
            if (Finished != null)
            {
                // A MIME type is looked up only for a non-empty path, so a cancelled recording
                // reports null for both values.
                string mimeType = string.IsNullOrEmpty(path) ? null : Renvaren.UI.MimeTypeResolver.TryGetMimeType(path);
                var args = new DocumentReadyEventArgs(path, mimeType);
                Finished(this, args);
            }
        }

        public void Dispose(bool clear)
        {
            if (clear)
                this.DeleteTempFile();
            // The capture passed to the constructor is disposed here, so the caller must not use
            // it after Dispose.
            _capture.Dispose();
            this._timer.Tick -= ev_TimeElapsed;
            this.SaveButton.Click -= OnSaveCliked;
            this.CancelButton.Click -= OnCancelCliked;
            this._recordButton.Tapped -= OnRecordStopButtonClick;
            
        }
    }
}
