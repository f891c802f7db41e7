using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Switch Account modal: the sign-in service's accounts, searched by name or e-mail; choosing one (click, or
/// Enter for the first match) signs this program in with it. "Create New Account" makes one on the service.
/// </summary>
public partial class SwitchAccountModalViewModel : ViewModelBase
{
    private List<AccountItem> _accounts = [];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private AccountItem? _selectedAccount;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newEmail = "";

    public ObservableCollection<AccountItem> FilteredAccounts { get; } = [];

    public async Task OpenAsync()
    {
        (SearchQuery, IsCreating, StatusMessage) = ("", false, null);
        IsOpen = true;
        // If the call fails, Call puts the error in StatusMessage and _accounts keeps its previous
        // list. Filter still runs.
        await Call(async () => _accounts = (await AuthService.Instance.GetAccountsAsync()).Select(a => new AccountItem(a)).ToList());
        Filter();
    }

    partial void OnSearchQueryChanged(string value) => Filter();

    private void Filter()
    {
        var query = SearchQuery.Trim();
        FilteredAccounts.Clear();
        // An empty query matches every account, since Contains("") is true.
        foreach (var account in _accounts.Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || a.Email.Contains(query, StringComparison.OrdinalIgnoreCase)))
            FilteredAccounts.Add(account);
        // The first match is preselected so Enter picks it. It is null when nothing matches.
        SelectedAccount = FilteredAccounts.FirstOrDefault();
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task SelectAccount(AccountItem account)
    {
        await Call(() => AuthService.Instance.SignInAsync(account.Account));
        // Call stores what RunAsync returns. The modal closes only when that is null.
        if (StatusMessage == null)
            IsOpen = false;
    }

    /// <summary>"Create New Account": shows the name and e-mail fields, then creates the account and signs in with it.</summary>
    [RelayCommand]
    private async Task AddAccount()
    {
        if (!IsCreating)
        {
            (IsCreating, NewName, NewEmail, StatusMessage) = (true, "", SearchQuery.Contains('@') ? SearchQuery.Trim() : "", null);
            return;
        }
        if (NewName.Trim().Length == 0 || !EmailAddress.IsValid(NewEmail))
        {
            // The name is checked first, so only the first failing field's message shows.
            StatusMessage = (NewName.Trim().Length == 0 ? "Enter a name." : "Enter a valid email address.").Translate();
            return;
        }
        // Sign-in runs only on the account that was created. If creation fails, no sign-in is
        // tried.
        await Call(async () => await AuthService.Instance.SignInAsync(await AuthService.Instance.CreateAccountAsync(NewName.Trim(), NewEmail.Trim())));
        if (StatusMessage == null)
            IsOpen = false;
    }

    private async Task Call(Func<Task> call) => StatusMessage = await ServiceCall.RunAsync(call, "SwitchAccountModalViewModel");
}

/// <summary>One account in the list, with its initials on a colour of its own.</summary>
public class AccountItem(AuthService.Account account)
{
    private static readonly Color[] Colors = [Color.Parse("#2563EB"), Color.Parse("#059669"), Color.Parse("#D97706"), Color.Parse("#DC2626"), Color.Parse("#7C3AED"), Color.Parse("#0891B2")];

    public AuthService.Account Account { get; } = account;

    public string Name => Account.Name;

    public string Email => Account.Email;

    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// The colour depends only on the id, so an account keeps its colour. For example, id "ab"
    /// gives 97 + 98 = 195, and 195 % 6 = 3, which is the fourth colour.
    /// </summary>
    public Color Color => Colors[Account.Id.Sum(c => c) % Colors.Length];
}
