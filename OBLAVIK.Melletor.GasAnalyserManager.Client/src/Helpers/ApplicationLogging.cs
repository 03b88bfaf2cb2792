/*
 * Keeps one logger factory for the whole process. The first read of LoggerFactory builds an
 * EventSource-backed factory at Information level, unless one was assigned through the setter
 * before that.
 */
using Microsoft.Extensions.Logging;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public class ApplicationLogging
    {
        private static ILoggerFactory _Factory;

        public static void ConfigureLogger(ILoggerFactory factory)
        {
        }

        public static ILoggerFactory LoggerFactory
        {
            get
            {
                // The factory is built lazily on first read. A factory assigned later through the
                // setter replaces it for later reads only.
                if (_Factory == null)
                {
                    _Factory = Microsoft.Extensions.Logging.LoggerFactory.Create(loggingBuilder => loggingBuilder.AddEventSourceLogger().SetMinimumLevel(LogLevel.Information));
                }

                return _Factory;
            }
            set => _Factory = value;
        }
    }
}
