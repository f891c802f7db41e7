/*
 * Backs the employee add/edit form and the per-employee actions that the Employees page forwards
 * by id. OpenAddModal and OpenEditModal fill the form through Fill and remember the edited
 * instance in _editing. Save turns on ShowValidation, reads the error properties, and then either
 * copies the form onto that same employee or adds a new one. Save and ToggleStatus hand Changed,
 * which raises EmployeesChanged, to the change recorder, while WriteRecordOfEmployment raises the
 * event itself. Save and the id-based actions do nothing while no company is open, because all
 * reads go through the static Data property.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;

namespace ZentaVia.ViewModels;

/// <summary>A province a pay can be computed for.</summary>
public record ProvinceOption(string Code, string Name)
{
    public override string ToString() => Name.Translate();
}

/// <summary>
/// The employee modals of the Employees page: the add/edit form, activate/deactivate and the Record of Employment.
/// Every change is undoable and raises <see cref="EmployeesChanged"/>.
/// </summary>
public partial class EmployeeModalsViewModel : ViewModelBase
{
    /// <summary>
    /// Built once per instance from the rates for the current calendar year, in the order the rates
    /// list them. Fill falls back to the first entry.
    /// </summary>
    public IReadOnlyList<ProvinceOption> Provinces { get; } =
        PayrollRates.For(DateTime.Today.Year).Provinces.Values.Select(p => new ProvinceOption(p.Code, p.Name)).ToList();

    public IReadOnlyList<PayType> PayTypes { get; } = [PayType.Hourly, PayType.Salaried];

    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError))] private string _name = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SinError))] private string _sin = "";
    [ObservableProperty] private string _position = "";
    [ObservableProperty] private ProvinceOption? _province;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PayRateLabel))] private PayType _payType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PayRateError))] private decimal? _payRate;
    [ObservableProperty] private DateTimeOffset? _startDate;
    /// <summary>
    /// Stays off while a form is freshly filled, so empty fields show no errors. Save turns it on,
    /// and the three error texts then reappear together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError), nameof(SinError), nameof(PayRateError))] private bool _showValidation;
    [ObservableProperty] private string? _status;

    /// <summary>
    /// Holds the employee instance being edited, or null for a new one. SinError skips this
    /// instance by reference, so an employee's own SIN does not count as a duplicate.
    /// </summary>
    private Employee? _editing;

    public event EventHandler? EmployeesChanged;

    public string ModalTitle => IsEditing ? "Edit Employee".Translate() : "Add Employee".Translate();

    public string PayRateLabel => PayType == PayType.Hourly ? "Hourly rate *".Translate() : "Yearly salary *".Translate();

    public string? NameError => ShowValidation && string.IsNullOrWhiteSpace(Name) ? "Enter the employee's name.".Translate() : null;

    public string? SinError => !ShowValidation ? null
        : string.IsNullOrWhiteSpace(Sin) ? "Enter the employee's SIN.".Translate()
        : !IsValidSin(Sin) ? "A SIN has nine digits and a valid check digit.".Translate()
        : Data?.Employees.Any(e => e != _editing && e.Sin == Digits(Sin)) == true ? "Another employee has this SIN.".Translate() : null;

    /// <summary>
    /// The pattern is true for null as well as for a zero or negative rate.
    /// </summary>
    public string? PayRateError => ShowValidation && PayRate is not > 0 ? "Enter a pay rate above zero.".Translate() : null;

    /// <summary>
    /// ModalTitle is computed, so its change has to be announced by hand.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(ModalTitle));

    /// <summary>Nine digits that pass the Luhn check, as Service Canada issues them.</summary>
    public static bool IsValidSin(string sin)
    {
        var digits = Digits(sin);
        // Spaces and dashes are accepted as separators, but any other non-digit fails the check
        // even when nine digits remain.
        if (digits.Length != 9 || sin.Any(c => !char.IsDigit(c) && c != ' ' && c != '-'))
            return false;
        // Every digit at an odd index is doubled, and a product above 9 has 9 taken off. For 123
        // 456 782 the terms are 1+4+3+8+5+3+7+7+2 = 40, a multiple of ten, so the SIN passes.
        var sum = digits.Select((c, i) => (c - '0') * (i % 2 == 1 ? 2 : 1)).Sum(d => d > 9 ? d - 9 : d);
        return sum % 10 == 0;
    }

    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());

    public void OpenAddModal()
    {
        _editing = null;
        Fill(new Employee());
        IsEditing = false;
        IsModalOpen = true;
    }

    public void OpenEditModal(string id)
    {
        // An id that matches nothing leaves the form closed and its fields unchanged.
        _editing = Data?.Employees.FirstOrDefault(e => e.Id == id);
        if (_editing is null)
            return;
        Fill(_editing);
        IsEditing = true;
        IsModalOpen = true;
    }

    [RelayCommand]
    private void Close() => IsModalOpen = false;

    [RelayCommand]
    private void Save()
    {
        ShowValidation = true;
        // The errors are read only after ShowValidation is set, since each returns null while it
        // is off.
        if (Data is not { } data || NameError != null || SinError != null || PayRateError != null)
            return;
        // With no province chosen the code is ON, and a missing start date becomes today.
        var values = new Employee
        {
            Name = Name.Trim(), Sin = Digits(Sin), Position = Position.Trim(), Province = Province?.Code ?? "ON", PayType = PayType,
            PayRate = PayRate ?? 0, StartDate = StartDate?.Date ?? DateTime.Today
        };
        if (_editing is { } employee)
        {
            // The snapshot is taken before Copy overwrites the instance, so undo can restore the
            // old fields. Id, Status and EndDate are carried over next because Copy also writes
            // Status and EndDate and would otherwise reset them from the form values.
            var before = employee.Clone();
            (values.Id, values.Status, values.EndDate) = (employee.Id, employee.Status, employee.EndDate);
            Copy(values, employee);
            // Undo and redo both copy onto the same instance rather than replacing it in the list.
            RecordChange($"Edit employee '{employee.Name}'", () => Copy(before, employee), () => Copy(values, employee), Changed);
        }
        else
        {
            // Only new employees get an id; edited employees keep theirs.
            values.Id = new IdGenerator(data).NextEmployeeId();
            AddRecord(data.Employees, values, $"Add employee '{values.Name}'", Changed);
        }
        IsModalOpen = false;
    }

    /// <summary>Deactivates an active employee (employment ends today) or activates an inactive one again.</summary>
    public void ToggleStatus(string id)
    {
        if (Data?.Employees.FirstOrDefault(e => e.Id == id) is not { } employee)
            return;
        var before = employee.Clone();
        var after = employee.Clone();
        (after.Status, after.EndDate) = employee.Status == EmployeeStatus.Active ? (EmployeeStatus.Inactive, DateTime.Today) : (EmployeeStatus.Active, (DateTime?)null);
        Copy(after, employee);
        RecordChange($"{(after.Status == EmployeeStatus.Active ? "Activate" : "Deactivate")} employee '{employee.Name}'",
            () => Copy(before, employee), () => Copy(after, employee), Changed);
    }

    /// <summary>Writes the employee's Record of Employment as a PDF in the company's payroll folder; <see cref="Status"/> says where.</summary>
    public string? WriteRecordOfEmployment(string id)
    {
        if (Data?.Employees.FirstOrDefault(e => e.Id == id) is not { } employee)
            return null;
        try
        {
            // The name joins ROE, the employee's name and today's date as year-month-day. The date
            // is formatted with the invariant culture so it does not vary with the UI language.
            var path = Path.Combine(PayrollFolder(), $"ROE {employee.Name} {DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.pdf");
            RecordOfEmployment.Write(path, Data.Settings.Company.Name, employee, Data.PayRuns);
            Status = "Record of Employment saved to {0}".TranslateFormat(path);
            return path;
        }
        catch (Exception ex)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "Employee.RecordOfEmployment");
            Status = "Unable to write the Record of Employment: {0}".TranslateFormat(ex.Message);
            return null;
        }
        finally
        {
            // Raised after both success and failure so the page re-reads Status. The early return
            // above raises nothing.
            EmployeesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The folder beside the company file where payroll documents are written.</summary>
    public static string PayrollFolder() =>
        Path.Combine(Path.GetDirectoryName(App.CompanyManager.FilePath) ?? Environment.CurrentDirectory, "Payroll");

    /// <summary>
    /// Null while no company is open, which is why Save and every id-based method check it first.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private void Changed() => EmployeesChanged?.Invoke(this, EventArgs.Empty);

    private void Fill(Employee employee)
    {
        // Validation is switched off before the fields change, so newly filled values show no
        // errors.
        ShowValidation = false;
        (Name, Sin, Position, PayType) = (employee.Name, employee.Sin, employee.Position, employee.PayType);
        Province = Provinces.FirstOrDefault(p => p.Code == employee.Province) ?? Provinces[0];
        // A zero rate shows as an empty box rather than 0.
        PayRate = employee.PayRate == 0 ? null : employee.PayRate;
        StartDate = employee.StartDate;
    }

    /// <summary>
    /// Copies every field except Id, so undo, redo and Save can rely on the instance keeping its
    /// identity.
    /// </summary>
    private static void Copy(Employee from, Employee to) =>
        (to.Name, to.Sin, to.Position, to.Province, to.PayType, to.PayRate, to.StartDate, to.Status, to.EndDate) =
        (from.Name, from.Sin, from.Position, from.Province, from.PayType, from.PayRate, from.StartDate, from.Status, from.EndDate);
}
