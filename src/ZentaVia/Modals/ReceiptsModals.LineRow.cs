/*
 * Builds the control tree for one receipt line-item row entirely in code: a bordered grid holding
 * a product dropdown with an optional suggestion bar under it, quantity and price inputs, a line
 * total with a warning icon, and a remove button. Bindings draw on two sources. Plain paths read
 * the row's own DataContext, the line item. Paths built by FromItemsHost read the DataContext of
 * the nearest ItemsControl ancestor, which supplies shared lists, the currency symbol and the
 * commands. Theme brushes are bound through resource observables, and visible text goes through
 * LocExtension. Each Build call creates a new tree, so no control is shared between rows.
 */
using ZentaVia.Behaviors;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ZentaVia.Modals;

public partial class ReceiptsModals : UserControl
{
    private static class LineItemRowTemplate
    {
        /// <summary>
        /// Returns the root Border typed as object. The service provider is used only to pass to
        /// LocExtension.ProvideValue inside SetLocalized.
        /// </summary>
        public static object Build(IServiceProvider services)
        {
            var row = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // With a border only on the bottom edge, stacked rows are divided by a single line,
            // and its brush comes from the "BorderBrush" resource.
            BindResource(row, Border.BorderBrushProperty, "BorderBrush");

            // Column widths map to the children placed below: the product area takes the remaining
            // space (star), then quantity 70, price 80, total 100 and remove 40.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,70,80,100,40"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            row.Child = grid;

            // Product selection with the optional suggestion bar below it
            var productPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(productPanel, 0);
            Grid.SetRow(productPanel, 0);
            grid.Children.Add(productPanel);

            // The item list and the add-new command come from the host. SelectedItem is bound
            // two-way on the line item, so picking a product writes it back into that line.
            var dropdown = new SearchableDropdown();
            dropdown.Classes.Add("compact");
            dropdown.Bind(SearchableDropdown.ItemsSourceProperty, FromItemsHost("Items"));
            dropdown.Bind(SearchableDropdown.SelectedItemProperty, new Binding("SelectedItem") { Mode = BindingMode.TwoWay });
            dropdown.DisplayMemberPath = "Name";
            // Names are shown in the list, but searching runs on the Id member, not on the
            // displayed name.
            dropdown.SearchMemberPath = "Id";
            SetLocalized(dropdown, SearchableDropdown.PlaceholderProperty, "Search for a product...", services);
            dropdown.ShowAddNew = true;
            SetLocalized(dropdown, SearchableDropdown.AddNewTextProperty, "Create new product", services);
            dropdown.Bind(SearchableDropdown.AddNewCommandProperty, FromItemsHost("AddNewItemCommand"));
            // A Binding with no path resolves to the DataContext itself, so the add-new command
            // receives the current line item as its parameter.
            dropdown.Bind(SearchableDropdown.AddNewCommandParameterProperty, new Binding());
            SetLocalized(dropdown, SearchableDropdown.EmptyMessageProperty, "No products found", services);
            // The error state and message are read from the line item, not the host, so each row
            // shows its own failure from creating a product.
            dropdown.Bind(SearchableDropdown.HasErrorProperty, new Binding("HasNewItemError"));
            dropdown.Bind(SearchableDropdown.ErrorMessageProperty, new Binding("NewItemErrorMessage"));
            productPanel.Children.Add(dropdown);

            var suggestionBar = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 4, 0, 0)
            };
            suggestionBar.Classes.Add("receipt-unknown-item-subbar");
            // The whole bar, with its label, input and buttons, is shown only while the line
            // item's HasSuggestion is true.
            suggestionBar.Bind(Visual.IsVisibleProperty, new Binding("HasSuggestion"));
            BindResource(suggestionBar, Border.BackgroundProperty, "WarningLightBrush");
            productPanel.Children.Add(suggestionBar);

            // Four columns: the label sized to content, the input stretching over the remaining
            // width, then the Create and dismiss buttons sized to content.
            var suggestionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            suggestionBar.Child = suggestionGrid;

            var suggestedLabel = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(suggestedLabel, 0);
            BindResource(suggestedLabel, TextBlock.ForegroundProperty, "WarningTextBrush");
            // The label is made of two runs, a localized word and a literal colon, so the
            // localized string "Suggested" carries no punctuation.
            var suggestedRun = new Run();
            SetLocalized(suggestedRun, Run.TextProperty, "Suggested", services);
            suggestedLabel.Inlines = new InlineCollection
            {
                suggestedRun,
                new Run { Text = ":" }
            };
            suggestionGrid.Children.Add(suggestedLabel);

            var suggestionInput = new TextBox
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(4, 1, 4, 1),
                MinHeight = 0,
                Height = 26,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetColumn(suggestionInput, 1);
            // Because the binding is two-way, edits to the suggested name are written back to the
            // line item, where the Create command can read them through its parameter.
            suggestionInput.Bind(TextBox.TextProperty, new Binding("SuggestionText") { Mode = BindingMode.TwoWay });
            suggestionInput.Classes.Add("suggestion-input");
            suggestionGrid.Children.Add(suggestionInput);

