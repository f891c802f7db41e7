using ZentaVia.Services;

namespace ZentaVia.Helpers;

/// <summary>Sorts table rows by the column the user chose, then by a fallback key.</summary>
public static class SortHelper
{
    public static List<T> ApplySort<T>(List<T> items, string? column, SortDirection direction,
        Dictionary<string, Func<T, object?>> keys, Func<T, object?> fallbackKey)
    {
        if (direction == SortDirection.None || column is null || !keys.TryGetValue(column, out var key))
            return items.OrderBy(fallbackKey, Comparer).ToList();
        var sorted = direction == SortDirection.Ascending ? items.OrderBy(key, Comparer) : items.OrderByDescending(key, Comparer);
        return sorted.ThenBy(fallbackKey, Comparer).ToList();
    }

    /// <summary>Text compares without case; other values by their own order; empty values sort first.</summary>
    private static readonly Comparer<object?> Comparer = Comparer<object?>.Create((a, b) =>
        a is string x && b is string y ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase) : Comparer<object?>.Default.Compare(a, b));
}
