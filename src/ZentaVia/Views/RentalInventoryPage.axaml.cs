/*
 * Builds, in code, the visual tree for each row of the rental inventory list and installs it as
 * the item template of Rows. Each row is a bordered horizontal stack of table cells: name and
 * detail, a status badge, four plain text columns, and an actions cell with four icon buttons.
 * Item values bind against the row's own DataContext. Column widths, column visibility and
 * commands bind through the DataContext of the nearest ItemsControl ancestor, so one page view
 * model drives every row. Each element is opened with BeginInit, attached to its parent,
 * configured, then closed with EndInit, children before parents.
 */
using System;
using System.ComponentModel;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
#pragma warning disable AVLN3001, AVLN3002, AVLN3003

namespace ZentaVia.Views;

/// <summary>The Rental Inventory page: its rows are built by <see cref="RentalItemRowTemplate"/>.</summary>
public partial class RentalInventoryPage : UserControl
{
    public RentalInventoryPage()
    {
        // Rows is only reachable after InitializeComponent has loaded the markup, so the template
        // is assigned afterwards.
        InitializeComponent();
        // The template ignores both the item and the name scope arguments and builds a fresh row
        // per item. The row's controls reach the item through the inherited DataContext, which is
        // what the ItemBinding paths resolve against. Build never reads its serviceProvider
        // argument.
        Rows.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<RentalItemDisplayItem>((_, _) => (Control)RentalItemRowTemplate.Build(null!));
    }

    partial class RentalItemRowTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // Binding to a property of the row item.
            Binding ItemBinding(string property) => new(property);

