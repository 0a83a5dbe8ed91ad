/*
 * Connects the generic Google usage logger to this app: the config and user info read the current
 * Configuration on every property access, the platform info pulls device, network and screen data
 * from platform services, and the logger subscribes to entity modification events according to the
 * categories in effect. Each state change unbinds and then rebinds the entity handler, and online
 * tracking times each connection span and logs it when the span ends.
 */
using System;
using System.Diagnostics;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Logging.Usage.Impl.GA;
using Renvaren.Common.Logging;
using Renvaren.Common.Features;
using Renvaren.UI;
using MobileCrm.Features.KeyConfigs;
using MobileCrm.Logging.LayoutRenderers;
using UInt64 = System.UInt64;
using Impl = MobileCrm.Data.Logging.Usage.Impl;

namespace MobileCrm.Logging.Usage
{
    public sealed class AppGoogleUsageLogger : GoogleUsageLogger
    {
        /// <summary>
        /// The base class reads and writes logger state only through GetState and SetState, so the
        /// state lives here per instance.
        /// </summary>
        private Impl.UsageLoggerState _state;
        /// <summary>
        /// Times the current connection span; StopOnlineTracking logs its elapsed milliseconds.
        /// </summary>
        private Stopwatch _onlineDuration;

        /// <summary>
        /// A null platformInfo falls back to UsageLoggerPlatformInfo, which reads live platform
        /// services.
        /// </summary>
        public AppGoogleUsageLogger(IUsageLoggerPlatformInfo platformInfo = null)
            : base(platformInfo ?? new UsageLoggerPlatformInfo())
        {
            _onlineDuration = new Stopwatch();
        }

        public override void Initialize()
        {
            // The config gets a resolver rather than a snapshot, so later changes to
            // Configuration.Instance show up in every config property read.
            Func<UsageLoggerConfig> configResolver = () => new AppUsageLoggerConfig(() => Configuration.Instance);

            base.Initialize(configResolver);
        }

        protected override Impl.UsageLoggerState GetState()
        {
            return _state;
        }
        
        protected override void SetState(Impl.UsageLoggerState state)
        {
            _state = state;
        }
        
        /// <summary>
        /// Unbinding first keeps repeated state changes from stacking duplicate handlers, because
        /// removing a handler that is not attached does nothing; the cast fails if the base passes
        /// an instance of another type.
        /// </summary>
        protected override void OnAfterStateChanged(Impl.UsageLoggerState state, GoogleUsageLogger instance)
        {
            var app = (AppGoogleUsageLogger)instance;
            
            UnbindExternalEvents(app);
            BindExternalEvents(state, app);
        }
        
        private static void BindExternalEvents(Impl.UsageLoggerState state, AppGoogleUsageLogger instance)
        {
            // The entity handler is attached only when the effective categories include
            // DynamicEntity, so turning the category off leaves it unbound after
            // UnbindExternalEvents.
            if (state.EffectiveCategories.HasFlag(UsageEventCategory.DynamicEntity))
            {
                DynamicEntity.Modified += instance.LogEntityOperation;
            }
        }
        
        private static void UnbindExternalEvents(AppGoogleUsageLogger instance)
        {
            DynamicEntity.Modified -= instance.LogEntityOperation;
        }
        
        private void LogEntityOperation(object sender, EntityModifiedEventArgs args)
        {
            if (args == null) return;

            var entityName = args.EntityName;
            
            // Modifications of the renvaren_mobileaudit entity are never logged.
            if (entityName == "renvaren_mobileaudit") return;

            // An Operation value X becomes the event name "Entity.X".
            var operation = "Entity." + args.Operation;
            // When the event carries no entity name, the modified entity's own name is used, which
            // can still be null.
            if (string.IsNullOrEmpty(entityName))
            {
                entityName = args.Entity?.EntityName;
            }

            LogEntityModification(entityName, operation);
        }
        
        /// <summary>
        /// A span already running is stopped and logged first, so switching states never loses the
        /// previous duration; Restart then counts from zero.
        /// </summary>
        protected override void StartOnlineTracking()
        {
            if(_onlineDuration.IsRunning)
                StopOnlineTracking();
            _onlineDuration.Restart();
        }

