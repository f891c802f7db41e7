/*
 * Headless UI tests for the settings modal, account switching, category rules and update-email
 * sign-up, mostly through the shared App view models. Tests that need accounts call SignedIn,
 * which points user data at a new folder, starts the accounts server script with its own JSON file
 * and creates two accounts, signed in as the first. The returned process is killed at the end of
 * each such test. Key presses go to real windows. SpinUntil pumps the UI dispatcher for results
 * that arrive after an awaited command returns.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Modals;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class SettingsTests
{
    private static SettingsModalViewModel Settings => App.SettingsModalViewModel;

    /// <summary>The sign-in stand-in with two accounts; the program signed in with the first.</summary>
    private static async Task<Process> SignedIn()
    {
        Environment.SetEnvironmentVariable("ZENTAVIA_DATA_DIR", TestApp.NewFolder());
        var server = TestApp.StartStandIn("accounts/accounts_server.py", Path.Combine(TestApp.NewFolder(), "accounts.json"), "ZENTAVIA_ACCOUNTS_URL");
        await AuthService.Instance.SignInAsync(await AuthService.Instance.CreateAccountAsync("Dana Whitfield", "dana@acme.test"));
        await AuthService.Instance.CreateAccountAsync("Lee Chen", "lee@acme.test");
        return server;
    }

    [AvaloniaFact]
    public async Task Custom_shortcut_is_kept_and_used_then_cleared_and_reset()
    {
        Environment.SetEnvironmentVariable("ZENTAVIA_DATA_DIR", TestApp.NewFolder());
        var window = new MainWindow();
        window.Show();
        await Settings.OpenAsync();
        var open = Settings.CustomShortcuts.Single(s => s.ShortcutName == "Settings");
        open.CustomKeyText = "Ctrl+K";
        // Leaving through Back stores the custom key. After that, Ctrl+K on the main window opens
        // settings.
        await Settings.BackCommand.ExecuteAsync(null);

        Assert.Equal("Ctrl+K", UserSettings.Get("Shortcut.Settings"));
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        Assert.True(Settings.IsOpen);

        // Text that does not parse as a gesture leaves the stored shortcut unchanged.
        open.CustomKeyText = "Ctrl+Nope";
        Assert.Equal("Ctrl+K", UserSettings.Get("Shortcut.Settings"));
        Settings.ClearShortcutCommand.Execute("Settings");
        Assert.Null(UserSettings.Get("Shortcut.Settings"));
        // Clearing removes the custom key, and the window's bindings fall back to the default
        // Ctrl+Alt+S.
        Assert.Contains(window.KeyBindings, b => b.Gesture.Equals(KeyGesture.Parse("Ctrl+Alt+S")));

        Settings.CustomShortcuts[0].CustomKeyText = "Ctrl+U";
        Settings.CustomShortcuts[1].CustomKeyText = "Ctrl+R";
        // Reset clears the custom keys of all shortcuts, not only the two just set.
        Settings.ResetShortcutsCommand.Execute(null);
        Assert.All(KeyboardShortcuts.All, s => Assert.Null(KeyboardShortcuts.CustomKey(s.Name)));
    }

    [AvaloniaFact]
    public async Task Api_key_is_renamed_and_deleted_and_a_session_revoked()
    {
        using var server = await SignedIn();
        await Settings.OpenAsync();
        var key = Assert.Single(Settings.ApiKeys);
        // The masked key shows a fixed prefix, an ellipsis and the last four word characters.
        Assert.Matches(@"^zv_…\w{4}$", key.MaskedKey);

        Settings.StartRenameKeyCommand.Execute(key);
        key.RenameText = "Bank sync";
        // Cancelling drops the typed name. Saving trims the spaces before the name reaches the
        // server.
        Settings.CancelRenameKeyCommand.Execute(key);
        Assert.Equal("Default key", key.Name);
        Settings.StartRenameKeyCommand.Execute(key);
        key.RenameText = " Bank sync ";
        await Settings.SaveKeyNameCommand.ExecuteAsync(key);
        Assert.Equal("Bank sync", (await AuthService.Instance.GetKeysAsync()).Single().Name);

        var delete = Settings.DeleteKeyCommand.ExecuteAsync(key);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Empty(Settings.ApiKeys);
        Assert.Empty(await AuthService.Instance.GetKeysAsync());

        var session = Assert.Single(Settings.Sessions);
        // Revoking the only session signs the program out and empties the list.
        await Settings.RevokeSessionCommand.ExecuteAsync(session);
        Assert.False(AuthService.Instance.IsLoggedIn);
        Assert.Empty(Settings.Sessions);
        server.Kill();
    }

    [AvaloniaFact]
    public async Task Switching_account_by_search_and_enter_and_creating_one()
    {
        using var server = await SignedIn();
        var vm = App.SwitchAccountModalViewModel;
        var window = new Window { Content = new SwitchAccountModal { DataContext = vm } };
        window.Show();
        await vm.OpenAsync();
        Assert.Equal(2, vm.FilteredAccounts.Count);
        // The search matches names regardless of case, leaving one account.
        vm.SearchQuery = "LEE";
        Assert.Equal("Lee Chen", Assert.Single(vm.FilteredAccounts).Name);
        window.GetVisualDescendants().OfType<TextBox>().First().Focus();
        // Enter in the focused search box switches to the one match. The switch completes on the
        // dispatcher, so SpinUntil waits for the new name.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.True(SpinUntil(() => AuthService.Instance.AccountName == "Lee Chen"));
        Assert.False(vm.IsOpen);

        await vm.OpenAsync();
        // The first call comes before a name or email is set. The next two refuse an email already
        // in use and one without a dotted domain. The last creates the account and signs in with
        // it.
        await vm.AddAccountCommand.ExecuteAsync(null);
        (vm.NewName, vm.NewEmail) = ("Sam Ortiz", "lee@acme.test");
        await vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Equal("An account with this email already exists.", vm.StatusMessage);
        vm.NewEmail = "sam@acme";
        await vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Equal("Enter a valid email address.", vm.StatusMessage);
        vm.NewEmail = "sam@acme.test";
        await vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Equal("Sam Ortiz", AuthService.Instance.AccountName);
        server.Kill();
    }

    [AvaloniaFact]
    public async Task Category_rule_errors_then_categorises_a_new_expense()
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Acme.zentavia"), "Acme");
        await Settings.OpenAsync();
        Settings.AddCategoryRuleCommand.Execute(null);
        var rule = Settings.CategoryRules[0];
        // A new rule shows no errors until it is edited.
        Assert.False(rule.HasPatternError || rule.HasCategoryError);
        rule.Pattern = "uber";
        Assert.Equal("Choose a category.", rule.CategoryError);
        Settings.CreateCategoryCommand.Execute(rule);
        Assert.Equal("Type the new category's name first.", rule.CategoryError);
        rule.CategorySearchText = "Travel";
        Settings.CreateCategoryCommand.Execute(rule);
        // With search text typed, creating the category assigns it to the rule and clears the
        // error.
        Assert.False(rule.HasCategoryError);

        Settings.AddCategoryRuleCommand.Execute(null);
        var second = Settings.CategoryRules[1];
        second.Pattern = "UBER ";
        // The duplicate check ignores case and trailing spaces.
        Assert.Equal("Another rule already looks for this text.", second.PatternError);
        second.Pattern = "";
        Assert.Equal("Enter the text to look for.", second.PatternError);
        Settings.RemoveCategoryRuleCommand.Execute(second);
        await Settings.BackCommand.ExecuteAsync(null);

        // Leaving settings saves the new category to the company file.
        Assert.Contains("\"Travel\"", File.ReadAllText(App.CompanyManager.FilePath!));
        var expense = App.ExpenseModalsViewModel;
        expense.OpenAddModal();
        expense.Payee = "Staples";
        Assert.Null(expense.Category);
        expense.Description = "Ride with UBER to the airport";
        // The rule fills the category of a new expense when its description contains the text in
        // any case. A payee without the text leaves the category empty.
        Assert.Equal("Travel", expense.Category);
        App.CompanyManager.CompanyData!.Expenses.Add(new Expense { Id = "EXP-9", Payee = "Bike shop", Category = "Equipment" });
        expense.OpenEditModal("EXP-9");
        expense.Payee = "Uber BV";
        // An existing expense keeps its category when an edit brings in matching text.
        Assert.Equal("Equipment", expense.Category);
    }

    [AvaloniaFact]
    public async Task Update_email_sign_up_refuses_a_bad_address()
    {
        Environment.SetEnvironmentVariable("ZENTAVIA_DATA_DIR", TestApp.NewFolder());
        var list = Path.Combine(TestApp.NewFolder(), "list.json");
        using var server = TestApp.StartStandIn("mailing-list/list_server.py", list, "ZENTAVIA_MAILING_LIST_URL");
        var vm = new UpdateEmailModalViewModel();
        vm.Open();
        vm.Email = "dana@acme";
        await vm.SignUpCommand.ExecuteAsync(null);
        Assert.Equal(("Enter a valid email address.", false), (vm.StatusMessage, vm.IsSubscribed));
        Assert.False(File.Exists(list));

        vm.Email = "dana@acme.test";
        await vm.SignUpCommand.ExecuteAsync(null);
        Assert.Equal(("A confirmation link was sent to dana@acme.test.", true, false), (vm.StatusMessage, vm.IsSubscribed, vm.IsSubmitting));
        Assert.Equal("pending", JsonDocument.Parse(File.ReadAllText(list)).RootElement.GetProperty("dana@acme.test").GetProperty("status").GetString());
        // A new view model also reads as subscribed, so the sign-up outlives the instance that
        // made it.
        Assert.True(new UpdateEmailModalViewModel().IsSubscribed);
        server.Kill();
    }

    /// <summary>
    /// Polls the condition up to 200 times, running queued UI jobs and sleeping 5 ms between tries,
    /// about one second in all. It then returns a final check so the caller's assert sees the last
    /// state.
    /// </summary>
    private static bool SpinUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return condition();
    }
}
