/*
 * Drives the three-step Run payroll wizard and the row types behind it. Open fills step 1 from the
 * company's active employees and proposes the period after the last approved run. Primary then
 * goes to GoToAmounts, which builds one PayRunAmountRow per ticked employee. Next it goes to
 * GoToReview, which turns each row into a PayRunLine, has PayrollCalculator work out its
 * deductions, and builds the review rows, warnings and totals, and finally to Approve. Run is
 * rebuilt each time step 3 is entered, and only Approve adds it and its expenses to the company
 * data, as one undoable change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>An active employee in step 1 of Run payroll, ticked when they are paid in this run.</summary>
public partial class PayRunEmployeeSelection(Employee employee, string detail) : ObservableObject
{
    public Employee Employee { get; } = employee;
    public string Name => Employee.Name;
    public string Detail { get; } = detail;
    /// <summary>
    /// Starts true, so everyone listed in step 1 is paid unless unticked; each change reaches the
    /// wizard's IsBlocked through the PropertyChanged handler Open attaches.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
}

/// <summary>One employee's amounts in step 2: hours (hourly) or pay (salaried), bonus, vacation pay, and the gross.</summary>
public partial class PayRunAmountRow(Employee employee, decimal hoursOrPay, decimal standardHours) : ObservableObject
{
    public Employee Employee { get; } = employee;
    public string EmployeeName => Employee.Name;
    /// <summary>
    /// Only hourly rows show a rate, because only for them is HoursOrPay multiplied by PayRate.
    /// </summary>
    public string Hint => Employee.PayType == PayType.Hourly
        ? "hours at {0}".TranslateFormat(CurrencyInfo.FormatAmount(Employee.PayRate, CurrencyService.CurrentCurrencyCode))
        : "salary for the period".Translate();

    /// <summary>The hours a salaried employee is taken to work in the period (insurable hours).</summary>
    public decimal StandardHours { get; } = standardHours;

    /// <summary>
    /// Holds hours for hourly employees and the period's pay for salaried ones, and null counts as
    /// zero; each of the three inputs notifies Gross and GrossText, and the wizard listens to the
    /// row's PropertyChanged to refresh its total.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gross), nameof(GrossText))] private decimal? _hoursOrPay = hoursOrPay;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gross), nameof(GrossText))] private decimal? _bonus;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Gross), nameof(GrossText))] private decimal? _vacationPay;

    /// <summary>
    /// Hourly is hours times rate, e.g. 80 × 25.50 = 2040.00, while salaried is the entered amount
    /// as is; it is rounded to cents with halves away from zero, so 12.345 becomes 12.35.
    /// </summary>
    public decimal RegularPay => Math.Round(Employee.PayType == PayType.Hourly ? (HoursOrPay ?? 0) * Employee.PayRate : HoursOrPay ?? 0, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Bonus and vacation pay are added, unrounded, on top of the rounded regular pay, and empty
    /// fields count as zero.
    /// </summary>
    public decimal Gross => RegularPay + (Bonus ?? 0) + (VacationPay ?? 0);
    public string GrossText => CurrencyInfo.FormatAmount(Gross, CurrencyService.CurrentCurrencyCode);
}

/// <summary>One employee in step 3: net pay, and the breakdown shown when the row is expanded.</summary>
public partial class PayRunReviewRow(PayRunLine line, string provinceName) : ObservableObject
{
    public PayRunLine Line { get; } = line;
    [ObservableProperty] private bool _isExpanded;

    public string EmployeeName => Line.EmployeeName;
    public string NetPayDisplay => Money(Line.Net);
    public string GrossPayDisplay => Money(Line.Gross);
    /// <summary>
    /// The province is compared with the code "QC" here and in HasQpip, so Quebec rows label the
    /// pension QPP and show the QPIP deduction.
    /// </summary>
    public string PensionLabel => Line.Province == "QC" ? "QPP" : "CPP";
    /// <summary>
    /// Deductions are shown negated, as amounts taken from gross, and the pension amount adds Cpp
    /// and Cpp2 together.
    /// </summary>
    public string PensionDisplay => Money(-(Line.Cpp + Line.Cpp2));
    public string EiDisplay => Money(-Line.Ei);
    public bool HasQpip => Line.Province == "QC";
    public string QpipDisplay => Money(-Line.Qpip);
    public string FederalTaxDisplay => Money(-Line.FederalTax);
    /// <summary>
    /// provinceName is the rates' name for the province or, failing that, the raw province code
    /// passed by GoToReview.
    /// </summary>
    public string ProvincialTaxLabel => "{0} tax".TranslateFormat(provinceName.Translate());
    public string ProvincialTaxDisplay => Money(-Line.ProvincialTax);

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    private static string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, CurrencyService.CurrentCurrencyCode);
}

/// <summary>
/// Run payroll, a three-step wizard: 1) pay date, period and who is paid; 2) hours or pay, bonus and vacation pay;
/// 3) review of the deductions and totals. Approve locks the run and records one expense per employee at net pay.
/// </summary>
public partial class PayRunModalsViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    /// <summary>
    /// Changing the step refreshes which page is shown and the button captions: Next/Cancel on 1,
    /// Next/Back on 2, Approve/Back on 3; OnStepChanged also refreshes IsBlocked.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPeriodStep), nameof(IsAmountsStep), nameof(IsReviewStep), nameof(PrimaryButtonText), nameof(SecondaryButtonText))]
    private int _step = 1;
    [ObservableProperty] private DateTimeOffset? _payDate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PeriodHint))] private DateTimeOffset? _periodStart;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PeriodHint))] private DateTimeOffset? _periodEnd;
    [ObservableProperty] private string? _periodError;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// The text fields below are filled by UpdateTotalGross on step 2 and by GoToReview on step 3,
    /// and hold formatted money or a message.
    /// </summary>
    [ObservableProperty] private string _totalGrossText = "";
    [ObservableProperty] private string _totalNetText = "";
    [ObservableProperty] private string _totalRemitText = "";
    [ObservableProperty] private string _remitBreakdownText = "";
    [ObservableProperty] private string _deductedFromPayText = "";
    [ObservableProperty] private string _employerShareText = "";
    [ObservableProperty] private string _totalCostText = "";

    /// <summary>
    /// Employees feeds step 1, AmountRows step 2, and Warnings and ReviewRows step 3.
    /// </summary>
    public ObservableCollection<PayRunEmployeeSelection> Employees { get; } = [];
    public ObservableCollection<PayRunAmountRow> AmountRows { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];
    public ObservableCollection<PayRunReviewRow> ReviewRows { get; } = [];

    /// <summary>The run being reviewed; approved, it is in the company's pay runs.</summary>
    public PayRun? Run { get; private set; }

    /// <summary>Raised after a run was approved (or its approval undone).</summary>
    public event EventHandler? PayRunsChanged;

    public bool IsPeriodStep => Step == 1;
    public bool IsAmountsStep => Step == 2;
    public bool IsReviewStep => Step == 3;
    public bool HasWarnings => Warnings.Count > 0;
    public string PrimaryButtonText => Step == 3 ? "Approve" : "Next";
    public string SecondaryButtonText => Step == 1 ? "Cancel" : "Back";

    /// <summary>Step 1 cannot go on: nobody to pay, or nobody ticked.</summary>
    public bool IsBlocked => Step == 1 && (Employees.Count == 0 || !Employees.Any(e => e.IsSelected));

    /// <summary>
    /// Chooses between the two reasons IsBlocked can be true; Open raises it by hand because the
    /// employee count only changes there.
    /// </summary>
    public string BlockedMessage => Employees.Count == 0
        ? "There are no active employees. Add one on the Employees page to run payroll."
        : "Tick at least one employee to pay.";

    /// <summary>
    /// Null until both dates are set and the end is not before the start; days count both ends, so
    /// the 1st to the 14th gives 14 days.
    /// </summary>
    public string? PeriodHint => PeriodStart is { } start && PeriodEnd is { } end && end >= start
        ? "{0} days: {1} pay periods a year, as the deductions are worked out.".TranslateFormat((end.Date - start.Date).Days + 1, Periods)
        : null;

    /// <summary>
    /// Read only once PeriodStart and PeriodEnd are known to be set, as in PeriodHint and after the
    /// checks in GoToAmounts.
    /// </summary>
    private int Periods => PayrollCalculator.PeriodsPerYear(PeriodStart!.Value.Date, PeriodEnd!.Value.Date);

    /// <summary>
    /// Null when no company is loaded; Open, GoToReview and Approve then do nothing.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    /// <summary>Opens step 1 with the active employees ticked and the period following the last approved one.</summary>
    public void Open()
    {
        if (Data is not { } data)
            return;
        // Handlers are detached from the old selection rows before they are cleared, so rows from
        // an earlier opening no longer raise IsBlocked here.
        foreach (var e in Employees)
            e.PropertyChanged -= OnSelectionChanged;
        Employees.Clear();
        // Only active employees are listed, ordered by name; Detail joins position, translated pay
        // type and province.
        foreach (var employee in data.Employees.Where(e => e.Status == EmployeeStatus.Active).OrderBy(e => e.Name))
        {
            var selection = new PayRunEmployeeSelection(employee, $"{employee.Position} · {employee.PayType.ToString().Translate()} · {employee.Province}");
            selection.PropertyChanged += OnSelectionChanged;
            Employees.Add(selection);
        }
        // The new period follows the latest approved run by end date and keeps its length: a run
        // from the 1st to the 14th gives a start on the 15th and an end 13 days later on the 28th.
        // With no approved run the period is the 14 days ending today, and the pay date defaults
        // to the period's end.
        var last = data.PayRuns.Where(r => r.IsApproved).MaxBy(r => r.PeriodEnd);
        var start = last?.PeriodEnd.AddDays(1) ?? DateTime.Today.AddDays(-13);
        var end = start.AddDays(last == null ? 13 : (last.PeriodEnd - last.PeriodStart).Days);
        (PayDate, PeriodStart, PeriodEnd) = (end, start, end);
        (PeriodError, ErrorMessage, Run) = (null, null, null);
        // A reopened wizard drops the amounts, review and warnings of the last session, and with
        // Run set to null Approve has nothing to lock until step 3 is reached again.
        AmountRows.Clear();
        ReviewRows.Clear();
        Warnings.Clear();
        Step = 1;
        // The Employees collection does not raise these two itself, and setting Step to 1 fires
        // OnStepChanged only when the step actually changes, so both are raised by hand.
        OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(BlockedMessage));
        IsOpen = true;
    }

    private void OnSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => OnPropertyChanged(nameof(IsBlocked));

    partial void OnStepChanged(int value) => OnPropertyChanged(nameof(IsBlocked));

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void Secondary()
    {
        // Back keeps what was entered: from 3 to 2 the amount rows stay, and from 2 to 1 the ticks
        // and dates stay.
        if (Step == 1)
            IsOpen = false;
        else
            Step--;
    }

    [RelayCommand]
    private void Primary()
    {
        if (Step == 1)
            GoToAmounts();
        else if (Step == 2)
            GoToReview();
        else
            Approve();
    }

    private void GoToAmounts()
    {
        // Both error fields are cleared first, so a message from an earlier attempt does not stay
        // after the input is corrected.
        PeriodError = ErrorMessage = null;
        if (PayDate == null || PeriodStart == null || PeriodEnd == null)
        {
            ErrorMessage = "Choose the pay date and both ends of the period.".Translate();
            return;
        }
        // This message goes to the period field, not to the general ErrorMessage, and is checked
        // only after all three dates are known to be set.
        if (PeriodEnd < PeriodStart)
        {
            PeriodError = "Period to cannot be before period from.".Translate();
            return;
        }
        // Stops here when nobody is ticked, so step 2 never opens with no rows.
        if (IsBlocked)
            return;
        // Days count both ends, and hours assume 40 a week pro rata: 14 days give 80.00, and 15
        // days give 40 × 15 / 7 = 85.714…, rounded to 85.71.
        var days = (PeriodEnd.Value.Date - PeriodStart.Value.Date).Days + 1;
        var standardHours = Math.Round(40m * days / 7, 2);
        // Existing rows are keyed by employee before the list is cleared, so returning to step 2
        // can reuse them; employees no longer ticked drop out.
        var kept = AmountRows.ToDictionary(r => r.Employee);
        AmountRows.Clear();
        foreach (var employee in Employees.Where(e => e.IsSelected).Select(e => e.Employee))
        {
            // A row is kept while the period's length is the same; else its hours or pay start again, its bonus and vacation pay stay.
            var old = kept.GetValueOrDefault(employee);
            // A new salaried row proposes the yearly rate divided by the periods a year, rounded
            // to cents: with 26 periods, 52000 gives 2000.00. A new hourly row proposes the
            // standard hours.
            AmountRows.Add(old?.StandardHours == standardHours ? old : new PayRunAmountRow(employee,
                employee.PayType == PayType.Hourly ? standardHours : Math.Round(employee.PayRate / Periods, 2, MidpointRounding.AwayFromZero), standardHours)
                { Bonus = old?.Bonus, VacationPay = old?.VacationPay });
        }
        foreach (var row in AmountRows)
        {
            // Removing before adding keeps a reused row from getting the handler twice, which
            // would refresh the total twice per edit.
            row.PropertyChanged -= OnAmountChanged;
            row.PropertyChanged += OnAmountChanged;
        }
        // Fills TotalGrossText at once, since rows only notify on later edits.
        UpdateTotalGross();
        Step = 2;
    }

    private void OnAmountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateTotalGross();

    /// <summary>
    /// Sums each row's Gross and runs again on every hours, pay, bonus or vacation edit through
    /// OnAmountChanged.
    /// </summary>
    private void UpdateTotalGross() => TotalGrossText = Money(AmountRows.Sum(r => r.Gross));

    private void GoToReview()
    {
        if (Data is not { } data)
            return;
        // Rates are picked by the pay date's year, not by the period's.
        var payDate = PayDate!.Value.Date;
        var rates = PayrollRates.For(payDate.Year);
        var run = new PayRun { PayDate = payDate, PeriodStart = PeriodStart!.Value.Date, PeriodEnd = PeriodEnd!.Value.Date };
        Warnings.Clear();
        ReviewRows.Clear();
        // PayrollRates.For can return another year's rates; the mismatch is only warned of, and
        // those rates are still used.
        if (rates.Year != payDate.Year)
            Warnings.Add("The program has the {0} payroll rates; they are used for this {1} pay date.".TranslateFormat(rates.Year, payDate.Year));
        foreach (var row in AmountRows)
        {
            var employee = row.Employee;
            // Salaried lines record StandardHours as their hours and hourly lines the entered
            // hours; an empty bonus or vacation pay becomes zero.
            var line = new PayRunLine
            {
                EmployeeId = employee.Id, EmployeeName = employee.Name, Province = employee.Province,
                Hours = employee.PayType == PayType.Hourly ? row.HoursOrPay ?? 0 : row.StandardHours,
                RegularPay = row.RegularPay, Bonus = row.Bonus ?? 0, VacationPay = row.VacationPay ?? 0
            };
            // This employee's year-to-date totals go into Calculate along with the period count
            // and rates; Calculate works out the line's deductions, which the warnings and totals
            // below read back from the line.
            var ytd = PayrollCalculator.YearToDate(data.PayRuns, employee.Id, payDate.Year);
            PayrollCalculator.Calculate(line, Periods, rates, ytd);
            run.Lines.Add(line);
            // The province's name comes from the rates, and an unknown province code is shown as
            // it is.
            ReviewRows.Add(new PayRunReviewRow(line, rates.Provinces.GetValueOrDefault(employee.Province)?.Name ?? employee.Province));

            // Warnings do not stop approval; they are only listed on step 3.
            if (line.Gross <= 0)
                Warnings.Add("{0} has no pay in this run.".TranslateFormat(employee.Name));
            var maxPension = employee.IsQuebec ? rates.MaxQpp : rates.MaxCpp;
            // A maximum counts as reached when year-to-date plus this line equals or passes it;
            // only Cpp, not Cpp2, is compared with MaxCpp or MaxQpp.
            if (ytd.Cpp + line.Cpp >= maxPension)
                Warnings.Add("{0} reaches the {1} maximum for {2}: no more is deducted this year.".TranslateFormat(employee.Name, employee.IsQuebec ? "QPP" : "CPP", payDate.Year));
            if (ytd.Ei + line.Ei >= rates.MaxEi(employee.IsQuebec))
                Warnings.Add("{0} reaches the EI maximum for {1}: no more is deducted this year.".TranslateFormat(employee.Name, payDate.Year));
            // Two periods overlap when each starts on or before the other's end: an approved run
            // for the 1st to the 14th overlaps a new one for the 10th to the 23rd. Only approved
            // runs that paid this employee count.
            if (data.PayRuns.Any(r => r.IsApproved && r.PeriodStart <= run.PeriodEnd && r.PeriodEnd >= run.PeriodStart && r.Lines.Any(l => l.EmployeeId == employee.Id)))
                Warnings.Add("{0} was already paid for part of this period.".TranslateFormat(employee.Name));
        }
        // HasWarnings reads the Warnings count but the collection does not raise it, so it is
        // raised once after all warnings are added.
        OnPropertyChanged(nameof(HasWarnings));

        // The remittance is the deductions plus the employer's share, and the total cost is gross
        // plus the employer's share, since deductions come out of gross.
        var deducted = run.Lines.Sum(l => l.Deductions);
        var employer = run.Lines.Sum(l => l.EmployerShare);
        TotalNetText = Money(run.Lines.Sum(l => l.Net));
        DeductedFromPayText = Money(deducted);
        EmployerShareText = Money(employer);
        TotalRemitText = Money(deducted + employer);
        RemitBreakdownText = "Due to the CRA (and Revenu Québec for Quebec employees) by the 15th of next month".Translate();
        TotalCostText = Money(run.Lines.Sum(l => l.Gross) + employer);
        // Run is set only after the lines and totals are built, and each entry to step 3 replaces
        // the earlier run with a new one.
        Run = run;
        Step = 3;
    }

    /// <summary>Locks the run into the company's pay runs and records one expense per employee at net pay (undoable).</summary>
    private void Approve()
    {
        // Returns without company data, and also when Run is null or already approved, so a second
        // Approve on the same run adds nothing.
        if (Data is not { } data || Run is not { IsApproved: false } run)
            return;
        // Each line becomes an unconfirmed expense for its net pay on the pay date, in the current
        // currency, and the line keeps that expense's id in ExpenseId.
        var ids = new IdGenerator(data);
        var expenses = new List<Expense>();
        foreach (var line in run.Lines)
        {
            var expense = new Expense
            {
                Id = ids.NextExpenseId(), Date = run.PayDate, Payee = line.EmployeeName, Amount = line.Net, Category = "Other",
                PaymentMethod = "Bank Transfer", OriginalCurrency = CurrencyService.CurrentCurrencyCode, IsConfirmed = false,
                Description = "Net pay {0}, {1:yyyy-MM-dd} to {2:yyyy-MM-dd}".TranslateFormat(line.EmployeeName, run.PeriodStart, run.PeriodEnd)
            };
            data.Expenses.Add(expense);
            expenses.Add(expense);
            line.ExpenseId = expense.Id;
        }
        // The run gets its id only on approval; the run and its expenses are already in the
        // company data before the change is recorded.
        run.Id = ids.NextPayRunId();
        run.IsApproved = true;
        data.PayRuns.Add(run);
        // The undo callback removes the run and every expense made here, the redo callback
        // restores them, and the last callback raises PayRunsChanged.
        RecordChange($"Approve pay run {run.Id}",
            () =>
            {
                RecordLists.RemoveRecord(data.PayRuns, run);
                expenses.ForEach(e => RecordLists.RemoveRecord(data.Expenses, e));
            },
            () =>
            {
                RecordLists.RestoreRecord(data.PayRuns, run);
                expenses.ForEach(e => RecordLists.RestoreRecord(data.Expenses, e));
            },
            () => PayRunsChanged?.Invoke(this, EventArgs.Empty));
        // Run keeps the approved run after closing until Open clears it.
        IsOpen = false;
    }

    private static string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, CurrencyService.CurrentCurrencyCode);
}
