/*
 * Resolves usage logger settings by letting explicit constructor arguments override values read
 * lazily from a configuration resolver. UsageLoggerConfig stores each argument as given; every
 * property other than UserInfo returns its override when one was supplied, otherwise invokes the
 * resolver at read time, and falls back to a fixed value such as None, false, null, empty, Auto or
 * DispatchSettings.Default when there is no resolver or no login settings. UsageLoggerUserInfo
 * applies the same override-then-resolver rule to user mode and organization id, and
 * UsageLoggerConfig builds one from its own resolver when none is passed. No resolved value is
 * cached, so each read reflects the resolver's current result.
 */
using System;

namespace MobileCrm.Data.Logging.Usage.Impl
{
    /// <summary>
    /// Configuration for UsageLogger
    /// </summary>
    public sealed class UsageLoggerConfig
    {
        /// <summary>
        /// Invoked on each read of a property without an override, never once at construction; some
        /// getters call it two or three times in a single read.
        /// </summary>
        private readonly Func<Configuration> _getConfig;
        /// <summary>
        /// A null in any of these nullable or reference fields means "not overridden", so the
        /// matching property consults the resolver instead.
        /// </summary>
        private readonly UsageEventCategory? _allowedCategories;
        private readonly UsageEventCategory? _allowedCategoriesSlowCnn;
        private readonly UsageLoggerUserInfo _userInfo;
        private readonly bool? _useSlowCnnPolicy;
        private readonly string _trackingId;
        private readonly bool? _isOnline;
        private readonly string _applicationVersion;
        private readonly DispatchSettings? _dispatchSettings;
        private readonly CrmServiceVersion? _serverVersion;
        private readonly string _applicationName;
        private readonly string _xrmExternalServiceName;

        /// <summary>
        /// Initiates instance of configuration that overrides default settings
        /// </summary>
        /// <param name="configResolver">Login info that provides defaults</param>
        public UsageLoggerConfig(
            Func<Configuration> configResolver = null,
            UsageEventCategory? allowedCategories = null,
            UsageEventCategory? allowedCategoriesSlowCnn = null,
            bool? useSlowCnnPolicy = null,
            string trackingId = null,
            string applicationName = null,
            bool? isOnline = null,
            string applicationVersion = null,
            DispatchSettings? dispatchSettings = null,
            CrmServiceVersion? serverVersion = null,
            UsageLoggerUserInfo userInfo = null,
            string xrmExternalServiceName = null)
        {
            // Arguments are stored without validation; defaults are resolved only later, in the
            // getters.
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;
            _useSlowCnnPolicy = useSlowCnnPolicy;
            _trackingId = trackingId;
            _isOnline = isOnline;
            _allowedCategoriesSlowCnn = allowedCategoriesSlowCnn;
            _getConfig = configResolver;
            _allowedCategories = allowedCategories;
            _dispatchSettings = dispatchSettings;
            _serverVersion = serverVersion;
            _xrmExternalServiceName = xrmExternalServiceName;
            // Without an explicit user info, a new one wraps the resolver so that it reads
            // Settings lazily; with no resolver it gets a null resolver, and its properties then
            // yield only their overrides or null.
            _userInfo = userInfo ?? new UsageLoggerUserInfo(_getConfig == null ? null : new Func<LoginInfo>(() => _getConfig().Settings));
        }
        /// <summary>
        /// Gets user info
        /// </summary>
        public UsageLoggerUserInfo UserInfo => _userInfo;

        /// <summary>
        /// Gets the enabled Event categories.
        /// </summary>
        public UsageEventCategory EnabledCategories
        {
            get
            {
                if (_allowedCategories != null)
                    return _allowedCategories.Value;
                // If there is no resolver, the ?. chain gives null and the result is None; null
                // Settings gives None as well.
                var cnnInfo = _getConfig?.Invoke().Settings;
                return cnnInfo?.UsageLoggerEnabledCategories ?? UsageEventCategory.None;
            }
        }

        /// <summary>
        /// Gets the enabled Event categories for slow connection scenario.
        /// </summary>
        public UsageEventCategory EnabledCategoriesSlowConn
        {
            get
            {
                if (_allowedCategoriesSlowCnn != null)
                    return _allowedCategoriesSlowCnn.Value;
                var cnnInfo = _getConfig?.Invoke().Settings;
                return cnnInfo?.UsageLoggerEnabledCategoriesSlowConn ?? UsageEventCategory.None;
            }
        }


