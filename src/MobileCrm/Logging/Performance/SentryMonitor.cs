/*
 * Reports exceptions to Sentry through one static SDK handle, which Initialize creates for a DSN
 * and replaces only when a different DSN arrives. LogException drops excluded exceptions, then
 * attaches the stack frames that follow this class and, for HTTP exceptions, the response details,
 * before capturing. Every outgoing event passes through BeforeSend, which tags it with the
 * organization id from the callback stored by SetGetOrganizationId and with the platform's
 * application state.
 */
#define USE_SENTRY

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Renvaren.UI;
using Sentry;

namespace MobileCrm.Logging.Performance
{
    /// <summary>
    /// Wraps Sentry .NET SDK to set up scopes, breadcrumbs, and trace transactions.
    /// </summary>
    public static class SentryMonitor
    {
        #region Fields

        /// <summary>
        /// Handle returned by SentrySdk.Init; disposing it through Shutdown turns the SDK off.
        /// </summary>
        private static IDisposable _sentrySdk;
        /// <summary>
        /// DSN the live SDK was started with; Initialize compares against it so that repeated calls
        /// with the same DSN do nothing.
        /// </summary>
        private static string _currentDsn;
        /// <summary>
        /// Read on each outgoing event, not at registration, so the id reflects whatever the
        /// callback returns at send time.
        /// </summary>
        private static Func<string> _getOrganizationId;

        #endregion

        /// <summary>
        /// ConditionalAttribute removes calls to these methods from any caller compiled without
        /// USE_SENTRY defined; the #define at the top of this file covers only calls made inside
        /// this file.
        /// </summary>
        [Conditional("USE_SENTRY")]

        public static void Initialize(string assemblyVersion)
        {
            Initialize( @"<SENTRY_DSN>", assemblyVersion);
        }

        [Conditional("USE_SENTRY")]
        public static void Initialize(string dsn, string assemblyVersion)
        {
            // A changed DSN shuts down the running SDK first; an empty or null new DSN then leaves
            // Sentry off, with _currentDsn cleared.
            if (_currentDsn != dsn)
            {
                if (_sentrySdk != null)
                {
                    Shutdown();
                }
                
                if (!string.IsNullOrEmpty(dsn))
                {
                    _sentrySdk = SentrySdk.Init(options =>
                    {
                        options.Dsn = dsn;
                        options.TracesSampleRate = 0; // avoid performance overhead, every client side log event would become a transaction

                        // Truncate e.g. 19.2.0.0 to 19.2.0
                        int lastDotIndex = assemblyVersion.LastIndexOf('.');
                        string version = lastDotIndex >= 0 ? assemblyVersion.Substring(0, lastDotIndex) : assemblyVersion;
                        options.Release = version + "-beta." + ((lastDotIndex >= 0 && lastDotIndex < assemblyVersion.Length - 1) ? (char)(assemblyVersion[lastDotIndex + 1] + 1) : '0'); // falls back to '0' for malformed versions
                        options.Environment = "preview";
                        // Registers BeforeSend so the organization and app-state tags are added to
                        // each event just before it is sent.
                        options.SetBeforeSend(BeforeSend);
                    });
                    _currentDsn = dsn;
                }
            }
        }

        [Conditional("USE_SENTRY")]
        public static void SetGetOrganizationId(Func<string> getOrgId)
        {
            _getOrganizationId = getOrgId;
        }

        [Conditional("USE_SENTRY")]
        public static void LogException(System.Exception exception)
        {
            try
            {
                // An AggregateException is suppressed only when every inner exception is excluded;
                // one reportable inner exception sends the whole aggregate.
                if (exception.IsExcludedFromTelemetry() || (exception is AggregateException ex && ex.InnerExceptions.All(e => e.IsExcludedFromTelemetry())))
                {
                    // don't report exception
                    return;
                }
                
                // The current thread's stack, not the exception's own trace, shows which callers
                // led into this method.
                string stackTrace = Environment.StackTrace;
                
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    using (StringReader reader = new StringReader(stackTrace))
                    {
                        Dictionary<string, object> context = null; // created once this method is found in the stack trace
                        int count = 0;
                        string trace;

                        // Lines before the first frame of this class are skipped; every line after
                        // it, trimmed, becomes a numbered entry, so the context lists the callers
                        // of SentryMonitor, outermost last.
                        while ((trace = reader.ReadLine()) != null)
                        {
                            trace = trace.Trim('\r', ' ', '\t');

                            if (context != null) // report from the next after nearest occurence of this method
                            {
                                // Keys are zero-padded ("01", "02", ...) so they sort in frame
                                // order.
                                context.Add($"{++count:00}", trace);
                            }
                            else if (trace.StartsWith("at MobileCrm.Logging.Performance.SentryMonitor"))
                            {
                                context = new Dictionary<string, object>();
                            }
                        }

                        // No context is added when no frame of this class was found.
                        if (context != null) // call stack contains SentryMonitor
                        {
                            exception.AddSentryContext("Callstack", context);
                        }
                    }
                }
                // HTTP failures also carry the server's response text, type and status so they can
                // be diagnosed from the event alone.
                if (exception is System.Net.HttpException httpException)
                {
                    exception.AddSentryContext("HttpException Detail", new Dictionary<string, object>
                    {
                        { "ResponseText",httpException.ResponseText},
                        { "ResponseType",httpException.ResponseType},
                        { "StatusCode",httpException.StatusCode},
                        { "StatusDescription",httpException.StatusDescription}
                    });
                    
                }
            }
            catch 
            {
            
            }
            
            // Sits outside the try so that a failure while enriching the exception still lets the
            // exception itself be captured.
            SentrySdk.CaptureException(exception);
        }

        /// <summary>
        /// Called only from Initialize when _sentrySdk is set; clearing _currentDsn lets the next
        /// Initialize with any non-empty DSN start a fresh SDK.
        /// </summary>
        private static void Shutdown()
        {
            _sentrySdk.Dispose();
            _sentrySdk = null;
            _currentDsn = null;
        }
        
        /// <summary>
        /// Returns the same event, so no event is dropped; tags are added only for non-empty
        /// values, and a missing callback or platform instance leaves the event untagged.
        /// </summary>
        private static SentryEvent BeforeSend(SentryEvent @event)
        {
            string orgId = _getOrganizationId?.Invoke();
            if (!string.IsNullOrEmpty(orgId))
            {
                @event.SetTag("organization.id", orgId);
            }
            string appState = Platform.Instance?.ApplicationState;
            if (!string.IsNullOrEmpty(appState))
            {
                @event.SetTag("app.state", appState);
            }

            return @event;
        }
    }
}
