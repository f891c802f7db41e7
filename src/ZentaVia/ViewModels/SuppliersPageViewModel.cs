/*
 * Builds one display row per supplier of the current company, decoding each stored logo, then
 * searches, sorts and pages those rows into Suppliers. The rows are rebuilt in the constructor, on
 * SuppliersChanged from the shared supplier modal view model, and through the refresh given to
 * EnableDeferredUndoRefresh. Add, edit and delete are each handed to that shared modal view model
 * with the row's id.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Helpers;
using ZentaVia.Utilities;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Suppliers table.</summary>
public class SupplierDisplayItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string ContactPerson { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Country { get; init; } = "";
    public string PaymentTerms { get; init; } = "";
    public bool IsHighlighted { get; init; }
    public IImage? LogoSource { get; init; }
    /// <summary>
    /// True only when LoadSuppliers could give the row a decoded logo.
    /// </summary>
    public bool HasLogo => LogoSource != null;

    /// <summary>
    /// Takes the first letter of each of up to two words, in upper case: "acme trade co" gives
    /// "AT". An empty or blank name gives "".
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
}

/// <summary>
/// The Suppliers page: the supplier table with search, sort, paging and column choice. The add/edit modal and the
/// delete are owned by <see cref="SupplierModalsViewModel"/>; this page reloads on its changes.
/// </summary>
public partial class SuppliersPageViewModel : SortablePageViewModelBase
{
    public SuppliersTableColumnWidths ColumnWidths => App.SuppliersColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterSuppliers();

    /// <summary>
    /// All five columns are shown by default.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Suppliers", new Dictionary<string, bool>
    {
        ["Supplier"] = true,
        ["Contact"] = true,
        ["Phone"] = true,
        ["Country"] = true,
        ["Terms"] = true,
    });

    [ObservableProperty] private bool _showSupplierColumn = ColumnDefaults.Load("Supplier");
    [ObservableProperty] private bool _showContactColumn = ColumnDefaults.Load("Contact");
    [ObservableProperty] private bool _showPhoneColumn = ColumnDefaults.Load("Phone");
    [ObservableProperty] private bool _showCountryColumn = ColumnDefaults.Load("Country");
    [ObservableProperty] private bool _showTermsColumn = ColumnDefaults.Load("Terms");
    [ObservableProperty] private string? _searchQuery;

    public BatchObservableCollection<SupplierDisplayItem> Suppliers { get; } = new();

    private readonly List<SupplierDisplayItem> _allSuppliers = [];

    public SuppliersPageViewModel()
    {
        LoadSuppliers();
        // Hands LoadSuppliers to EnableDeferredUndoRefresh, with a filter that accepts only the
        // name "Suppliers".
        EnableDeferredUndoRefresh(p => p == "Suppliers", LoadSuppliers);
        // Cleanup removes this handler again.
        App.SupplierModalsViewModel.SuppliersChanged += OnSuppliersChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.SupplierModalsViewModel.SuppliersChanged -= OnSuppliersChanged;
    }

    private void OnSuppliersChanged(object? sender, EventArgs e) => LoadSuppliers();

    private void LoadSuppliers()
    {
        _allSuppliers.Clear();
        // If there is no company data, the table is empty. Every logo is decoded again on each
        // reload.
        foreach (var s in App.CompanyManager.CompanyData?.Suppliers ?? [])
        {
            _allSuppliers.Add(new SupplierDisplayItem
            {
                Id = s.Id, Name = s.Name, Email = s.Email, ContactPerson = s.ContactPerson, Phone = s.Phone, Country = s.Country,
                PaymentTerms = s.PaymentTerms, LogoSource = SupplierModalsViewModel.LogoImage(s.Logo)
            });
        }
        FilterSuppliers();
    }

    private void FilterSuppliers()
    {
        // Works on a new list built from _allSuppliers rather than on _allSuppliers itself.
        var results = _allSuppliers.ToList();
        // Search also matches e-mail and id, even though neither has its own sort column. Name is
        // the fallback sort key.
        results = SearchAndSort(results, SearchQuery, s => new[] { s.Name, s.Email, s.ContactPerson, s.Phone, s.Country, s.Id }, SortColumn, SortDirection, new Dictionary<string, Func<SupplierDisplayItem, object?>>
            {
                ["Supplier"] = s => s.Name,
                ["Contact"] = s => s.ContactPerson,
                ["Phone"] = s => s.Phone,
                ["Country"] = s => s.Country,
                ["Terms"] = s => s.PaymentTerms,
            }, s => s.Name);
        // The paged result replaces the whole visible collection.
        Suppliers.ReplaceAll(Paginate(results, "supplier"));
    }

    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        // The page goes back to 1, so that a narrower search does not leave the table on a page
        // past its end.
        CurrentPage = 1;
        FilterSuppliers();
    });

    [RelayCommand]
    private void OpenAddModal() => App.SupplierModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void EditSupplier(SupplierDisplayItem? item)
    {
        // A null item does nothing.
        if (item != null)
            App.SupplierModalsViewModel.OpenEditModal(item.Id);
    }

    [RelayCommand]
    private async Task DeleteSupplier(SupplierDisplayItem? item)
    {
        // The delete, with its confirmation, is awaited on the modal view model. That view model
        // logs its own errors.
        if (item != null)
            await App.SupplierModalsViewModel.DeleteAsync(item.Id);
    }
}
