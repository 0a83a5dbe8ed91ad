using System;
using MobileCrm.Data.Logging.Usage.Impl.Dummy;
using MobileCrm.Data.Logging.Usage.Impl.GA;

namespace MobileCrm.Data.Logging.Usage
{
	/// <summary>
	/// Process-wide entry point to usage logging: forwards to the logger created by the factory
	/// given to Initialize while usage logging is enabled, otherwise to the dummy logger.
	/// </summary>
	public static class UsageLogger
	{
		private static IUsageLogger _logger = DummyUsageLogger.Instance;
		private static IUsageLoggerManager _manager = DummyUsageLogger.Instance;
		private static Func<IUsageLogger> _factory;
		private static Func<bool> _isEnabled;
		private static readonly object _lock = new object();

		/// <summary>
		/// Current configuration values seen by the loggers.
		/// </summary>
		public static UsageLoggerConfig Config
		{
			get { return new UsageLoggerConfig(isOnline: Configuration.Instance != null && Configuration.Instance.IsOnline); }
		}

		public static void Initialize(Func<IUsageLogger> factory, Func<bool> isEnabled)
		{
			_factory = factory;
			_isEnabled = isEnabled;
			OnConfigurationChanged();
		}

		/// <summary>
		/// Creates the real logger when logging became enabled, drops it when it became disabled,
		/// otherwise passes the change on.
		/// </summary>
		public static void OnConfigurationChanged()
		{
			lock (_lock)
			{
				bool enabled = _factory != null && _isEnabled != null && _isEnabled();
				bool active = !(_manager is DummyUsageLogger);
				if (enabled && !active)
				{
					IUsageLogger logger = _factory();
					IUsageLoggerManager manager = logger as IUsageLoggerManager;
					if (manager == null)
						return;
					manager.Initialize();
					_logger = logger;
					_manager = manager;
				}
				else if (!enabled && active)
				{
					_manager.Shutdown();
					_logger = DummyUsageLogger.Instance;
					_manager = DummyUsageLogger.Instance;
				}
				else
					_manager.OnConfigurationChanged();
			}
		}

		public static void OnApplicationStateChanged()
		{
			_manager.OnApplicationStateChanged();
		}

		public static void DispatchEvents()
		{
			GoogleUsageLogger logger = _logger as GoogleUsageLogger;
			if (logger != null)
				logger.DispatchEvents(false);
		}

		public static void LogUiNavigation(string screenName, string guiType = null, string entityName = null)
		{
			_logger.LogUiNavigation(screenName, guiType, entityName);
		}

		public static void LogUiCommand(string commandName, string sourceName, string entityName = null, long? value = 0L)
		{
			_logger.LogUiCommand(commandName, sourceName, entityName, value);
		}

		/// <summary>
		/// Logs an event that the category alone names (the category is its action name).
		/// </summary>
		public static void LogServiceOperation(UsageEventCategory category)
		{
			LogServiceOperation(category, category.ToString());
		}

		public static void LogServiceOperation(UsageEventCategory category, string actionName, long? duration = null, string context = null, string entityName = null)
		{
			_logger.LogServiceOperation(category, actionName, duration, context, entityName);
		}

		public static void LogFeature(string featureName, string entityName = null, string context = null)
		{
			_logger.LogFeature(featureName, entityName, context);
		}

		public static void LogSyncOperation(bool isBackgroundSync, long totalSyncTime, bool isRequestedByUser)
		{
			_logger.LogServiceOperation(UsageEventCategory.SyncDetails, isBackgroundSync ? UsageLoggerConstants.ActionNameBackgroundSync : UsageLoggerConstants.ActionNameForegroundSync, totalSyncTime, isRequestedByUser ? "User" : "Auto");
		}
	}
}
