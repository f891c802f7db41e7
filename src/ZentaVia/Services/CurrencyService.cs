using System.Globalization;
using System.Net.Http.Json;
using ZentaVia.Core.Data;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>The company's currency.</summary>
public static class CurrencyService
{
    /// <summary>
    /// With no company open, amounts are treated as US dollars.
    /// </summary>
    public static string CurrentCurrencyCode => App.CompanyManager.CompanyData?.Settings.Localization.Currency ?? "USD";
}

/// <summary>Amounts in another currency than they were entered in, at the rates the company has fetched.</summary>
public static class DisplayCurrency
{
    /// <summary>The amount in <paramref name="toCurrency"/> at the rate of <paramref name="rateDate"/>, or null when that rate is not known.</summary>
    public static decimal? FromNative(decimal amount, string fromCurrency, string toCurrency, DateTime rateDate)
    {
        // The same currency returns the amount unchanged, even when no rates have been fetched.
        if (fromCurrency == toCurrency)
            return amount;
        var rates = App.CompanyManager.CompanyData?.ExchangeRates;
        // Only a rate stored for exactly this pair and day is used. The reverse pair and nearby
        // days are not tried.
        return rates != null && rates.TryGetValue(ExchangeRates.Key(fromCurrency, toCurrency, rateDate), out var rate) ? amount * rate : null;
    }
}

/// <summary>Dates as the program shows them.</summary>
public static class DateFormatService
{
    /// <summary>
    /// The invariant culture keeps month names in English whatever the system culture is.
    /// </summary>
    public static string Format(DateTime date) => date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
}

/// <summary>
/// The exchange-rate service client. The service's address is the setting ZENTAVIA_EXCHANGE_RATES_URL;
/// it answers <c>GET {address}/rate?from=USD&amp;to=CAD&amp;date=yyyy-MM-dd</c> with <c>{"rate": 1.37}</c>.
/// Fetched rates are kept in the company data.
/// </summary>
public static class ExchangeRates
{
    /// <summary>
    /// One client is shared by all fetches. It gives up after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Only the date part goes into the key, so any time of day finds the same rate. The form is
    /// "USD&gt;CAD@yyyy-MM-dd".
    /// </summary>
    public static string Key(string from, string to, DateTime date) => $"{from}>{to}@{date:yyyy-MM-dd}";

    public static async Task<decimal> FetchAsync(CompanyData data, string from, string to, DateTime date)
    {
        var address = Environment.GetEnvironmentVariable("ZENTAVIA_EXCHANGE_RATES_URL");
        if (string.IsNullOrEmpty(address))
            throw new InvalidOperationException("No exchange rate service is set up.".Translate());
        // The trailing slash is trimmed so the address works with or without one.
        using var response = await Http.GetAsync($"{address.TrimEnd('/')}/rate?from={from}&to={to}&date={date:yyyy-MM-dd}");
        var answer = await response.Content.ReadFromJsonAsync<RateAnswer>();
        // A missing, zero or negative rate counts as a failure. The service's own error text is
        // shown when it sends one.
        if (!response.IsSuccessStatusCode || answer?.Rate is not > 0)
            throw new InvalidOperationException(answer?.Error ?? "The exchange rate service did not answer.".Translate());
        // Kept in the company data so FromNative can find it later.
        data.ExchangeRates[Key(from, to, date)] = answer.Rate.Value;
        return answer.Rate.Value;
    }

    private sealed record RateAnswer(decimal? Rate, string? Error);
}
