/*
 * Builds, in code, the visual tree for one row of a receipt's line-item list and returns a Border
 * that holds a five-column grid. Values that belong to the row, such as the selected product,
 * quantity, unit price and total, bind against the row's own DataContext. Option lists, commands
 * and the currency symbol come from the DataContext of the nearest enclosing ItemsControl, reached
 * through ViewModelBinding. Theme brushes are attached as live resource observables by
 * BindResource. User-visible strings pass through SetLocalized, which applies either a binding or
 * a plain value depending on what the localization extension returns. The serviceProvider given to
 * BuildLineItemRow is used only for that localization step.
 */
using System;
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

namespace ZentaVia.Modals;

public partial class ReceiptsModals : UserControl
{
    private static partial class ItemTemplates
    {
        /// <summary>
        /// Builds one receipt line-item row: product picker with an optional suggested-product
        /// strip, quantity, unit price, total with an accuracy warning, and a remove button.
        /// </summary>
        public static object BuildLineItemRow(IServiceProvider serviceProvider)
        {
            // The root border draws only a 1-pixel bottom edge, so stacked rows are separated by a
            // single themed divider line.
            var root = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(root, Border.BorderBrushProperty, "BorderBrush");

            // The star column takes whatever width is left after the fixed 70, 80, 100 and 40
            // columns. Every child added here goes in row 0, so the second Auto row holds nothing
            // and takes no height.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,70,80,100,40"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            root.Child = grid;

            // Product column
            var productPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(productPanel, 0);
            Grid.SetRow(productPanel, 0);
            grid.Children.Add(productPanel);

            // The display and search member paths are resolved by SearchableDropdown against each
            // object in ProductOptions.
            var productDropdown = new SearchableDropdown
            {
                DisplayMemberPath = "Name",
                SearchMemberPath = "Id",
                Placeholder = "Search for a product...",
                ShowAddNew = true,
                EmptyMessage = "No products found."
            };
            productDropdown.Classes.Add("compact");
            // The options list is shared through the list-level view model. The selection is
            // two-way on the row, so a pick writes straight back to that row's SelectedProduct.
            productDropdown.Bind(SearchableDropdown.ItemsSourceProperty, ViewModelBinding("ProductOptions"));
            productDropdown.Bind(SearchableDropdown.SelectedItemProperty, new Binding("SelectedProduct")
            {
                Mode = BindingMode.TwoWay
            });
            SetLocalized(productDropdown, SearchableDropdown.AddNewTextProperty, "Create new product", serviceProvider);
            productDropdown.Bind(SearchableDropdown.AddNewCommandProperty, ViewModelBinding("CreateNewProductCommand"));
            // An empty Binding passes the row's own DataContext as the parameter. This lets the
            // single shared command tell which row asked to create a product.
            productDropdown.Bind(SearchableDropdown.AddNewCommandParameterProperty, new Binding());
            productDropdown.Bind(SearchableDropdown.HasErrorProperty, new Binding("HasProductError"));
            productDropdown.Bind(SearchableDropdown.ErrorMessageProperty, new Binding("ProductErrorMessage"));
            productPanel.Children.Add(productDropdown);

            // Suggested product strip
            var suggestionBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The strip sits inside productPanel, so it stacks under the dropdown in column 0. It
            // is shown only while the row reports HasSuggestedProduct.
            suggestionBorder.Bind(Visual.IsVisibleProperty, new Binding("HasSuggestedProduct"));
            BindResource(suggestionBorder, Border.BackgroundProperty, "WarningLightBrush");
            productPanel.Children.Add(suggestionBorder);

            var suggestionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            suggestionBorder.Child = suggestionGrid;

            var suggestedLabel = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(suggestedLabel, 0);
            BindResource(suggestedLabel, TextBlock.ForegroundProperty, "WarningTextBrush");
            var suggestedRun = new Run();
            SetLocalized(suggestedRun, Run.TextProperty, "Suggested", serviceProvider);
            // The colon is added as a separate literal Run, so only the word itself goes through
            // localization and the punctuation stays the same in every language.
            suggestedLabel.Inlines!.Add(suggestedRun);
            suggestedLabel.Inlines!.Add(new Run { Text = ":" });
            suggestionGrid.Children.Add(suggestedLabel);

            // MinHeight = 0 clears any larger minimum so the fixed 26-pixel height holds. The text
            // binds two-way, so edits change SuggestedProductName on the row before Create is
            // pressed.
            var suggestedNameBox = new TextBox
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
            Grid.SetColumn(suggestedNameBox, 1);
            suggestedNameBox.Bind(TextBox.TextProperty, new Binding("SuggestedProductName")
            {
                Mode = BindingMode.TwoWay
            });
            suggestedNameBox.Classes.Add("suggestion-input");
            suggestionGrid.Children.Add(suggestedNameBox);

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
            SetLocalized(createButton, ContentControl.ContentProperty, "Create", serviceProvider);
            createButton.Bind(Button.CommandProperty, ViewModelBinding("CreateSuggestedProductCommand"));
            // As with the dropdown's add-new command, the row item is the parameter, so the shared
            // command acts on the suggestion of this row only.
            createButton.Bind(Button.CommandParameterProperty, new Binding());
            createButton.Classes.Add("primary-button");
            suggestionGrid.Children.Add(createButton);

