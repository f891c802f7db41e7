/*
 * Lets callers report an exception with its category and source, or a warning message.
 */
using ZentaVia.Core.Models.Telemetry;

namespace ZentaVia.Core.Services;

public interface IErrorLogger
{
    void LogError(Exception exception, ErrorCategory category, string source);

    void LogWarning(string message, string category);
}
