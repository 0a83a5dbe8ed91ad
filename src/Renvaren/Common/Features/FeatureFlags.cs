/*
 * Gives the whole process one shared entry point to feature flags backed by an
 * IFeatureFlagsProvider. Before Initialize installs a provider, and again after Clear, Instance
 * returns a fallback whose provider hands back each caller's default and whose errors go to Trace.
 * IsEnabled passes straight through to the provider. GetValue fetches a string, parses it into the
 * requested type, and logs any failure while returning the default. The provider's FlagsChanged
 * event is relayed through the static FlagsChanged event; Initialize subscribes to it and Clear
 * unsubscribes.
 */
using System;
using System.Globalization;

namespace Renvaren.Common.Features
{
    public class FeatureFlags
    {
        /// <summary>
        /// Dummy instance that just returns provided defaults.
        /// </summary>
        internal class DummyProvider : IFeatureFlagsProvider
        {
            /// <summary>
            /// Ignores the flag name, so every flag reads as unset and the caller's default wins.
            /// </summary>
            public bool IsEnabled(string flag, bool defaultValue)
            {
                return defaultValue;
            }

            public string GetValue(string flag, string defaultValue)
            {
                return defaultValue;
            }

            /// <summary>
            /// Completes at once with true; nothing is fetched.
            /// </summary>
            public System.Threading.Tasks.Task<bool> TryRefreshAsync(bool force = false)
            {
                return System.Threading.Tasks.Task.FromResult(true);
            }

            public event EventHandler FlagsChanged;

