/*
 * Defines an immutable row pairing a year with two text values.
 */
namespace ZentaVia.ViewModels;

/// <summary>
/// Amount and book value are strings, so callers must format them beforehand.
/// </summary>
public record AssetScheduleRow(int Year, string Amount, string BookValueAfter);
