/*
 * Records app usage as analytics hits. Each Log method wraps its tracker call in a delegate and
 * passes it to LogEvent. LogEvent checks that the logger is initialized and the category enabled,
 * adds session dimensions to the first hit, then runs the delegate. Subclasses keep the state
 * through GetState and SetState. UpdateState stores a new state only when it differs, then pushes
 * dispatch settings and replaces the tracker if its settings changed. Initialize must run before
 * logging. Shutdown sends pending hits on the calling thread and disposes the manager. Exceptions
 * inside are traced and swallowed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MobileCrm.Data.Logging.Usage.Impl.Dummy;
using MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

namespace MobileCrm.Data.Logging.Usage.Impl.GA
{
	public abstract class GoogleUsageLogger : IUsageLogger, IUsageLoggerManager
	{
		/// <summary>
		/// Read from the provider once during Initialize. Later state updates, session dimensions
		/// and tracker checks all use this field, not the provider.
		/// </summary>
		protected UsageLoggerConfig Config;

		/// <summary>
		/// Created in Initialize and disposed in Shutdown. It can still be null when a failed
		/// Initialize updates the state, which is why SetupDispatch checks for null.
		/// </summary>
		private IPayloadManager _trackerManager;
		/// <summary>
		/// Every Log operation writes its hits through this tracker. UpdateTracker replaces it with
		/// a new instance rather than changing it.
		/// </summary>
		private Tracker _tracker;
		private int? _eventBackupInterval;
		private int? _dispatchCheckInterval;

		/// <summary>
		/// These providers are stored as given. Initialize calls each one once to build the
		/// repository, the dispatcher and the config.
		/// </summary>
		private Func<IPayloadRepository> _payloadRepositoryProvider;
		private Func<IPayloadDispatcher> _payloadDispatcherProvider;
		private Func<UsageLoggerConfig> _configProvider;

		public abstract void Initialize();

		protected abstract UsageLoggerState GetState();
		protected abstract void SetState(UsageLoggerState state);

		protected abstract void StartOnlineTracking();
		protected abstract void StopOnlineTracking();

		protected IUsageLoggerPlatformInfo PlatformInfo { get; }

		/// <summary>
		/// platformInfo is required because the initial state, the tracker manager, the tracker and
		/// the HTTP user agent are all built from it.
		/// </summary>
		protected GoogleUsageLogger(IUsageLoggerPlatformInfo platformInfo)
		{
			PlatformInfo = platformInfo ?? throw new ArgumentNullException(nameof(platformInfo));
		}

		/// <summary>
		/// Initializes the logger with the pending hits stored in the storage folder and sent over HTTP.
		/// </summary>
		protected void Initialize(Func<UsageLoggerConfig> configProvider)
		{
			// Default wiring: the file-backed PayloadRepository and an HTTP dispatcher that sends
			// the platform's user agent. Both interval arguments are passed as null.
			Initialize(() => new PayloadRepository(),
				() => new WebPayloadDispatcher(PlatformInfo.UserAgent, uri => new WebRequestAdapter(uri)),
				configProvider, null, null);
		}

		/// <summary>
		/// Adapts System.Net.WebRequest to the interface WebPayloadDispatcher expects. UserAgent
		/// applies only when the created request is an HttpWebRequest. For any other request type
		/// the getter returns null and the setter does nothing.
		/// </summary>
		private sealed class WebRequestAdapter : WebPayloadDispatcher.IHttpWebRequest
		{
			private readonly System.Net.WebRequest _request;

			public WebRequestAdapter(Uri uri)
			{
				_request = System.Net.WebRequest.Create(uri);
			}

			public string UserAgent
			{
				get { return (_request as System.Net.HttpWebRequest)?.UserAgent; }
				set { if (_request is System.Net.HttpWebRequest http) http.UserAgent = value; }
			}

			public string Method
			{
				get { return _request.Method; }
				set { _request.Method = value; }
			}

			public System.IO.Stream GetRequestStream() { return _request.GetRequestStream(); }

			public IDisposable GetResponse() { return _request.GetResponse(); }
		}

		/// <summary>
		/// Initialize configuration and dependencies of the logger.
		/// </summary>
		/// <param name="payloadRepositoryProvider">Provides payload repository to be used by tracker manager.</param>
		/// <param name="payloadDispatcherProvider">Provides payload dispatcher to be used by tracker manager.</param>
		/// <param name="configProvider">Provides mutable app settings internally used to configure the logger.</param>
		/// <param name="eventBackupInterval">Interval to backup events that have not been dispatched.</param>
		/// <param name="dispatchCheckInterval">Interval to check and dispatch pending events.</param>
		public void Initialize(
			Func<IPayloadRepository> payloadRepositoryProvider,
			Func<IPayloadDispatcher> payloadDispatcherProvider,
			Func<UsageLoggerConfig> configProvider,
			int? eventBackupInterval,
			int? dispatchCheckInterval)
		{
			// The instance lock is shared with Shutdown, UpdateState and OnStateChanged. The
			// nested calls below re-enter it on the same thread, which Monitor allows.
			lock (this)
			{
				try
				{
					_payloadRepositoryProvider = payloadRepositoryProvider;
					_payloadDispatcherProvider = payloadDispatcherProvider;
					_configProvider = configProvider;
					_eventBackupInterval = eventBackupInterval;
					_dispatchCheckInterval = dispatchCheckInterval;

					// A null state counts as uninitialized, so the first call proceeds. On an
					// already initialized logger this throws and reaches the catch below, which
					// marks the logger uninitialized and shuts it down.
					var initialState = GetState();
					if (initialState?.IsInitialized == true)
					{
						throw new InvalidOperationException($"Cannot initialize already initialized {GetType()}.");
					}

					Config = _configProvider();
					// The initial state carries SessionControl.Start, so the first hit logged
					// afterwards carries the session dimensions.
					initialState = CreateInitialState(Config, PlatformInfo);

					// The state is set directly rather than through UpdateState, so OnStateChanged
					// does not run here. The manager gets the dispatch settings through its
					// constructor instead.
					SetState(initialState);

					_trackerManager = new TrackerManager(
						PlatformInfo,
						_payloadRepositoryProvider(),
						_payloadDispatcherProvider(),
						initialState.DispatchSettings.DispatchBufferSize,
						initialState.DispatchSettings.DispatchPeriod,
						checkInterval: _dispatchCheckInterval,
						eventBackupInterval: _eventBackupInterval);

					_tracker = CreateTracker(_trackerManager, Config, PlatformInfo);

					StartOnlineTracking();
				}
				catch (Exception ex)
				{
					TraceCaughtException(nameof(Initialize), this, ex);
					// Initializing has failed => revert to uninitialized state.
					UpdateState(isInitialized: false);
					// The state was just marked uninitialized, so DispatchEvents inside Shutdown
					// returns without sending anything. The manager, if it was created, is still
					// disposed.
					Shutdown();
				}
			}
		}

		/// <summary>
		/// Stops online tracking and sends pending hits on the calling thread while the logger
		/// still counts as initialized. It then disposes the manager and marks the state
		/// uninitialized with no categories configured. An exception skips the remaining steps and
		/// is only traced.
		/// </summary>
		public void Shutdown()
		{
			lock (this)
			{
				try
				{
					StopOnlineTracking();
					DispatchEvents(runInBackground: false);

					_trackerManager?.Dispose();
					UpdateState(isInitialized: false, configuredCategories: UsageEventCategory.None, configuredSlowConnCategories: UsageEventCategory.None);
				}
				catch (Exception ex)
				{
					TraceCaughtException("ShutDown", this, ex);
				}
			}
		}

		/// <summary>
		/// Rebuilds the state from the current Config field and PlatformInfo. Nothing happens when
		/// the result equals the stored state or before Initialize.
		/// </summary>
		public void OnConfigurationChanged()
		{
			if (!IsInitialized) return;

			try
			{
				var config = Config;
				var platformInfo = PlatformInfo;

				UpdateState(config: config, platformInfo: platformInfo);
			}
			catch (Exception ex)
			{
				TraceCaughtException(nameof(OnConfigurationChanged), this, ex);
			}
		}

		/// <summary>
		/// Like OnConfigurationChanged, but only the platform info is passed, so any change comes
		/// from PlatformInfo.
		/// </summary>
		public void OnApplicationStateChanged()
		{
			if (!IsInitialized) return;

			try
			{
				var platformInfo = PlatformInfo;

				UpdateState(platformInfo: platformInfo);
			}
			catch (Exception ex)
			{
				TraceCaughtException(nameof(OnApplicationStateChanged), this, ex);
			}
		}

		/// <summary>
		/// By default the manager is asked to dispatch in the background. Shutdown passes false so
		/// hits are sent before the manager is disposed. The call does nothing while the logger is
		/// uninitialized.
		/// </summary>
		public void DispatchEvents(bool runInBackground = true)
		{
			if (!IsInitialized) return;

			try
			{
				_trackerManager.DispatchPayloads(runInBackground);
			}
			catch (Exception ex)
			{
				TraceCaughtException(nameof(DispatchEvents), this, ex);
			}
		}

		private UsageLoggerState CreateInitialState(UsageLoggerConfig config, IUsageLoggerPlatformInfo platformInfo)
		{
			return new UsageLoggerState(
				null,
				config: config,
				platformInfo: platformInfo,
				isInitialized: true,
				configuredCategories: default,
				configuredSlowConnCategories: null,
				sessionControl: SessionControl.Start);
		}

		/// <summary>
		/// Passes the old state and each argument to the UsageLoggerState constructor. The new
		/// state is stored and announced only when it is not equal to the old one. Repeating a call
		/// with the same values therefore triggers no dispatch or tracker work.
		/// </summary>
		private void UpdateState(
			SessionControl? sessionControl = null,
			bool? isInitialized = null,
			UsageLoggerConfig config = null,
			IUsageLoggerPlatformInfo platformInfo = null,
			UsageEventCategory? configuredCategories = null,
			UsageEventCategory? configuredSlowConnCategories = null)
		{
			lock (this)
			{
				var oldState = GetState();
				var newState = new UsageLoggerState(oldState,
					config: config,
					platformInfo: platformInfo,
					isInitialized: isInitialized,
					configuredCategories: configuredCategories,
					configuredSlowConnCategories: configuredSlowConnCategories,
					sessionControl: sessionControl);

				// With no previous state, any result counts as a change.
				if (oldState == null || !oldState.Equals(newState))
				{
					SetState(newState);
					OnStateChanged(oldState, newState);
				}
			}
		}

		/// <summary>
		/// Null-safe because a failed Initialize can update the state before the manager exists.
		/// </summary>
		private static void SetupDispatch(IPayloadManager trackerManager, DispatchSettings dispSettings)
		{
			trackerManager?.SetDispatchSettings(dispSettings.DispatchBufferSize, dispSettings.DispatchPeriod);
		}

		private void OnStateChanged(UsageLoggerState oldState, UsageLoggerState newState)
		{
			lock (this)
			{
				// Modification of tracker must happen after state has been updated.
				// Otherwise, nested state update may occur in UpdateTracker() and it would be lost as this will continue
				// after the nested update is done and would use the old state again.
				SetupDispatch(_trackerManager, newState.DispatchSettings);

				UpdateTracker();
				// Hook for subclasses. It runs inside the lock after dispatch settings and tracker
				// match the new state.
				OnAfterStateChanged(newState, this);
			}
		}

		private static Tracker CreateTracker(
			IPayloadManager trackerManager,
			UsageLoggerConfig config,
			IPlatformInfoProvider platformInfoProvider)
		{
			return trackerManager.CreateTracker(
				config.TrackingId,
				config.ApplicationName,
				config.ApplicationVersion,
				platformInfoProvider);
		}

		/// <summary>
		/// Compares the tracker with the current Config and PlatformInfo values. On a mismatch it
		/// assigns a new tracker before closing the old one. It does nothing when no tracker exists
		/// yet.
		/// </summary>
		private void UpdateTracker()
		{
			var config = Config;
			var platformInfo = PlatformInfo;

			// Tracker instance is potentially referenced by pending hits so only new instances should be created.
			if (_tracker != null
				&& !_tracker.IsConfiguredForSettings(config.TrackingId, config.ApplicationName, config.ApplicationVersion, false,
					PlatformInfo.AnonymousClientId, platformInfo.ScreenResolution, platformInfo.UserLanguage))
			{
				var oldTracker = _tracker;
				var newTracker = CreateTracker(_trackerManager, config, platformInfo);
				_tracker = newTracker;
				_trackerManager.CloseTracker(oldTracker);
			}
		}

		protected virtual void OnAfterStateChanged(UsageLoggerState state, GoogleUsageLogger instance)
		{
		}

		public void LogUiNavigation(string screenName, string guiType = null, string entityName = null)
		{
			var customDimensions = new List<KeyValuePair<int, string>>
			{
				GetCustomDimension(CustomDimensionType.Entity, entityName),
				GetCustomDimension(CustomDimensionType.GuiType, guiType)
			};

			Action<List<KeyValuePair<int, string>>, SessionControl> operation = (customDimensions, sessionControl) =>
			{
				// Example: "Orders" with entity "account" becomes "Orders.account". "Form.account"
				// with entity "account" stays unchanged. A null or empty entityName leaves
				// screenName as is.
				var screenNameNavigation = !string.IsNullOrEmpty(entityName) && !screenName.EndsWith(entityName) // 1 Entity.Activity, [2] add Entity
					? string.Join(".", screenName, entityName)
					: screenName;
				// The dimensions here come from LogEvent, so on session start they include the
				// session dimensions as well.
				_tracker.CreateView(screenNameNavigation, sessionControl, customDimensions);
			};

			LogEvent(operation, UsageEventCategory.UiNavigation, actionName: screenName, hitSpecificCustomDimensions: customDimensions);
		}

		public void LogUiCommand(string commandName, string sourceName, string entityName = null, long? value = null)
		{
			const UsageEventCategory category = UsageEventCategory.UiCommand;
			var customDimensions = new List<KeyValuePair<int, string>>
			{
				GetCustomDimension(CustomDimensionType.Entity, entityName),
			};

			void operation(List<KeyValuePair<int, string>> cDimensions, SessionControl control)
			{
				// ForGA sends a null sourceName as "N/A" and an empty one as "None". A missing
				// value is sent as 0.
				_tracker.CreateEvent(category.ToString(), commandName, sourceName.ForGA(), value ?? 0, control, cDimensions);

				// Client changed status via toolbar => need to recreate tracker to set anonymous client ID dimension.
				if (commandName == "Online" || commandName == "Offline")
				{
					StopOnlineTracking();
					StartOnlineTracking();
				}
			}
	
			LogEvent(operation, category, actionName: commandName, hitSpecificCustomDimensions: customDimensions);
		}

		public void LogServiceOperation(
			UsageEventCategory category,
			string actionName,
			long? duration = null,
			string context = null,
			string entityName = null)
		{
			var customDimensions = new List<KeyValuePair<int, string>>
			{
				GetCustomDimension(CustomDimensionType.Entity, entityName),
			};

			// Every call records an event, with the duration as its value or 0. A timing hit is
			// added only when a duration is given. It uses SessionControl.None, so the session
			// start is flagged on the event alone.
			void operation(List<KeyValuePair<int, string>> cDimensions, SessionControl control)
			{
				_tracker.CreateEvent(category.ToString(), actionName, context.ForGA(), value: duration ?? 0, control, cDimensions);
				if (duration != null)
				{
					_tracker.CreateTiming(duration.Value, category.ToString(), actionName, context.ForGA(),
						SessionControl.None,
						cDimensions);
				}
			}

			// Dispatch is forced only for SyncDetails hits of the foreground or background sync
			// actions, and only when the OnSync mode is enabled. A missing state yields false.
			var forceDispatch = category == UsageEventCategory.SyncDetails && 
			                    GetState()?.DispatchSettings.EnabledModes.HasFlag(DispatchModes.OnSync) == true &&
			                    (actionName == UsageLoggerConstants.ActionNameForegroundSync || 
			                     actionName == UsageLoggerConstants.ActionNameBackgroundSync);
			
			LogEvent(operation, category, forceDispatch, customDimensions, actionName);
		}

		public void LogFeature(string featureName, string entityName = null, string context = null)
		{
			var category = UsageEventCategory.Features;

			var customDimensions = new List<KeyValuePair<int, string>>
			{
				GetCustomDimension(CustomDimensionType.Entity, entityName),
			};

			void operation(List<KeyValuePair<int, string>> cDimensions, SessionControl control)
			{
				_tracker.CreateEvent(category.ToString(), featureName, context.ForGA(), value: 0L, control, cDimensions);
			}

			LogEvent(operation, category, actionName: featureName, hitSpecificCustomDimensions: customDimensions);
		}

		public void LogEntityModification(string entityName, string actionName)
		{
			const UsageEventCategory category = UsageEventCategory.EntityModification;
			// No duration is passed, so only an event is recorded, with the entity as a custom
			// dimension.
			LogServiceOperation(category, actionName, entityName: entityName);
		}

		public ITimeTracker GetTimeTracker(UsageEventCategory category,
			string eventName,
			string context = null,
			string entityName = null,
			bool startImmediately = true,
			Func<UsageEventCategory> categoryGetter = null,
			Func<string> eventNameGetter = null,
			Func<string> contextGetter = null,
			Func<bool> suppressLogResolver = null)
		{
			// This category check happens once, when the tracker is requested. LogEvent checks the
			// final category again when the time is logged.
			if (!IsCategoryEnabled(category))
			{
				return DummyTimeTracker.Instance;
			}

			// When the timer reports, a true suppressLogResolver skips logging. Otherwise any
			// supplied getters replace the captured values, and the new values are kept as the
			// fallbacks for later reports.
			var timeTracker = new TimeTracker(duration =>
			{
				if (suppressLogResolver != null && suppressLogResolver()) return;
				
				eventName = eventNameGetter != null ? eventNameGetter() : eventName;
				context = contextGetter != null ? contextGetter() : context;
				category = categoryGetter != null ? categoryGetter() : category;
				
				LogServiceOperation(category, eventName, duration, context, entityName: entityName);
			});

			// With startImmediately false, the caller must start the returned tracker itself.
			if(startImmediately) timeTracker.Start();
			return timeTracker;
		}

		/// <summary>
		/// False until a state exists, so calls made before Initialize are safe to guard with it.
		/// </summary>
		public bool IsInitialized => GetState()?.IsInitialized ?? false;

		public bool IsCategoryEnabled(UsageEventCategory category) => GetState()?.IsCategoryEnabled(category) ?? false;

		/// <summary>
		/// The dimension index is the enum's integer value. The value goes through ForGA, so null
		/// becomes "N/A" and empty becomes "None".
		/// </summary>
		private static KeyValuePair<int, string> GetCustomDimension(CustomDimensionType id, string value)
		{
			return new KeyValuePair<int, string>((int)id, value.ForGA());
		}

		/// <summary>
		/// Sent only with the first hit of a session. ServerVersionSpecificName is used when set,
		/// and ServerVersion otherwise.
		/// </summary>
		private static List<KeyValuePair<int, string>> GetSessionCustomDimensions(UsageLoggerConfig config)
		{
			return new List<KeyValuePair<int, string>>
			{
				GetCustomDimension(CustomDimensionType.ServerVersion, string.IsNullOrEmpty(config.ServerVersionSpecificName) ? config.ServerVersion.ToString() : config.ServerVersionSpecificName),
				GetCustomDimension(CustomDimensionType.Organization, config.UserInfo.OrganizationId),
				GetCustomDimension(CustomDimensionType.UserMode, config.UserInfo.UserMode),
			};
		}

		private void LogEvent(Action<List<KeyValuePair<int, string>>, SessionControl> operation = null,
			UsageEventCategory category = UsageEventCategory.None,
			bool forceDispatch = false,
			List<KeyValuePair<int, string>> hitSpecificCustomDimensions = null,
			string actionName = null)
		{
			try
			{
				// An uninitialized logger throws here, so the failure is traced, unlike the silent
				// returns below.
				AssertIsInitialized();

				if (operation == null || string.IsNullOrEmpty(actionName)) return; // Invoke should not log exception since it's a bug

				var currentState = GetState();
				// A disabled category returns without tracing.
				if (!currentState.IsCategoryEnabled(category)) return;

				var sessionControl = currentState.SessionControlState;

				List<KeyValuePair<int, string>> customDimensions = null;
				// On session start, the session dimensions come first and the hit-specific ones
				// are appended. Otherwise the hit-specific list is passed on unchanged.
				if (sessionControl == SessionControl.Start)
				{
					customDimensions = GetSessionCustomDimensions(Config);
					customDimensions.AddRange(hitSpecificCustomDimensions);
				}

				operation(customDimensions?? hitSpecificCustomDimensions, sessionControl);

				// Always reset session control after first use of the logger however the first use had looked.
				if (sessionControl != SessionControl.None)
				{
					// This goes through UpdateState, so OnStateChanged runs for this change as
					// well.
					UpdateState(sessionControl: SessionControl.None);
				}

				// Dispatch happens only after the hit has been written, in the background.
				if (forceDispatch) DispatchEvents();
			}
			catch (Exception ex)
			{
				TraceCaughtException($"LogEvent({category}.{actionName})", this, ex);
				// Normally it's easier to log exception and continue. No usage logger call cannot result to loss of business data.
			}
		}

		private void AssertIsInitialized()
		{
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Attempt to use unitialized " + GetType() + ".");
			}
		}

		/// <summary>
		/// Raises InternalExceptionOccurred with the message and exception, then writes the message
		/// to the trace output. The message includes the exception's full text.
		/// </summary>
		private static void TraceCaughtException(string operationName, object source, Exception ex)
		{
			var message = "Operation " + nameof(GoogleUsageLogger) + "." + operationName + " failed due to exception: " + ex;
			InternalExceptionOccurred?.Invoke(source, Tuple.Create(message, ex));
			System.Diagnostics.Trace.WriteLine(message);
		}

		/// <summary>
		/// Notifies about handled internal exceptions that should not occur before a bug is fixed.
		/// </summary>
		/// <example>Failed to log an event / pageview / timing, spent too much time in Dispatch...</example>
		public static event EventHandler<Tuple<string, Exception>> InternalExceptionOccurred;
	}
}
