/*
 * Builds one table row as a Border holding a horizontal strip of three DravonexTableCell columns:
 * date, description and amount. The cell contents bind to a Transaction on the row's inherited
 * DataContext, while the column widths bind to a shared object on the enclosing ItemsControl's
 * DataContext, so every row lines up with the same widths. The service provider is used only to
 * resolve the localized text of the duplicate badge.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Core.Models;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

public partial class BankMatchingPage : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// Returns the root Border as object. Its bindings resolve once the row is given a
        /// DataContext exposing Transaction.
        /// </summary>
        public static object BuildBookRecordRow(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                Padding = new Thickness(24, 0, 0, 0),
                MinHeight = 44,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // GetResourceObservable keeps the brush in step with resource changes, such as a theme
            // switch, instead of reading it once.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));

            var cells = new StackPanel { Orientation = Orientation.Horizontal };
            row.Child = cells;

            // Date column
            var dateCell = new DravonexTableCell();
            // Month and day names follow the binding's culture, and the day is always padded to
            // two digits.
            dateCell.Bind(DravonexTableCell.TextProperty, new Binding("Transaction.Date") { StringFormat = "MMM dd, yyyy" });
            dateCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("DateColumnWidth"));
            cells.Children.Add(dateCell);

            // Description column with the possible-duplicate badge
            var descriptionCell = new DravonexTableCell();
            descriptionCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("DescriptionColumnWidth"));
            cells.Children.Add(descriptionCell);

            var descriptionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            descriptionCell.CellContent = descriptionPanel;

            var descriptionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Transaction.Description"));
            descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextPrimaryBrush"));
            descriptionPanel.Children.Add(descriptionText);

            var duplicateBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2)
            };
            // The badge takes part in layout only while Transaction.IsPossibleDuplicate is true;
            // otherwise the description sits alone.
            duplicateBadge.Bind(Visual.IsVisibleProperty, new Binding("Transaction.IsPossibleDuplicate"));
            duplicateBadge.Bind(Border.BackgroundProperty, duplicateBadge.GetResourceObservable("WarningLightBrush"));
            descriptionPanel.Children.Add(duplicateBadge);

            var duplicateLabel = new TextBlock();
            // LocExtension may yield a binding, which keeps the label live across language
            // changes, or a plain value, so both cases are handled; a null result leaves the text
            // null.
            var duplicateText = new LocExtension("Possible duplicate").ProvideValue(serviceProvider);
            if (duplicateText is BindingBase duplicateBinding)
                duplicateLabel.Bind(TextBlock.TextProperty, duplicateBinding);
            else
                duplicateLabel.Text = duplicateText?.ToString();
            duplicateLabel.FontSize = 11;
            duplicateLabel.Bind(TextBlock.ForegroundProperty, duplicateLabel.GetResourceObservable("WarningBrush"));
            duplicateBadge.Child = duplicateLabel;

            // Amount column
            var amountCell = new DravonexTableCell();
            amountCell.Bind(DravonexTableCell.TextProperty, new Binding("Transaction.Amount") { Converter = global::ZentaVia.Converters.Converters.Money });
            // Turned off because this is the last column in the row.
            amountCell.ShowSeparator = false;
            amountCell.Bind(DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding("AmountColumnWidth"));
            cells.Children.Add(amountCell);

            return row;
        }

        /// <summary>
        /// Every row walks up to the nearest ItemsControl and reads the same width object, so
        /// resizing a column updates all rows together; with no such ancestor the binding has no
        /// source.
        /// </summary>
        private static Binding ColumnWidthBinding(string columnWidthProperty)
        {
            // For example, "AmountColumnWidth" becomes the path
            // DataContext.MissingColumnWidths.AmountColumnWidth.
            return new Binding("DataContext.MissingColumnWidths." + columnWidthProperty)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }
    }
}
