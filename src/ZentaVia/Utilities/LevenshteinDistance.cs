namespace ZentaVia.Utilities;

/// <summary>Search that forgives typing slips: items are ranked by how closely a field matches the query.</summary>
public static class LevenshteinDistance
{
    /// <summary>
    /// The items whose fields contain the query (best), or hold a word within a few edits of it, best match first.
    /// </summary>
    public static IEnumerable<T> RankBySearch<T>(IEnumerable<T> items, string query, Func<T, string[]> fields)
    {
        var q = query.Trim().ToLowerInvariant();
        // Edits allowed grow with the query: "invoice" (7 letters) allows 1, "transactions" (12)
        // allows 3. The filter below adds one because Score adds one to every fuzzy match.
        var allowed = Math.Max(1, q.Length / 4);
        return items
            .Select(item => (item, score: fields(item).Where(f => !string.IsNullOrEmpty(f)).Select(f => Score(f.ToLowerInvariant(), q)).DefaultIfEmpty(int.MaxValue).Min()))
            .Where(x => x.score <= allowed + 1)
            .OrderBy(x => x.score)
            .Select(x => x.item);
    }

    private static int Score(string field, string query)
    {
        if (field.StartsWith(query))
            return 0;
        if (field.Contains(query))
            return 1;
        // Each word is cut to the query's length so that a longer word is matched on its start.
        // The whole field is compared as well, for queries with spaces. The default is one below
        // the maximum so that adding one can't overflow.
        return 1 + field.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append(field)
            .Select(word => Compute(word.Length > query.Length ? word[..query.Length] : word, query))
            .DefaultIfEmpty(int.MaxValue - 1).Min();
    }

    /// <summary>The number of single-letter edits that turn one text into the other.</summary>
    public static int Compute(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var previous = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var current = row[j];
                // Deletion, insertion, or substitution (free when the letters match). Only one row
                // is kept; previous holds the diagonal cell from the row before.
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), previous + (a[i - 1] == b[j - 1] ? 0 : 1));
                previous = current;
            }
        }
        return row[b.Length];
    }
}
