/*
 * Builds the visual row for one purchase order line as a rounded Border, tinted by a resource
 * brush, that holds a four-column grid: product name over SKU, then quantity, unit cost and total.
 * Every text is bound by property name to the row's data context, so the same tree shows whichever
 * line object it is given.
 */
#pragma warning disable CS1591

namespace ZentaVia.Modals {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    
    
    /// <summary>
    /// PurchaseOrdersModals
    /// </summary>
    public partial class PurchaseOrdersModals : global::Avalonia.Controls.UserControl
    {
        private partial class OrderLineRowTemplate
        {
            /// <summary>
            /// Creates a fresh control tree on each call, so rows share no controls.
            /// </summary>
            public static object Build(System.IServiceProvider serviceProvider) {
                var row = new global::Avalonia.Controls.Border
                {
                    Margin = new global::Avalonia.Thickness(0d, 4d, 0d, 4d),
                    Padding = new global::Avalonia.Thickness(8d, 8d, 8d, 8d),
                    CornerRadius = new global::Avalonia.CornerRadius(6d, 6d, 6d, 6d),
                };
                // Looking the brush up as an observable means the background follows any later
                // change to the "SurfaceBrush" resource, once the row sits where that resource is
                // visible.
                row.Bind(global::Avalonia.Controls.Border.BackgroundProperty, row.GetResourceObservable("SurfaceBrush"));

                var grid = new global::Avalonia.Controls.Grid();
                // Star widths split the space 2:1:1:1; with 500 pixels free, the name column gets
                // 200 and each of the others 100.
                grid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions() {new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(2d, global::Avalonia.Controls.GridUnitType.Star)), new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)), new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star)), new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1d, global::Avalonia.Controls.GridUnitType.Star))}
                    ;
                row.Child = grid;

                var productSkuText = new global::Avalonia.Controls.TextBlock {
                    // ReflectionBinding finds "ProductSku" by name at runtime. A name the data
                    // context lacks is not caught at compile time.
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.ReflectionBinding("ProductSku"),
                    FontSize = 11d,
                };
                // Uses the same observable resource lookup as the row background, so the SKU
                // colour follows "TextTertiaryBrush".
                productSkuText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, productSkuText.GetResourceObservable("TextTertiaryBrush"));

                grid.Children.Add(new global::Avalonia.Controls.StackPanel {
                    // Column 0 stacks the name above the smaller SKU, making this cell two lines
                    // tall.
                    [Grid.ColumnProperty] = 0,
                    Children = { new global::Avalonia.Controls.TextBlock {
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.ReflectionBinding("ProductName"),
                                FontWeight = global::Avalonia.Media.FontWeight.Medium,
                            }, productSkuText,
                        },
                });
                // The single-line numeric cells are centred vertically against the taller name
                // cell.
                grid.Children.Add(new global::Avalonia.Controls.TextBlock {
                    [Grid.ColumnProperty] = 1,
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.ReflectionBinding("QuantityDisplay"),
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                });
                grid.Children.Add(new global::Avalonia.Controls.TextBlock {
                    [Grid.ColumnProperty] = 2,
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.ReflectionBinding("UnitCostDisplay"),
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                });
                grid.Children.Add(new global::Avalonia.Controls.TextBlock {
                    [Grid.ColumnProperty] = 3,
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.ReflectionBinding("TotalDisplay"),
                    FontWeight = global::Avalonia.Media.FontWeight.Medium,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                });

                // The Border is the root, so the host's data context reaches every binding beneath
                // it.
                return row;
            }
        }
    }
}
