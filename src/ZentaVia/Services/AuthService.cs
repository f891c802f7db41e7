using System.Net.Http.Json;
using System.Text.Json;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>
/// The sign-in service client: accounts, the sessions they are signed in with, and their API keys. The service's
/// address is the setting ZENTAVIA_ACCOUNTS_URL. The account and session this program is signed in with are kept
/// in the per-user settings.
/// </summary>
public class AuthService
{
    /// <summary>
    /// A single shared instance; the sign-in state itself lives in the user settings, not here.
    /// </summary>
    public static AuthService Instance { get; } = new();

    public record Account(string Id, string Name, string Email);

    public record Session(string Id, string Account, string Device, DateTime LastSeen);

    public record ApiKey(string Id, string Name, string Masked, DateTime Created);

    /// <summary>Raised when the signed-in account changes.</summary>
    public event EventHandler? AccountChanged;

    /// <summary>
    /// Read from the user settings on every access; nothing is cached in memory.
    /// </summary>
    public string? AccountId => UserSettings.Get("Account.Id");

    public string? AccountName => UserSettings.Get("Account.Name");

    public string? SessionId => UserSettings.Get("Account.Session");

    /// <summary>
    /// Signed in means a stored session id. An account id without a session does not count.
    /// </summary>
    public bool IsLoggedIn => SessionId != null;

    public Task<List<Account>> GetAccountsAsync() => Client.SendAsync<List<Account>>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Get, "accounts");

    public Task<Account> CreateAccountAsync(string name, string email) =>
        Client.SendAsync<Account>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Post, "accounts", new { name, email });

    /// <summary>Signs in with <paramref name="account"/> on this machine: a new session, kept as the current one.</summary>
    public async Task SignInAsync(Account account)
    {
        // The session is stored only after the service answers. A failed call throws first and
        // leaves the previous sign-in unchanged.
        var session = await Client.SendAsync<Session>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Post, "sessions", new { account = account.Id, device = Environment.MachineName });
        SetCurrent(account.Id, account.Name, session.Id);
    }

    public Task<List<Session>> GetSessionsAsync() =>
        Client.SendAsync<List<Session>>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Get, $"sessions?account={AccountId}&current={SessionId}");

    /// <summary>Revokes a session; revoking this machine's own session signs it out.</summary>
    public async Task RevokeSessionAsync(string id)
    {
        // The local sign-out happens only after the service confirms the revoke; a failure throws
        // and keeps this session.
        await Client.SendAsync<JsonElement>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Delete, $"sessions/{id}");
        if (id == SessionId)
            SetCurrent(null, null, null);
    }

    public Task<List<ApiKey>> GetKeysAsync() => Client.SendAsync<List<ApiKey>>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Get, $"keys?account={AccountId}");

    public Task RenameKeyAsync(string id, string name) => Client.SendAsync<JsonElement>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Patch, $"keys/{id}", new { name });

    public Task DeleteKeyAsync(string id) => Client.SendAsync<JsonElement>("ZENTAVIA_ACCOUNTS_URL", HttpMethod.Delete, $"keys/{id}");

    private void SetCurrent(string? id, string? name, string? session)
    {
        // All three settings are written together, then listeners are told. Passing nulls signs
        // out.
        UserSettings.Set("Account.Id", id);
        UserSettings.Set("Account.Name", name);
        UserSettings.Set("Account.Session", session);
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The mailing list that sends product-update e-mails; its address is the setting ZENTAVIA_MAILING_LIST_URL.</summary>
public static class MailingListService
{
    public record Answer(string Status, string Message);

    public static Task<Answer> SubscribeAsync(string email) =>
        Client.SendAsync<Answer>("ZENTAVIA_MAILING_LIST_URL", HttpMethod.Post, "subscribe", new { email });
}

public static class ServiceCall
{
    /// <summary>Runs a call to an outside service: null when it worked, else the failure's message (also logged).</summary>
    public static async Task<string?> RunAsync(Func<Task> call, string source)
    {
        try
        {
            // Only these three exception types become a message; any other exception propagates.
            // TaskCanceledException also covers the client timeout.
            await call();
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.Network, source);
            return ex.Message;
        }
    }
}

/// <summary>JSON over HTTP to a service whose address is an environment variable; a refusal throws with the service's message.</summary>
internal static class Client
{
    /// <summary>
    /// One client is shared by all calls. After 20 s a call throws TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for both request bodies and
    /// replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<T> SendAsync<T>(string setting, HttpMethod method, string path, object? body = null)
    {
        var address = Environment.GetEnvironmentVariable(setting);
        // An unset or empty variable throws before any request is made.
        if (string.IsNullOrEmpty(address))
            throw new InvalidOperationException("The service is not set up ({0}).".TranslateFormat(setting));
        // The trailing slash is trimmed so the join has exactly one slash: "base/" with "accounts"
        // gives "base/accounts".
        using var request = new HttpRequestMessage(method, $"{address.TrimEnd('/')}/{path}") 
        {
            Content = body == null ? null : new StringContent(JsonSerializer.Serialize(body, Json), System.Text.Encoding.UTF8, "application/json")
        };
        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // A refusal's body is read as JSON. Its "error" property becomes the message, falling
            // back to the reason phrase.
            var error = await response.Content.ReadFromJsonAsync<JsonElement>();
            throw new InvalidOperationException(error.TryGetProperty("error", out var message) ? message.GetString() : response.ReasonPhrase);
        }
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }
}
