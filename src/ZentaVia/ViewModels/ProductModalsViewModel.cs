/*
 * Holds the state of one product form, filled blank for an add or from a stored product for an
 * edit, and writes it back on Save. Fill copies a product into the bound fields and resets
 * validation. Save builds a new Product from the fields, then either copies it into the edited
 * product or adds it under a new id, recording either one as an undoable change. _editing tells
 * Save which of the two it is doing, while DeleteAsync works apart from the form and needs only an
 * id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The product add/edit form and product delete, shared by the pages that list products.
/// Every change is undoable and raises <see cref="ProductsChanged"/>.
/// </summary>
public partial class ProductModalsViewModel : ViewModelBase
{
    public IReadOnlyList<string> ItemTypes { get; } = ["Product", "Service"];

    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError))] private string _name = "";
    [ObservableProperty] private string _sku = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStocked))] private string _itemType = "Product";
    [ObservableProperty] private string? _categoryName;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private decimal? _unitPrice;
    [ObservableProperty] private decimal? _costPrice;
    [ObservableProperty] private decimal? _reorderPoint;
    [ObservableProperty] private decimal? _overstockLevel;
    [ObservableProperty] private string? _locationName;
    [ObservableProperty] private decimal? _openingStock;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private bool _showValidation;

    /// <summary>
    /// The stored product being edited, or null for an add; set by the two Open methods and read by
    /// Save.
    /// </summary>
    private Product? _editing;

    public event EventHandler? ProductsChanged;

    public string ModalTitle => IsEditing ? "Edit Product".Translate() : "Add Product".Translate();

    /// <summary>
    /// Null until Save sets ShowValidation, so a freshly opened form shows no error; Fill sets it
    /// back to false.
    /// </summary>
    public string? NameError => ShowValidation && string.IsNullOrWhiteSpace(Name) ? "Enter the product's name.".Translate() : null;

    public bool IsStocked => ItemType != "Service";

    /// <summary>
    /// These three lists are computed from the company data on each read, so Fill raises them by
    /// hand for the form's pickers.
    /// </summary>
    public IReadOnlyList<Supplier> Suppliers => Data?.Suppliers ?? [];

    public IReadOnlyList<string> CategoryNames => Data?.Categories.Select(c => c.Name).ToList() ?? [];

    public IReadOnlyList<string> LocationNames => Data?.Locations.Select(l => l.Name).ToList() ?? [];

    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(ModalTitle));

    partial void OnShowValidationChanged(bool value) => OnPropertyChanged(nameof(NameError));

    public void OpenAddModal()
    {
        _editing = null;
        Fill(new Product());
        IsEditing = false;
        IsModalOpen = true;
    }

    public void OpenEditModal(string id)
    {
        // An unknown id leaves _editing null and the form closed.
        _editing = Data?.Products.FirstOrDefault(p => p.Id == id);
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
        // Save is refused while the name is blank; ShowValidation, set just above, makes NameError
        // appear.
        if (Data is not { } data || NameError != null)
            return;
        var values = new Product
        {
            Name = Name.Trim(), Sku = Sku.Trim(), ItemType = ItemType, Description = Description.Trim(),
            CategoryId = StockLevels.CategoryNamed(data, CategoryName)?.Id, SupplierId = Supplier?.Id,
            UnitPrice = UnitPrice ?? 0, CostPrice = CostPrice ?? 0, ReorderPoint = ReorderPoint ?? 0, OverstockLevel = OverstockLevel ?? 0,
        };
        // Only stocked items get a stock list: the chosen location's entry goes first, with
        // OpeningStock as its quantity and its reserved amount kept, and other locations' entries
        // are copied. It goes first because Fill reads the first entry when the form is opened
        // again.
        if (values.IsStocked)
        {
            var location = StockLevels.LocationNamed(data, LocationName);
            values.Stock = (_editing?.Stock ?? []).Where(s => s.LocationId != location.Id).Select(s => s with { })
                .Prepend(new ProductStock { LocationId = location.Id, Quantity = OpeningStock ?? 0, Reserved = StockLevels.Reserved(_editing ?? values, location.Id) })
                .ToList();
        }
        if (_editing is { } product)
        {
            // The edit changes the stored product in place; before is a clone of it, so undo
            // copies the old values back and redo copies the new ones.
            var before = product.Clone();
            values.Id = product.Id;
            Copy(values, product);
            RecordChange($"Edit product '{product.Name}'", () => Copy(before, product), () => Copy(values, product), Changed);
        }
        else
        {
            // A new product takes the next id from IdGenerator over the company data.
            values.Id = new IdGenerator(data).NextProductId();
            AddRecord(data.Products, values, $"Add product '{values.Name}'", Changed);
        }
        IsModalOpen = false;
    }

    public async Task DeleteAsync(string id)
    {
        try
        {
            // Returns without asking when there is no company or the id is unknown;
            // DeleteRecordAsync gets the confirm dialog's title and message and the undo
            // description.
            if (Data is not { } data || data.Products.FirstOrDefault(p => p.Id == id) is not { } product)
                return;
            await DeleteRecordAsync(data.Products, product, "Delete Product".Translate(),
                "Are you sure you want to delete this product?\n\n{0}".TranslateFormat(product.Name), $"Delete product '{product.Name}'", Changed);
        }
        catch (Exception ex)
        {
            // Errors are logged under the UI category instead of reaching the page's command.
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "Product.Delete");
        }
    }

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private void Fill(Product product)
    {
        ShowValidation = false;
        (Name, Sku, ItemType, Description) = (product.Name, product.Sku, product.ItemType, product.Description);
        CategoryName = Data?.Categories.FirstOrDefault(c => c.Id == product.CategoryId)?.Name;
        Supplier = Data?.Suppliers.FirstOrDefault(s => s.Id == product.SupplierId);
        (UnitPrice, CostPrice, ReorderPoint, OverstockLevel) = (product.UnitPrice, product.CostPrice, product.ReorderPoint, product.OverstockLevel);
        var stock = product.Stock.FirstOrDefault();
        // The location shown is that of the first stock entry, else the company's first location,
        // so a new product starts at the first location with 0.
        LocationName = Data?.Locations.FirstOrDefault(l => l.Id == stock?.LocationId)?.Name ?? Data?.Locations.FirstOrDefault()?.Name;
        OpeningStock = stock?.Quantity ?? 0;
        OnPropertyChanged(nameof(Suppliers));
        OnPropertyChanged(nameof(CategoryNames));
        OnPropertyChanged(nameof(LocationNames));
    }

    /// <summary>
    /// Stock is copied into a new list, so the target does not end up holding the same list object
    /// as the source.
    /// </summary>
    private static void Copy(Product from, Product to)
    {
        (to.Name, to.Sku, to.ItemType, to.Description, to.CategoryId, to.SupplierId) = (from.Name, from.Sku, from.ItemType, from.Description, from.CategoryId, from.SupplierId);
        (to.UnitPrice, to.CostPrice, to.ReorderPoint, to.OverstockLevel, to.Stock) = (from.UnitPrice, from.CostPrice, from.ReorderPoint, from.OverstockLevel, from.Stock.ToList());
    }

    private void Changed() => ProductsChanged?.Invoke(this, EventArgs.Empty);
}
