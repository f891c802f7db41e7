using System.Globalization;
using System.Net.Http.Json;
using Avalonia.Threading;
using MimeKit;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Dialogs;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>Receipt files attached to expenses, kept in a folder beside the company file so the company holds them.</summary>
public class ReceiptAttachmentService
{
    /// <summary>Copies each attached receipt that lies elsewhere into the company's receipts folder and points its expense there.</summary>
    public void SaveAttachments()
    {
        // Nothing happens when no company is open or the company has no file yet, since Folder()
        // is then null.
        if (App.CompanyManager.CompanyData is not { } data || Folder() is not { } folder)
            return;
        var moved = false;
        // Receipts already in the folder, and paths whose file is gone, are left alone. ToList
        // takes a snapshot before the paths change.
        foreach (var expense in data.Expenses.Where(e => e.ReceiptPath != null && File.Exists(e.ReceiptPath)
                     && Path.GetDirectoryName(Path.GetFullPath(e.ReceiptPath)) != folder).ToList())
        {
            Directory.CreateDirectory(folder);
            // The file is named by the expense id, so a newer receipt for the same expense
            // overwrites the older one.
            var target = Path.Combine(folder, expense.Id + Path.GetExtension(expense.ReceiptPath));
            File.Copy(expense.ReceiptPath!, target, true);
            expense.ReceiptPath = target;
            moved = true;
        }
        // The change is posted to the UI thread, so this method can run off it.
        if (moved)
            Dispatcher.UIThread.Post(data.MarkAsModified);
    }

    /// <summary>The open company's receipts folder: "{company} receipts" beside its file.</summary>
    public static string? Folder() => App.CompanyManager.FilePath is { } file
        ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, Path.GetFileNameWithoutExtension(file) + " receipts")
        : null;
}

/// <summary>The guided first steps; keeps how far the profile setup has come in the per-user settings.</summary>
public class StoriesService
{
    public static StoriesService Instance { get; } = new();

    /// <summary>
    /// A missing or unknown stored value reads as None.
    /// </summary>
    public ProfileSetupStep ProfileSetupStep =>
        Enum.TryParse<ProfileSetupStep>(UserSettings.Get("ProfileSetupStep"), out var step) ? step : ProfileSetupStep.None;

    public void SetProfileSetupStep(ProfileSetupStep step) => UserSettings.Set("ProfileSetupStep", step.ToString());
}

/// <summary>The user's e-mail accounts, kept in the per-user settings; an address is added once the user has verified it.</summary>
public class EmailAccountService
{
    public static EmailAccountService Instance { get; } = new();

    /// <summary>
    /// Addresses are stored joined by ';'. Empty entries are dropped.
    /// </summary>
    public IReadOnlyList<string> Accounts => (UserSettings.Get("Email.Accounts") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The address the user has just verified, not yet in <see cref="Accounts"/>.</summary>
    public string? PendingAddress
    {
        get => UserSettings.Get("Email.Pending");
        set => UserSettings.Set("Email.Pending", value);
    }

    public Task AddVerifiedAccountAsync()
    {
        // A duplicate is not added again. The pending address is cleared either way.
        if (PendingAddress is { } address && !Accounts.Contains(address))
            UserSettings.Set("Email.Accounts", string.Join(';', Accounts.Append(address)));
        PendingAddress = null;
        return Task.CompletedTask;
    }

    /// <summary>The user's mailbox: a folder of .eml messages, named by the setting ZENTAVIA_MAILBOX_DIR.</summary>
    public static string? MailboxFolder => Environment.GetEnvironmentVariable("ZENTAVIA_MAILBOX_DIR");

    /// <summary>The first message in the mailbox with an attachment that is the expense's receipt, or null.</summary>
    public MimeMessage? FindReceipt(Expense expense)
    {
        if (MailboxFolder is not { } folder || !Directory.Exists(folder))
            return null;
        // Files are taken in name order and parsed one by one until one matches.
        return Directory.GetFiles(folder, "*.eml").Order().Select(file => MimeMessage.Load(file))
            .FirstOrDefault(message => message.Attachments.OfType<MimePart>().Any() && IsReceiptOf(message, expense));
    }

    /// <summary>Sent within three days of the expense, from its payee (a word of its name in the sender), naming its total.</summary>
    public static bool IsReceiptOf(MimeMessage message, Expense expense)
    {
        // The window is three days either way, comparing dates only.
        if (Math.Abs((message.Date.Date - expense.Date.Date).TotalDays) > 3)
            return false;
        var sender = string.Join(" ", message.From.Mailboxes.Select(m => $"{m.Name} {m.Address}")).ToLowerInvariant();
        // Payee words of two letters or fewer are ignored. The match is a case-insensitive
        // substring of the sender's name and address.
        if (!expense.Payee.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.Length > 2 && sender.Contains(w)))
            return false;
        var text = $"{message.Subject} {message.TextBody}";
        // Both number forms are accepted. A total of 1234.5 matches "1234.50" or "1,234.50".
        return text.Contains(expense.Total.ToString("0.00", CultureInfo.InvariantCulture)) || text.Contains(expense.Total.ToString("N2", CultureInfo.InvariantCulture));
    }
}

