/*
 * Builds the controls for showing review images: a vertical stack panel that places items 12 units
 * apart, and an image whose source comes from each item through a converter.
 */
using System;
using ZentaVia.Converters;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Services;
using ZentaVia.ViewModels;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;

namespace ZentaVia.Modals
{
    public partial class ReceiptsModals : UserControl
    {
        private static class ReviewImageTemplates
        {
            public static object BuildItemsPanel(IServiceProvider services)
            {
                return new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 12
                };
            }

            public static object BuildImage(IServiceProvider services)
            {
                var image = new Image();
                // With no path set, the binding takes the whole data context item and passes it
                // through BoolConverters.ToImageSource to produce the image source.
                image.Bind(Image.SourceProperty, new ReflectionBinding { Converter = BoolConverters.ToImageSource });
                // The image shows at its natural size, without scaling to fit the panel.
                image.Stretch = Stretch.None;
                return image;
            }
        }
    }
}
