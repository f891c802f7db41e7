/*
 * Builds, in code, one line-item row for a purchase-order editor: a bordered five-column grid
 * holding a product search dropdown, quantity and unit-price inputs, a line total and a delete
 * button. Plain bindings resolve against the row's own DataContext, the line item. Shared data and
 * commands come through AncestorBinding from the nearest ItemsControl's DataContext. User-facing
 * text goes through SetLocalized, which takes a LocExtension result whether it is a binding or a
 * plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;

namespace ZentaVia.Modals;

public partial class PurchaseOrdersModals : UserControl
{
    /// <summary>
    /// The caller owns the returned border and must give it a line item as DataContext before the
    /// relative bindings resolve.
    /// </summary>
    private static Control BuildLineItemRow(IServiceProvider serviceProvider)
    {
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // A resource observable, rather than a one-off lookup, keeps the divider brush in step
        // when the resource changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,80,90,100,40")
        };
        border.Child = grid;

        // Product Dropdown
        var productDropdown = new SearchableDropdown
        {
            Margin = new Thickness(0, 0, 8, 0),
            DisplayMemberPath = "Name",
            SearchMemberPath = "Id",
            ShowAddNew = true
        };
        productDropdown.Classes.Add("compact");
        Grid.SetColumn(productDropdown, 0);
        // The product list and create command live on the list's owner, not on the line item, so
        // they need the ancestor lookup.
        productDropdown.Bind(SearchableDropdown.ItemsSourceProperty, AncestorBinding("Products"));
        productDropdown.Bind(SearchableDropdown.SelectedItemProperty, new Binding("SelectedProduct", BindingMode.TwoWay));
        SetLocalized(productDropdown, SearchableDropdown.PlaceholderProperty, "Search for a product...", serviceProvider);
        SetLocalized(productDropdown, SearchableDropdown.AddNewTextProperty, "Create new product", serviceProvider);
        productDropdown.Bind(SearchableDropdown.AddNewCommandProperty, AncestorBinding("CreateProductCommand"));
        // An empty Binding passes the row's own DataContext, so the command receives the line item
        // it was invoked from.
        productDropdown.Bind(SearchableDropdown.AddNewCommandParameterProperty, new Binding());
        SetLocalized(productDropdown, SearchableDropdown.EmptyMessageProperty, "No products found", serviceProvider);
        SetLocalized(productDropdown, SearchableDropdown.EmptyCreateLinkTextProperty, "Create one", serviceProvider);
        productDropdown.Bind(SearchableDropdown.EmptyCreateCommandProperty, AncestorBinding("CreateProductCommand"));
        productDropdown.Bind(SearchableDropdown.EmptyCreateCommandParameterProperty, new Binding());
        productDropdown.Bind(SearchableDropdown.HasErrorProperty, new Binding("HasProductError"));
        SetLocalized(productDropdown, SearchableDropdown.ErrorMessageProperty, "Please select a product.", serviceProvider);
        grid.Children.Add(productDropdown);

        // Quantity
        var quantityBox = new TextBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
            MaxLength = 7
        };
        Grid.SetColumn(quantityBox, 1);
        quantityBox.Bind(TextBox.TextProperty, new Binding("Quantity", BindingMode.TwoWay));
        quantityBox.Classes.Add("form-input-compact");
        grid.Children.Add(quantityBox);

        // Unit Price
        var unitPriceBox = new TextBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
            MaxLength = 13
        };
        Grid.SetColumn(unitPriceBox, 2);
        unitPriceBox.Bind(TextBox.TextProperty, new Binding("UnitPrice", BindingMode.TwoWay));
        unitPriceBox.Classes.Add("form-input-compact");
        grid.Children.Add(unitPriceBox);

        // Line Total
        var lineTotalText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(lineTotalText, 3);
        // The total is read one-way from the line item, and the row never computes it.
        lineTotalText.Bind(TextBlock.TextProperty, new Binding("LineTotal"));
        lineTotalText.Bind(TextBlock.ForegroundProperty, lineTotalText.GetResourceObservable("TextPrimaryBrush"));
        grid.Children.Add(lineTotalText);

        // Delete Button
        var deleteButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new PathIcon
            {
                Data = Geometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"),
                Width = 14,
                Height = 14
            }
        };
        Grid.SetColumn(deleteButton, 4);
        deleteButton.Classes.Add("icon-button");
        deleteButton.Classes.Add("danger");
        var visibilityBinding = AncestorBinding("LineItems.Count");
        // Visibility is derived from the parent list's item count via
        // IntConverters.IsGreaterThanOne, so it updates as items are added or removed.
        visibilityBinding.Converter = IntConverters.IsGreaterThanOne;
        deleteButton.Bind(Visual.IsVisibleProperty, visibilityBinding);
        deleteButton.Bind(Button.CommandProperty, AncestorBinding("RemoveLineItemCommand"));
        // As with the dropdown commands, the removal command receives this row's line item as its
        // parameter.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        SetLocalized(deleteButton, ToolTip.TipProperty, "Remove item", serviceProvider);
        grid.Children.Add(deleteButton);

        return border;
    }

    private static Binding AncestorBinding(string path)
    {
        // The path is prefixed with DataContext because the relative source is the ItemsControl
        // control itself, not its data.
        return new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // A LocExtension result may be a binding or a plain value, so the target receives either a
        // bound or a fixed property.
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
