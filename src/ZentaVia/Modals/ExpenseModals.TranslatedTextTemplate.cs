/*
 * Builds an item template that shows each item as a TextBlock whose text comes from the item
 * passed through the TranslateConverter resource, found from this control when the template is
 * created.
 */
namespace ZentaVia.Modals;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZentaVia.Services;
using ZentaVia.Core.Enums;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Controls;
using ZentaVia.Core.Services;
using ZentaVia.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class ExpenseModals : UserControl
{
    public ExpenseModals()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Item template that shows the item itself as translated text.
    /// </summary>
    private IDataTemplate CreateTranslatedTextTemplate()
    {
        // The factory ignores its arguments and builds a fresh TextBlock for each item.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            // A Binding without a Path binds to the DataContext, which is the item itself. If the
            // resource is missing or is not an IValueConverter, "as" yields null and the binding
            // runs without a converter.
            textBlock.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = this.FindResource("TranslateConverter") as IValueConverter
            });
            return textBlock;
        });
    }
}
