/*
 * Runs voice control of the UI through one static instance. It sets up a speech recognizer and a
 * text-to-speech engine, listens for a wake keyword, then matches recognized phrases against a
 * character trie of commands and passes them to the current root container. Text-to-speech
 * callbacks chain into each other to read items or command lists one at a time, with pauses
 * between them, while the recognizer listens for the stop keyword. The shared
 * _stopProcessingCommand flag breaks these chains. Initialize must run before Start.
 * SetRootContainer starts listening once the recognizer is ready, or defers the start until Init
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;
using System.Linq.Expressions;

using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;
using Renvaren.UI;
using MobileCrm.Data;
using Renvaren.Controls.AdvancedComboBox;

using Renvaren.Data;

using System.Linq;

namespace MobileCrm.UI
{
	public class VoiceControlManager : IDisposable
	{
		/// <summary>
		/// Wake word that switches the recognizer from keyword spotting to free-text listening.
		/// </summary>
		static readonly string DefaultKeyword = "renvaren";
		/// <summary>
		/// Keyword listened for while a multi-step reading runs; hearing it cancels the reading.
		/// </summary>
		static readonly string KeywordStop	  = "stop";

		/// <summary>
		/// Used as flags so a pending start request (StartListening) can be combined with
		/// Initializing while Init runs. A successful Init replaces the whole value with
		/// Initialized, which other code then compares by equality.
		/// </summary>
		[Flags]
		enum SpeechRecognizerState
		{
			NotInitialized	= 0,
			Initializing	= 1,
			StartListening	= 1 << 1,
			Initialized		= 1 << 2,
		}

		/// <summary>
		/// Lets the stop keyword tell whether read-more was partway through speaking an item, in
		/// which case focus is stepped back once.
		/// </summary>
		enum ReadMoreState
		{
			None,
			ReadingItem,
			PlayingSilence,
		}

		Renvaren.UI.ISpeechRecognizerService _speechRecognizer;
		SpeechRecognizerState _speechRecognizerState;
		Renvaren.UI.ITextToSpeechService _textToSpeech;
		Renvaren.UI.IToastInfoService _toastService;

		bool _running;
		Renvaren.UI.IVoiceControlContainer _rootContainer;
		/// <summary>
		/// Checked at the start of each text-to-speech callback. Stop and the stop keyword set it
		/// to end reading chains, and the wake word clears it.
		/// </summary>
		bool _stopProcessingCommand = false;
		private ReadMoreState _readMoreState;
		CommandsTrie _commandsMap;


		/// <summary>
		/// Indexed by the VoiceCommands value, so the order must match the enum. For example,
		/// ReadMore is 7 and entry 7 is "read more"; "input" is the default phrase for SetValue.
		/// </summary>
		static string[] DefaultCommands =
		{
			"open", "find", "go home", "go back", "go next", "close form", "read focus", "read more", "read commands", "start", "input", "set option", "help"
		};

		enum VoiceCommands
		{
			/// <summary>
			/// The value the trie returns for unmatched text; it is skipped when default phrases
			/// are added.
			/// </summary>
			Unknown = -1,
			Open, Find, GoHome, GoBack, GoNext, CloseForm, ReadFocus, ReadMore, ReadCommands, StartCommand, SetValue, SetOption, Help
		}

		/// <summary>
		/// Ok ends handling and rearms the wake keyword. Processing means speech is still running,
		/// so the stop keyword is armed instead. Failed lets the next recognition alternative be
		/// tried.
		/// </summary>
		enum CommandProcessResult
		{
			Ok, Processing, Failed
		}

		public static VoiceControlManager Instance
		{
			get; private set;
		}

		/// <summary>
		/// Creates the singleton only once; later calls are ignored and their callback is never
		/// invoked.
		/// </summary>
		public static void Initialize( Action<bool> successCallback )
		{
			if (Instance == null)
			{
				Instance = new VoiceControlManager(successCallback);
			}
		}

		/// <summary>
		/// Clears the container's focus highlight only on request, then disposes the instance and
		/// drops it so Initialize can create a new one.
		/// </summary>
		public static void Shutdown(bool refreshFocusHightlight)
		{
			if (Instance != null)
			{
				if (refreshFocusHightlight && Instance._rootContainer != null)
				{
					Instance._rootContainer.HasVoiceFocus = false;
				}
				Instance.Dispose();
				Instance = null;
			}
		}

		/// <summary>
		/// Starts only when the recognizer state is exactly Initialized. A start requested while
		/// Init is running goes through SetRootContainer instead.
		/// </summary>
		public static void Start()
		{
			VoiceControlManager instance = Instance;
			if (instance != null && !instance._running && instance._speechRecognizer != null && instance._speechRecognizerState == SpeechRecognizerState.Initialized)
			{
				instance._speechRecognizer.StartListeningKeyword(DefaultKeyword);
				instance._running = true;
			}
		}

		/// <summary>
		/// Besides silencing both engines, raises the stop flag so that any pending reading
		/// callback does nothing.
		/// </summary>
		public static void Stop()
		{
			VoiceControlManager instance = Instance;
			if (instance != null && instance._running)
			{
				instance._running = false;
				instance._stopProcessingCommand = true;
				instance._readMoreState = ReadMoreState.None;
				if (instance._textToSpeech != null)
				{
					instance._textToSpeech.Stop();
				}
				if (instance._speechRecognizer != null)
				{
					instance._speechRecognizer.StopListeningKeyword();
					instance._speechRecognizer.StopListeningText();
				}
			}
		}

		private VoiceControlManager( Action<bool> successCallback)
		{
			// The callback is meant to fire once, after both engines finish. Whichever Init
			// completion comes last reports the combined result, using these flags.
			bool ttsInitComplete = false;
			bool recognizerInitDone = false;
			_speechRecognizerState = SpeechRecognizerState.NotInitialized;
			_speechRecognizer = Platform.GetService<Renvaren.UI.ISpeechRecognizerService>();
			if (_speechRecognizer != null)
			{
				// Set before Init is called, so an Init that completes synchronously leaves its
				// Initialized state in place.
				_speechRecognizerState = SpeechRecognizerState.Initializing;
				_speechRecognizer.Init(Configuration.Instance.StorageDirectory, new Action<bool, string>((bool s, string message) => {
					if (!s)
					{
						_speechRecognizer.Dispose();
						_speechRecognizer = null;
						_speechRecognizerState = SpeechRecognizerState.NotInitialized;
					}
					else
					{
						// Captures a StartListening request recorded by SetRootContainer during
						// Init, before the next assignment overwrites it.
						SpeechRecognizerState prevRecognizerState = _speechRecognizerState;
						_speechRecognizerState = SpeechRecognizerState.Initialized;
						_speechRecognizer.KeywordRecognized += OnKeywordRecognized;
						_speechRecognizer.TextRecognized += OnTextRecognized;
						InitCommands();
						if ((prevRecognizerState & SpeechRecognizerState.StartListening) != 0)
						{
							_speechRecognizer.StartListeningKeyword(DefaultKeyword);
							if (_rootContainer != null)
							{
								_rootContainer.HasVoiceFocus = true;
							}
							_running = true;
						}
					}
					recognizerInitDone = true;
					// Reports only if text-to-speech has already finished; otherwise the
					// text-to-speech completion reports. The result is true only when both engines
					// came up.
					if (successCallback != null && ttsInitComplete)
					{
						successCallback(s && _textToSpeech != null);
					}
				}));
			}

			_textToSpeech = Platform.GetService<Renvaren.UI.ITextToSpeechService>();
			if (_textToSpeech != null)
			{
				_textToSpeech.Init(new Action<bool>((bool s) =>
				{
					ttsInitComplete = true;
					if (!s)
					{
						_textToSpeech.Dispose();
						_textToSpeech = null;
					}
					if (successCallback != null && recognizerInitDone)
					{
						successCallback(s && _speechRecognizer != null);
					}
				}));
			}

			// An engine the platform doesn't provide never runs Init, so failure is reported here.
			// A recognizer that failed synchronously has already set recognizerInitDone, so it is
			// not reported twice. The return also skips fetching the toast service.
			if (successCallback != null)
			{
				if ((_speechRecognizer == null && !recognizerInitDone) || (_textToSpeech == null && !ttsInitComplete))
				{
					successCallback(false);
					return;
				}
			}
			_toastService = Platform.GetService<Renvaren.UI.IToastInfoService>();
		}

		/// <summary>
		/// Detaches the recognition handlers before disposing each engine. The static Instance is
		/// cleared by Shutdown, not here.
		/// </summary>
		public void Dispose()
		{
			_rootContainer = null;
			_commandsMap = null;
			if (_speechRecognizer != null)
			{
				_speechRecognizer.KeywordRecognized -= OnKeywordRecognized;
				_speechRecognizer.TextRecognized -= OnTextRecognized;
				_speechRecognizer.Dispose();
				_speechRecognizer = null;
			}
			if (_textToSpeech != null)
			{
				_textToSpeech.Dispose();
				_textToSpeech = null;
			}
			if (_toastService != null)
			{
				_toastService.Dispose();
				_toastService = null;
			}
		}

		/// <summary>
		/// A null container silences both engines. A non-null one starts keyword listening at once
		/// if the recognizer is ready; if Init is still running, it sets StartListening so the Init
		/// callback starts it.
		/// </summary>
		public void SetRootContainer(Renvaren.UI.IVoiceControlContainer container)
		{
			_rootContainer = container;
			if (_rootContainer == null)
			{
				if (_speechRecognizer != null)
				{
					_speechRecognizer.StopListeningKeyword();
					_speechRecognizer.StopListeningText();
				}
				if (_textToSpeech != null)
				{
					_textToSpeech.Stop();
				}
			}
			else
			{
				if (_speechRecognizer != null)
				{
					if ((_speechRecognizerState & SpeechRecognizerState.Initializing) != 0)
					{
						_speechRecognizerState |= SpeechRecognizerState.StartListening;
					}
					else if (_speechRecognizerState == SpeechRecognizerState.Initialized)
					{
						_speechRecognizer.StartListeningKeyword(DefaultKeyword);
						_rootContainer.HasVoiceFocus = true;
						_running = true;
					}
				}
			}
		}

		/// <summary>
		/// Each config line has the form Name=phrase, with Name matched case-insensitively against
		/// VoiceCommands. For example, "GoHome=home screen" maps "home screen" to GoHome and drops
		/// GoHome's default phrase. Several lines may give phrases for the same command, and
		/// commands left unconfigured keep their default.
		/// </summary>
		public void InitCommands()
		{
			_commandsMap = new CommandsTrie();
			List<VoiceCommands> enabledCommands = Enum.GetValues(typeof(VoiceCommands)).Cast<VoiceCommands>().ToList();
			
			using (StreamReader stream = Configuration.Instance.OpenUIConfig(null, "Controllers\\VoiceControl", true))
			{
				if (stream != null)
				{
					string line;
					while ((line = stream.ReadLine()) != null)
					{
						string[] parts = line.Split('=');
						VoiceCommands cmd;
						if (parts.Length > 1 && Enum.TryParse(parts[0], true, out cmd) && !string.IsNullOrEmpty(parts[1]))
						{
							_commandsMap.Add( parts[1].ToLower(), cmd );
							enabledCommands.Remove(cmd);
						}
					}
				}
			}

			foreach ( VoiceCommands command in enabledCommands)
			{
				if (command != VoiceCommands.Unknown)
				{
					// (int)command indexes DefaultCommands, which is why Unknown (-1) must be
					// skipped above.
					_commandsMap.Add(DefaultCommands[(int)command], command);
				}
			}
		}

		/// <summary>
		/// Any keyword first stops speech. The wake word switches to free-text listening and
		/// re-enables command chains. The stop keyword ends any chain and goes back to waiting for
		/// the wake word, moving voice focus back once if read-more was reading an item.
		/// </summary>
		private void OnKeywordRecognized(object sender, string e)
		{
			if (_textToSpeech != null)
			{
				_textToSpeech.Stop();
			}
			if (e.Equals(DefaultKeyword, StringComparison.OrdinalIgnoreCase))
			{
				if (_speechRecognizer != null)
				{
					_speechRecognizer.StartListeningText();
					if (_toastService != null)
					{
						string msgListening = Localization.GetTextOrDefault("VoiceControl.Listening", "Listening...");
						_toastService.Show("🔊 " + msgListening, 10000, ToastPosition.Up);
					}
				}
				_stopProcessingCommand = false;
			}
			else if (e.Equals(KeywordStop, StringComparison.OrdinalIgnoreCase))
			{
				_stopProcessingCommand = true;
				if (_textToSpeech != null)
				{
					_textToSpeech.Stop();
				}
				if (_speechRecognizer != null && _running)
				{
					_speechRecognizer.StartListeningKeyword(DefaultKeyword);
				}
				if (_readMoreState == ReadMoreState.ReadingItem && _rootContainer != null)
				{
					_rootContainer.MoveVoiceFocus(false, false);
				}
				_readMoreState = ReadMoreState.None;
			}
		}

		/// <summary>
		/// Tries each recognition alternative in order until a command returns Ok or Processing.
		/// Every alternative is shown in the toast, marked by whether any of them matched a
		/// command. An unhandled result plays a sound, and the recognizer is then rearmed with the
		/// wake word, or with the stop keyword while speech continues.
		/// </summary>
		private void OnTextRecognized(object sender, IList<RecognizedResult> e)
		{
			if (_rootContainer == null)
			{
				return;
			}

			string restartKeyword = DefaultKeyword;
			if (e != null && e.Count > 0)
			{
				bool cmdFound = false;
				bool handled = false;
				StringBuilder sb = new StringBuilder();
				foreach (RecognizedResult r in e)
				{
					if (sb.Length > 0)
					{
						sb.Append("\n");
					}
					sb.Append(r.Text);

					string cmdParams;
					// Returns the command at the node where the character walk stops, with the
					// rest as parameters. For example, "find john smith" gives Find with "john
					// smith", while a walk that stops partway through a phrase gives Unknown.
					// Configured phrases are lowercased, but the recognized text is not.
					VoiceCommands cmd = _commandsMap.Find(r.Text, out cmdParams);
					if (cmd != VoiceCommands.Unknown)
					{
						cmdFound = true;
						CommandProcessResult processResult = ProcessCommand(cmd, cmdParams);
						if (processResult == CommandProcessResult.Ok)
						{
							handled = true;
							break;
						}
						else if (processResult == CommandProcessResult.Processing)
						{
							restartKeyword = KeywordStop;
							handled = true;
							break;
						}
					}
				}

				if (_toastService != null)
				{
					_toastService.Show((cmdFound ? "✔ " : "❌ ") + sb.ToString(), 7000, ToastPosition.Up);
				}
				if (!handled && _textToSpeech != null)
				{
					_textToSpeech.PlaySound(false);
				}
			}
			if (!string.IsNullOrEmpty(restartKeyword) && _speechRecognizer != null && _running)
			{
				_speechRecognizer.StartListeningKeyword(restartKeyword);
			}
		}

		/// <summary>
		/// Returns Failed when a command can't act, such as no focused item or the container
		/// declining, so the caller can try the next alternative.
		/// </summary>
		private CommandProcessResult ProcessCommand(VoiceCommands cmd, string cmdParams)
		{
			switch (cmd)
			{
				case VoiceCommands.Open:
					// Open acts only on the focused item, and only when no text follows the
					// phrase.
					if (string.IsNullOrEmpty(cmdParams))
					{
						IVoiceControlItem focusedItem = _rootContainer.VoiceFocusedItem;
						if (focusedItem != null)
						{
							if (!_rootContainer.OpenVoiceFocusItem(focusedItem))
							{
								if (_textToSpeech != null)
								{
									string msgText = Localization.GetTextOrDefault("VoiceControl.CantOpen", "Unable to open.");
									_textToSpeech.Speak(msgText, true, null);
								}
							}
							// Ok even when opening fails, because the failure has already been
							// spoken.
							return CommandProcessResult.Ok;
						}
					}
					break;

				case VoiceCommands.Find:
					_rootContainer.StartVoiceSearch(cmdParams);
					return CommandProcessResult.Ok;

				case VoiceCommands.GoHome:
					if (_rootContainer.MoveVoiceFocus(true, true))
					{
						ReadFocus(null);
						return CommandProcessResult.Ok;
					}
					break;

				case VoiceCommands.GoBack:
					MoveFocus(false, null);
					return CommandProcessResult.Ok;

				case VoiceCommands.GoNext:
					MoveFocus(true, null);
					return CommandProcessResult.Ok;

				case VoiceCommands.CloseForm:
					if (_rootContainer.CloseCurrentVoiceForm())
					{
						return CommandProcessResult.Ok;
					}
					break;

				case VoiceCommands.ReadFocus:
					if (ReadFocus(null))
					{
						return CommandProcessResult.Ok;
					}
					break;

				case VoiceCommands.ReadMore:
				{
					// Starts the read-more loop: read the next item, then ReadMorePauseCallback, a
					// one-second silence, ReadMoreCallback and the next item. The loop runs until
					// focus can't move or stop is heard.
					bool successs = MoveFocus(true, ReadMorePauseCallback);
					_readMoreState = successs ? ReadMoreState.ReadingItem : ReadMoreState.None;
					// MoveFocus has already spoken "Last item." here if the end was reached, so
					// nothing is left running.
					if (!successs)
						return CommandProcessResult.Ok;

					return CommandProcessResult.Processing;
				}

				case VoiceCommands.ReadCommands:
					if (_textToSpeech != null)
					{
						string [] commands = _rootContainer.CurrentVoiceFormCommands;
						if (commands != null && commands.Length > 0)
						{
							// The parameters hold the list, the index and the pause in
							// milliseconds, the layout both command-reading callbacks expect.
							ReadNextCommandCallback(true, commands, 0, 1000);
							return CommandProcessResult.Processing;
						}
					}
					return CommandProcessResult.Ok;

				case VoiceCommands.StartCommand:
					if (_rootContainer.ExecuteVoiceFormCommand(cmdParams))
					{
						return CommandProcessResult.Ok;
					}
					break;

				case VoiceCommands.SetValue:
				case VoiceCommands.SetOption:
				{
					IVoiceControlItem focusedItem = _rootContainer.VoiceFocusedItem;
					if (focusedItem != null && focusedItem.SetVoiceValue(cmdParams) == SetVoiceValueResult.Ok)
					{
						return CommandProcessResult.Ok;
					}
					break;
				}
							
				case VoiceCommands.Help:
					if (_textToSpeech != null)
					{
						string msgAvailableCommands = Localization.GetTextOrDefault("VoiceControl.AvailableCommands", "Available commands");
						// The trie's phrases are read after the spoken heading, with shorter 250
						// ms pauses.
						string[] cmds = _commandsMap.ToArray(msgAvailableCommands);
						if (cmds != null && cmds.Length > 0)
						{
							ReadNextCommandCallback(true, cmds, 0, 250);
							return CommandProcessResult.Processing;
						}
					}
					return CommandProcessResult.Ok;
			}
			return CommandProcessResult.Failed;
		}

		private bool ReadFocus(Action<bool, object[]> callback)
		{
			// Returns the Speak result, or false when there is no focused item, no text-to-speech
			// engine or empty text.
			IVoiceControlItem focusedItem = _rootContainer.VoiceFocusedItem;
			if (focusedItem != null && _textToSpeech != null)
			{
				string txt = focusedItem.TextToSpeak;
				if (!string.IsNullOrEmpty(txt))
				{
					return _textToSpeech.Speak(txt, true, callback);
				}
			}
			return false;
		}

		private bool MoveFocus(bool next, Action<bool, object[]> callback)
		{
			// At either end it speaks "Last item." or "First item." and returns false; success
			// also requires that the new item is read.
			bool success = _rootContainer.MoveVoiceFocus(next, false);
			if (success)
			{
				success = ReadFocus(callback);
			}
			else if (_textToSpeech != null)
			{
				string msg = Localization.GetTextOrDefault("VoiceControl." + (next ? "Last" : "First") + "Item", next ? "Last item." : "First item.");
				_textToSpeech.Speak(msg, true, null);
			}
			return success;
		}

		/// <summary>
		/// Runs after the pause between items. When focus can't move further the loop ends, and the
		/// recognizer goes from the stop keyword back to the wake word.
		/// </summary>
		private void ReadMoreCallback(bool success, params object[] @params)
		{
			if (!_stopProcessingCommand)
			{
				bool moveFocusSuccess = MoveFocus(true, ReadMorePauseCallback);
				_readMoreState = moveFocusSuccess ? ReadMoreState.ReadingItem : ReadMoreState.None;
				if (!moveFocusSuccess && _speechRecognizer != null)
				{
					_speechRecognizer.StopListeningKeyword();
					if (_running)
					{
						_speechRecognizer.StartListeningKeyword(DefaultKeyword);
					}
				}
			}
		}

		/// <summary>
		/// Runs after an item is read. It schedules a one-second silence that leads to
		/// ReadMoreCallback, or calls that directly if the silence can't be played; the state is
		/// PlayingSilence only while that silence runs.
		/// </summary>
		private void ReadMorePauseCallback(bool success, params object[] @params)
		{
			if (!_stopProcessingCommand)
			{
				_readMoreState = ReadMoreState.None;
				if (_textToSpeech != null)
				{
					if (_textToSpeech.PlaySilence(1000, true, ReadMoreCallback))
					{
						_readMoreState = ReadMoreState.PlayingSilence;
					}
					else
					{
						ReadMoreCallback(true);
					}
				}
				else if (_speechRecognizer != null)
				{
					_speechRecognizer.StopListeningKeyword();
					if (_running)
					{
						_speechRecognizer.StartListeningKeyword(DefaultKeyword);
					}
				}
			}
		}

		/// <summary>
		/// Speaks cmds[ind] and passes ind + 1 to the pause callback. With three commands, indexes
		/// 0, 1 and 2 are spoken, and the pause callback then sees 3 and ends. If speech can't
		/// start, the wake keyword is rearmed.
		/// </summary>
		private void ReadNextCommandCallback(bool sucess, params object[] @params)
		{
			if (!_stopProcessingCommand)
			{
				if (_textToSpeech != null)
				{
					string[] cmds = @params[0] as string[];
					int ind = (int)@params[1];
					int pause = (int)@params[2];
					if (_textToSpeech.Speak(cmds[ind], true, ReadNextCommandPauseCallback, cmds, ind + 1, pause)) return;
				}
				if (_speechRecognizer != null)
				{
					_speechRecognizer.StopListeningKeyword();
					if (_running)
					{
						_speechRecognizer.StartListeningKeyword(DefaultKeyword);
					}
				}
			}
		}

		private void ReadNextCommandPauseCallback(bool sucess, params object[] @params)
		{
			if (!_stopProcessingCommand)
			{
				if (_textToSpeech != null)
				{
					string[] cmds = @params[0] as string[];
					int ind = (int)@params[1];
					if (ind < cmds.Length)
					{
						int pause = (int)@params[2];
						// If the silence can't be played, @params already holds the next index, so
						// the next command is spoken at once.
						if (!_textToSpeech.PlaySilence(pause, true, ReadNextCommandCallback, cmds, ind, pause))
						{
							ReadNextCommandCallback(true, @params);
						}
						return;
					}
				}
				if (_speechRecognizer != null)
				{
					_speechRecognizer.StopListeningKeyword();
					if (_running)
					{
						_speechRecognizer.StartListeningKeyword(DefaultKeyword);
					}
				}
			}
		}

		/// <summary>
		/// Maps phrases to commands one character per node; adding the same phrase again overwrites
		/// its command.
		/// </summary>
		class CommandsTrie
		{
			class TrieNode
			{
				public VoiceCommands Command = VoiceCommands.Unknown;
				public Dictionary<char, TrieNode> Children = new Dictionary<char, TrieNode>();
			}

			TrieNode _root;
			
			public CommandsTrie()
			{
				_root = new TrieNode();
			}

			public void Add(string text, VoiceCommands id)
			{
				TrieNode node = _root;
				foreach (char c in text)
				{
					if (!node.Children.ContainsKey(c))
					{
						node.Children[c] = new TrieNode();
					}
					node = node.Children[c];
				}
				node.Command = id;
			}

			public VoiceCommands Find(string text, out string restText)
			{
				TrieNode node = _root;

				int len = 0;
				foreach (char c in text)
				{
					TrieNode nextNode;
					if ( !node.Children.TryGetValue(c, out nextNode) )
					{
						break;
					}
					node = nextNode;
					++len;
				}
				restText = text.Substring(len).TrimStart();

				return node.Command;
			}

			/// <summary>
			/// The heading is added only when the trie holds at least one phrase.
			/// </summary>
			public string [] ToArray(string firstItem)
			{
				List<string> commands = new List<string>();
				GetNodeString(_root, string.Empty, commands);
				if (firstItem != null && commands.Count > 0)
				{
					commands.Insert( 0, firstItem );
				}
				return commands.ToArray();
			}

			/// <summary>
			/// Collects phrases depth-first. A phrase that is a prefix of another is listed before
			/// it, because a node's own command is added before its children's.
			/// </summary>
			private void GetNodeString(TrieNode node, string prevStr, List<string> commands)
			{
				if (node.Command != VoiceCommands.Unknown)
				{
					commands.Add(prevStr);
				}
				foreach (KeyValuePair<char, TrieNode> ch in node.Children)
				{
					GetNodeString(ch.Value, prevStr + ch.Key, commands);
				}
			}
		}
	}
}
