using System.Net.Http.Json;

namespace ZentaVia.Core.Services.Import;

/// <summary>
/// The AI import service client: the rows of a sheet that direct mapping could not place are sent with the fields of
/// their kind of record, and the service answers each row as field values. The service's address is the setting
/// ZENTAVIA_IMPORT_AI_URL; it answers <c>POST {address}/map-rows</c> {target, fields, columns, rows} with {rows: [{field: value}]}.
/// </summary>
public static class ImportAiClient
{
    /// <summary>
    /// One client serves every call; a request that takes over 60 seconds is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<List<Dictionary<string, string>>> MapRowsAsync(SheetAnalysis sheet)
    {
        // The address is read on every call.
        var address = Environment.GetEnvironmentVariable("ZENTAVIA_IMPORT_AI_URL");
        if (string.IsNullOrEmpty(address))
            throw new InvalidOperationException("No AI import service is set up.");
        // Target must be set; an Unsupported analysis never has one.
        var request = new MapRequest(sheet.Target!.Name, sheet.Target.Fields.Select(f => f.Name).ToArray(), sheet.Headers, sheet.Rows);
        using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(request, System.Text.Json.JsonSerializerOptions.Web), System.Text.Encoding.UTF8, "application/json");
        // The trailing slash is trimmed, so an address with or without it gives one path.
        using var response = await Http.PostAsync($"{address.TrimEnd('/')}/map-rows", content);
        MapAnswer? answer = null;
        // A non-JSON body on a failed response is ignored so the message below is thrown. On
        // success, a JSON error propagates.
        try
        {
            answer = await response.Content.ReadFromJsonAsync<MapAnswer>();
        }
        catch (System.Text.Json.JsonException) when (!response.IsSuccessStatusCode)
        {
        }
        // A success with no rows also fails; the service's own error text is used first.
        if (!response.IsSuccessStatusCode || answer?.Rows == null)
            throw new InvalidOperationException(answer?.Error ?? "The AI import service did not answer.");
        return answer.Rows;
    }

    private sealed record MapRequest(string Target, string[] Fields, string[] Columns, List<string[]> Rows);

    private sealed record MapAnswer(List<Dictionary<string, string>>? Rows, string? Error);
}
