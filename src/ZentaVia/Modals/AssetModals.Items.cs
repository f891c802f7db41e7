using Avalonia.Controls;
using Avalonia.Layout;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>The items of the asset forms' lists and the schedule preview's rows.</summary>
public partial class AssetModals
{
    private static Control BuildAssetTypeItem(AssetTypeOption? option) => new TextBlock { Text = option?.Label.Translate() };

    private static Control BuildMethodItem(object? item) => new TextBlock { Text = item?.ToString()?.Translate() };

    private static Control BuildDisposalTypeItem(object? item) => new TextBlock { Text = item?.ToString()?.Translate() };

    /// <summary>Year on the left; the year's depreciation and the book value after it on the right, as the header's columns.</summary>
    private static Control BuildScheduleRow(AssetScheduleRow row)
    {
        var amount = new TextBlock { Text = row.Amount, HorizontalAlignment = HorizontalAlignment.Right };
        var bookValue = new TextBlock { Text = row.BookValueAfter, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(amount, 1);
        Grid.SetColumn(bookValue, 2);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,*"),
            Margin = new Avalonia.Thickness(0, 2),
            Children = { new TextBlock { Text = row.Year.ToString() }, amount, bookValue }
        };
    }
}
