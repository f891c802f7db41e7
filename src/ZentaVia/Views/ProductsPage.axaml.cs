/*
 * Builds each product row of the Rows list in code rather than XAML. Each row's cells read product
 * data from the row's own ProductViewModel. Column widths, column visibility, checkbox visibility
 * and the edit and delete commands come from the DataContext of the list that hosts the rows,
 * found through TableBinding. Every row therefore follows the same table-level layout settings.
 * Clicking a checkbox writes the selection back to the item, and the action tooltips are resolved
 * through LocExtension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using DravonexTableCell = ZentaVia.Controls.DravonexTable.DravonexTableCell;

namespace ZentaVia.Views;

public partial class ProductsPage : UserControl
{
    public ProductsPage()
    {
        InitializeComponent();
        // The template ignores both factory arguments and builds a fresh row for every item.
        // Avalonia sets that item as the row's DataContext, which is why the plain bindings such
        // as "Name" resolve against a ProductViewModel. No service provider is available here, so
        // null is passed down to SetLocalizedTip.
        Rows.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ProductViewModel>((_, _) => BuildProductRow(null!));
    }

    private void OnRowCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.DataContext is not ProductViewModel item)
            return;

        // IsChecked is a nullable bool, so an indeterminate (null) state is stored as not
        // selected.
        item.IsSelected = cb.IsChecked == true;
    }

    private Control BuildProductRow(IServiceProvider serviceProvider)
    {
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));
        // Adds the "highlighted-row" style class while the item's IsHighlighted is true and
        // removes it otherwise.
        row.BindClass("highlighted-row", new Binding("IsHighlighted"), null!);

        var columns = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = columns;

        // Selection column
        var selectionPanel = new Panel();
        // The selection column is a plain Panel rather than a DravonexTableCell. Its width comes
        // from the shared ColumnWidths object, and it is hidden through IsVisible rather than a
        // column-visibility property.
        selectionPanel.Bind(Layoutable.WidthProperty, TableBinding("ColumnWidths.SelectionColumnWidth"));
        selectionPanel.Bind(Visual.IsVisibleProperty, TableBinding("SelectionState.ShowCheckboxes"));
        columns.Children.Add(selectionPanel);

        var checkBox = new CheckBox();
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        // Listening for both Direct and Bubble routing catches the Click however it is raised on
        // the checkbox.
        checkBox.AddHandler(Button.ClickEvent, OnRowCheckBoxClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        checkBox.HorizontalAlignment = HorizontalAlignment.Left;
        checkBox.VerticalAlignment = VerticalAlignment.Center;
        selectionPanel.Children.Add(checkBox);

        // Name column
        var nameCell = new DravonexTableCell();
        nameCell.Bind(DravonexTableCell.ColumnWidthProperty, TableBinding("ColumnWidths.NameColumnWidth"));
        nameCell.Bind(DravonexTableCell.IsColumnVisibleProperty, TableBinding("ShowNameColumn"));
        columns.Children.Add(nameCell);

        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nameCell.CellContent = namePanel;

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        namePanel.Children.Add(nameText);

        var detailText = new TextBlock { FontSize = 12 };
        detailText.Bind(TextBlock.TextProperty, new Binding("Sku"));
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("TextTertiaryBrush"));
        namePanel.Children.Add(detailText);

        // Type column
        var typeCell = new DravonexTableCell();
        typeCell.Bind(DravonexTableCell.ColumnWidthProperty, TableBinding("ColumnWidths.TypeColumnWidth"));
        typeCell.Bind(DravonexTableCell.IsColumnVisibleProperty, TableBinding("ShowTypeColumn"));
        columns.Children.Add(typeCell);

        var typeBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(4)
        };
        // The badge background and the text foreground (below) are both chosen from ItemType by
        // StatusConverters, so the two colours stay paired per type.
        typeBadge.Bind(Border.BackgroundProperty, new Binding("ItemType") { Converter = StatusConverters.ItemTypeBadgeBackground });
        typeCell.CellContent = typeBadge;

        var typeText = new TextBlock();
        // The resource lookup runs on the page, so it returns null if no "TranslateConverter"
        // resource is reachable. The raw ItemType value is then shown untranslated.
        typeText.Bind(TextBlock.TextProperty, new Binding("ItemType") { Converter = this.FindResource("TranslateConverter") as IValueConverter });
        typeText.FontSize = 12;
        typeText.FontWeight = FontWeight.Medium;
        typeText.Bind(TextBlock.ForegroundProperty, new Binding("ItemType") { Converter = StatusConverters.ItemTypeBadgeForeground });
        typeBadge.Child = typeText;

        // Category column
        var categoryCell = new DravonexTableCell();
        // "-" is shown both when CategoryName is null and when the binding cannot resolve. The
        // supplier cell below has no such fallback.
        categoryCell.Bind(DravonexTableCell.TextProperty, new Binding("CategoryName") { TargetNullValue = "-", FallbackValue = "-" });
        categoryCell.Bind(DravonexTableCell.ColumnWidthProperty, TableBinding("ColumnWidths.CategoryColumnWidth"));
        categoryCell.Bind(DravonexTableCell.IsColumnVisibleProperty, TableBinding("ShowCategoryColumn"));
        columns.Children.Add(categoryCell);

        // Supplier column
        var supplierCell = new DravonexTableCell();
        supplierCell.Bind(DravonexTableCell.TextProperty, new Binding("SupplierName"));
        supplierCell.Bind(DravonexTableCell.ColumnWidthProperty, TableBinding("ColumnWidths.SupplierColumnWidth"));
        supplierCell.Bind(DravonexTableCell.IsColumnVisibleProperty, TableBinding("ShowSupplierColumn"));
        columns.Children.Add(supplierCell);

        // Actions column
        var actionsCell = new DravonexTableCell();
        actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, TableBinding("ColumnWidths.ActionsColumnWidth"));
        // The actions cell has no visibility binding, so it is always shown. It is the last column
        // and draws no separator.
        actionsCell.ShowSeparator = false;
        columns.Children.Add(actionsCell);

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        actionsCell.CellContent = actionsPanel;

        var editButton = new Button();
        editButton.Classes.Add("icon-button");
        SetLocalizedTip(editButton, "Edit", serviceProvider);
        // The command lives on the page-level view model, not on the product.
        editButton.Bind(Button.CommandProperty, TableBinding("OpenEditModalCommand"));
        // An empty Binding passes the row's DataContext, so the command receives the
        // ProductViewModel of the clicked row.
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        editButton.Content = new PathIcon
        {
            Data = Geometry.Parse("M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"),
            Width = 16,
            Height = 16
        };
        actionsPanel.Children.Add(editButton);

        var deleteButton = new Button();
        deleteButton.Classes.Add("icon-button");
        deleteButton.Classes.Add("danger");
        SetLocalizedTip(deleteButton, "Delete", serviceProvider);
        deleteButton.Bind(Button.CommandProperty, TableBinding("OpenDeleteConfirmCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        deleteButton.Content = new PathIcon
        {
            Data = Geometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"),
            Width = 16,
            Height = 16
        };
        actionsPanel.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// Walks up to the nearest ItemsControl ancestor and reads its DataContext, so "ShowNameColumn"
    /// becomes "DataContext.ShowNameColumn" on the list's view model. A row only resolves these
    /// bindings once it is attached under an ItemsControl.
    /// </summary>
    private static Binding TableBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };
    }

    private static void SetLocalizedTip(Control control, string key, IServiceProvider serviceProvider)
    {
        // The localized value may come back either as a binding or as a plain value.
        var tip = new LocExtension(key).ProvideValue(serviceProvider);
        // A binding result is bound so the tip follows its updates; any other result is set once
        // as a fixed tip.
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
