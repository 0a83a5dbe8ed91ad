/*
 * Offers keyword spotting through a PocketSphinx decoder on the microphone and free-form dictation
 * through the platform SpeechRecognizer. Init checks preconditions and asks for record audio
 * permission. A background thread then syncs the bundled Sphinx model files into storage by
 * comparing MD5 lists, and posts recognizer creation back to the main looper, where the one-shot
 * success callback fires. Keyword hits come from the nested recorder-and-decoder class, whose
 * events are posted to the main looper and filtered against the last requested keyword. Platform
 * results reach TextRecognized through the explicit IRecognitionListener members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Speech;
using Android.Util;
using Android.Widget;
using PocketSphinx;
using SphinxBase;
using Renvaren.UI;

namespace Renvaren.UI.MonoDroid
{
    public class SpeechRecognizerService : Java.Lang.Object, ISpeechRecognizerService, IRecognitionListener
    {
		private static readonly string SphinxFilesDir = "Sphinx";
		private static readonly string SphinxAssetsListName = "assets.lst";
        private static readonly string Md5Ext = ".md5";
        private BaseActivity _activity;
        public string _storageDirectory;
        /// <summary>
        /// One-shot completion callback for Init, cleared by InvokeCallback so that it runs at most
        /// once.
        /// </summary>
        private Action<bool> _successCallback;
        /// <summary>
        /// Main-looper handler that brings results of the install thread back to the UI thread.
        /// </summary>
        private Handler _handler;
        private SphinxSpeechRecognizer _sphinxRecognizer;
        private SpeechRecognizer _androidRecognizer;
        /// <summary>
        /// Keyword that Sphinx hypotheses must equal exactly before any keyword event is raised.
        /// </summary>
        private string _lastKeyword;

		public event EventHandler<string> KeywordRecognized;
		public event EventHandler<IList<RecognizedResult>> TextRecognized;

        public SpeechRecognizerService(BaseActivity activity)
        {
            _activity = activity;
            _handler = new Handler(Looper.MainLooper);
        }

        protected SpeechRecognizerService(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// The activity and callback are dropped on both dispose paths. The Sphinx handler is
        /// detached before disposal so that a posted event cannot call back into a disposed
        /// service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _activity = null;
            _successCallback = null;

            if (disposing)
            {
                if (_handler != null)
                {
                    _handler.RemoveCallbacksAndMessages(null);
                    _handler.Dispose();
                    _handler = null;
                }

                if (_sphinxRecognizer != null)
                {
                    _sphinxRecognizer.RecognizerEvent -= SphinxRecognizerEvent;
                    _sphinxRecognizer.Dispose();
                    _sphinxRecognizer = null;
                }

                if(_androidRecognizer != null)
                {
                    _androidRecognizer.Dispose();
                    _androidRecognizer = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Fails at once, with a toast, when no storage directory is given or the device has no
        /// recognition service. Otherwise the outcome arrives later through the callback, after
        /// permission, folder creation, file install and recognizer creation.
        /// </summary>
        public void Init(string storageDirectory, Action<bool> successCallback)
        {
            _storageDirectory = storageDirectory;
            _successCallback = successCallback;

            if (string.IsNullOrEmpty(_storageDirectory) || !SpeechRecognizer.IsRecognitionAvailable(_activity))
            {
                InvokeCallback(false, string.IsNullOrEmpty(_storageDirectory) ? "Storage directory not set" : "Speech recognition not available");
                return;
            }

            _activity.CheckPermissions(new string[] { Android.Manifest.Permission.RecordAudio }, (p, r) =>
            {
                // Exactly one permission was requested, so exactly one result is expected.
                if (r.Length == 1 && r[0] == Android.Content.PM.Permission.Granted)
                {
                    var sphinxPath = Path.Combine(_storageDirectory, SphinxFilesDir);
                    if(!Directory.Exists(sphinxPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(sphinxPath);
                        }
                        catch
                        {
                            // The install thread is not started after this failure.
                            InvokeCallback(false, "Failed to create sphinx data folder");
                            return;
                        }
                    }

                    // Copying model assets is file I/O and runs off the UI thread;
                    // InstallSphinxFiles posts its outcome back through _handler.
                    var thread = new Thread(new ThreadStart(InstallSphinxFiles));
                    thread.Start();    
                }
                else
                {
                    InvokeCallback(false, "Record audio permissions not granted");
                }
            });
        }

        /// <summary>
        /// Returns false until Init has finished creating recognizers. It also returns false while
        /// a keyword thread is already running, because the nested StartListening refuses a second
        /// thread; _lastKeyword is still replaced in that case.
        /// </summary>
        public bool StartListeningKeyword(string keyword)
        {
            if(_sphinxRecognizer != null)
            {
                _lastKeyword = keyword;
                return _sphinxRecognizer.StartListening(keyword);
            }

            _lastKeyword = null;
            return false;
        }

        public void StopListeningKeyword()
        {
            if(_sphinxRecognizer != null)
            {
                _sphinxRecognizer.StopListening();
            }
        }

        /// <summary>
        /// Does nothing before recognizers exist. Results arrive through OnResults or OnError.
        /// </summary>
        public void StartListeningText()
        {
            if(_androidRecognizer != null)
            {
                using (var intent = new Intent(RecognizerIntent.ActionRecognizeSpeech))
                {
                    intent.PutExtra(RecognizerIntent.ExtraLanguagePreference, "en");
                    intent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
                    // The offline preference extra is only added on API level 23 and above.
                    if ((int)Build.VERSION.SdkInt >= 23)
                    {
                        intent.PutExtra(RecognizerIntent.ExtraPreferOffline, true);
                    }

                    _androidRecognizer.StartListening(intent);
                }
            }
        }

        public void StopListeningText()
        {
            if(_androidRecognizer != null)
            {
                // Cancel stops the session without delivering results.
                _androidRecognizer.Cancel();
            }
        }

        /// <summary>
        /// The callback is read and cleared before it is invoked, so a re-entrant or later call
        /// cannot fire it again. A toast is shown only for a failure that has a message.
        /// </summary>
        void InvokeCallback(bool success, string errMsg)
        {
            var cb = _successCallback;
            _successCallback = null;
            if (cb != null) { cb(success); }
            if (!success && !string.IsNullOrEmpty(errMsg))
            {
                Android.Widget.Toast.MakeText(_activity, errMsg, Android.Widget.ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Runs on the main looper via the post in InstallSphinxFiles. The model and dictionary
        /// paths match where InstallSphinxFiles copies the assets. Any exception, including a
        /// microphone that is busy, is reported as failure through the callback.
        /// </summary>
        void CreateRecognizers()
        {
            try
            {
                var sphinxPath = Path.Combine(_storageDirectory, SphinxFilesDir);
                var config = Decoder.DefaultConfig();
                config.SetString("-hmm", Path.Combine(sphinxPath, "en-us-ptm"));
                config.SetString("-dict", Path.Combine(sphinxPath, "cmudict-en-us.dict"));
                config.SetFloat("-kws_threshold", 0.1f);
                _sphinxRecognizer = SphinxSpeechRecognizer.CreateSpeechRecognizer(config);
                _sphinxRecognizer.RecognizerEvent += SphinxRecognizerEvent;
                _androidRecognizer = SpeechRecognizer.CreateSpeechRecognizer(_activity);
                _androidRecognizer.SetRecognitionListener(this);
                InvokeCallback(true, null);
            }
            catch (Exception ex)
            {
                InvokeCallback(false, string.Format("Failed to create recognizers: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Runs on the main looper, because the nested recognizer posts its events there. When a
        /// partial hypothesis matches the keyword, listening is stopped. Stopping posts a Result
        /// with the final hypothesis, and that Result, if it still matches, raises
        /// KeywordRecognized. Matching events of other types also stop listening, but those are
        /// posted without a hypothesis.
        /// </summary>
        void SphinxRecognizerEvent(object sender, SphinxSpeechRecognizer.RecognizerEventArgs e)
        {
            if (e.Hypothesis != null && e.Hypothesis.Hypstr == _lastKeyword)
            {
                if (e.Type == SphinxSpeechRecognizer.EventType.Result)
                {
                    var handler = KeywordRecognized;
                    if (handler != null)
                    {
                        handler(this, e.Hypothesis.Hypstr);
                    }
                }
                else
                {
                    _sphinxRecognizer.StopListening();
                }
            }
        }

        void InstallSphinxFiles()
        {
            // Names missing from storage or whose hash differs are copied. Installed names that
            // are absent from the assets are deleted. For installed {a:1, b:2} and assets {a:1,
            // c:3}, c is copied, b is deleted and a is left alone.
            List<string> toInstall = new List<string>();
            var assets = GetSphinxAssets();
            var installed = GetSphinxInstalledFiles();
            var toRemove = installed.Select(kp => kp.Key).ToList();
            
            foreach(string assetName in assets.Keys)
            {
                bool bExists = installed.ContainsKey(assetName);
                if (bExists)
                {
                    toRemove.Remove(assetName);
                }

                if (!bExists || !installed[assetName].Equals(assets[assetName]))
                {
                    toInstall.Add(assetName);
                }
            }

            try
            {
                foreach (string assetName in toInstall)
                {
                    // Asset paths are relative to the Sphinx asset folder and are copied to the
                    // same relative path under the storage directory, with subfolders created as
                    // needed.
                    var openFile = Path.Combine(SphinxFilesDir, assetName);
                    using (var sourceStream = _activity.Assets.Open(openFile))
                    {                    
                        string saveFile = Path.Combine(_storageDirectory, openFile);
                        Directory.CreateDirectory(Path.GetDirectoryName(saveFile));
                           
                        using (var outputStream = File.Open(saveFile, FileMode.Create))
                        {
                            sourceStream.CopyTo(outputStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On a copy failure no files are deleted, the list is not rewritten and no
                // recognizers are created; only the failure callback is posted.
                _handler.Post(() => InvokeCallback(false, string.Format("Failed to install sphinx files: {0}", ex.Message)));
                return;
            }

            // Deletion failures are ignored, so a stale file may remain without stopping
            // initialisation.
            foreach(string assetName in toRemove)
            {
                var deleteFile = Path.Combine(_storageDirectory, SphinxFilesDir, assetName);
                if(File.Exists(deleteFile))
                {
                    try { File.Delete(deleteFile); }
                    catch { } //ignore
                }
            }

            // The list is rewritten as "name hash" lines for every bundled asset, which is the
            // format GetSphinxInstalledFiles parses on the next run.
            if (toInstall.Count > 0) //update list file
            {
                using (var sourceStream = new StreamWriter(Path.Combine(_storageDirectory, SphinxFilesDir, SphinxAssetsListName), false))
                {
                    foreach (var kp in assets)
                    {
                        sourceStream.WriteLine("{0} {1}", kp.Key, kp.Value);
                    }
                }
            }

            _handler.Post(() => 
            {
                CreateRecognizers();
            });            
        }

        /// <summary>
        /// Reads the bundled list, one file name per line, and takes each hash from the first line
        /// of the matching .md5 asset. Names whose hash file cannot be read are dropped and so are
        /// never installed. A repeated name throws inside the try and is skipped, which keeps the
        /// first hash.
        /// </summary>
        Dictionary<string, string> GetSphinxAssets()
        {
			using(var list = new StreamReader(_activity.Assets.Open(Path.Combine(SphinxFilesDir, SphinxAssetsListName))))
			{
                var result = new Dictionary<string, string>();

                while(!list.EndOfStream)
                {
                    string fileName = list.ReadLine();
                    var md5File = Path.Combine(SphinxFilesDir, fileName) + Md5Ext;
                    try
                    {
                        using(var md5Stream = new StreamReader(_activity.Assets.Open(md5File)))
                        {
                            result.Add(fileName, md5Stream.ReadLine());
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return result;
			}
        }

        /// <summary>
        /// Returns an empty map when no list has been written yet, so every asset counts as new.
        /// Each non-empty line is split on spaces; the first field is the name and the second is
        /// the hash.
        /// </summary>
        public Dictionary<string, string> GetSphinxInstalledFiles()
        {
            var result = new Dictionary<string, string>();
            var installed = Path.Combine(_storageDirectory, SphinxFilesDir, SphinxAssetsListName);       

            if(File.Exists(installed))
            { 
                //get list of installed files
				using (var list = new StreamReader(installed))
				{
					while (!list.EndOfStream)
					{
						var line = list.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            var split = line.Split(' ');
                            result.Add(split[0], split[1]);
                        }
					}
				}
            }

            return result;
        }

        #region IRecognitionListener implementation

        void IRecognitionListener.OnReadyForSpeech(Bundle @params)
        {
        }

        void IRecognitionListener.OnBeginningOfSpeech()
        {
        }

        void IRecognitionListener.OnRmsChanged(float rmsdB)
        {
        }

        void IRecognitionListener.OnBufferReceived(byte[] buffer)
        {
        }

        void IRecognitionListener.OnEndOfSpeech()
        {
        }

        /// <summary>
        /// A null list tells subscribers that the session ended without results.
        /// </summary>
        void IRecognitionListener.OnError([GeneratedEnum] SpeechRecognizerError error)
        {
            var handler = TextRecognized;
            if (handler != null)
            {
                handler(this, null);
            }
        }

        void IRecognitionListener.OnResults(Bundle results)
        {
            var handler = TextRecognized;
            if (handler != null)
            {
                // Confidence scores and recognized strings come as parallel arrays keyed by the
                // platform constants.
                var probabilities = results.GetFloatArray(SpeechRecognizer.ConfidenceScores);
                var recognized = results.GetStringArrayList(SpeechRecognizer.ResultsRecognition);

                // Results are raised when strings are present; pairs are built up to the shorter
                // length, for example 3 scores and 5 strings give 3 results. Without scores every
                // string is raised with a score of 0.
                if ((recognized?.Count ?? 0) > 0)
                {
                    bool hasScores = (probabilities?.Length ?? 0) > 0;
                    var list = new List<RecognizedResult>();
                    for (int i = 0; i < (hasScores ? Math.Min(probabilities.Length, recognized.Count) : recognized.Count); i++)
                    {
                        list.Add(new RecognizedResult(recognized[i], hasScores ? probabilities[i] : 0f));
                    }

                    handler(this, list);
                }
            }
        }

        void IRecognitionListener.OnPartialResults(Bundle partialResults)
        {
        }

        void IRecognitionListener.OnEvent([GeneratedEnum] int eventType, Bundle @params)
        {
        }

        #endregion

        /// <summary>
        /// Wraps a PocketSphinx decoder and an AudioRecord. Audio is read and decoded on a private
        /// thread, and every event is posted to a main-looper handler. Stopping sets _abort under
        /// _lock and blocks on _signal until the thread has stopped the recorder, ended the
        /// utterance and called Notify.
        /// </summary>
        private class SphinxSpeechRecognizer : IDisposable
        {
            public enum EventType { BeginningOfSpeech, EndOfSpeech, PartialResult, Result, Error, Timeout };
            /// <summary>
            /// The only caller, StartListening, passes this value, so the timeout branches in
            /// RecognizerThread stay inactive there.
            /// </summary>
            public const int NoTimeout = -1;

            public event EventHandler<RecognizerEventArgs> RecognizerEvent;
            private Decoder _decoder;
            private AudioRecord _recorder;
            private Thread _thread;
            int _sampleRate;
            int _bufferSize;
            bool _abort;
            Handler _handler;
            Signal _signal;

            /// <summary>
            /// A recorder that fails to initialise, for example because the microphone is busy,
            /// causes the instance to be disposed and an exception to be thrown, which
            /// CreateRecognizers reports as failure.
            /// </summary>
            public static SphinxSpeechRecognizer CreateSpeechRecognizer(Config config)
            {
                var recognizer = new SphinxSpeechRecognizer(config);
                if (recognizer._recorder.State == Android.Media.State.Uninitialized)
                {
                    recognizer.Dispose();
                    throw new System.Exception("Unable to initialize audio recording. Microphone might be already in use.");
                }
                else
                {
                    return recognizer;
                }
            }

            private object _lock = new object();
            SphinxSpeechRecognizer(Config config)
            {
                _handler = new Handler(Looper.MainLooper);
                _signal = new Signal(false, true);
                _decoder = new Decoder(config);
                _sampleRate = (int)(_decoder.GetConfig().GetFloat("-samprate"));
                // Holds 0.4 seconds of 16-bit mono audio in bytes: at 16000 Hz that is 16000 × 0.4
                // × 2 = 12800 bytes. It is raised to the platform minimum when that is larger.
                _bufferSize = (int)Math.Round(_sampleRate * 0.4f * 2);
                int minSize = AudioRecord.GetMinBufferSize(_sampleRate, ChannelIn.Mono, Encoding.Pcm16bit);
                if (_bufferSize < minSize)
                {
                    _bufferSize = minSize;
                }
                _recorder = new AudioRecord(AudioSource.VoiceRecognition, _sampleRate, ChannelIn.Mono, Encoding.Pcm16bit, _bufferSize);
            }

            /// <summary>
            /// The thread is stopped first so that the loop is no longer reading the recorder or
            /// feeding the decoder when they are released.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        if (_thread != null)
                        {
                            StopRecognizerThread();
                        }

                        if (_handler != null)
                        {
                            _handler.RemoveCallbacksAndMessages(null);
                            _handler.Dispose();
                            _handler = null;
                        }

                        if (_decoder != null)
                        {
                            _decoder.Dispose();
                            _decoder = null;
                        }

                        if (_recorder != null)
                        {
                            _recorder.Stop();
                            _recorder.Release();
                            _recorder.Dispose();
                            _recorder = null;
                        }
                    }

                    disposedValue = true;
                }
            }

            #region IDisposable Support
            private bool disposedValue = false;

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion

            /// <summary>
            /// At most one recognition thread exists at a time. The keyphrase is registered as a
            /// search named "keyword" and made the active search before the thread starts.
            /// </summary>
            public bool StartListening(string keyword)
            {                
                if(_thread != null)
                {
                    return false;
                }

                _decoder.SetKeyphrase("keyword", keyword);
                _decoder.SetSearch("keyword");

                _thread = new Thread(RecognizerThread);
                _thread.Start(NoTimeout);
                return true;
            }               

            public class RecognizerEventArgs : EventArgs
            {
                public EventType Type;
                public Hypothesis Hypothesis;
                public string ErrorMsg;
            }

            /**
             * Stop listening for speech.
             */
            public void StopListening()
            {
                // Posts a Result only when a thread was actually running. The hypothesis is taken
                // after the thread has ended the utterance, so it reflects the whole utterance.
                if(StopRecognizerThread())
                {
                    Hypothesis hypothesis = _decoder.Hyp();
                    PostEvent(EventType.Result, hypothesis, null);
                }
            }
            
            void RecognizerThread(object oTimeout)
            {
                int timeout = (int)oTimeout;
                // Converts a timeout in milliseconds into samples: 5000 ms at 16000 Hz gives
                // 80000. NoTimeout passes through unchanged and disables the countdown.
                int remainingSamples = (timeout > NoTimeout) ? (timeout * _sampleRate) / 1000 : NoTimeout;
                int timeoutSamples = remainingSamples;

                _recorder.StartRecording();
                // If recording could not start, an error is posted and the thread slot is cleared
                // so that StartListening can try again.
                if (_recorder.RecordingState == RecordState.Stopped)
                {
                    _recorder.Stop();
                    PostEvent(EventType.Error, null, "Unable to start recording. Microphone might be already in use.");
                    _thread = null;
                    return;
                }

                _decoder.StartUtt();
                byte[] buffer = new byte[_bufferSize];
                bool inSpeech = _decoder.GetInSpeech();
                string errMsg = null;
                // One buffer is read and discarded before the loop begins.
                _recorder.Read(buffer, 0, buffer.Length);

                while (true)
                {
                    lock (_lock)
                    {
                        // The abort flag is checked once per buffer, so a stop request takes
                        // effect after at most one buffer read.
                        if (_abort || ((remainingSamples != NoTimeout) && (timeoutSamples <= 0)))
                            break;
                    }

                    int nread = _recorder.Read(buffer, 0, buffer.Length);
                    if (nread == -1)
                    {
                        errMsg = "Unalbe to read audio buffer.";
                        break;
                    }
                    else if (nread > 0)
                    {
                        // A change in the decoder's speech state posts a begin or end event. A
                        // partial hypothesis is posted after every buffer that was read.
                        _decoder.ProcessRaw(buffer, nread, false, false);
                        if (_decoder.GetInSpeech() != inSpeech)
                        {
                            inSpeech = _decoder.GetInSpeech();
                            PostEvent(inSpeech ? EventType.BeginningOfSpeech : EventType.EndOfSpeech, null, null);
                        }

                        if (inSpeech)
                        {
                            // The timeout countdown restarts whenever speech is detected.
                            timeoutSamples = remainingSamples;
                        }

                        Hypothesis hypothesis = _decoder.Hyp();
                        PostEvent(EventType.PartialResult, hypothesis, null);
                    }

                    if (remainingSamples != NoTimeout)
                    {
                        timeoutSamples -= nread;
                    }
                }

                // The flag is reset so that the next StartListening loops normally.
                _abort = false;
                _recorder.Stop();
                _decoder.EndUtt();
                // Events that were queued but not yet delivered, such as partial results, are
                // dropped. Final events and the Result from StopListening are posted after this
                // point.
                _handler.RemoveCallbacksAndMessages(null);
                if (errMsg != null)
                {
                    PostEvent(EventType.Error, null, errMsg);
                }
                else if ((remainingSamples != NoTimeout) && (timeoutSamples <= 0))
                {
                    PostEvent(EventType.Timeout, null, null);
                }
                // Wakes StopRecognizerThread, which is waiting for the loop to finish.
                _signal.Notify();
            }

            /// <summary>
            /// Returns false when nothing is running. Otherwise it blocks the caller, usually the
            /// main thread, until the recognition thread signals that it has finished.
            /// </summary>
            Boolean StopRecognizerThread()
            {
                if (_thread == null)
                {
                    return false;
                }

                lock (_lock)
                {
                    _abort = true;
                }
                _signal.Wait();
                _thread = null;

                return true;
            }

            /// <summary>
            /// Events are delivered on the main looper. Once the handler has been disposed and set
            /// to null, new events are silently dropped. Subscribers are read at delivery time, not
            /// at posting time.
            /// </summary>
            void PostEvent(EventType type, Hypothesis hypothesis, string errorMsg)
            {
                if (_handler != null)
                {
                    _handler.Post(() =>
                    {
                        var evt = RecognizerEvent;
                        if (evt != null)
                        {
                            var evtArgs = new RecognizerEventArgs { Type = type, Hypothesis = hypothesis, ErrorMsg = errorMsg };
                            evt(this, evtArgs);
                        }
                    });
                }
            }
        }
    }
}
