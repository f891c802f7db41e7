/*
 * Builds, in code, the control tree for one employee row in the pay-run review modal. The row has
 * a clickable header, bound to ToggleExpandedCommand, that shows the employee name and net pay,
 * and below it a detail panel of gross pay and deductions that is visible only while IsExpanded is
 * true. Every value comes from bindings resolved against the row's DataContext, which this code
 * never sets. Brushes are looked up by resource key through BindResource, and fixed labels go
 * through SetLocalizedText. CreateBreakdownText and CreateBreakdownRow pair a label in column 0
 * with a value in column 1 for each breakdown line.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using ZentaVia.Localization;

namespace ZentaVia.Modals
{
    public partial class PayRunModals
    {
        // ==================== Review Modal - Expandable Employee Rows ====================

        private static Control BuildReviewEmployeeRow(IServiceProvider serviceProvider)
        {
            // Only the bottom edge gets thickness, so stacked rows are divided by a single 1-pixel
            // line.
            var rowBorder = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // The brush is bound to a resource observable rather than assigned once, so the border
            // follows later changes to the "BorderBrush" resource.
            BindResource(rowBorder, Border.BorderBrushProperty, "BorderBrush");

            var stackPanel = new StackPanel();
            rowBorder.Child = stackPanel;

            // Header row (clickable)
            var headerButton = new Button
            {
                Classes = { "review-row" },
                Padding = new Thickness(12, 12),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };
            // The command is resolved by name from the DataContext, and nothing in this code
            // changes IsExpanded directly.
            headerButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
            stackPanel.Children.Add(headerButton);

            // The icon and net pay columns size to their content, and the name takes the remaining
            // width, which pushes net pay to the right edge.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            headerButton.Content = headerGrid;

            // Expand/collapse indicators
            var collapsedIcon = new PathIcon
            {
                Data = Geometry.Parse("M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z"),
                Width = 12,
                Height = 12,
                Margin = new Thickness(0, 0, 10, 0),
            };
            BindResource(collapsedIcon, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
            // The "!" prefix negates the bound value, and the next icon binds to IsExpanded
            // without it, so exactly one of the two icons in column 0 is visible at a time.
            collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
            Grid.SetColumn(collapsedIcon, 0);
            headerGrid.Children.Add(collapsedIcon);

            var expandedIcon = new PathIcon
            {
                Data = Geometry.Parse("M7 10l5 5 5-5z"),
                Width = 12,
                Height = 12,
                Margin = new Thickness(0, 0, 10, 0),
            };
            BindResource(expandedIcon, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
            expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            Grid.SetColumn(expandedIcon, 0);
            headerGrid.Children.Add(expandedIcon);

            // Employee name
            var titleBlock = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            titleBlock.Bind(TextBlock.TextProperty, new Binding("EmployeeName"));
            BindResource(titleBlock, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(titleBlock, 1);
            headerGrid.Children.Add(titleBlock);

            // Net pay
            var netPayBlock = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            netPayBlock.Bind(TextBlock.TextProperty, new Binding("NetPayDisplay"));
            BindResource(netPayBlock, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetColumn(netPayBlock, 2);
            headerGrid.Children.Add(netPayBlock);

            // Expanded detail panel
            var detailPanel = new StackPanel
            {
                Margin = new Thickness(34, 0, 12, 12),
                Spacing = 4,
                MinWidth = 220,
                MaxWidth = 420,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            // The 34 left margin equals 12 of button padding plus the 12-wide icon plus its 10
            // right margin, so the details line up under the employee name.
            detailPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            stackPanel.Children.Add(detailPanel);

            // Gross pay
            var grossLabel = CreateBreakdownText(0, "TextSecondaryBrush");
            SetLocalizedText(grossLabel, "Gross", serviceProvider);
            var grossValue = CreateBreakdownText(1, "TextSecondaryBrush");
            grossValue.Bind(TextBlock.TextProperty, new Binding("GrossPayDisplay"));
            detailPanel.Children.Add(CreateBreakdownRow(grossLabel, grossValue, false));

            // Pension contribution
            var pensionLabel = CreateBreakdownText(0, "TextTertiaryBrush");
            // The pension label is bound to row data instead of using a fixed localized key, so
            // its text can differ per employee.
            pensionLabel.Bind(TextBlock.TextProperty, new Binding("PensionLabel"));
            var pensionValue = CreateBreakdownText(1, "TextTertiaryBrush");
            pensionValue.Bind(TextBlock.TextProperty, new Binding("PensionDisplay"));
            detailPanel.Children.Add(CreateBreakdownRow(pensionLabel, pensionValue, true));

            // Employment insurance
            var eiLabel = CreateBreakdownText(0, "TextTertiaryBrush");
            SetLocalizedText(eiLabel, "EI", serviceProvider);
            var eiValue = CreateBreakdownText(1, "TextTertiaryBrush");
            eiValue.Bind(TextBlock.TextProperty, new Binding("EiDisplay"));
            detailPanel.Children.Add(CreateBreakdownRow(eiLabel, eiValue, true));

            // Parental insurance (only where it applies)
            var qpipLabel = CreateBreakdownText(0, "TextTertiaryBrush");
            // This label is set as a literal string and does not pass through SetLocalizedText.
            qpipLabel.Text = "QPIP";
            var qpipValue = CreateBreakdownText(1, "TextTertiaryBrush");
            qpipValue.Bind(TextBlock.TextProperty, new Binding("QpipDisplay"));
            var qpipRow = CreateBreakdownRow(qpipLabel, qpipValue, true);
            // Visibility is bound on the whole row grid, so when HasQpip is false both the label
            // and the value disappear.
            qpipRow.Bind(Visual.IsVisibleProperty, new Binding("HasQpip"));
            detailPanel.Children.Add(qpipRow);

            // Federal tax
            var federalTaxLabel = CreateBreakdownText(0, "TextTertiaryBrush");
            SetLocalizedText(federalTaxLabel, "Federal tax", serviceProvider);
            var federalTaxValue = CreateBreakdownText(1, "TextTertiaryBrush");
            federalTaxValue.Bind(TextBlock.TextProperty, new Binding("FederalTaxDisplay"));
            detailPanel.Children.Add(CreateBreakdownRow(federalTaxLabel, federalTaxValue, true));

            // Provincial tax
            var provincialTaxLabel = CreateBreakdownText(0, "TextTertiaryBrush");
            // Like the pension label, the provincial tax label text comes from the row's data.
            provincialTaxLabel.Bind(TextBlock.TextProperty, new Binding("ProvincialTaxLabel"));
            var provincialTaxValue = CreateBreakdownText(1, "TextTertiaryBrush");
            provincialTaxValue.Bind(TextBlock.TextProperty, new Binding("ProvincialTaxDisplay"));
            detailPanel.Children.Add(CreateBreakdownRow(provincialTaxLabel, provincialTaxValue, true));

            return rowBorder;
        }

        /// <summary>
        /// The column index is an attached property, so it only takes effect once the block is
        /// placed inside a Grid, which CreateBreakdownRow does.
        /// </summary>
        private static TextBlock CreateBreakdownText(int column, string brushKey)
        {
            var textBlock = new TextBlock
            {
                FontSize = 14,
            };
            Grid.SetColumn(textBlock, column);
            BindResource(textBlock, TextBlock.ForegroundProperty, brushKey);
            return textBlock;
        }

        /// <summary>
        /// The label column stretches and the value column sizes to its content, which right-aligns
        /// the amounts within the panel width, with a 16-pixel gap kept between them.
        /// </summary>
        private static Grid CreateBreakdownRow(TextBlock label, TextBlock value, bool indented)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 16,
            };
            if (indented)
            {
                // The 12-pixel left inset marks deduction rows as sub-items under gross pay.
                grid.Margin = new Thickness(12, 0, 0, 0);
            }

            grid.Children.Add(label);
            grid.Children.Add(value);
            return grid;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
        {
            // GetResourceObservable looks the key up through the control's resource scope and
            // produces a new value when that resource changes, such as on a theme switch.
            control.Bind(property, control.GetResourceObservable(resourceKey));
        }

        private static void SetLocalizedText(TextBlock textBlock, string key, IServiceProvider serviceProvider)
        {
            // When the extension returns a binding, the binding is attached so the text follows
            // its source; otherwise the returned value's string is set once, and a null result
            // leaves the text null.
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value?.ToString();
            }
        }
    }
}
