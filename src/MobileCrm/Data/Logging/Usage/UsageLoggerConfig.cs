/*
 * Holds optional usage-logger settings in nullable or reference fields and exposes them through
 * virtual properties that supply fallbacks when a value is unset. The fallbacks are the enum's
 * zero value for categories, slow policy off, offline, DispatchSettings.Default, "Auto" as the
 * server version and an empty service-specific name. Strings with no fallback pass null through.
 * UsageLoggerState reads the category, slow-policy and dispatch properties when it overlays a
 * config. Subclasses can override any property or replace UserInfo through its protected setter.
 */
using System.Collections.Generic;

using MobileCrm.Data.Logging.Usage.Impl;
using MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

namespace MobileCrm.Data.Logging.Usage
{
    public class UsageLoggerConfig
    {
        /// <summary>
        /// Nullable so that "not given" stays distinct from an explicit value until a property
        /// applies its fallback.
        /// </summary>
        protected readonly UsageEventCategory? m_enabledCategories;
        protected readonly UsageEventCategory? m_enabledCategoriesSlowCnn;
        protected readonly bool? m_useSlowCnnPolicy;
        protected readonly string m_trackingId;
        protected readonly bool? m_isOnline;
        protected readonly string m_applicationVersion;
        protected readonly DispatchSettings? m_dispatchSettings;
        protected readonly string m_serverVersion;

        protected readonly string m_applicationName;
        protected readonly string m_xrmExternalServiceName;
        protected readonly string m_endpointUrl;

        /// <summary>
        /// Usage logger config with all known values, will be used for instantiating browser usage logger
        /// </summary>
        public UsageLoggerConfig(UsageEventCategory? enabledCategories = null, UsageEventCategory? enabledCategoriesSlowCnn = null,
            bool? useSlowCnnPolicy = null, string trackingId = null, string applicationName = null,
            bool? isOnline = null, string applicationVersion = null, DispatchSettings? dispatchSettings = null,
            string serverVersion = null, UsageLoggerUserInfo userInfo = null, string xrmExternalServiceName = null, string endpointUrl = null)
            {
            this.m_applicationName = applicationName;
            this.m_applicationVersion = applicationVersion;
            this.m_useSlowCnnPolicy = useSlowCnnPolicy;
            this.m_trackingId = trackingId;
            this.m_isOnline = isOnline;
            this.m_enabledCategoriesSlowCnn = enabledCategoriesSlowCnn;
            this.m_enabledCategories = enabledCategories;
            this.m_dispatchSettings = dispatchSettings;
            this.m_serverVersion = serverVersion;
            this.m_xrmExternalServiceName = xrmExternalServiceName;
            this.m_endpointUrl = endpointUrl;
            // Stored exactly as passed in.
            UserInfo = userInfo;
            }

        /// <summary>
        /// At least user info is always available. Other configurations may be missing (they will be used default fallback value).
        /// </summary>
        public UsageLoggerUserInfo UserInfo { get; protected set; }

        /// <summary>
        /// Unset gives the enum's zero value.
        /// </summary>
        public virtual UsageEventCategory EnabledCategories => m_enabledCategories.GetValueOrDefault();

        /// <summary>
        /// Same fallback as EnabledCategories; UsageLoggerState uses it only on a slow network with
        /// the policy enabled.
        /// </summary>
        public virtual UsageEventCategory EnabledCategoriesSlowConn => m_enabledCategoriesSlowCnn.GetValueOrDefault();

        public virtual bool UseSlowConnectionPolicy => m_useSlowCnnPolicy ?? false;

        /// <summary>
        /// May be null, since there is no fallback.
        /// </summary>
        public virtual string TrackingId => m_trackingId;
        public virtual string ApplicationName => m_applicationName;

        /// <summary>
        /// Unset is treated as offline.
        /// </summary>
        public virtual bool IsOnline => m_isOnline ?? false;

        public virtual string ApplicationVersion => m_applicationVersion;

        /// <summary>
        /// Unset gives Default, which has only the Manual mode, so UsageLoggerState reports not
        /// dispatching.
        /// </summary>
        public virtual DispatchSettings DispatchSettings => m_dispatchSettings ?? DispatchSettings.Default;

        /// <summary>
        /// Unset becomes the literal "Auto".
        /// </summary>
        public virtual string ServerVersion => m_serverVersion ?? "Auto";

        /// <summary>
        /// Backed by the external service name field; an empty string when unset.
        /// </summary>
        public virtual string ServerVersionSpecificName => m_xrmExternalServiceName ?? string.Empty;

        /// <summary>The collection endpoint the configuration names (null: the dispatcher's own).</summary>
        public virtual string EndpointUrl => m_endpointUrl;

        /// <summary>A second (customer's) tracking id; none by default.</summary>
        public virtual string CustomerTrackingId => null;
        }
}
