/*
 * Builds the Customers table from the company's customers. LoadCustomers turns each customer into
 * a CustomerDisplayItem carrying its latest revenue date. FilterCustomers then searches, sorts and
 * pages that cached list into Customers. The cache is rebuilt when the page is made, after each
 * CustomersChanged from the shared CustomerModalsViewModel, and through EnableDeferredUndoRefresh
 * for the "Customers" page name. Searching, sorting and paging only filter the cache again. Row
 * commands hand the row's Id to the modals object, which does the edit, history or delete.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Helpers;
using ZentaVia.Utilities;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Customers table.</summary>
public class CustomerDisplayItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Address { get; init; } = "";
    public DateTime? LastTransaction { get; init; }
    /// <summary>
    /// Shows "—" when no revenue names the customer.
    /// </summary>
    public string LastTransactionDate => LastTransaction is { } date ? DateFormatService.Format(date) : "—";
    public string Status { get; init; } = "";
    /// <summary>
    /// LoadCustomers sets neither the highlight nor ProfileImage, so the rows it builds have no
    /// highlight or picture and show Initials.
    /// </summary>
    public bool IsHighlighted { get; init; }
    public bool HasProfileImage => ProfileImage != null;
    public IImage? ProfileImage { get; init; }

    /// <summary>
    /// Takes the first letter of the first two words: "ana de souza" gives "AD". RemoveEmptyEntries
    /// keeps w[0] valid for double spaces, and an empty name gives "".
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
}

/// <summary>
/// The Customers page: the customer table with search, sort, paging and column choice. The add/edit, history and
/// delete modals are owned by <see cref="CustomerModalsViewModel"/>; this page reloads on its changes.
/// </summary>
public partial class CustomersPageViewModel : SortablePageViewModelBase
{
    public CustomersTableColumnWidths ColumnWidths => App.CustomersColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterCustomers();

    /// <summary>
    /// All five columns are shown by default. The keys match the sort keys in FilterCustomers.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Customers", new Dictionary<string, bool>
    {
        ["Customer"] = true,
        ["Phone"] = true,
        ["Address"] = true,
        ["LastTransaction"] = true,
        ["Status"] = true,
    });

    /// <summary>
    /// Each flag is read once, at construction, from the saved column choice or the default above.
    /// </summary>
    [ObservableProperty] private bool _showCustomerColumn = ColumnDefaults.Load("Customer");
    [ObservableProperty] private bool _showPhoneColumn = ColumnDefaults.Load("Phone");
    [ObservableProperty] private bool _showAddressColumn = ColumnDefaults.Load("Address");
    [ObservableProperty] private bool _showLastTransactionColumn = ColumnDefaults.Load("LastTransaction");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private string? _searchQuery;

    public BatchObservableCollection<CustomerDisplayItem> Customers { get; } = new();

    /// <summary>
    /// Every customer as a row. Customers holds only the current page of the filtered, sorted
    /// result.
    /// </summary>
    private readonly List<CustomerDisplayItem> _allCustomers = [];

    public CustomersPageViewModel()
    {
        LoadCustomers();
        EnableDeferredUndoRefresh(p => p == "Customers", LoadCustomers);
        // The modals object is app-wide, so Cleanup removes this handler.
        App.CustomerModalsViewModel.CustomersChanged += OnCustomersChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.CustomerModalsViewModel.CustomersChanged -= OnCustomersChanged;
    }

    private void OnCustomersChanged(object? sender, EventArgs e) => LoadCustomers();

    private void LoadCustomers()
    {
        _allCustomers.Clear();
        foreach (var customer in App.CompanyManager.CompanyData?.Customers ?? [])
        {
            // The cast to DateTime? makes Max return null for a customer with no revenue instead
            // of throwing on an empty sequence.
            _allCustomers.Add(new CustomerDisplayItem
            {
                Id = customer.Id, Name = customer.Name, Email = customer.Email, Phone = customer.Phone, Address = customer.Address,
                Status = customer.Status, LastTransaction = CustomerModalsViewModel.History(customer).Select(h => (DateTime?)h.Date).Max()
            });
        }
        FilterCustomers();
    }

    private void FilterCustomers()
    {
        // A copy is passed on, so _allCustomers keeps its loaded order.
        var results = _allCustomers.ToList();
        // The search also matches the Id, which has no column. LastTransaction sorts by its
        // nullable date value, not by the "—" text.
        results = SearchAndSort(results, SearchQuery, c => new[] { c.Name, c.Email, c.Phone, c.Address, c.Id }, SortColumn, SortDirection, new Dictionary<string, Func<CustomerDisplayItem, object?>>
            {
                ["Customer"] = c => c.Name,
                ["Phone"] = c => c.Phone,
                ["Address"] = c => c.Address,
                ["LastTransaction"] = c => c.LastTransaction,
                ["Status"] = c => c.Status,
            }, c => c.Name);
        Customers.ReplaceAll(Paginate(results, "customer"));
    }

    /// <summary>
    /// The search is debounced, and it goes back to page 1 so that fewer results cannot leave the
    /// page past the end.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterCustomers();
    });

    [RelayCommand]
    private void OpenAddModal() => App.CustomerModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void ViewHistory(CustomerDisplayItem? item)
    {
        if (item != null)
            App.CustomerModalsViewModel.OpenHistoryModal(item.Id);
    }

    [RelayCommand]
    private void EditCustomer(CustomerDisplayItem? item)
    {
        if (item != null)
            App.CustomerModalsViewModel.OpenEditModal(item.Id);
    }

    [RelayCommand]
    private async Task DeleteCustomer(CustomerDisplayItem? item)
    {
        // Awaited so that the command runs until the delete finishes; DeleteAsync logs its own
        // errors.
        if (item != null)
            await App.CustomerModalsViewModel.DeleteAsync(item.Id);
    }
}