            /// <summary>
            /// Only a forced refresh raises FlagsChanged, which lets listeners rerun even though no
            /// value changed. A call that is not forced does nothing.
            /// </summary>
            public void TryRefresh(bool force = false)
            {
                if (force)
                {
                    FlagsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The provider for feature flags.
        /// </summary>
        private readonly IFeatureFlagsProvider _provider = null;

        /// <summary>
        /// Receives each exception caught in GetValue, wrapped with the flag name, the raw value
        /// and the target type.
        /// </summary>
        private readonly Action<Exception> _logErrorDelegate;

        /// <summary>
        /// Fallback built on the first read of Instance while no real instance is set. It is
        /// dropped when one is set.
        /// </summary>
        private static FeatureFlags _dummyInstance = null;

        private static FeatureFlags _instance = null;

        public static FeatureFlags Instance
        {
            get
            {
                // With nothing initialized, callers get the fallback instead of null, so flag
                // reads before Initialize or after Clear return their defaults.
                if (_instance == null)
                {
                    if (_dummyInstance == null)
                    {
                        _dummyInstance = new FeatureFlags(new DummyProvider(), (ex) =>
                        {
                            System.Diagnostics.Trace.WriteLine(ex);
                        });
                    }
                    return _dummyInstance;
                }
                return _instance;
            }

            // Setting null leaves _dummyInstance alone. After a real instance it is already null,
            // so the next read builds a new fallback.
            private set
            {
                _instance = value;
                if (value != null)
                {
                    _dummyInstance = null;
                }
            }
        }

        /// <summary>
        /// Relays the installed provider's event with its sender passed on unchanged.
        /// </summary>
        public static event EventHandler FlagsChanged;

        private static void OnProviderOnFlagsChanged(object s, EventArgs e)
        {
            FlagsChanged?.Invoke(s, e);
        }

        /// <summary>
        /// The constructor runs before the setter, so a null argument throws before Instance
        /// changes or any subscription is made.
        /// </summary>
        public static void Initialize(IFeatureFlagsProvider provider, Action<Exception> logErrorDelegate)
        {
            Instance = new FeatureFlags(provider, logErrorDelegate);
            
            provider.FlagsChanged += OnProviderOnFlagsChanged;
        }

        /// <summary>
        /// Unsubscribes from whatever provider Instance holds at that moment (the fallback's
        /// provider if never initialized), then returns reads to a fallback.
        /// </summary>
        public static void Clear()
        {   
            Instance._provider.FlagsChanged -= OnProviderOnFlagsChanged;
            Instance = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureFlags"/> class.
        /// </summary>
        /// <param name="provider">Feature flags provider.</param>
        /// <param name="logErrorDelegate">Custom delegate for error logging.</param>
        /// <exception cref="ArgumentNullException">When any argument is null.</exception>
        public FeatureFlags(IFeatureFlagsProvider provider, Action<Exception> logErrorDelegate)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logErrorDelegate = logErrorDelegate ?? throw new ArgumentNullException(nameof(logErrorDelegate));
        }
        
        /// <summary>
        /// Returns whether the specified flag is enabled or not.
        /// </summary>
        /// <param name="flag">Flag name.</param>
        /// <param name="defaultValue">Default value for unknown flag.</param>
        /// <returns>Whether the flag is enabled.</returns>
        public bool IsEnabled(string flag, bool defaultValue)
        {
            return _provider.IsEnabled(flag, defaultValue);
        }

        /// <summary>
        /// Tries to return the value for the specified flag.
        /// </summary>
        /// <param name="flag">Flag name.</param>
        /// <param name="defaultValue">Default value for unknown flag.</param>
        /// <typeparam name="TValue">Type of the flag value. Supported types are <see cref="string"/>, <see cref="int"/>, <see cref="double"/>, and <see cref="bool"/>.</typeparam>
        /// <returns>The flag value.</returns>
        public TValue GetValue<TValue>(string flag, TValue defaultValue)
        {
            // Declared outside the try so the catch can put the raw value and type in its message.
            // valueType stays null if the provider call itself throws.
            string valueString = null;
            Type valueType = null;

            try
            {
                // get the string value
                valueString = _provider.GetValue(flag, null);

                // is it null?
                if (valueString == null)
                {
                    // A flag the provider doesn't know returns the default without logging.
                    return defaultValue;
                }

                // resolve the type
                valueType = typeof(TValue);

                // string
                if (valueType == typeof(String))
                {
                    // The raw string is returned as is, even when empty.
                    return (TValue)(object)valueString;
                }

                // int
                if (valueType == typeof(int))
                {
                    // An empty string falls back to the default. Other text is parsed with
                    // invariant culture, so "1.5" or "abc" throws FormatException and ends in the
                    // catch.
                    return String.IsNullOrEmpty(valueString) ? defaultValue : (TValue)(object)Convert.ToInt32(valueString, CultureInfo.InvariantCulture);
                }

                // double
                if (valueType == typeof(double))
                {
                    // Invariant culture means "1.5" reads as 1.5 whatever the machine's locale is.
                    return String.IsNullOrEmpty(valueString) ? defaultValue : (TValue)(object)Convert.ToDouble(valueString, CultureInfo.InvariantCulture);
                }

                // bool
                if (valueType == typeof(bool))
                {
                    // Only "true" or "false" in any letter case, with surrounding whitespace
                    // allowed, is accepted. "1" or "yes" throws and yields the default.
                    return String.IsNullOrEmpty(valueString) ? defaultValue : (TValue)(object)Convert.ToBoolean(valueString, CultureInfo.InvariantCulture);
                }

                // unsupported
                throw new NotSupportedException("Unsupported type of feature flag value.");
            }
            catch (Exception e)
            {
                // Any failure, including an unsupported TValue such as long, is logged here and
                // the default is returned instead of the exception reaching the caller.
                var ex = new Exception($"Flag '{flag}' get value '{valueString}' failed for type '{valueType?.Name}'.", e);
                _logErrorDelegate(ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Try to refresh.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> TryRefreshAsync(bool force = false)
        {
            // Passes force through. With the fallback this completes with true.
            return await _provider.TryRefreshAsync(force);
        }
        
        public void TryRefresh()
        {
            // Never forced, so with the fallback's provider this does nothing.
            _provider.TryRefresh(false);
        }

        public IFeatureFlagsManager TryGetManager()
        {
            // Null when the provider does not also implement IFeatureFlagsManager, as with the
            // fallback.
            return _provider as IFeatureFlagsManager;
        }
    }

    /// <summary>
    /// Source of raw flag values. FeatureFlags asks GetValue with a null default and treats a null
    /// result as an unknown flag.
    /// </summary>
    public interface IFeatureFlagsProvider
    {
        bool IsEnabled(string flag, bool defaultValue);
        
        string GetValue(string flag, string defaultValue);
        
        System.Threading.Tasks.Task<bool> TryRefreshAsync(bool force = false);

        event EventHandler FlagsChanged;

        void TryRefresh(bool force = false);
    }

    public interface IFeatureFlagsManager
    {
        /// <summary>
        /// Overrides are given as (key, boolean value, string value) triples, the same shape
        /// GetAllFlags returns.
        /// </summary>
        bool OverrideFlags(System.Collections.Generic.IEnumerable<(string key, bool value, string stringValue)> flags, bool cacheOverrides = false);
        (string key, bool value, string stringValue)[] GetAllFlags();
    }
}
