/*
 * Builds the year-end payroll screen. Open picks the years to offer and the latest one with
 * approved pay runs. Refresh runs on open and again whenever SelectedYear changes; it turns the
 * slips from YearEndFiling into rows, formatted totals, blocking issues, warnings and Quebec
 * notes. All three export commands go through the private Export helper, which needs at least one
 * row and may check the filing details first. It then writes a file into the payroll folder and
 * reports the path, or the error, in Status.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One line in the year-end issue or warning lists.</summary>
public record YearEndMessage(string Message);

/// <summary>
/// One employee's T4 amounts for the year, written in the company currency (the view's <c>{0:C}</c> format leaves a
/// text as it is, where it would write a number in the culture's currency).
/// </summary>
public class T4RowViewModel(T4Slip slip)
{
    public T4Slip Slip { get; } = slip;
    public string EmployeeName => Slip.Employee.Name;
    public string SinDisplay => YearEndFiling.MaskSin(Slip.Employee.Sin);
    public string Income => Money(Slip.Income);
    /// <summary>
    /// CPP and CPP2 are shown together in one column.
    /// </summary>
    public string CppTotal => Money(Slip.Cpp + Slip.Cpp2);
    public string EiTotal => Money(Slip.Ei);
    public string Tax => Money(Slip.T4Tax);

    /// <summary>
    /// The currency code is read each time an amount is formatted, not when the row is made.
    /// </summary>
    private static string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, CurrencyService.CurrentCurrencyCode);
}

/// <summary>
/// Year end: the T4 slips of the chosen year from its approved pay runs, the RL-1 figures for Quebec employees, the
/// checks before filing, the filing details, and the three exports (slips PDF, T4 return XML, RL-1 worksheets).
/// </summary>
public partial class YearEndModalViewModel : ViewModelBase
{
    /// <summary>
    /// These strings must match the cases in RemitterTypeHint exactly; any other text falls through
    /// to the monthly hint.
    /// </summary>
    public IReadOnlyList<string> RemitterTypes { get; } = ["Regular", "Quarterly", "Accelerated threshold 1", "Accelerated threshold 2"];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private IReadOnlyList<int> _availableYears = [];
    [ObservableProperty] private int _selectedYear;
    [ObservableProperty] private IReadOnlyList<YearEndMessage> _blockingIssues = [];
    [ObservableProperty] private IReadOnlyList<YearEndMessage> _warnings = [];
    [ObservableProperty] private IReadOnlyList<T4RowViewModel> _employeeRows = [];
    [ObservableProperty] private IReadOnlyList<string> _computationNotes = [];
    [ObservableProperty] private string _totalEmploymentIncome = "";
    [ObservableProperty] private string _totalTaxWithheld = "";
    [ObservableProperty] private string _totalRemittable = "";
    [ObservableProperty] private string _rl1TotalRemittable = "";
    [ObservableProperty] private string _payrollAccountNumber = "";
    [ObservableProperty] private string _contactName = "";
    [ObservableProperty] private string _contactPhone = "";
    [ObservableProperty] private string _contactEmail = "";
    /// <summary>
    /// NotifyPropertyChangedFor makes the view re-read RemitterTypeHint whenever the remitter type
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemitterTypeHint))] private string _selectedRemitterType = "Regular";
    /// <summary>
    /// Details sets the return type from IsAmendment first, then IsCancellation, and otherwise uses
    /// "O"; IsOriginal is not read there.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAmending))] private bool _isOriginal = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAmending))] private bool _isAmendment;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAmending))] private bool _isCancellation;
    [ObservableProperty] private string _explanation = "";
    [ObservableProperty] private string _rlIdentificationNumber = "";
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _needsCompletion;
    [ObservableProperty] private string? _payrollAccountNumberError;
    [ObservableProperty] private string? _contactNameError;
    [ObservableProperty] private string? _contactPhoneError;
    [ObservableProperty] private string? _contactEmailError;

    public bool HasBlockingIssues => BlockingIssues.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasRows => EmployeeRows.Count > 0;
    public bool HasNotes => ComputationNotes.Count > 0;
    /// <summary>
    /// RequiresRl1 is true when at least one row is a Quebec slip; OnEmployeeRowsChanged raises its
    /// notification.
    /// </summary>
    public bool RequiresRl1 => EmployeeRows.Any(r => r.Slip.IsQuebec);

    /// <summary>Shows the explanation box: an amendment or a cancellation replaces slips already filed.</summary>
    public bool IsAmending => IsAmendment || IsCancellation;

    /// <summary>
    /// The case is chosen on the untranslated English name, and only the chosen hint is translated.
    /// </summary>
    public string RemitterTypeHint => (SelectedRemitterType switch
    {
        "Quarterly" => "Remit by the 15th of April, July, October and January.",
        "Accelerated threshold 1" => "Remit twice a month: by the 25th for the 1st-15th, by the 10th for the rest.",
        "Accelerated threshold 2" => "Remit up to four times a month, three working days after each period ends.",
        _ => "Remit by the 15th of the month after you paid."
    }).Translate();

    public string Rl1Notice => "File the RL-1 slips and the RL-1 summary with Revenu Quebec by the last day of February. The worksheets give each employee's boxes.".Translate();

    /// <summary>
    /// This is null while no company is open; Open and Refresh return early in that case.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    /// <summary>Opens on the latest year with approved pay runs.</summary>
    public void Open()
    {
        if (Data is not { } data)
            return;
        // The current year is always offered, even with no approved runs. Duplicates are removed
        // and the list is sorted newest first.
        AvailableYears = data.PayRuns.Where(r => r.IsApproved).Select(r => r.PayDate.Year).Append(DateTime.Today.Year).Distinct().OrderDescending().ToList();
        // Max of the approved pay-date years, or the current year when there are none.
        SelectedYear = data.PayRuns.Where(r => r.IsApproved).Select(r => r.PayDate.Year).DefaultIfEmpty(DateTime.Today.Year).Max();
        Status = null;
        NeedsCompletion = false;
        // This clears field errors left over from the last time the modal was open.
        PayrollAccountNumberError = ContactNameError = ContactPhoneError = ContactEmailError = null;
        // Setting SelectedYear only triggers Refresh when the value changes, so this call covers
        // reopening on the same year after the data has changed.
        Refresh();
        // The modal is shown only after its contents are filled in.
        IsOpen = true;
    }

    partial void OnSelectedYearChanged(int value) => Refresh();

    /// <summary>
    /// Has* values are computed properties, so each list's change hook has to raise their
    /// notifications by hand.
    /// </summary>
    partial void OnBlockingIssuesChanged(IReadOnlyList<YearEndMessage> value) => OnPropertyChanged(nameof(HasBlockingIssues));
    partial void OnWarningsChanged(IReadOnlyList<YearEndMessage> value) => OnPropertyChanged(nameof(HasWarnings));
    partial void OnComputationNotesChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(HasNotes));

    partial void OnEmployeeRowsChanged(IReadOnlyList<T4RowViewModel> value)
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(RequiresRl1));
    }

    /// <summary>Works out the slips, totals, issues, warnings and notes of the selected year.</summary>
    private void Refresh()
    {
        if (Data is not { } data)
            return;
        var slips = YearEndFiling.Slips(data.Employees, data.PayRuns, SelectedYear);
        var currency = CurrencyService.CurrentCurrencyCode;
        EmployeeRows = slips.Select(s => new T4RowViewModel(s)).ToList();
        TotalEmploymentIncome = CurrencyInfo.FormatAmount(slips.Sum(s => s.Income), currency);
        // Quebec slips leave out CPP and CPP2 (the notes show these as QPP) but keep EI and T4
        // tax. For example, a slip with Cpp 100, Ei 50 and T4Tax 300 adds 350 if it is a Quebec
        // slip and 450 otherwise.
        TotalTaxWithheld = CurrencyInfo.FormatAmount(slips.Sum(s => (s.IsQuebec ? 0 : s.Cpp + s.Cpp2) + s.Ei + s.T4Tax), currency);
        TotalRemittable = CurrencyInfo.FormatAmount(slips.Sum(s => s.CraRemittable), currency);
        Rl1TotalRemittable = CurrencyInfo.FormatAmount(slips.Sum(s => s.Rl1Remittable), currency);
        // The SIN check comes from the employee modals, so the year-end checks use the same rule
        // as the employee form.
        BlockingIssues = YearEndFiling.BlockingIssues(data.PayRuns, slips, SelectedYear, EmployeeModalsViewModel.IsValidSin).Select(m => new YearEndMessage(m)).ToList();
        // Warnings are checked against the payroll rates of the selected year, not the current
        // year.
        Warnings = YearEndFiling.Warnings(slips, PayrollRates.For(SelectedYear), SelectedYear).Select(m => new YearEndMessage(m)).ToList();
        // Notes are written only for Quebec slips. The last figure is the number of pay lines on
        // the slip.
        ComputationNotes = slips.Where(s => s.IsQuebec).Select(s =>
            "{0}: QPP {1} (employer {2}), QPIP {3} (employer {4}), Quebec tax {5}, over {6} pays.".TranslateFormat(s.Employee.Name,
                CurrencyInfo.FormatAmount(s.Cpp + s.Cpp2, currency), CurrencyInfo.FormatAmount(s.EmployerCpp, currency),
                CurrencyInfo.FormatAmount(s.Qpip, currency), CurrencyInfo.FormatAmount(s.EmployerQpip, currency),
                CurrencyInfo.FormatAmount(s.ProvincialTax, currency), s.Lines.Count)).ToList();
    }

    /// <summary>Checks the filing details; each error shows under its field.</summary>
    private bool ValidateDetails(bool forFiling)
    {
        // Spaces are removed and the text is upper-cased, so "123 456 789 rp 0001" becomes
        // "123456789RP0001" and passes. An RC number gets its own message before the general RP
        // format check.
        var account = PayrollAccountNumber.Replace(" ", "").ToUpperInvariant();
        PayrollAccountNumberError = string.IsNullOrWhiteSpace(account) ? "Enter the payroll account number.".Translate()
            : Regex.IsMatch(account, @"^\d{9}RC\d{4}$") ? "This is a corporate income tax (RC) account. Use the payroll (RP) account.".Translate()
            : !Regex.IsMatch(account, @"^\d{9}RP\d{4}$") ? "A payroll account number is 9 digits, RP and 4 digits.".Translate() : null;
        ContactNameError = string.IsNullOrWhiteSpace(ContactName) ? "Enter who CRA should contact.".Translate() : null;
        // Only digits are counted, so "(555) 123-4567" has 10 and passes, while a leading country
        // code makes 11 and fails.
        ContactPhoneError = string.IsNullOrWhiteSpace(ContactPhone) ? "Enter the contact's phone number.".Translate()
            : ContactPhone.Count(char.IsDigit) != 10 ? "Enter a 10-digit phone number.".Translate() : null;
        ContactEmailError = string.IsNullOrWhiteSpace(ContactEmail) ? "Enter the contact's e-mail.".Translate()
            : !Regex.IsMatch(ContactEmail.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "Enter a valid e-mail address.".Translate() : null;
        // The explanation is required only when exporting for filing and amending or cancelling.
        // It has no field error of its own; a blank explanation only sets NeedsCompletion.
        var ok = PayrollAccountNumberError == null && ContactNameError == null && ContactPhoneError == null && ContactEmailError == null
                 && (!forFiling || !IsAmending || !string.IsNullOrWhiteSpace(Explanation));
        NeedsCompletion = !ok;
        return ok;
    }

    /// <summary>
    /// The account number is normalized here the same way ValidateDetails did it. Data! assumes a
    /// company is open.
    /// </summary>
    private T4FilingDetails Details() => new(PayrollAccountNumber.Replace(" ", "").ToUpperInvariant(), ContactName.Trim(), ContactPhone,
        ContactEmail.Trim(), IsAmendment ? "A" : IsCancellation ? "C" : "O", Explanation.Trim(), Data!.Settings.Company.Name, SelectedYear);

    /// <summary>
    /// The export name is followed by the selected year, and Export appends the extension.
    /// </summary>
    private string FilePath(string name) => Path.Combine(EmployeeModalsViewModel.PayrollFolder(), $"{name} {SelectedYear}");

    /// <summary>Download slips: the T4 slips as a PDF; allowed with blocking issues.</summary>
    [RelayCommand]
    private void ExportPdf() => Export("T4 slips", ".pdf", false, path => YearEndFiling.WriteSlipsPdf(path, Details(), EmployeeRows.Select(r => r.Slip)),
        "T4 slips saved to {0}");

    /// <summary>Export for filing: the T4 return XML, refused while blocking issues exist or details are missing.</summary>
    [RelayCommand]
    private void Export()
    {
        // While blocking issues exist, nothing is written. The completion prompt and the previous
        // status are cleared so that only the issues list explains why.
        if (HasBlockingIssues)
        {
            NeedsCompletion = false;
            Status = null;
            return;
        }
        Export("T4 return", ".xml", true, path => YearEndFiling.WriteReturnXml(path, Details(), EmployeeRows.Select(r => r.Slip).ToList()),
            "T4 return for filing saved to {0}");
    }

    /// <summary>Download RL-1 worksheets: the RL-1 boxes of each Quebec employee as CSV; the Revenu Québec number is required.</summary>
    [RelayCommand]
    private void ExportWorksheets()
    {
        // The RL-1 export needs only the Revenu Québec number. It passes null below, so the T4
        // filing details are not checked.
        if (string.IsNullOrWhiteSpace(RlIdentificationNumber))
        {
            NeedsCompletion = true;
            return;
        }
        NeedsCompletion = false;
        Export("RL-1 worksheets", ".csv", null, path => YearEndFiling.WriteRl1Worksheets(path, RlIdentificationNumber.Trim(), SelectedYear, EmployeeRows.Select(r => r.Slip)),
            "RL-1 worksheets saved to {0}");
    }

    /// <summary>Writes one export; <paramref name="forFiling"/> null skips the filing details.</summary>
    private void Export(string name, string extension, bool? forFiling, Action<string> write, string done)
    {
        // With no rows the method returns without a message. A non-null forFiling runs
        // ValidateDetails, and its value decides whether the explanation is also required.
        if (!HasRows || forFiling is { } filing && !ValidateDetails(filing))
            return;
        try
        {
            // The path is built inside the try, so failures in finding the payroll folder are also
            // logged and reported.
            var path = FilePath(name) + extension;
            write(path);
            Status = done.TranslateFormat(path);
        }
        catch (Exception ex)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "YearEnd.Export");
            Status = "Unable to write {0}: {1}".TranslateFormat(name, ex.Message);
        }
    }

    /// <summary>
    /// Closing only hides the modal; Open clears the status and errors the next time.
    /// </summary>
    [RelayCommand]
    private void Close() => IsOpen = false;
}
