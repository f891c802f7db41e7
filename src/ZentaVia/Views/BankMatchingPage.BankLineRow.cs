/*
 * Builds, in code, the visual tree for one bank line row of the matching page's table and returns
 * its root border. Each cell binds its width to a shared column-width object on the page's view
 * model, reached through the nearest ItemsControl. Texts, colors and button visibility bind to the
 * row's own data item. Action buttons call page-level commands and pass that row item as their
 * parameter, so a command knows which line was clicked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;

namespace ZentaVia.Views;

public partial class BankMatchingPage : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// The serviceProvider is only used to resolve localized tooltip texts. The returned object
        /// is the row's root Border.
        /// </summary>
        public static object BuildBankLineRow(IServiceProvider serviceProvider)
        {
            // Builds the path from the column name: "Date" gives
            // DataContext.BankLinesColumnWidths.DateColumnWidth. The path is read from the
            // ancestor ItemsControl, so every row shares the same widths.
            Binding ColumnWidth(string column) => new Binding("DataContext.BankLinesColumnWidths." + column + "ColumnWidth")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };

            // Commands live on the page's data context, not on the row item, so this binding also
            // climbs to the ItemsControl.
            Binding PageCommand(string command) => new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };

            Button IconButton(string tip, string visibleWhen, string command, string iconData)
            {
                var button = new Button();
                button.Classes.Add("icon-button");
                ToolTip.SetTip(button, new LocExtension(tip).ProvideValue(serviceProvider));
                // The visibleWhen value is a path on the row item, and a leading "!" negates it,
                // as in "!CanRestore".
                button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
                button.Bind(Button.CommandProperty, PageCommand(command));
                // An empty binding passes the row's own data item as the command parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Content = new PathIcon
                {
                    Data = Geometry.Parse(iconData),
                    Width = 16,
                    Height = 16
                };
                return button;
            }

            var border = new Border
            {
                Padding = new Thickness(24, 0, 0, 0),
                MinHeight = 52,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // The brush is taken from resources as an observable, so it follows resource changes
            // instead of being read once.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            border.Child = row;

            // This cell is created here but added near the end. The order of the row.Children.Add
            // calls, not creation order, sets the columns: Date, Description, Amount, Status,
            // Matched, Actions.
            var matchedCell = new DravonexTableCell();
            matchedCell.Bind(DravonexTableCell.TextProperty, new Binding("Matched"));
            matchedCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Matched"));

            var dateCell = new DravonexTableCell();
            row.Children.Add(dateCell);
            dateCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Date"));
            var dateText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            dateText.Bind(TextBlock.TextProperty, new Binding("Date"));
            dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextPrimaryBrush"));
            dateCell.CellContent = dateText;

            var amountCell = new DravonexTableCell();
            amountCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Amount"));
            var amountText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            amountText.Bind(TextBlock.TextProperty, new Binding("Amount"));
            // The amount's color comes from the row item rather than from a theme resource, unlike
            // the date text.
            amountText.Bind(TextBlock.ForegroundProperty, new Binding("AmountColor"));
            amountCell.CellContent = amountText;

            var descriptionCell = new DravonexTableCell();
            row.Children.Add(descriptionCell);
            // Description is added before Amount, so it appears first even though Amount was built
            // earlier.
            row.Children.Add(amountCell);
            descriptionCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Description"));
            var descriptionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Bind(TextBlock.ForegroundProperty, new Binding("DescriptionColor"));
            descriptionCell.CellContent = descriptionText;

            var statusCell = new DravonexTableCell();
            row.Children.Add(statusCell);
            statusCell.Bind(DravonexTableCell.TextProperty, new Binding("Status"));
            statusCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Status"));

            // The last column draws no separator.
            var actionsCell = new DravonexTableCell { ShowSeparator = false };
            row.Children.Add(matchedCell);
            row.Children.Add(actionsCell);
            actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidth("Actions"));

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            actionsCell.CellContent = actionsPanel;

            // Each button below is visible only while its row flag holds. That flag is a property
            // of the line, not of the page.
            actionsPanel.Children.Add(IconButton(
                "Accept match", "CanAccept", "AcceptCandidateCommand",
                "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z"));

            // This button shows whenever CanRestore is false, so it and the restore button never
            // appear together.
            actionsPanel.Children.Add(IconButton(
                "Choose match", "!CanRestore", "ShowCandidateMatchesCommand",
                "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"));

            var ignoreButton = IconButton(
                "Ignore line", "CanIgnore", "IgnoreLineCommand",
                "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z");
            // The button keeps its icon-button class and adds danger for distinct styling.
            ignoreButton.Classes.Add("danger");
            actionsPanel.Children.Add(ignoreButton);

            actionsPanel.Children.Add(IconButton(
                "Restore line", "CanRestore", "RestoreLineCommand",
                "M12 5V1L7 6l5 5V7c3.31 0 6 2.69 6 6s-2.69 6-6 6-6-2.69-6-6H4c0 4.42 3.58 8 8 8s8-3.58 8-8-3.58-8-8-8z"));

            actionsPanel.Children.Add(IconButton(
                "Unlink match", "CanUnlink", "UnlinkCommand",
                "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"));

            // The border is returned only after every cell and button has been attached and bound.
            return border;
        }
    }
}
