using System.Net.Http.Json;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>One line the scanner read: what, how many, the price of one, and how sure it is (0-1).</summary>
public record ScannedLine(string Description, decimal Quantity, decimal UnitPrice, double Confidence);

/// <summary>What the scanner read from a receipt file, and the month's scans used against the plan's allowance.</summary>
public record ScanResult(string? Supplier, DateTime? Date, string? DocumentType, List<ScannedLine>? Lines, decimal Tax, decimal? Total, int Used, int Allowance);

/// <summary>The scanning service's answers as usage: scans used this month and the plan's monthly allowance.</summary>
public record ScanUsage(int Used, int Allowance);

/// <summary>
/// The AI receipt-scanning service client. The service's address is the setting ZENTAVIA_RECEIPT_SCANNER_URL; it takes
/// <c>POST {address}/scan</c> with the file as the body and answers the supplier, date, lines and total it read.
/// The service counts each scan against the plan's monthly allowance and refuses scans past it.
/// </summary>
public static class ReceiptScanner
{
    /// <summary>
    /// One client is shared by all calls. Its 60-second timeout applies to both the upload-and-read
    /// of a scan and the usage query.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Read on every use, so a changed setting applies to the next call. The trailing slash is
    /// trimmed so "{address}/scan" has exactly one. An unset or empty variable throws before any
    /// request is made.
    /// </summary>
    private static string Address => Environment.GetEnvironmentVariable("ZENTAVIA_RECEIPT_SCANNER_URL") is { Length: > 0 } address
        ? address.TrimEnd('/')
        : throw new InvalidOperationException("No receipt scanning service is set up.".Translate());

    public static async Task<ScanResult> ScanAsync(string path)
    {
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        // The service gets only the file name, never the local path.
        content.Headers.Add("X-File-Name", Path.GetFileName(path));
        using var response = await Http.PostAsync($"{Address}/scan", content);
        // On a refusal, including a scan past the monthly allowance, the service's own "error"
        // text is shown when it sends one. Otherwise a generic translated message is shown.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException((await response.Content.ReadFromJsonAsync<ErrorAnswer>())?.Error ?? "The receipt could not be scanned.".Translate());
        return (await response.Content.ReadFromJsonAsync<ScanResult>())!;
    }

    public static async Task<ScanUsage?> UsageAsync() => await Http.GetFromJsonAsync<ScanUsage>($"{Address}/usage");

    private sealed record ErrorAnswer(string? Error);
}
