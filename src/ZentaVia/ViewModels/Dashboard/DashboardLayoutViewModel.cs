using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Dashboard;

namespace ZentaVia.ViewModels.Dashboard;

/// <summary>A widget placed on the dashboard, with what it shows for the current date range.</summary>
public partial class DashboardWidgetViewModel(WidgetDefinition definition, int size) : ObservableObject
{
    public WidgetDefinition Definition { get; } = definition;

    [ObservableProperty]
    private int _size = size;

    [ObservableProperty]
    private WidgetContent _content = new();
}

public class DashboardRowViewModel
{
    /// <summary>A row is four columns wide; each widget spans one to four of them.</summary>
    public const int Columns = 4;

    public ObservableCollection<DashboardWidgetViewModel> Widgets { get; } = [];

    /// <summary>
    /// Sizes 2 and 1 leave 1 free column.
    /// </summary>
    public int FreeColumns => Columns - Widgets.Sum(w => w.Size);
}

/// <summary>
/// The dashboard's rows of widgets: edit mode with add row, add widget (through the catalog), resize, remove, reset
/// to default; save keeps the layout in the company data (not for the sample company), cancel returns to the last saved one.
/// </summary>
public partial class DashboardLayoutViewModel : ObservableObject
{
    private readonly DashboardPageViewModel _page;

    public DashboardLayoutViewModel(DashboardPageViewModel page) => _page = page;

    public ObservableCollection<DashboardRowViewModel> Rows { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyMessageVisible), nameof(IsEmptyEditMessageVisible))]
    private bool _isEditMode;

    /// <summary>
    /// In edit mode empty rows count, so they stay visible to be filled; otherwise only rows with
    /// widgets count.
    /// </summary>
    public bool HasRows => Rows.Any(r => r.Widgets.Count > 0) || IsEditMode && Rows.Count > 0;

    public bool IsEmptyMessageVisible => !IsEditMode && !Rows.Any(r => r.Widgets.Count > 0);

    public bool IsEmptyEditMessageVisible => IsEditMode && !Rows.Any(r => r.Widgets.Count > 0);

    /// <summary>Raised when rows or widgets were added, removed or resized, so the view redraws them.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>Shows the saved layout (or the default one) of the open company.</summary>
    public void Load()
    {
        var saved = App.CompanyManager.CompanyData?.DashboardLayout;
        // No saved layout, or no open company, gives the default layout.
        Show(saved?.Select(r => r.Widgets.Select(w => (w.Type, w.Size)).ToList()).ToList() ?? DashboardWidgets.DefaultLayout);
    }

    private void Show(List<List<(string Id, int Size)>> rows)
    {
        Rows.Clear();
        foreach (var row in rows)
        {
            var rowVm = new DashboardRowViewModel();
            // Unknown widget ids are skipped and sizes clamped to 1..4, so a saved size of 6
            // becomes 4.
            foreach (var (id, size) in row)
                if (DashboardWidgets.Find(id) is { } definition)
                    rowVm.Widgets.Add(new DashboardWidgetViewModel(definition, Math.Clamp(size, 1, DashboardRowViewModel.Columns)));
            Rows.Add(rowVm);
        }
        Changed();
    }

    public void Changed()
    {
        // Refresh recomputes every widget's content, including widgets just added.
        _page.Refresh();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(IsEmptyMessageVisible));
        OnPropertyChanged(nameof(IsEmptyEditMessageVisible));
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<DashboardWidgetViewModel> Widgets => Rows.SelectMany(r => r.Widgets);

    [RelayCommand]
    private void EnterEditMode()
    {
        IsEditMode = true;
        Changed();
    }

    [RelayCommand]
    private void CancelEditMode()
    {
        IsEditMode = false;
        // Reloading from the company data drops any unsaved edits.
        Load();
    }

    [RelayCommand]
    private void SaveEditMode()
    {
        IsEditMode = false;
        var data = App.CompanyManager.CompanyData;
        if (data != null && !data.IsSampleCompany)
        {
            // Empty rows are not saved.
            data.DashboardLayout = Rows.Where(r => r.Widgets.Count > 0).Select(r => new DashboardRowData
            {
                Widgets = r.Widgets.Select(w => new DashboardWidgetData { Type = w.Definition.Id, Size = w.Size }).ToList()
            }).ToList();
            data.MarkAsModified();
        }
        else
            Changed();
    }

    [RelayCommand]
    private void ResetLayout() => Show(DashboardWidgets.DefaultLayout);

    [RelayCommand]
    private void AddRow()
    {
        Rows.Add(new DashboardRowViewModel());
        Changed();
    }

    /// <summary>Opens the catalog to add a widget to the given row (the last row, or a new one when that is full, when none is given).</summary>
    [RelayCommand]
    private void OpenWidgetCatalog(DashboardRowViewModel? row)
    {
        // With no row given the catalog targets the last row, and a new row is added first when
        // there is none or the last is full.
        if (row == null && (Rows.Count == 0 || Rows[^1].FreeColumns == 0))
            AddRow();
        App.WidgetCatalogViewModel.Open(this, row ?? Rows[^1]);
    }

    public void AddWidget(DashboardRowViewModel row, WidgetDefinition definition)
    {
        // The size is capped by the free columns: a default of 3 in a row with 2 free gives 2.
        row.Widgets.Add(new DashboardWidgetViewModel(definition, Math.Min(definition.DefaultSize, row.FreeColumns)));
        Changed();
    }

    [RelayCommand]
    private void RemoveWidget(DashboardWidgetViewModel widget)
    {
        // The widget is removed from whichever row holds it.
        foreach (var row in Rows)
            row.Widgets.Remove(widget);
        Changed();
    }

    [RelayCommand]
    private void RemoveRow(DashboardRowViewModel row)
    {
        Rows.Remove(row);
        Changed();
    }

    /// <summary>
    /// The widget must be in some row, or First throws.
    /// </summary>
    public DashboardRowViewModel RowOf(DashboardWidgetViewModel widget) => Rows.First(r => r.Widgets.Contains(widget));

    /// <summary>Whether the widget can take the given size in its row.</summary>
    public bool Fits(DashboardWidgetViewModel widget, int size) => RowOf(widget).FreeColumns + widget.Size >= size;

    public void Resize(DashboardWidgetViewModel widget, int size)
    {
        if (!Fits(widget, size))
            return;
        widget.Size = size;
        Changed();
    }
}
