/*
 * Adapts the Android text-to-speech engine and a tone generator to `ITextToSpeechService`. The
 * engine, its progress listener, its state and the pending init callbacks are static and shared by
 * all instances. The first `Init` starts asynchronous engine setup, and `OnInit` later resolves
 * every queued callback. `Speak` and `PlaySilence` work only in the Ok state. They register an
 * optional finish callback under a generated utterance id, which the progress listener invokes
 * once when that utterance finishes or fails.
 */
using System;
using System.Linq;
namespace Renvaren.UI.MonoDroid
{
	using System.Collections.Generic;
	using Android.Media;
	using Android.OS;
	using Android.Runtime;
	using Android.Speech.Tts;
	using Android.Widget;
	using Java.Lang;

	public class TextToSpeechService : Object, ITextToSpeechService, TextToSpeech.IOnInitListener
	{
		class ProgressListener : UtteranceProgressListener
		{
			/// <summary>
			/// Pending finish callbacks keyed by utterance id. Access goes through `_callbacksLock`
			/// because engine progress events may arrive on another thread.
			/// </summary>
			Dictionary<string, (Action<bool, object[]> callback, object[] @params)> _callbacks;
			readonly object _callbacksLock = new object();
			int _nextId;

			public ProgressListener()
			{
				_callbacks = new Dictionary<string, (Action<bool, object[]> callback, object[] @params)>();
			}

			protected override void Dispose(bool disposing)
			{
				_callbacks = null;
				base.Dispose(disposing);
			}

			public string AddCallback(Action<bool, object[]> callback, object[] @params)
			{
				if (callback != null)
				{
					// Id is the callback's hash plus the tick count and a running counter, so
					// every id added is unique.
					lock (_callbacksLock)
					{
						var id = callback.GetHashCode().ToString() + System.Environment.TickCount + "_" + (++_nextId);
						_callbacks.Add(id, (callback, @params));
						return id;
					}
				}
				// Without a callback no id is made, and the utterance is queued without one.
				return null;
			}

			public override void OnDone(string utteranceId)
			{
				OnCallback(utteranceId, true);
			}

			public override void OnError(string utteranceId)
			{
				OnCallback(utteranceId, false);
			}

			public override void OnStart(string utteranceId)
			{
			}

			void OnCallback(string id, bool success)
			{
				(Action<bool, object[]> callback, object[] @params) t;
				// The entry is removed inside the lock so each callback runs at most once. It is
				// invoked outside the lock.
				lock (_callbacksLock)
				{
					if (!_callbacks.TryGetValue(id, out t))
						return;
					_callbacks.Remove(id);
				}
				t.Item1(success, t.Item2);
			}
		}

		enum States
		{
			NotInitialized,
			Initializing,
			Ok,
			InitializationFailed
		}

		BaseActivity _activity;
		static TextToSpeech _tts;
		private ToneGenerator _toneGenerator;
		static ProgressListener _progressListener;
		/// <summary>
		/// Init callbacks waiting for engine setup, keyed by the calling instance's hash code. Each
		/// instance can have only one pending entry, because `Add` throws on a duplicate key.
		/// </summary>
		static Dictionary<int, Action<bool>> _successCallbacks;
		static States _state;

		public TextToSpeechService(BaseActivity activity)
		{
			this._activity = activity;
		}

