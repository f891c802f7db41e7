/*
 * Builds one past-prediction row: a top-bordered Border around a nine-column grid. Each cell binds
 * to the RowColumns name at its index, so the array's order fixes which figure lands in which
 * column.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ZentaVia.Modals;

public partial class PastPredictionsModal
{
    /// <summary>
    /// Index 4 (RevenueAccuracy) and index 7 (ExpensesAccuracy) get PrimaryBrush, and every index
    /// from 2 up is right-aligned.
    /// </summary>
    private static readonly string[] RowColumns =
    [
        "Period", "Type", "ForecastRevenue", "ActualRevenue", "RevenueAccuracy",
        "ForecastExpenses", "ActualExpenses", "ExpensesAccuracy", "Confidence"
    ];

    /// <summary>One past prediction under the table's header: the same columns, figures right-aligned.</summary>
    private static Border BuildPastPredictionRow()
    {
        var row = new Border { Padding = new Thickness(16, 10), BorderThickness = new Thickness(0, 1, 0, 0) };
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");
        // There are nine widths, one per RowColumns entry, so a new column needs both a name and a
        // width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,80,100,100,80,100,100,80,80") };
        for (var i = 0; i < RowColumns.Length; i++)
        {
            var cell = CreateBoundText(RowColumns[i], 12, i is 4 or 7 ? "PrimaryBrush" : "TextPrimaryBrush",
                horizontalAlignment: i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Stretch);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        row.Child = grid;
        return row;
    }
}
