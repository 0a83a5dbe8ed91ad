using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Renvaren.Common.Logging
{
    /// <summary>
    /// Hands out loggers of the application's logger factory. Until SetFactory is called (and after
    /// Shutdown) loggers write nowhere.
    /// </summary>
    public static class LoggerResolver
    {
        static ILoggerFactory _factory = NullLoggerFactory.Instance;

        public static void SetFactory(ILoggerFactory factory)
        {
            _factory = factory ?? NullLoggerFactory.Instance;
        }

        public static ILogger<T> GetLogger<T>()
        {
            return _factory.CreateLogger<T>();
        }

        public static ILogger GetLogger(string categoryName)
        {
            return _factory.CreateLogger(categoryName);
        }

        /// <summary>
        /// The category is the target's name, which is the name its logging rule listens to.
        /// </summary>
        public static ILogger GetLogger(LogTargetType target)
        {
            return _factory.CreateLogger(target.ToString());
        }

        public static void Shutdown()
        {
            var factory = _factory;
            _factory = NullLoggerFactory.Instance;
            factory.Dispose();
        }
    }
}