            // Path to the page view model via the enclosing ItemsControl.
            Binding PageBinding(string property) =>
                new($"DataContext.{property}") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } };

            // For example, ColumnWidthBinding("StatusColumnWidth") yields the path
            // DataContext.ColumnWidths.StatusColumnWidth, resolved on the ancestor ItemsControl.
            Binding ColumnWidthBinding(string column) => PageBinding($"ColumnWidths.{column}");

            void Bind(AvaloniaObject target, AvaloniaProperty property, Binding binding) => target.Bind(property, binding);

            // Indexing with !property assigns a dynamic resource, so the value follows later
            // changes to that resource instead of being read once.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) => target[!property] = new DynamicResourceExtension(key);

            // Closes the scope opened by a Begin helper or BeginInit call. Every opened element
            // must be closed, and nested elements are closed before their parents.
            void EndElement(object element) => ((ISupportInitialize)element).EndInit();

            // Appends the cell to the panel as soon as it is begun, so cells appear left to right
            // in the order they are begun. The caller sets bindings and content, then calls
            // EndElement.
            DravonexTableCell BeginCell(Panel panel)
            {
                var cell = new DravonexTableCell();
                ((ISupportInitialize)cell).BeginInit();
                panel.Children.Add(cell);
                return cell;
            }

            TextBlock BeginTextBlock(Panel panel)
            {
                var textBlock = new TextBlock();
                ((ISupportInitialize)textBlock).BeginInit();
                panel.Children.Add(textBlock);
                return textBlock;
            }

            // Builds a whole text-only column cell in one call. The three arguments are property
            // names, not values: text comes from the item, while width and visibility come from
            // the page view model.
            void AddTextCell(Panel panel, string text, string width, string visible)
            {
                var cell = BeginCell(panel);
                Bind(cell, DravonexTableCell.TextProperty, ItemBinding(text));
                Bind(cell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding(width));
                Bind(cell, DravonexTableCell.IsColumnVisibleProperty, PageBinding(visible));
                EndElement(cell);
            }

            // An empty Binding yields the row's DataContext, so the page-level command receives
            // the item of the row whose button was clicked. The button is left open so the caller
            // can add bindings before EndIconButton.
            Button BeginIconButton(Panel panel, string toolTip, string command, string? extraClass = null)
            {
                var button = new Button();
                ((ISupportInitialize)button).BeginInit();
                panel.Children.Add(button);
                button.Classes.Add("icon-button");
                if (extraClass != null)
                {
                    button.Classes.Add(extraClass);
                }

                // ProvideValue is called once per built row, with the label string as the
                // LocExtension argument.
                ToolTip.SetTip(button, new LocExtension(toolTip).ProvideValue(null!));

                Bind(button, Button.CommandProperty, PageBinding(command));
                Bind(button, Button.CommandParameterProperty, new Binding());
                return button;
            }

            // Gives the button a 16 by 16 PathIcon parsed from the path data string, then closes
            // the icon before the button.
            void EndIconButton(Button button, string iconData)
            {
                var icon = new PathIcon();
                ((ISupportInitialize)icon).BeginInit();
                button.Content = icon;
                icon.Data = Geometry.Parse(iconData);
                icon.Width = 16;
                icon.Height = 16;
                ((ISupportInitialize)icon).EndInit();
                EndElement(button);
            }

            var rowBorder = new Border();
            ((ISupportInitialize)rowBorder).BeginInit();
            // The 24 left padding offsets the first cell. The bottom-only border separates
            // consecutive rows, and MinHeight keeps every row at least 56 tall.
            rowBorder.Padding = new Thickness(24, 0, 0, 0);
            BindResource(rowBorder, Border.BorderBrushProperty, "BorderBrush");
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            rowBorder.MinHeight = 56;

            var row = new StackPanel();
            ((ISupportInitialize)row).BeginInit();
            rowBorder.Child = row;
            row.Orientation = Orientation.Horizontal;

            // Name and detail column
            var nameCell = BeginCell(row);
            // The name cell is built by hand rather than with AddTextCell because its content is
            // two stacked text blocks, not a single text.
            Bind(nameCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("NameColumnWidth"));
            Bind(nameCell, DravonexTableCell.IsColumnVisibleProperty, PageBinding("ShowNameColumn"));
            var nameStack = new StackPanel();
            ((ISupportInitialize)nameStack).BeginInit();
            nameCell.CellContent = nameStack;
            nameStack.VerticalAlignment = VerticalAlignment.Center;

            var nameText = BeginTextBlock(nameStack);
            Bind(nameText, TextBlock.TextProperty, ItemBinding("Name"));
            nameText.FontSize = 14;
            nameText.FontWeight = FontWeight.Medium;
            BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // Both lines trim with an ellipsis, so overlong text is cut off rather than wrapped.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            EndElement(nameText);

            var detailText = BeginTextBlock(nameStack);
            Bind(detailText, TextBlock.TextProperty, ItemBinding("Detail"));
            detailText.FontSize = 12;
            BindResource(detailText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
            detailText.TextTrimming = TextTrimming.CharacterEllipsis;
            EndElement(detailText);

            EndElement(nameStack);
            EndElement(nameCell);

            // Status badge column
            var statusCell = BeginCell(row);
            Bind(statusCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("StatusColumnWidth"));
            Bind(statusCell, DravonexTableCell.IsColumnVisibleProperty, PageBinding("ShowStatusColumn"));
            var statusBadge = new Border();
            ((ISupportInitialize)statusBadge).BeginInit();
            statusCell.CellContent = statusBadge;
            statusBadge.VerticalAlignment = VerticalAlignment.Center;
            statusBadge.HorizontalAlignment = HorizontalAlignment.Left;
            statusBadge.Padding = new Thickness(8, 4, 8, 4);
            statusBadge.CornerRadius = new CornerRadius(4, 4, 4, 4);
            // Status is bound three times with different converters: badge background, displayed
            // text and text foreground. A single Status value therefore drives the whole badge.
            var statusBackground = ItemBinding("Status");
            statusBackground.Converter = StatusConverters.RentalItemStatusBackground;
            Bind(statusBadge, Border.BackgroundProperty, statusBackground);

            var statusText = new TextBlock();
            ((ISupportInitialize)statusText).BeginInit();
            statusBadge.Child = statusText;
            var statusTextBinding = ItemBinding("Status");
            // The converter is fetched from application resources each time a row is built and
            // turns the Status value into the badge text.
            statusTextBinding.Converter = (IValueConverter)Application.Current!.FindResource("TranslateConverter")!;
            Bind(statusText, TextBlock.TextProperty, statusTextBinding);
            statusText.FontSize = 12;
            statusText.FontWeight = FontWeight.Medium;
            var statusForeground = ItemBinding("Status");
            statusForeground.Converter = StatusConverters.RentalItemStatusForeground;
            Bind(statusText, TextBlock.ForegroundProperty, statusForeground);
            EndElement(statusText);

            EndElement(statusBadge);
            EndElement(statusCell);

            // Plain text columns
            AddTextCell(row, "AvailableText", "AvailableColumnWidth", "ShowAvailableColumn");
            AddTextCell(row, "DailyRateText", "DailyRateColumnWidth", "ShowDailyRateColumn");
            AddTextCell(row, "WeeklyRateText", "WeeklyRateColumnWidth", "ShowWeeklyRateColumn");
            AddTextCell(row, "MonthlyRateText", "MonthlyRateColumnWidth", "ShowMonthlyRateColumn");

            // Actions column
            var actionsCell = BeginCell(row);
            Bind(actionsCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("ActionsColumnWidth"));
            // Unlike the other cells, this last cell binds no visibility property and turns off
            // its separator.
            actionsCell.ShowSeparator = false;
            var actions = new StackPanel();
            ((ISupportInitialize)actions).BeginInit();
            actionsCell.CellContent = actions;
            actions.Orientation = Orientation.Horizontal;
            actions.HorizontalAlignment = HorizontalAlignment.Left;
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.Spacing = 4;

            var calendarButton = BeginIconButton(actions, "View Availability Calendar", "ViewAvailabilityCommand");
            EndIconButton(calendarButton, "M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM9 10H7v2h2v-2zm4 0h-2v2h2v-2zm4 0h-2v2h2v-2z");

            var rentOutButton = BeginIconButton(actions, "Rent Out", "RentOutCommand");
            // Only Rent Out follows an item property for visibility; the calendar, edit and delete
            // buttons have no visibility binding.
            Bind(rentOutButton, Visual.IsVisibleProperty, ItemBinding("CanRentOut"));
            EndIconButton(rentOutButton, "M12.65 10C11.83 7.67 9.61 6 7 6c-3.31 0-6 2.69-6 6s2.69 6 6 6c2.61 0 4.83-1.67 5.65-4H17v4h4v-4h2v-4H12.65zM7 14c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z");

            var editButton = BeginIconButton(actions, "Edit", "EditItemCommand");
            EndIconButton(editButton, "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z");

            // The extra danger class lets styles set the delete button apart from the other icon
            // buttons.
            var deleteButton = BeginIconButton(actions, "Delete", "DeleteItemCommand", "danger");
            EndIconButton(deleteButton, "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z");

            EndElement(actions);
            EndElement(actionsCell);

            // The row and its border are closed last, after all cells, and the border is returned
            // as the root control of the row.
            EndElement(row);
            EndElement(rowBorder);
            return rowBorder;
        }
    }
}
