using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace Renvaren.Common.Logging.Targets
{
    /// <summary>
    /// Wraps a log target under a ".Transaction" name. In the default
    /// <see cref="LogTransactionScopeMode.CommitByDefault"/> mode every event is committed at once,
    /// so each write goes straight on to the wrapped target.
    /// </summary>
    public class TransactionalLogWrapper : WrapperTargetBase
    {
        public TransactionalLogWrapper(Target wrappedTarget)
        {
            WrappedTarget = wrappedTarget;
        }

        protected override void Write(AsyncLogEventInfo logEvent)
        {
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }
    }
}
