using NLog;
using NLog.Filters;

namespace Renvaren.Common.Logging
{
    /// <summary>
    /// Drops an event whose level and text equal those of the event the rule passed just before it.
    /// </summary>
    public class DeduplicationFilter : Filter
    {
        readonly object _lock = new object();
        LogLevel _lastLevel;
        string _lastMessage;

        protected override FilterResult Check(LogEventInfo logEvent)
        {
            string message = logEvent.FormattedMessage;
            lock (_lock)
            {
                if (logEvent.Level == _lastLevel && message == _lastMessage)
                    return FilterResult.Ignore;
                _lastLevel = logEvent.Level;
                _lastMessage = message;
            }
            return FilterResult.Neutral;
        }
    }
}