        protected override void StopOnlineTracking()
        {
            if (_onlineDuration.IsRunning)
            {
                _onlineDuration.Stop();
                // The Online/Offline label comes from IsOnline at the moment of stopping, and the
                // duration is logged in milliseconds along with the connection mode.
                LogServiceOperation(UsageEventCategory.Environment, UsageLogger.Config.IsOnline ? "Online" : "Offline", _onlineDuration.ElapsedMilliseconds, PlatformInfo.ConnectionMode, null);
            }
        }
    }
    
    public sealed class UsageLoggerPlatformInfo : IUsageLoggerPlatformInfo, IPlatformInfoProvider
    {
        public string ConnectionMode
        {
            get { return AppSettings.Instance.OnlineMode.ToString(); }
        }

        public bool IsOnSlowConnection
        {
            get
            {
                // Starts as fast, so a missing network service or no connection reports a
                // connection that is not slow.
                bool fastConnection = true;
                var net = Platform.GetService<INetworkInfo>();
                if (net != null && net.IsConnected)
                {
                    // Only WiFi or Cable count as fast. The result reflects the callback only if
                    // CheckConnection calls it before returning; otherwise the default stands.
                    net.CheckConnection(null, networkType => { fastConnection = (networkType == NetworkType.WiFi || networkType == NetworkType.Cable); });
                }
                return !fastConnection;
            }
        }

        public string UserLanguage
        {
            get { return Localization.LangId; }
        }

        public string AnonymousClientId
        {
            get
            {
                var config = Configuration.Instance.Settings;
                // Every demo user reports the same fixed id instead of a system user id.
                if (config.IsDemoUser) return DemoUserName;
                return config.SystemUserId.ToString();
            }
        }

        public string DeviceId
        {
            get { return Platform.Instance.DeviceIdentifier; }
        }
        
        /// <summary>
        /// Last resolution read successfully, returned when reading the screen size throws; before
        /// any success it holds its initial value.
        /// </summary>
        private Dimensions _cachedScreenResolution;

        public Dimensions ScreenResolution
        {
            get
            {
                try
                {
                    // Re-read on every access so size changes are picked up; the cache is used
                    // only after a failure.
                    _cachedScreenResolution = new Dimensions(Platform.Instance.ScreenWidth, Platform.Instance.ScreenHeight);
                    return _cachedScreenResolution;
                }
                catch (Exception)
                {
                    return _cachedScreenResolution;
                }
                
            }
        }

        public string UserAgent
        {
            get { return Platform.UserAgent; }
        }

        public bool IsConnected
        {
            get { return Platform.GetService<INetworkInfo>()?.IsConnected ?? false; }
        }

        /// <summary>
        /// Static, so the first computed value is shared by every instance for the life of the
        /// process; if no IDeviceInfo service exists on that first read, the "N/A" values stay
        /// cached.
        /// </summary>
        private static UsageLoggerDeviceInfo _cachedDeviceOs;

        public UsageLoggerDeviceInfo DeviceOs
        {
            get
            {
                if (_cachedDeviceOs != null)
                {
                    return _cachedDeviceOs;
                }

                var info = Platform.GetService<IDeviceInfo>();
                if (info == null)
                {
                    return _cachedDeviceOs = new UsageLoggerDeviceInfo
                    {
                        OsVersion = "N/A",
                        Model = "N/A",
                        Platform = "N/A",
                    };
                }

                return _cachedDeviceOs = new UsageLoggerDeviceInfo
                {
                    OsVersion = info.OSVersion,
                    Model = info.Model,
                    Platform = info.Platform
                };
            }
        }
        
        private const string DemoUserName = "DemoUser";
    }

    public sealed class AppUsageLoggerConfig : UsageLoggerConfig
    {
        private readonly Func<Configuration> _getConfig;