            var dismissIcon = new PathIcon
            {
                Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"),
                Width = 12,
                Height = 12
            };
            BindResource(dismissIcon, PathIcon.ForegroundProperty, "WarningTextBrush");

            // The button is transparent and borderless, so only the icon shows. Its command gets
            // the row item in the same way as Create.
            var dismissButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Height = 26,
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = dismissIcon
            };
            Grid.SetColumn(dismissButton, 3);
            dismissButton.Bind(Button.CommandProperty, ViewModelBinding("DismissSuggestionCommand"));
            dismissButton.Bind(Button.CommandParameterProperty, new Binding());
            suggestionGrid.Children.Add(dismissButton);

            // Quantity column
            var quantityBox = new TextBox
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                MaxLength = 7
            };
            Grid.SetColumn(quantityBox, 1);
            Grid.SetRow(quantityBox, 0);
            // TextBox.Text binds two-way by default in Avalonia, so typed text flows back to the
            // row's Quantity without an explicit Mode.
            quantityBox.Bind(TextBox.TextProperty, new Binding("Quantity"));
            quantityBox.Classes.Add("form-input-compact");
            NumericInputBehavior.SetIsIntegerOnly(quantityBox, true);
            grid.Children.Add(quantityBox);

            // Unit price column
            var unitPriceBox = new TextBox
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                MaxLength = 13
            };
            Grid.SetColumn(unitPriceBox, 2);
            Grid.SetRow(unitPriceBox, 0);
            unitPriceBox.Bind(TextBox.TextProperty, new Binding("UnitPrice"));
            unitPriceBox.Classes.Add("form-input-compact");
            NumericInputBehavior.SetIsDecimalOnly(unitPriceBox, true);
            grid.Children.Add(unitPriceBox);

            // Total column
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
            // The warning icon is visible only while the row's IsLowConfidence is true. Its
            // tooltip text is localized like the other labels.
            warningIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLowConfidence"));
            SetLocalized(warningIcon, ToolTip.TipProperty, "This value may be inaccurate. Please double-check it.", serviceProvider);
            totalPanel.Children.Add(warningIcon);

            var totalText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(totalText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // StringFormat "{0}{1}" joins the list-level currency symbol and the row's Total with
            // no separator. For example, "€" and "12.50" become "€12.50".
            totalText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}{1}",
                Bindings =
                {
                    ViewModelBinding("CurrencySymbol"),
                    new Binding("Total")
                }
            });
            totalPanel.Children.Add(totalText);

            // Remove column
            var removeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Content = new PathIcon
                {
                    Data = Geometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"),
                    Width = 14,
                    Height = 14
                }
            };
            Grid.SetColumn(removeButton, 4);
            Grid.SetRow(removeButton, 0);
            removeButton.Classes.Add("icon-button");
            removeButton.Classes.Add("danger");
            // The count comes from the list-level view model rather than the row, so every row's
            // remove button reacts to items being added or removed elsewhere in the list.
            var removeVisibleBinding = ViewModelBinding("LineItems.Count");
            removeVisibleBinding.Converter = IntConverters.IsGreaterThanOne;
            removeButton.Bind(Visual.IsVisibleProperty, removeVisibleBinding);
            removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveLineItemCommand"));
            // The row item is the command parameter, so RemoveLineItemCommand knows which entry in
            // the list to drop.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            SetLocalized(removeButton, ToolTip.TipProperty, "Remove item", serviceProvider);
            grid.Children.Add(removeButton);

            return root;
        }

        /// <summary>
        /// The path is prefixed with "DataContext." and resolved from the first ItemsControl
        /// ancestor. For example, "ProductOptions" reads that control's DataContext.ProductOptions,
        /// the list-level view model, instead of the row item. Each call returns a new Binding, so
        /// setting a Converter on one result affects no other binding.
        /// </summary>
        private static Binding ViewModelBinding(string path) => new($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

        /// <summary>
        /// GetResourceObservable follows the key through the control's resource lookup and emits
        /// again when the resolved value changes. This means a theme switch repaints the brush
        /// without rebuilding the row.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        /// <summary>
        /// When ProvideValue yields a BindingBase, the value is bound so the target follows later
        /// changes from that binding. Any other result is written once with SetValue.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new LocExtension(key).ProvideValue(serviceProvider);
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