        /// <summary>
        /// Gets whether slow connection policy is enforced
        /// </summary>
        public bool UseSlowConnectionPolicy
        {
            get
            {
                if (_useSlowCnnPolicy != null)
                    return _useSlowCnnPolicy.Value;
                var cnnInfo = _getConfig?.Invoke().Settings;
                // With no resolver or no settings this yields false, so the slow connection policy
                // is off by default.
                return cnnInfo != null && cnnInfo.UsageLoggerUseSlowConnectionPolicy;
            }
        }
        /// <summary>
        /// Gets the tracking id.
        /// </summary>
        public string TrackingId
        {
            get
            {
                if (_trackingId != null)
                    return _trackingId;
                var cnnInfo = _getConfig?.Invoke().Settings;
                // Null when neither an override nor settings supply an identifier.
                return cnnInfo?.UsageLoggerTrackingIdentifier;
            }
        }

        /// <summary>
        /// Gets the application name.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                if (_applicationName != null)
                    return _applicationName;
                var cnnInfo = _getConfig?.Invoke().Settings;
                return cnnInfo?.UsageLoggerApplicationName;
            }
        }

        /// <summary>
        /// Gets whether the application is online
        /// </summary>
        public bool IsOnline
        {
            get
            {
                if (_isOnline != null)
                    return _isOnline.Value;
                // Calls the resolver twice, once to check that it returned a configuration and
                // once to read IsOnline; no resolver or a null configuration means offline.
                return _getConfig?.Invoke() != null && _getConfig().IsOnline;
            }
        }
        /// <summary>
        /// Gets the application version.
        /// </summary>
        public string ApplicationVersion => _applicationVersion ?? _getConfig?.Invoke().ApplicationVersion;

        /// <summary>
        /// Gets the dispatch.
        /// </summary>
        public DispatchSettings DispatchSettings
        {
            get
            {
                // An explicit DispatchSettings wins; otherwise settings are rebuilt from login
                // info on each read, converting its period from seconds, so with a period of 30
                // the result has a 30 second period and Periodic among its modes.
                if (_dispatchSettings != null) return _dispatchSettings.Value;
                if (_getConfig != null && _getConfig().Settings != null)
                    return new DispatchSettings(_getConfig().Settings);
                // The fallback period is negative and buffering is off, so EnabledModes contains
                // only Manual.
                return MobileCrm.Data.Logging.Usage.Impl.DispatchSettings.Default;
            }
        }

        /// <summary>
        /// Gets the server-version.
        /// </summary>
        public CrmServiceVersion ServerVersion
        {
            get
            {
                if (_serverVersion != null) return _serverVersion.Value;
                if (_getConfig != null && _getConfig().Settings != null)
                    return (CrmServiceVersion) _getConfig().Settings.ServerVersion;
                return CrmServiceVersion.Auto;
            }
        }

        /// <summary>
        /// Gets the service extended info.
        /// </summary>
        public string XrmExternalServiceName
        {
            get
            {
                // Without an override this is string.Empty whether or not settings exist, since
                // GetServiceExtendedInfo returns string.Empty for any input.
                return _xrmExternalServiceName ?? (
                    _getConfig != null && _getConfig().Settings != null
                        ? GetServiceExtendedInfo(_getConfig().Settings)
                        : string.Empty);
            }
        }

        private string GetServiceExtendedInfo(LoginInfo settings)
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// Defines the user for purpose of usage logging
    /// </summary>
    public sealed class UsageLoggerUserInfo
    {
        /// <summary>
        /// Read lazily by UserMode and OrganizationId, which take the ToString of the login info
        /// values when no override was passed and return null when there is also no resolver.
        /// </summary>
        readonly Func<LoginInfo> _getConfig;
        readonly string _userMode;
        readonly string _organizationId;

        /// <summary>
        /// Initiates instance of configuration that overrides default settings
        /// </summary>
        /// <param name="configResolver">Login info that provides defaults</param>
        public UsageLoggerUserInfo(
            Func<LoginInfo> configResolver = null,
            string userModeOverride = null,
            string organizationIdOverride = null)
        {
            _userMode = userModeOverride;
            _organizationId = organizationIdOverride;
            _getConfig = configResolver;
        }

        /// <summary>
        /// Gets user mode
        /// </summary>
        public string UserMode => _userMode ?? _getConfig?.Invoke().UserMode.ToString();

        /// <summary>
        /// Gets org id
        /// </summary>
        public string OrganizationId => _organizationId ?? _getConfig?.Invoke().OrganizationId.ToString();
    }
}
