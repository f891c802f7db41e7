/*
 * Builds the Employees table from company data and forwards row actions to the shared employee
 * modals by id. LoadEmployees turns each employee into a display row in _allEmployees.
 * FilterEmployees then searches, sorts and pages that list into the bound Employees collection.
 * The page reloads when the modals raise EmployeesChanged or an undo touches employees, and it
 * stops listening in Cleanup.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Helpers;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Employees table.</summary>
public class EmployeeDisplayItem
{
    private static readonly Geometry DeactivateIcon = Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm5 11H7v-2h10v2z");
    private static readonly Geometry ActivateIcon = Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z");

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Position { get; init; } = "";
    public string EmploymentType { get; init; } = "";
    public string PayRate { get; init; } = "";
    /// <summary>
    /// Keeps the numeric rate for sorting, since PayRate is formatted text with a currency and a
    /// unit.
    /// </summary>
    public decimal PayRateValue { get; init; }
    public string Status { get; init; } = "";
    /// <summary>
    /// Status holds the enum's name, so comparing with nameof keeps this check in step with the
    /// enum.
    /// </summary>
    public bool IsActive => Status == nameof(EmployeeStatus.Active);
    /// <summary>
    /// An active row offers the deactivate icon and an inactive row the activate icon.
    /// </summary>
    public Geometry StatusToggleIcon => IsActive ? DeactivateIcon : ActivateIcon;
    public string StatusToggleTooltip => IsActive ? "Deactivate" : "Activate";
}

/// <summary>
/// The Employees page: the employee table with search, sort, paging and column choice; add/edit, activate/deactivate
/// and Record of Employment through <see cref="EmployeeModalsViewModel"/>; Run payroll and Year end open their modals.
/// </summary>
public partial class EmployeesPageViewModel : SortablePageViewModelBase
{
    public EmployeesTableColumnWidths ColumnWidths => App.EmployeesColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterEmployees();

    /// <summary>
    /// Visibility defaults are stored under the Employees key, and each column flag below loads its
    /// saved value when the page is constructed.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Employees", new Dictionary<string, bool>
    {
        ["Name"] = true, ["Position"] = true, ["EmploymentType"] = true, ["PayRate"] = true, ["Status"] = true,
    });

    [ObservableProperty] private bool _showNameColumn = ColumnDefaults.Load("Name");
    [ObservableProperty] private bool _showPositionColumn = ColumnDefaults.Load("Position");
    [ObservableProperty] private bool _showEmploymentTypeColumn = ColumnDefaults.Load("EmploymentType");
    [ObservableProperty] private bool _showPayRateColumn = ColumnDefaults.Load("PayRate");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private string? _searchQuery;

    public BatchObservableCollection<EmployeeDisplayItem> Employees { get; } = new();

    /// <summary>Where the last Record of Employment went, or why it could not be made.</summary>
    public string? Status => App.EmployeeModalsViewModel.Status;

    /// <summary>
    /// Holds every employee as a row, unfiltered. The visible Employees collection is rebuilt from
    /// this list on each filter.
    /// </summary>
    private readonly List<EmployeeDisplayItem> _allEmployees = [];

    public EmployeesPageViewModel()
    {
        LoadEmployees();
        // The undo refresh is given a filter on the Employees key and LoadEmployees as the reload
        // to run.
        EnableDeferredUndoRefresh(p => p == "Employees", LoadEmployees);
        // The modals view model lives on App and outlives this page, which is why Cleanup removes
        // this handler again.
        App.EmployeeModalsViewModel.EmployeesChanged += OnEmployeesChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.EmployeeModalsViewModel.EmployeesChanged -= OnEmployeesChanged;
    }

    private void OnEmployeesChanged(object? sender, EventArgs e)
    {
        LoadEmployees();
        // Status only passes through the modals' value, so it needs an explicit notification after
        // a Record of Employment is written.
        OnPropertyChanged(nameof(Status));
    }

    private void LoadEmployees()
    {
        // The currency is read once per load, so rows keep their format until the next reload.
        var currency = CurrencyService.CurrentCurrencyCode;
        _allEmployees.Clear();
        foreach (var e in App.CompanyManager.CompanyData?.Employees ?? [])
        {
            // An hourly rate displays as the formatted amount followed by /h, and a salary gets
            // /yr.
            _allEmployees.Add(new EmployeeDisplayItem
            {
                Id = e.Id, Name = e.Name, Position = e.Position, EmploymentType = e.PayType.ToString(), Status = e.Status.ToString(),
                PayRateValue = e.PayRate,
                PayRate = CurrencyInfo.FormatAmount(e.PayRate, currency) + (e.PayType == PayType.Hourly ? "/h" : "/yr")
            });
        }
        FilterEmployees();
    }

    private void FilterEmployees()
    {
        // Works on a copy, so searching and sorting never reorder the cached list.
        var results = _allEmployees.ToList();
        // Search matches name, position or id. Each sortable column maps to a key, with PayRate
        // sorting by number rather than by text, and the name selector is passed as the last
        // argument.
        results = SearchAndSort(results, SearchQuery, e => new[] { e.Name, e.Position, e.Id }, SortColumn, SortDirection, new Dictionary<string, Func<EmployeeDisplayItem, object?>>
            {
                ["Name"] = e => e.Name,
                ["Position"] = e => e.Position,
                ["EmploymentType"] = e => e.EmploymentType,
                ["PayRate"] = e => e.PayRateValue,
                ["Status"] = e => e.Status,
            }, e => e.Name);
        Employees.ReplaceAll(Paginate(results, "employee"));
    }

    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        // A new search returns to page 1, since the old page may lie beyond the shorter result
        // list.
        CurrentPage = 1;
        FilterEmployees();
    });

    [RelayCommand]
    private void OpenAddModal() => App.EmployeeModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void OpenEditModal(EmployeeDisplayItem? item)
    {
        // A null parameter is ignored; only the row's id is passed on to the modals.
        if (item != null)
            App.EmployeeModalsViewModel.OpenEditModal(item.Id);
    }

    [RelayCommand]
    private void ToggleStatus(EmployeeDisplayItem? item)
    {
        if (item != null)
            App.EmployeeModalsViewModel.ToggleStatus(item.Id);
    }

    [RelayCommand]
    private void OpenRecordOfEmployment(EmployeeDisplayItem? item)
    {
        if (item != null)
            App.EmployeeModalsViewModel.WriteRecordOfEmployment(item.Id);
    }

    [RelayCommand]
    private void RunPayroll() => App.PayRunModalsViewModel.Open();

    [RelayCommand]
    private void OpenYearEnd() => App.YearEndModalViewModel.Open();
}
