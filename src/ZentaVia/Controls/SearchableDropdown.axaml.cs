/*
 * Displays each list item as a clickable button whose highlight, image and label come from five
 * private multi-value converters. The constructor registers those converters in Resources under
 * their class names before assigning the item template, because CreateItemMultiBinding looks them
 * up by those keys. Each button's bindings pair the item itself with a property of the enclosing
 * dropdown, found through the logical tree. Highlight converters compare the item with
 * HighlightedItem, and the image and text converters read a named property by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace ZentaVia.Controls;

/// <summary>
/// A dropdown control with search functionality for filtering long lists.
/// </summary>
public partial class SearchableDropdown : UserControl, INotifyPropertyChanged
{
    #region Nested Types

    /// <summary>
    /// Converter for highlight background - accent when active, transparent when not.
    /// </summary>
    private class HighlightBrushMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Shared instance, stored by the constructor in Resources under this class name, the key
        /// BuildItemButton passes.
        /// </summary>
        public static readonly HighlightBrushMultiConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Expects exactly two values, the item and HighlightedItem; any other count yields
            // null.
            if (values.Count != 2)
                return null;

            // A null item is never active, even when HighlightedItem is also null. Equals uses the
            // item's own equality, so distinct items that compare equal both highlight.
            var isActive = values[0] != null && Equals(values[0], values[1]);
            // Looked up on each conversion; if the resource is missing or not a brush, the fixed
            // blue below is used.
            var accentBrush = Application.Current?.FindResource("PrimaryLightBrush") as IBrush;

            if (isActive)
            {
                return accentBrush ?? new SolidColorBrush(Color.FromRgb(59, 130, 246));
            }

            return Brushes.Transparent;
        }
    }

    /// <summary>
    /// Converter for highlight border brush - accent when active, borderColor when not.
    /// </summary>
    private class HighlightBorderBrushMultiConverter : IMultiValueConverter
    {
        public static readonly HighlightBorderBrushMultiConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Count != 2)
                return null;

            var isActive = values[0] != null && Equals(values[0], values[1]);
            var accentBrush = Application.Current?.FindResource("PrimaryBrush") as IBrush;

            // When inactive, and when active but the resource is missing, this returns null rather
            // than a brush.
            return isActive ? accentBrush : null;
        }
    }

    /// <summary>
    /// Converter for highlight border thickness - 1 when active/hover, 0 when idle.
    /// </summary>
    private class HighlightBorderThicknessMultiConverter : IMultiValueConverter
    {
        public static readonly HighlightBorderThicknessMultiConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Unlike the brush converters, a malformed value list gives zero thickness instead of
            // null.
            if (values.Count != 2)
                return new Thickness(0);

            var isActive = values[0] != null && Equals(values[0], values[1]);

            return isActive ? new Thickness(1) : new Thickness(0);
        }
    }

    /// <summary>
    /// Converter for image display - null if value is null, otherwise returns the value.
    /// </summary>
    private class ImageMemberMultiConverter : IMultiValueConverter
    {
        public static readonly ImageMemberMultiConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Count != 2)
                return null;

            var item = values[0];
            var memberPath = values[1] as string;

            // With no image member path there is no image; BuildItemButton also hides the Image
            // then.
            if (item == null || string.IsNullOrEmpty(memberPath))
                return null;

            var image = GetPropertyValue(item, memberPath);
            // An IImage value is used as is. A string naming an existing file loads a new Bitmap
            // from disk on every conversion. Any other value gives null.
            return image as IImage ?? (image is string path && System.IO.File.Exists(path) ? new Avalonia.Media.Imaging.Bitmap(path) : null);
        }

        private static object? GetPropertyValue(object? obj, string memberPath)
        {
            if (obj == null || string.IsNullOrEmpty(memberPath))
                return null;

            var type = obj.GetType();
            // Matches one public property by its exact name, so a dotted path is not followed and
            // yields null.
            var prop = type.GetProperty(memberPath);
            return prop?.GetValue(obj);
        }
    }

    /// <summary>
    /// Converter for display member - extracts the display string from the item.
    /// </summary>
    private class DisplayMemberMultiConverter : IMultiValueConverter
    {
        public static readonly DisplayMemberMultiConverter Instance = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Count != 2)
                return string.Empty;

            var item = values[0];
            var memberPath = values[1] as string;

            if (item == null)
                return string.Empty;

            // Without a member path the item's ToString is shown, otherwise the named property's
            // ToString; a missing property or null value shows an empty string.
            var value = string.IsNullOrEmpty(memberPath) ? item.ToString() : GetPropertyValue(item, memberPath);
            return value ?? string.Empty;
        }

        private static string? GetPropertyValue(object? obj, string memberPath)
        {
            if (obj == null || string.IsNullOrEmpty(memberPath))
                return null;

            var type = obj.GetType();
            var prop = type.GetProperty(memberPath);
            return prop?.GetValue(obj)?.ToString();
        }
    }
    #endregion

    public SearchableDropdown()
    {
        InitializeComponent();
        // For example, the display converter is stored under the key
        // "DisplayMemberMultiConverter". This must run before the template is set, since building
        // items resolves converters by these keys.
        foreach (var converter in new object[] { HighlightBrushMultiConverter.Instance, HighlightBorderBrushMultiConverter.Instance,
                     HighlightBorderThicknessMultiConverter.Instance, ImageMemberMultiConverter.Instance, DisplayMemberMultiConverter.Instance })
            Resources[converter.GetType().Name] = converter;
        // The data argument is ignored; each button reaches its item through the DataContext the
        // list assigns.
        ItemsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildItemButton());
    }

    #region Item Template

    /// <summary>
    /// Builds the button shown for each item in the dropdown list.
    /// </summary>
    private Button BuildItemButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 10, 12, 10)
        };
        button.Classes.Add("ghost");
        // An empty Binding binds to the item itself, so Tag and CommandParameter both carry the
        // item.
        button.Bind(TagProperty, new Binding());
        // Clicking runs the dropdown's SelectItemCommand with the item as parameter.
        button.Bind(Button.CommandProperty, FindAncestorBinding("SelectItemCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Every highlight binding also watches HighlightedItem, so changing it re-evaluates all
        // visible buttons.
        button.Bind(Button.BackgroundProperty, CreateItemMultiBinding("HighlightBrushMultiConverter", "HighlightedItem"));
        button.Bind(Button.BorderBrushProperty, CreateItemMultiBinding("HighlightBorderBrushMultiConverter", "HighlightedItem"));
        button.Bind(Button.BorderThicknessProperty, CreateItemMultiBinding("HighlightBorderThicknessMultiConverter", "HighlightedItem"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        button.Content = panel;

        var image = new Image
        {
            Width = 24,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(image);
        // The image shows only when ImageMemberPath is a non-empty string.
        var imageVisibleBinding = FindAncestorBinding(ImageMemberPathProperty.Name);
        imageVisibleBinding.Converter = StringConverters.IsNotNullOrEmpty;
        image.Bind(IsVisibleProperty, imageVisibleBinding);
        image.Bind(Image.SourceProperty, CreateItemMultiBinding("ImageMemberMultiConverter", ImageMemberPathProperty.Name));

        var textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(textBlock);
        textBlock.Bind(TextBlock.TextProperty, CreateItemMultiBinding("DisplayMemberMultiConverter", DisplayMemberPathProperty.Name));

        return button;
    }

    /// <summary>
    /// Creates a binding to a property of the enclosing dropdown.
    /// </summary>
    private static Binding FindAncestorBinding(string path)
    {
        // The logical tree is searched, so a button generated inside ItemsList finds this dropdown
        // as its nearest SearchableDropdown ancestor.
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(SearchableDropdown),
                Tree = TreeType.Logical
            }
        };
    }

    /// <summary>
    /// Creates a multi-binding of the item and a dropdown property, using the converter resource with the given key.
    /// </summary>
    private MultiBinding CreateItemMultiBinding(string converterKey, string ancestorPath)
    {
        var multiBinding = new MultiBinding
        {
            Converter = this.FindResource(converterKey) as IMultiValueConverter
        };
        // The item must be added first and the dropdown property second, matching values[0] and
        // values[1] in the converters.
        multiBinding.Bindings.Add(new Binding());
        multiBinding.Bindings.Add(FindAncestorBinding(ancestorPath));
        return multiBinding;
    }

    #endregion
}
