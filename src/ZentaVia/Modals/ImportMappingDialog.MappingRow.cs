/*
 * Builds in code the item templates for the dialog's column mapping list: one bordered row per
 * mapped column, holding the source name, an arrow, the suggested field and a confidence badge,
 * plus a faded chip per sample value. The data templates ignore their arguments and enable
 * recycling, so each control gets its content only through bindings to its DataContext. The panel
 * templates give both lists wrapping layouts.
 */
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZentaVia.Modals;

public partial class ImportMappingDialog : UserControl
{
    // ---------------------------------------------------------------------------
    // Item templates for the column mapping list
    // ---------------------------------------------------------------------------

    private const string MonospaceFontFamily = "JetBrains Mono, Consolas, monospace";

    /// <summary>
    /// Row showing a source column, an arrow, the suggested field and a confidence badge.
    /// </summary>
    private static readonly FuncDataTemplate<object> MappingRowTemplate =
        new((_, _) => CreateMappingRow(), true);

    /// <summary>
    /// Wrapping items panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChipsPanelTemplate =
        new(() => new WrapPanel());

    /// <summary>
    /// Faded chip showing a single sample value.
    /// </summary>
    private static readonly FuncDataTemplate<object> SampleValueTemplate =
        new((_, _) => CreateSampleValueChip(), true);

    /// <summary>
    /// Wrapping items panel for the sample values.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SampleValuesPanelTemplate =
        new(() => new WrapPanel());

    /// <summary>
    /// Expects a DataContext exposing SourceColumn, TargetField, ConfidenceText and the three
    /// IsXxxConfidence flags; missing properties simply leave those parts empty.
    /// </summary>
    private static Control CreateMappingRow()
    {
        var row = new Border
        {
            Padding = new Thickness(16, 8, 16, 8),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // With only a top edge, each row draws a one-pixel separator above itself, so the first
        // row also gets a top line.
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");

        // Source and target split the leftover width equally around a fixed 30-pixel arrow and a
        // 70-pixel badge column; for a 490-pixel row minus 32 of padding, each star column gets
        // (458 - 100) / 2 = 179.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,30,*,70") };
        row.Child = grid;

        // Source column
        var sourceText = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFontFamily)
        };
        sourceText.Bind(TextBlock.TextProperty, new Binding("SourceColumn"));
        BindResource(sourceText, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var sourceBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = sourceText
        };
        BindResource(sourceBorder, Border.BackgroundProperty, "SurfaceAltBrush");
        Grid.SetColumn(sourceBorder, 0);
        grid.Children.Add(sourceBorder);

        // Arrow
        var arrow = new PathIcon
        {
            Data = Geometry.Parse("M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8-8-8z"),
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(arrow, PathIcon.ForegroundProperty, "TextTertiaryBrush");
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);

        // Suggested field
        var targetPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // Column 2 holds a horizontal stack whose only child is the target chip.
        Grid.SetColumn(targetPanel, 2);

        var targetText = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFontFamily)
        };
        targetText.Bind(TextBlock.TextProperty, new Binding("TargetField"));
        BindResource(targetText, TextBlock.ForegroundProperty, "AiAccentBrush");

        var targetBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = targetText
        };
        BindResource(targetBorder, Border.BackgroundProperty, "AiAccentSoftBrush");
        targetPanel.Children.Add(targetBorder);
        grid.Children.Add(targetPanel);

        // Confidence badge
        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 3);
        badge.Classes.Add("confBadge");
        // Each of the three style classes follows its own boolean binding, so if several flags are
        // true at once, all those classes are applied together.
        badge.BindClass("high", new Binding("IsHighConfidence"), null);
        badge.BindClass("medium", new Binding("IsMediumConfidence"), null);
        badge.BindClass("low", new Binding("IsLowConfidence"), null);

        var badgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        // The badge label comes from ConfidenceText, separately from the colour classes above.
        badgeText.Bind(TextBlock.TextProperty, new Binding("ConfidenceText"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        return row;
    }

    /// <summary>
    /// Used for single sample values, whose items can be bare values rather than objects with named
    /// properties.
    /// </summary>
    private static Control CreateSampleValueChip()
    {
        // The right margin spaces neighbouring chips inside the WrapPanel, and the 0.6 opacity
        // fades the whole chip, text included.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 2, 6, 2),
            Opacity = 0.6
        };
        BindResource(chip, Border.BackgroundProperty, "SurfaceAltBrush");

        var valueText = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFontFamily)
        };
        // A binding with no path targets the DataContext itself, so the chip shows the sample
        // value as converted to text.
        valueText.Bind(TextBlock.TextProperty, new Binding());
        BindResource(valueText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        chip.Child = valueText;

        return chip;
    }
}
