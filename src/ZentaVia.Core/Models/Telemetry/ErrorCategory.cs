namespace ZentaVia.Core.Models.Telemetry;

/// <summary>Where in the program an error happened, as the error log records it.</summary>
public enum ErrorCategory
{
    /// <summary>
    /// Members are numbered from 0 in this order; adding new ones at the end keeps the existing
    /// numbers.
    /// </summary>
    UI,
    FileSystem,
    Network
}