/// <summary>The searches of the user's mailbox for the receipts of expenses.</summary>
public class ReceiptSearchTaskService
{
    public static ReceiptSearchTaskService Instance { get; } = new();

    private bool _dirty;

    /// <summary>Makes a task for each expense that has no receipt and no task yet; returns how many.</summary>
    public int CreateTasks(CompanyData data, IEnumerable<Expense> expenses)
    {
        var added = 0;
        // An expense with any task, whatever that task's status, gets no new one.
        foreach (var expense in expenses.Where(e => e.ReceiptPath == null && data.ReceiptSearchTasks.All(t => t.ExpenseId != e.Id)))
        {
            data.ReceiptSearchTasks.Add(new ReceiptSearchTask { ExpenseId = expense.Id, CreatedAt = DateTime.Now });
            added++;
        }
        // The OR keeps an earlier unsaved change pending.
        _dirty |= added > 0;
        return added;
    }

    /// <summary>
    /// Searches the mailbox for every task not yet found; a found attachment is saved in the receipts folder and becomes the
    /// expense's receipt (one undoable change). Returns how many were found.
    /// </summary>
    public int Run(CompanyData data)
    {
        var found = new List<(Expense Expense, string Path)>();
        foreach (var task in data.ReceiptSearchTasks.Where(t => t.Status != "Found"))
        {
            // Any searched task may change status, so the tasks must be written.
            _dirty = true;
            // A task whose expense no longer exists keeps its status.
            if (data.Expenses.FirstOrDefault(e => e.Id == task.ExpenseId) is not { } expense)
                continue;
            if (EmailAccountService.Instance.FindReceipt(expense) is not { } message || ReceiptAttachmentService.Folder() is not { } folder)
            {
                task.Status = "Not found";
                continue;
            }
            // This is the first attachment; FindReceipt only returns messages that have one.
            var attachment = message.Attachments.OfType<MimePart>().First();
            Directory.CreateDirectory(folder);
            // Without a file name the extension is .pdf. The file is named by the expense id and
            // overwrites an earlier one.
            var path = Path.Combine(folder, expense.Id + Path.GetExtension(attachment.FileName ?? ".pdf"));
            using (var stream = File.Create(path))
                attachment.Content.DecodeTo(stream);
            (task.Status, task.FoundIn, task.ReceiptPath) = ("Found", $"{message.From} · {message.Subject}", path);
            found.Add((expense, path));
        }
        // Only the expenses found in this run are in the undoable change. Task statuses are not
        // part of it.
        if (found.Count > 0)
            App.ExpenseModalsViewModel.Change("Attach receipts found by e-mail",
                () => found.ForEach(f => f.Expense.ReceiptPath = null), () => found.ForEach(f => f.Expense.ReceiptPath = f.Path));
        return found.Count;
    }

    /// <summary>Writes the tasks with the company when they changed.</summary>
    public void Save()
    {
        if (!_dirty || App.CompanyManager.CompanyData is not { } data)
            return;
        // The flag is cleared before posting, so repeated calls post once.
        _dirty = false;
        Dispatcher.UIThread.Post(data.MarkAsModified);
    }
}

/// <summary>
/// The AI reconciliation client. The service's address is the setting ZENTAVIA_AI_URL; it answers
/// <c>POST {address}/reconcile</c> (an <see cref="Core.Models.AI.AiReconciliationRequest"/>) with an <see cref="Core.Models.AI.AiReconciliationAnswer"/>.
/// </summary>
public static class AiReconciliationService
{
    /// <summary>
    /// Reconciliation may take up to 60 seconds before the request is abandoned.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<Core.Models.AI.AiReconciliationAnswer> ReconcileAsync(Core.Models.AI.AiReconciliationRequest request)
    {
        // Only an unset variable is refused here.
        var url = Environment.GetEnvironmentVariable("ZENTAVIA_AI_URL")
                  ?? throw new InvalidOperationException("The AI service is not set up.".Translate());
        // The Web options write camelCase property names.
        var body = new StringContent(System.Text.Json.JsonSerializer.Serialize(request, System.Text.Json.JsonSerializerOptions.Web), System.Text.Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync($"{url.TrimEnd('/')}/reconcile", body);
        // The service's error body goes into the message.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<Core.Models.AI.AiReconciliationAnswer>()
               ?? throw new InvalidDataException("Empty answer");
    }
}
