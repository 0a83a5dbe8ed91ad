/*
 * Immutable snapshot of the usage logger's settings and runtime state. Each new state is built by
 * copying an earlier one, then overlaying a config, then overriding single values passed as
 * nullable arguments. The categories in effect depend on whether the slow-connection policy is on
 * and the device is on a slow network. IsCollecting and IsDispatching are derived from those
 * categories and from the dispatch modes. Equals compares every stored value, while ToString, and
 * therefore the hash, leaves out SessionControlState.
 */
using MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

namespace MobileCrm.Data.Logging.Usage.Impl
{
    public sealed class UsageLoggerState
    {
        private readonly UsageEventCategory _configuredCategories;
        private readonly UsageEventCategory _configuredSlowConnCategories;

        /// <summary>
        /// Precedence is clone, then config, then explicit arguments, and a null argument keeps the
        /// earlier value. For example, with a clone where IsInitialized is true and isInitialized
        /// null, the new state stays initialized.
        /// </summary>
        internal UsageLoggerState(UsageLoggerState clonedInstance = null, UsageLoggerConfig config = null,
            IUsageLoggerPlatformInfo platformInfo = null, bool? isSlowConnectionPolicyEnabled = null,
            bool? isInitialized = null, UsageEventCategory? configuredCategories = null,
            UsageEventCategory? configuredSlowConnCategories = null, DispatchSettings? dispatchSettings = null,
            SessionControl? sessionControl = null)
            {
            if (clonedInstance != null)
                {
                IsSlowConnectionPolicyEnabled = clonedInstance.IsSlowConnectionPolicyEnabled;
                IsInitialized = clonedInstance.IsInitialized;
                DispatchSettings = clonedInstance.DispatchSettings;
                _configuredCategories = clonedInstance._configuredCategories;
                _configuredSlowConnCategories = clonedInstance._configuredSlowConnCategories;
                SessionControlState = clonedInstance.SessionControlState;
                // IsOnSlowNetwork comes only from the clone here; it is refreshed later only when
                // the policy is enabled and platform info is given.
                IsOnSlowNetwork = clonedInstance.IsOnSlowNetwork;
                }

            // A config sets neither IsInitialized, the session control nor the slow-network flag,
            // so those keep the cloned values.
            if (config != null)
                {
                IsSlowConnectionPolicyEnabled = config.UseSlowConnectionPolicy;
                DispatchSettings = config.DispatchSettings;
                _configuredCategories = config.EnabledCategories;
                _configuredSlowConnCategories = config.EnabledCategoriesSlowConn;
                }

            IsSlowConnectionPolicyEnabled = isSlowConnectionPolicyEnabled ?? IsSlowConnectionPolicyEnabled;
            IsInitialized = isInitialized ?? IsInitialized;
            DispatchSettings = dispatchSettings ?? DispatchSettings;

            _configuredCategories = configuredCategories ?? _configuredCategories;
            _configuredSlowConnCategories = configuredSlowConnCategories ?? _configuredSlowConnCategories;

            SessionControlState = sessionControl ?? SessionControlState;

            // With the policy off or no platform info, the cloned value (false for a fresh state)
            // is kept.
            if (IsSlowConnectionPolicyEnabled && platformInfo != null)
                IsOnSlowNetwork = platformInfo.IsOnSlowConnection;
            }

        public DispatchSettings DispatchSettings { get; }

        public bool IsCollecting => EffectiveCategories != UsageEventCategory.None;
        /// <summary>
        /// HasFlag needs every bit of a combined category to be enabled.
        /// </summary>
        public bool IsCategoryEnabled(UsageEventCategory category) => EffectiveCategories.HasFlag(category);

        /// <summary>
        /// Default settings yield only Manual, so a state built from them reports not dispatching.
        /// </summary>
        public bool IsDispatching => DispatchSettings.EnabledModes != Impl.DispatchModes.Manual;

        public bool IsSlowConnectionPolicyEnabled { get; }
        public bool IsInitialized { get; }

        public UsageEventCategory EffectiveCategories
            {
            get
                {
                // Policy on and slow network select the slow-connection categories; policy off
                // selects the configured ones whatever the network.
                if (!IsSlowConnectionPolicyEnabled || !IsOnSlowNetwork)
                    {
                    return _configuredCategories;
                    }

                return _configuredSlowConnCategories;
                }
            }

        public bool IsOnSlowNetwork { get; }

        public SessionControl SessionControlState { get; }

        public override bool Equals(object obj)
            {
            var other = obj as UsageLoggerState;
            if (other == null)
                return false;

            return other.IsSlowConnectionPolicyEnabled == IsSlowConnectionPolicyEnabled && other.IsInitialized == IsInitialized &&
                   other._configuredCategories == _configuredCategories && other._configuredSlowConnCategories == _configuredSlowConnCategories &&
                   other.IsOnSlowNetwork == IsOnSlowNetwork && Equals(other.DispatchSettings, DispatchSettings) && other.SessionControlState == SessionControlState;
            }

        public override int GetHashCode()
            {
            // States that differ only in SessionControlState hash alike but are not equal.
            return ToString().GetHashCode();
            }

        public override string ToString()
            {
            return
                $" SlowConnectionPolicy:{IsSlowConnectionPolicyEnabled} IsInitialized:{IsInitialized} configuredCategories:{_configuredCategories} slowConnectionCategories:{_configuredSlowConnCategories} isOnSlowNetwork:{IsOnSlowNetwork} DispatchSettings:{DispatchSettings}";
            }
        }
}