		protected TextToSpeechService(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		protected override void Dispose(bool disposing)
		{
			_activity = null;
			var t = _successCallbacks;
			if (t != null)
			{
				lock (t)
				{
					// Removes this instance's pending init callback so it is not called after
					// disposal.
					t.Remove(GetHashCode());
				}
			}

			if (disposing)
			{
				if (_toneGenerator != null)
				{
					_toneGenerator.StopTone();
					_toneGenerator.Dispose();
					_toneGenerator = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Resets all shared engine state to NotInitialized, so the next `Init` creates a new
		/// engine.
		/// </summary>
		internal static void CleanupStatic()
		{
			_successCallbacks = null;
			if (_tts != null)
			{
				_tts.SetOnUtteranceProgressListener(null);
				_tts.Stop();
				_tts.Shutdown();
				_tts = null;
			}
			if (_progressListener != null)
			{
				_progressListener.Dispose();
				_progressListener = null;
			}
			_state = States.NotInitialized;
		}

		internal static void StopSpeaking()
		{
			if (_tts != null)
				_tts.Stop();
		}
		#region ITextToSpeechService Members

		public void Init(Action<bool> successCallback)
		{
			if (_successCallbacks == null)
			{
				_successCallbacks = new Dictionary<int, Action<bool>>();
			}
			if (_tts == null)
			{
				// No engine yet: the callback is queued, and only a NotInitialized state starts
				// creating the engine. `OnInit` answers later.
				if (_state == States.NotInitialized || _state == States.Initializing)
				{
					lock (_successCallbacks)
					{
						_successCallbacks.Add(GetHashCode(), successCallback);
					}
					if (_state == States.NotInitialized)
					{
						_state = States.Initializing;
						_tts = new TextToSpeech(_activity, this); //asynchronous
					}
				}
				else
				{
					// A failed setup with no engine answers false right away.
					if (_state == States.InitializationFailed)
					{
						successCallback(false);
					}
				}
			}
			else
			{
				if (_state == States.Initializing)
				{
					lock (_successCallbacks)
					{
						_successCallbacks.Add(GetHashCode(), successCallback);
					}
				}
				else if (_state == States.Ok || _state == States.InitializationFailed)
				{
					// Setup already finished, so the callback is answered right away with the
					// outcome.
					successCallback(_state == States.Ok);
				}
			}
		}

		void TextToSpeech.IOnInitListener.OnInit(OperationResult status)
		{
			bool success = status == OperationResult.Success;
			if (success)
			{
				if (_progressListener == null)
					_progressListener = new ProgressListener();
				// The listener is attached only after a successful setup, and is reused across
				// engines.
				_tts.SetOnUtteranceProgressListener(_progressListener);
			}
			else
			{
				Toast.MakeText(_activity, string.Format("TTS failed: {0}", status), ToastLength.Long).Show();
			}
			_state = success ? States.Ok : States.InitializationFailed;
			// The state is set before the callbacks run, so any `Init` made from inside a callback
			// sees the final result.
			OnSuccess(success);
		}

		void OnSuccess(bool success)
		{
			if (_successCallbacks != null)
			{
				lock (_successCallbacks)
				{
					// The callbacks are copied and the dictionary cleared before calling them, so
					// each queued callback fires once.
					var callbacks = _successCallbacks.Select(arg => arg.Value).ToArray();
					{
						_successCallbacks.Clear();
						foreach (var callback in callbacks)
							callback(success);
					}

				}
			}
		}

		public bool Speak(string text, bool immediately, Action<bool, object[]> finishCallback, params object[] @params)
		{
			var success = false;
			if (_tts != null && _state == States.Ok)
			{
				// The id is null when there is no finish callback or no listener yet.
				var id = AddCallback(finishCallback, @params);
				OperationResult res;
				// Before API 21 the utterance id travels in a parameter map under the
				// "utteranceId" key. From 21 on it is passed directly.
				if ((int)Build.VERSION.SdkInt < 21)
				{
					Dictionary<string, string> tmp = null;
					if (id != null)
					{
						tmp = new Dictionary<string, string>();
						tmp.Add("utteranceId", id);
					}
					res = _tts.Speak(text, immediately ? QueueMode.Flush : QueueMode.Add, tmp);
				}
				else
				{
					res = _tts.Speak(text, immediately ? QueueMode.Flush : QueueMode.Add, null, id);
				}
				// True only when the engine accepted the request. The finish callback reports
				// completion separately.
				success = res == OperationResult.Success;
			}
			return success;
		}

		/// <summary>
		/// Queues a pause of `duration` milliseconds, with the same id and API-level handling as
		/// `Speak`.
		/// </summary>
		public bool PlaySilence(long duration, bool immediately, Action<bool, object[]> finishCallback, params object[] @params)
		{
			var success = false;
			if (_tts != null && _state == States.Ok)
			{
				var id = AddCallback(finishCallback, @params);
				OperationResult res;
				if ((int)Build.VERSION.SdkInt < 21)
				{
					Dictionary<string, string> tmp = null;
					if (id != null)
					{
						tmp = new Dictionary<string, string>();
						tmp.Add("utteranceId", id);
					}
					res = _tts.PlaySilence(duration, immediately ? QueueMode.Flush : QueueMode.Add, tmp);
				}
				else
				{
					res = _tts.PlaySilentUtterance(duration, immediately ? QueueMode.Flush : QueueMode.Add, id);
				}
				success = res == OperationResult.Success;
			}
			return success;
		}

		public void Stop()
		{
			StopSpeaking();
		}

		public void PlaySound(bool positive)
		{
			if (_toneGenerator == null)
			{
				// Created on first use at volume 50 on the alarm stream, and kept per instance
				// until disposal.
				_toneGenerator = new ToneGenerator(Stream.Alarm, 50);
			}
			if (positive)
			{
				_toneGenerator.StartTone(Tone.PropPrompt);
			}
			else
			{
				// The error tone is limited to 340 ms. The positive prompt tone uses no duration
				// argument.
				_toneGenerator.StartTone(Tone.SupError, 340);
			}
		}

		private string AddCallback(Action<bool, object[]> callback, object[] @params)
		{
			// The shared listener exists only after a successful setup.
			var l = _progressListener;
			if (callback != null && l != null)
			{
				return l.AddCallback(callback, @params);
			}
			return null;
		}

		#endregion
	}
}