            var createButton = new Button
            {
                Padding = new Thickness(10, 0, 10, 0),
                Height = 26,
                MinHeight = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 11
            };
            Grid.SetColumn(createButton, 2);
            SetLocalized(createButton, ContentControl.ContentProperty, "Create", services);
            // The command is found on the host view model, and the empty-path parameter binding
            // passes this row's line item to it.
            createButton.Bind(Button.CommandProperty, FromItemsHost("AddFromUnknownToSuggestionCommand"));
            createButton.Bind(Button.CommandParameterProperty, new Binding());
            createButton.Classes.Add("primary-button");
            suggestionGrid.Children.Add(createButton);

            var dismissButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Height = 26,
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(dismissButton, 3);
            dismissButton.Bind(Button.CommandProperty, FromItemsHost("DismissSuggestionCommand"));
            // As with Create, the dismiss command lives on the host and receives the line item, so
            // it can act on the right row.
            dismissButton.Bind(Button.CommandParameterProperty, new Binding());
            var dismissIcon = new PathIcon
            {
                Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"),
                Width = 12,
                Height = 12
            };
            BindResource(dismissIcon, PathIcon.ForegroundProperty, "WarningTextBrush");
            dismissButton.Content = dismissIcon;
            suggestionGrid.Children.Add(dismissButton);

            // Quantity
            var quantityInput = new TextBox
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                MaxLength = 7
            };
            Grid.SetColumn(quantityInput, 1);
            Grid.SetRow(quantityInput, 0);
            // TextBox.Text binds two-way by default in Avalonia, so typed quantities flow back
            // into QuantityText without setting Mode.
            quantityInput.Bind(TextBox.TextProperty, new Binding("QuantityText"));
            quantityInput.Classes.Add("form-input-compact");
            // The behavior limits input to whole numbers, and MaxLength 7 caps the field at seven
            // characters, for example 9999999.
            NumericInputBehavior.SetIsIntegerOnly(quantityInput, true);
            grid.Children.Add(quantityInput);

            // Unit price
            var priceInput = new TextBox
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                MaxLength = 13
            };
            Grid.SetColumn(priceInput, 2);
            Grid.SetRow(priceInput, 0);
            priceInput.Bind(TextBox.TextProperty, new Binding("PriceText"));
            priceInput.Classes.Add("form-input-compact");
            // Decimal-only input with a 13-character cap. A value such as 1234567890.99 fits
            // exactly.
            NumericInputBehavior.SetIsDecimalOnly(priceInput, true);
            grid.Children.Add(priceInput);

            // Line total with a warning icon for doubtful prices
            var totalPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 12, 0)
            };
            Grid.SetColumn(totalPanel, 3);
            Grid.SetRow(totalPanel, 0);
            grid.Children.Add(totalPanel);

            var warningIcon = new PathIcon
            {
                Data = Geometry.Parse("M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z"),
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            BindResource(warningIcon, PathIcon.ForegroundProperty, "WarningDarkBrush");
            // Visibility follows the line item's IsCurrentPriceSuspicious flag, so the total
            // shifts right only when the icon is shown.
            warningIcon.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentPriceSuspicious"));
            SetLocalized(warningIcon, ToolTip.TipProperty, "This value may be inaccurate. Please double-check it.", services);
            totalPanel.Children.Add(warningIcon);

            var totalText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(totalText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // The currency symbol comes from the host and the amount from the line item, joined
            // with no separator. For example, "$" and "12.50" produce "$12.50".
            totalText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}{1}",
                Bindings =
                {
                    FromItemsHost("CurrencySymbol"),
                    new Binding("TotalText")
                }
            });
            totalPanel.Children.Add(totalText);

            // Remove button, shown only while more than one item exists
            var removeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(removeButton, 4);
            Grid.SetRow(removeButton, 0);
            removeButton.Classes.Add("icon-button");
            removeButton.Classes.Add("danger");
            // The path passes through the host's DataContext to its LineItems collection and then
            // to Count. The converter is set on the returned Binding before Bind applies it.
            var removeVisibility = FromItemsHost("LineItems.Count");
            removeVisibility.Converter = IntConverters.IsGreaterThanOne;
            removeButton.Bind(Visual.IsVisibleProperty, removeVisibility);
            removeButton.Bind(Button.CommandProperty, FromItemsHost("RemoveItemCommand"));
            // The empty-path parameter hands this row's line item to the host's remove command.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            SetLocalized(removeButton, ToolTip.TipProperty, "Remove item", services);
            removeButton.Content = new PathIcon
            {
                Data = Geometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"),
                Width = 14,
                Height = 14
            };
            grid.Children.Add(removeButton);

            return row;
        }

        /// <summary>
        /// Prefixes the path with "DataContext." and resolves it against the nearest ItemsControl
        /// ancestor. For example, "Items" becomes that control's DataContext.Items. The ancestor
        /// can be found only once the row is inside the ItemsControl's visual tree, so these
        /// bindings have no value before the row is attached.
        /// </summary>
        private static Binding FromItemsHost(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }

        /// <summary>
        /// GetResourceObservable looks the key up from the target's place in the tree and publishes
        /// a new value whenever the resource changes, so bound brushes follow theme switches
        /// instead of being read once.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        /// <summary>
        /// LocExtension.ProvideValue can return either a binding or a plain value. A binding is
        /// attached so the property keeps tracking it, and any other value is set once as a local
        /// value.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            // The service provider is passed through so the markup extension has the context it
            // expects outside XAML.
            var value = new LocExtension(key).ProvideValue(services);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
