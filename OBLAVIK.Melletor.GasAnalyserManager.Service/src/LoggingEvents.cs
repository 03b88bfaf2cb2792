/*
 * Integer event ids for service start, stop and configuration errors, plus a named EventId for
 * database access errors.
 */
using Microsoft.Extensions.Logging;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service
{
  public class LoggingEvents
  {
    public const int ServiceStarted = 1;
    public const int ServiceStopped = 2;

    public const int ConfigurationError = 3;
  }

  public static class LoggingEventIds
  {
    public static readonly EventId DatabaseError = new EventId(1, "Database Access Error");
  }
}
