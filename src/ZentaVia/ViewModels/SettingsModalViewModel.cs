/*
 * Backs the Settings modal. OpenAsync rebuilds the shortcut rows, category options and rule rows
 * from KeyboardShortcuts, the company data and AutomationRuleService, opens the modal, then loads
 * API keys and sessions from AuthService. Shortcut rows write each custom key straight to
 * KeyboardShortcuts as it changes. Rule rows call ValidateRules on every edit, which sets each
 * row's errors and passes only valid rows to the rule service; Back validates once more and
 * flushes the rules before closing. Service calls go through CallService so a failure ends as
 * AccountMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Settings modal: keyboard shortcuts, the signed-in account's API keys and sessions (sign-in service),
/// and the company's category rules.
/// </summary>
public partial class SettingsModalViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isShortcutsExpanded;
    [ObservableProperty] private string? _accountMessage;

    public string ShortcutsTitle => "Keyboard shortcuts".Translate();

    public string ShortcutsDescription => "Set your own key for a command; clear it to use the default.".Translate();

    public ObservableCollection<ShortcutItem> CustomShortcuts { get; } = [];

    public ObservableCollection<ApiKeyItemViewModel> ApiKeys { get; } = [];

    public ObservableCollection<SessionItem> Sessions { get; } = [];

    public ObservableCollection<CategoryRuleItem> CategoryRules { get; } = [];

    public ObservableCollection<CategoryOption> CategoryOptions { get; } = [];

    public bool HasCompany => App.CompanyManager.CompanyData != null;

    public async Task OpenAsync()
    {
        CustomShortcuts.Clear();
        // Each shortcut row reads its saved custom key as it is created.
        foreach (var (name, displayName, defaultKey) in KeyboardShortcuts.All)
            CustomShortcuts.Add(new ShortcutItem(name, displayName.Translate(), defaultKey));
        var data = App.CompanyManager.CompanyData;
        CategoryOptions.Clear();
        // Options are the built-in categories plus any used in rules or expenses, blanks dropped;
        // Distinct here is case-sensitive, so "Travel" and "travel" both appear, and the list is
        // sorted.
        var used = ExpenseCategories.All.Concat(data?.CategoryRules.Select(r => r.Category) ?? []).Concat(data?.Expenses.Select(e => e.Category) ?? []);
        foreach (var name in used.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Order())
            CategoryOptions.Add(new CategoryOption(name));
        CategoryRules.Clear();
        foreach (var rule in AutomationRuleService.Instance.Rules)
            CategoryRules.Add(new CategoryRuleItem(this, rule.Pattern, CategoryOptions.First(o => o.Name == rule.Category)));
        OnPropertyChanged(nameof(HasCompany));
        IsOpen = true;
        // Opens before loading the account, so the modal shows while the service is called.
        await LoadAccountAsync();
    }

    /// <summary>The signed-in account's API keys and sessions.</summary>
    private async Task LoadAccountAsync()
    {
        ApiKeys.Clear();
        Sessions.Clear();
        // Signed out, both lists stay empty and the message says how to sign in; nothing is sent
        // to the service.
        if (!AuthService.Instance.IsLoggedIn)
        {
            AccountMessage = "Sign in (Switch account) to see your API keys and sessions.".Translate();
            return;
        }
        // Keys load before sessions in one call, so a failure fetching keys leaves the sessions
        // list empty.
        await CallService(async () =>
        {
            foreach (var key in await AuthService.Instance.GetKeysAsync())
                ApiKeys.Add(new ApiKeyItemViewModel(key.Id, key.Name, key.Masked, key.Created));
            foreach (var session in await AuthService.Instance.GetSessionsAsync())
                Sessions.Add(new SessionItem(session.Id,
                    session.Id == AuthService.Instance.SessionId ? "{0} (this device)".TranslateFormat(session.Device) : session.Device,
                    $"{DateFormatService.Format(session.LastSeen.ToLocalTime())} {session.LastSeen.ToLocalTime():HH:mm}"));
        });
    }

    /// <summary>Runs a call to the sign-in service; its failure is shown as the account message.</summary>
    private async Task CallService(Func<Task> call) => AccountMessage = await ServiceCall.RunAsync(call, "SettingsModalViewModel");

    [RelayCommand]
    private async Task Back()
    {
        // Rules are checked and handed to the service before the flush, so the last edits are
        // written.
        ValidateRules();
        await AutomationRuleService.Instance.FlushAsync();
        IsOpen = false;
    }

    [RelayCommand]
    private void ToggleShortcuts() => IsShortcutsExpanded = !IsShortcutsExpanded;

    [RelayCommand]
    private void ClearShortcut(string name) => CustomShortcuts.First(s => s.ShortcutName == name).CustomKeyText = "";

    [RelayCommand]
    private void ResetShortcuts()
    {
        foreach (var shortcut in CustomShortcuts)
            shortcut.CustomKeyText = "";
    }

    [RelayCommand]
    private void StartRenameKey(ApiKeyItemViewModel key)
    {
        key.RenameText = key.Name;
        key.IsRenaming = true;
    }

    [RelayCommand]
    private void CancelRenameKey(ApiKeyItemViewModel key) => key.IsRenaming = false;

    [RelayCommand]
    private async Task SaveKeyName(ApiKeyItemViewModel key)
    {
        var name = key.RenameText.Trim();
        // A blank or unchanged name just leaves edit mode without calling the service.
        if (name.Length == 0 || name == key.Name)
        {
            key.IsRenaming = false;
            return;
        }
        await CallService(async () =>
        {
            await AuthService.Instance.RenameKeyAsync(key.Id, name);
            // The name changes and edit mode closes only after the service accepts; on failure the
            // edit stays open with the message.
            key.Name = name;
            key.IsRenaming = false;
        });
    }

    [RelayCommand]
    private async Task DeleteKey(ApiKeyItemViewModel key)
    {
        if (!await ConfirmDeleteAsync("Delete API Key".Translate(), "Delete the key \"{0}\"? Programs using it stop working.".TranslateFormat(key.Name)))
            return;
        await CallService(async () =>
        {
            await AuthService.Instance.DeleteKeyAsync(key.Id);
            // The row is removed only after the service deletes the key.
            ApiKeys.Remove(key);
        });
    }

    [RelayCommand]
    private async Task RevokeSession(SessionItem session)
    {
        await CallService(() => AuthService.Instance.RevokeSessionAsync(session.Id));
        // Reloads keys and sessions so the list matches the service.
        await LoadAccountAsync();
    }

    [RelayCommand]
    private void AddCategoryRule() => CategoryRules.Add(new CategoryRuleItem(this, "", null));

    [RelayCommand]
    private void RemoveCategoryRule(CategoryRuleItem rule)
    {
        CategoryRules.Remove(rule);
        // Checking again takes the removed rule out of the service and can clear a duplicate error
        // it caused.
        ValidateRules();
    }

    /// <summary>"Create one" in a rule's category list: a new category named as typed, chosen for that rule.</summary>
    [RelayCommand]
    private void CreateCategory(CategoryRuleItem rule)
    {
        var name = rule.CategorySearchText?.Trim() ?? "";
        if (name.Length == 0)
        {
            rule.CategoryError = "Type the new category's name first.".Translate();
            return;
        }
        // Matches ignoring case, so typing "travel" chooses an existing "Travel" instead of adding
        // a second option.
        var option = CategoryOptions.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (option == null)
            CategoryOptions.Add(option = new CategoryOption(name));
        // When the choice changes this runs the row's change hook, which marks it filled in and
        // checks every rule.
        rule.SelectedCategory = option;
    }

    /// <summary>Checks every row that was filled in; the rules of the rows without errors are kept.</summary>
    internal void ValidateRules()
    {
        // Duplicates are found ignoring case after trimming; the first row with a text keeps it
        // and each later one gets the error.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in CategoryRules.Where(r => r.IsTouched))
        {
            var pattern = rule.Pattern.Trim();
            // ?. keeps a null message null instead of translating it.
            rule.PatternError = (pattern.Length == 0 ? "Enter the text to look for."
                : !seen.Add(pattern) ? "Another rule already looks for this text."
                : null)?.Translate();
            rule.CategoryError = rule.SelectedCategory == null ? "Choose a category.".Translate() : null;
        }
        // A row with an error is not handed over at all until it is fixed; blank rows not yet
        // filled in are left out too.
        AutomationRuleService.Instance.SetRules(CategoryRules
            .Where(r => r.IsTouched && !r.HasPatternError && !r.HasCategoryError)
            .Select(r => new CategoryRule(r.Pattern.Trim(), r.SelectedCategory!.Name)));
    }
}

/// <summary>One keyboard shortcut: its default key (<see cref="Path"/>) and the custom key typed for it.</summary>
public partial class ShortcutItem : ObservableObject
{
    public ShortcutItem(string name, string displayName, string defaultKey)
    {
        (ShortcutName, DisplayName, Path) = (name, displayName, defaultKey);
        // Set through the field so the change hook does not write the key back while the row is
        // built.
        _customKeyText = KeyboardShortcuts.CustomKey(name) ?? "";
    }

    public string ShortcutName { get; }

    public string DisplayName { get; }

    public string Path { get; }

    [ObservableProperty] private string _customKeyText;

    /// <summary>
    /// Every edit is stored at once, an empty text included.
    /// </summary>
    partial void OnCustomKeyTextChanged(string value) => KeyboardShortcuts.SetCustomKey(ShortcutName, value);
}

public partial class ApiKeyItemViewModel(string id, string name, string maskedKey, DateTime created) : ObservableObject
{
    public string Id { get; } = id;

    public string MaskedKey { get; } = maskedKey;

    public string CreatedText { get; } = "Created {0}".TranslateFormat(DateFormatService.Format(created));

    [ObservableProperty] private string _name = name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotRenaming))] private bool _isRenaming;
    [ObservableProperty] private string _renameText = "";

    public bool IsNotRenaming => !IsRenaming;
}

public record SessionItem(string Id, string Text, string LastSeen);

public record CategoryOption(string Name);

/// <summary>One category rule row; a change to a filled-in row checks the rules again.</summary>
public partial class CategoryRuleItem : ObservableObject
{
    private readonly SettingsModalViewModel _owner;

    /// <summary>
    /// The fields are set directly, so the change hooks do not fire while building; a row given a
    /// category counts as filled in, a new blank row only once its pattern or category changes.
    /// </summary>
    public CategoryRuleItem(SettingsModalViewModel owner, string pattern, CategoryOption? category)
    {
        (_owner, _pattern, _selectedCategory, _categorySearchText) = (owner, pattern, category, category?.Name);
        IsTouched = category != null;
    }

    [ObservableProperty] private string _pattern;
    [ObservableProperty] private CategoryOption? _selectedCategory;
    [ObservableProperty] private string? _categorySearchText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPatternError))] private string? _patternError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCategoryError))] private string? _categoryError;

    public bool HasPatternError => PatternError != null;

    public bool HasCategoryError => CategoryError != null;

    /// <summary>Whether the row has been filled in (a blank new row shows no errors yet).</summary>
    public bool IsTouched { get; private set; }

    partial void OnPatternChanged(string value) => Changed();

    partial void OnSelectedCategoryChanged(CategoryOption? value) => Changed();

    /// <summary>
    /// Any change marks the row filled in and rechecks every row, not just this one.
    /// </summary>
    private void Changed()
    {
        IsTouched = true;
        _owner.ValidateRules();
    }
}
