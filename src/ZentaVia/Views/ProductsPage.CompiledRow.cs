/*
 * Builds the visual tree for one row of the products table and wires every part of it to data.
 * Each call returns a fresh Border that holds a horizontal StackPanel of cells: a selection
 * checkbox, a title with a subtitle, a type badge, five text columns, a check icon and Edit/Delete
 * buttons. Values shown in the row come from bindings on the row's own DataContext (ItemBinding).
 * Column widths, column visibility and the button commands come from the ProductsPageViewModel
 * found on the nearest ItemsControl ancestor (PageBinding). Brushes are dynamic resources, so they
 * follow theme changes after the row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using CompiledAvaloniaXaml;

namespace ZentaVia.Views;

public partial class ProductsPage : UserControl
{
    private partial class XamlClosure_100
    {
        /// <summary>
        /// Each path string is handed to Geometry.Parse every time a row is built, so every row
        /// gets its own geometry objects.
        /// </summary>
        private const string EditIconData =
            "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";

        private const string DeleteIconData =
            "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";

        private const string CheckIconData =
            "M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z";

        /// <summary>
        /// Builds one product row of the products table.
        /// </summary>
        public static object Build_1(IServiceProvider serviceProvider)
        {
            // This is null when the service is missing or the root object is not a ProductsPage;
            // the checkbox handler is then skipped and the converter lookup relies on Application
            // resources alone.
            var page = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ProductsPage;

            var row = new Border
            {
                Padding = new Thickness(24, 0, 0, 0),
                BorderThickness = new Thickness(0, 0, 0, 1),
                MinHeight = 52
            };
            BindResource(row, Border.BorderBrushProperty, "BorderBrush", serviceProvider);
            // Adds or removes the CSS-like class on the row as the bound item property changes, so
            // styles can target highlighted rows.
            row.BindClass("highlighted-row", ItemBinding(XamlIlHelpers.airu()).ProvideValue(serviceProvider), null);

            var columns = new StackPanel { Orientation = Orientation.Horizontal };
            row.Child = columns;

            // Selection checkbox
            var checkBoxPanel = new Panel();
            // The width comes from a two-step path on the page view model, which is the same first
            // step that CreateCell uses for every other column width.
            BindTo(checkBoxPanel, Layoutable.WidthProperty, PageBinding(XamlIlHelpers.aipl(), XamlIlHelpers.aipo()), serviceProvider);
            BindTo(checkBoxPanel, Visual.IsVisibleProperty, PageBinding(XamlIlHelpers.aiop(), XamlIlHelpers.ahdx()), serviceProvider);
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindTo(checkBox, ToggleButton.IsCheckedProperty, ItemBinding(XamlIlHelpers.airx()), serviceProvider);
            if (page != null)
            {
                // The handler is added with Direct and Bubble strategies, so it runs for the
                // checkbox's own Click, and only when the page was resolved above.
                checkBox.AddHandler(Button.ClickEvent, page.OnRowCheckBoxClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            checkBoxPanel.Children.Add(checkBox);
            columns.Children.Add(checkBoxPanel);

            // Title with subtitle
            var titleCell = CreateCell(XamlIlHelpers.aipr(), XamlIlHelpers.aipu(), serviceProvider);
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var primaryText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            BindTo(primaryText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.aisa()), serviceProvider);
            BindResource(primaryText, TextBlock.ForegroundProperty, "TextPrimaryBrush", serviceProvider);
            titleStack.Children.Add(primaryText);
            var secondaryText = new TextBlock { FontSize = 12 };
            BindTo(secondaryText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.aisd()), serviceProvider);
            BindResource(secondaryText, TextBlock.ForegroundProperty, "TextTertiaryBrush", serviceProvider);
            titleStack.Children.Add(secondaryText);
            titleCell.CellContent = titleStack;
            columns.Children.Add(titleCell);

            // Type badge
            var typeCell = CreateCell(XamlIlHelpers.aipx(), XamlIlHelpers.aiqa(), serviceProvider);
            var badge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4)
            };
            // The background, text and foreground of the badge each take a separate binding on the
            // same item property, because each one needs its own converter.
            var badgeBackground = ItemBinding(XamlIlHelpers.aisg());
            badgeBackground.Converter = StatusConverters.ItemTypeBadgeBackground;
            BindTo(badge, Border.BackgroundProperty, badgeBackground, serviceProvider);
            var badgeText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Medium
            };
            var badgeTextBinding = ItemBinding(XamlIlHelpers.aisg());
            // If neither the page nor the application has this resource, or it is not an
            // IValueConverter, Converter stays null and the raw value is shown.
            badgeTextBinding.Converter = FindResource(page, "TranslateConverter") as Avalonia.Data.Converters.IValueConverter;
            BindTo(badgeText, TextBlock.TextProperty, badgeTextBinding, serviceProvider);
            var badgeForeground = ItemBinding(XamlIlHelpers.aisg());
            badgeForeground.Converter = StatusConverters.ItemTypeBadgeForeground;
            BindTo(badgeText, TextBlock.ForegroundProperty, badgeForeground, serviceProvider);
            badge.Child = badgeText;
            typeCell.CellContent = badge;
            columns.Children.Add(typeCell);

            // Text columns
            var firstTextBinding = ItemBinding(XamlIlHelpers.aisj());
            // "-" is shown both when the value is null and when the binding cannot resolve; none
            // of the other text columns set a placeholder.
            firstTextBinding.TargetNullValue = "-";
            firstTextBinding.FallbackValue = "-";
            columns.Children.Add(CreateTextCell(firstTextBinding, XamlIlHelpers.aiqd(), XamlIlHelpers.aiqg(), serviceProvider));
            columns.Children.Add(CreateTextCell(ItemBinding(XamlIlHelpers.aism()), XamlIlHelpers.aiqj(), XamlIlHelpers.aiqm(), serviceProvider));
            columns.Children.Add(CreateTextCell(ItemBinding(XamlIlHelpers.aisp()), XamlIlHelpers.aiqp(), XamlIlHelpers.aiqs(), serviceProvider));
            columns.Children.Add(CreateTextCell(ItemBinding(XamlIlHelpers.aiss()), XamlIlHelpers.aiqv(), XamlIlHelpers.aiqy(), serviceProvider));
            columns.Children.Add(CreateTextCell(ItemBinding(XamlIlHelpers.aisv()), XamlIlHelpers.airb(), XamlIlHelpers.aire(), serviceProvider));

            // Checkmark column
            var checkCell = CreateCell(XamlIlHelpers.airh(), XamlIlHelpers.airk(), serviceProvider);
            var checkIcon = new PathIcon
            {
                Data = Geometry.Parse(CheckIconData),
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            BindResource(checkIcon, TemplatedControl.ForegroundProperty, "SuccessBrush", serviceProvider);
            // The icon shows or hides per row from an item property, while its column slot is
            // still reserved by the cell's width binding.
            BindTo(checkIcon, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.aisy()), serviceProvider);
            checkCell.CellContent = checkIcon;
            columns.Children.Add(checkCell);

            // Actions
            var actionsCell = CreateCell(XamlIlHelpers.airn(), null, serviceProvider);
            actionsCell.ShowSeparator = false;
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            actions.Children.Add(CreateIconButton("Edit", XamlIlHelpers.aita(), EditIconData, serviceProvider));
            var deleteButton = CreateIconButton("Delete", XamlIlHelpers.aitc(), DeleteIconData, serviceProvider);
            // Marks the Delete button for the styles that target the "danger" class; Edit stays a
            // plain icon-button.
            deleteButton.Classes.Add("danger");
            actions.Children.Add(deleteButton);
            actionsCell.CellContent = actions;
            columns.Children.Add(actionsCell);

            return row;
        }

        /// <summary>
        /// Creates a table cell whose width, and optionally its visibility, follow the page view
        /// model. Callers fill in CellContent or Text afterwards and add the cell to the row
        /// themselves.
        /// </summary>
        private static DravonexTableCell CreateCell(IPropertyInfo widthProperty, IPropertyInfo? visibilityProperty, IServiceProvider services)
        {
            var cell = new DravonexTableCell();
            BindTo(cell, DravonexTableCell.ColumnWidthProperty, PageBinding(XamlIlHelpers.aipl(), widthProperty), services);
            if (visibilityProperty != null)
            {
                BindTo(cell, DravonexTableCell.IsColumnVisibleProperty, PageBinding(visibilityProperty), services);
            }
            return cell;
        }

        /// <summary>
        /// Binds the cell's Text to the item binding that is given, so the table cell itself
        /// renders the text and no child control is needed.
        /// </summary>
        private static DravonexTableCell CreateTextCell(CompiledBindingExtension textBinding, IPropertyInfo widthProperty, IPropertyInfo visibilityProperty, IServiceProvider services)
        {
            var cell = CreateCell(widthProperty, visibilityProperty, services);
            BindTo(cell, DravonexTableCell.TextProperty, textBinding, services);
            return cell;
        }

        private static Button CreateIconButton(string toolTipKey, IPropertyInfo commandProperty, string iconData, IServiceProvider services)
        {
            var button = new Button();
            button.Classes.Add("icon-button");
            // LocExtension may yield a binding or a plain value, and SetToolTip applies either
            // one.
            SetToolTip(button, new LocExtension(toolTipKey).ProvideValue(services));
            BindTo(button, Button.CommandProperty, PageBinding(commandProperty), services);
            // A CompiledBindingExtension with no path binds to the DataContext itself, so the
            // row's item becomes the command parameter and the command knows which product to act
            // on.
            button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(services));
            button.Content = new PathIcon
            {
                Data = Geometry.Parse(iconData),
                Width = 16,
                Height = 16
            };
            return button;
        }

        /// <summary>
        /// Builds a one-property binding relative to the row's DataContext. The INPC accessor makes
        /// the target update when the item raises PropertyChanged for that property.
        /// </summary>
        private static CompiledBindingExtension ItemBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Climbs to the first ItemsControl ancestor, reads its DataContext and casts it to
        /// ProductsPageViewModel. It then follows each given property in order, so PageBinding(a,
        /// b) reads viewModel.a.b. If the DataContext is not that view model type, the binding
        /// cannot resolve.
        /// </summary>
        private static CompiledBindingExtension PageBinding(params IPropertyInfo[] path)
        {
            var builder = new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<ProductsPageViewModel>();
            foreach (var property in path)
            {
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return new CompiledBindingExtension(builder.Build());
        }

        /// <summary>
        /// ProvideValue needs the same service provider as the row so the compiled binding can
        /// resolve its ancestor and data context at run time.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding, IServiceProvider services)
        {
            target.Bind(property, binding.ProvideValue(services));
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey, IServiceProvider services)
        {
            // A dynamic resource binding looks the key up again when resources change, unlike a
            // static lookup taken once.
            target.Bind(property, new DynamicResourceExtension(resourceKey).ProvideValue(services));
        }

        /// <summary>
        /// A tooltip that arrives as a binding is bound so it can update later, for example on a
        /// language change; any other value is set once.
        /// </summary>
        private static void SetToolTip(Control control, object? value)
        {
            if (value is BindingBase binding)
            {
                control.Bind(ToolTip.TipProperty, binding);
            }
            else
            {
                ToolTip.SetTip(control, value);
            }
        }

        /// <summary>
        /// The page's own resource lookup runs first, and the application resources are only
        /// searched when that returns null. The result is null if both fail or the page is null and
        /// there is no application.
        /// </summary>
        private static object? FindResource(ProductsPage? page, string key)
        {
            return page?.FindResource(key) ?? Application.Current?.FindResource(key);
        }
    }
}