        /// <summary>
        /// The base is given a fixed collection endpoint; everything else is read through the
        /// resolver.
        /// </summary>
        public AppUsageLoggerConfig(Func<Configuration> configResolver)
            : base(endpointUrl: "https://ssl.google-analytics.com/g/collect")
        {
            _getConfig = configResolver ?? throw new ArgumentNullException(nameof(configResolver));
            // User info resolves LoginInfo through the same resolver on each access, so it follows
            // the current settings.
            UserInfo = new AppUsageLoggerUserInfo(() => _getConfig().Settings);
        }

        /// <summary>
        /// Each of these properties invokes the resolver on every read; a null settings value falls
        /// back to the base default.
        /// </summary>
        public override UsageEventCategory EnabledCategories => _getConfig?.Invoke().Settings.UsageLoggerEnabledCategories ?? base.EnabledCategories;
        public override UsageEventCategory EnabledCategoriesSlowConn => _getConfig?.Invoke().Settings.UsageLoggerEnabledCategoriesSlowConn ?? base.EnabledCategoriesSlowConn;
        public override bool UseSlowConnectionPolicy => _getConfig.Invoke()?.Settings.UsageLoggerUseSlowConnectionPolicy ?? base.UseSlowConnectionPolicy;
        public override string TrackingId => _getConfig.Invoke().Settings.UsageLoggerTrackingIdentifier ?? base.TrackingId;
        public override string CustomerTrackingId => _getConfig.Invoke().Settings.UsageLoggerCustomerTrackingIdentifier ?? base.CustomerTrackingId;
        public override bool IsOnline => _getConfig?.Invoke().IsOnline ?? base.IsOnline;
        public override string ApplicationVersion => _getConfig?.Invoke().ApplicationVersion ?? base.ApplicationVersion;

        public override DispatchSettings DispatchSettings
        {
            get
            {
                var loginInfo = _getConfig?.Invoke().Settings;
                // Interval, buffer size and dispatch-on-sync all come together from the current
                // login settings.
                return loginInfo != null ? new DispatchSettings(loginInfo.UsageLoggerDispatchInterval, loginInfo.UsageLoggerDispatchBufferSize, loginInfo.UsageLoggerDispatchOnSync) : base.DispatchSettings;
            }
        }

        /// <summary>
        /// The nullable cast lets ?.ToString() yield null, which then falls back to
        /// base.ServerVersion.
        /// </summary>
        public override string ServerVersion => ((Renvaren.Common.CrmServiceVersion?)_getConfig?.Invoke().Settings.ServerVersion)?.ToString() ?? base.ServerVersion;

        public override string ServerVersionSpecificName
        {
            get
            {
                var settings = _getConfig?.Invoke().Settings;
                if (settings != null)
                {
                    return GetServiceSpecificName(settings);
                }
                return base.ServerVersionSpecificName;
            }
        }

        /// <summary>
        /// Checks run in order: a Dynamics online URL wins over Salesforce flags, and a Salesforce
        /// connection is split into sandbox or production. Anything else yields an empty string,
        /// not the base value.
        /// </summary>
        private string GetServiceSpecificName(LoginInfo settings)
        {
            if (SimpleLoginInfo.IsDynamicsOnlineUrl(settings.OrganizationUrl))
                return "DynamicsOnline";

            if (settings.IsConnectedToSalesforce)
                return settings.IsConnectedToSalesforceSandbox ? "SalesforceSB" : "Salesforce";

            return string.Empty;
        }
    }

    public sealed class AppUsageLoggerUserInfo : UsageLoggerUserInfo
    {
        private readonly Func<LoginInfo> _getConfig;
        /// <summary>
        /// The base receives nulls because both values come from the overrides below, read from
        /// current settings on each access.
        /// </summary>
        public AppUsageLoggerUserInfo(Func<LoginInfo> configResolver)
            : base(null, null)
        {
            _getConfig = configResolver ?? throw new ArgumentNullException(nameof(configResolver));
        }

        public override string UserMode => _getConfig?.Invoke().UserMode.ToString();
        public override string OrganizationId => _getConfig?.Invoke().OrganizationId.ToString();
    }
}
