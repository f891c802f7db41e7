using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Platform;
using ZentaVia.Core.Services;

namespace ZentaVia.Services;

/// <summary>Writes errors and warnings to errors.log in the per-user data folder.</summary>
public class ErrorLogger : IErrorLogger
{
    /// <summary>
    /// The exception's ToString is logged, so the stack trace and inner exceptions are included.
    /// </summary>
    public void LogError(Exception exception, ErrorCategory category, string source) =>
        Write($"ERROR [{category}] {source}: {exception}");

    public void LogWarning(string message, string category) => Write($"WARNING [{category}] {message}");

    private static void Write(string line)
    {
        try
        {
            // Each entry is one line stamped with local time. The file is created on first write.
            File.AppendAllText(Path.Combine(AppPaths.LocalData, "errors.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // The log is best effort: a full disk must not take the program down with it.
        }
    }
}
