using System;
using System.ComponentModel;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
#pragma warning disable AVLN3001, AVLN3002, AVLN3003

namespace ZentaVia.Views;

partial class RentalInventoryPage
{
    partial class XamlClosure_104
    {
        public static object Build_1(IServiceProvider prov)
        {
            var ctx = CreateContext(prov);
            var inpcAccessor = new Func<WeakReference<object>, IPropertyInfo, IPropertyAccessor>(PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            var avaloniaAccessor = new Func<WeakReference<object>, IPropertyInfo, IPropertyAccessor>(PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor);

            // Binding to a property of the row item.
            CompiledBindingExtension ItemBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, inpcAccessor)
                    .Build());

            // Path to the page view model via the enclosing ItemsControl.
            CompiledBindingPathBuilder PageViewModelPath() =>
                new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property((IPropertyInfo)(StyledProperty<object>)StyledElement.DataContextProperty, avaloniaAccessor)
                    .TypeCast<RentalInventoryPageViewModel>();

            CompiledBindingExtension PageBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(PageViewModelPath()
                    .Property(property, inpcAccessor)
                    .Build());

            CompiledBindingExtension ColumnWidthBinding(IPropertyInfo column) =>
                new CompiledBindingExtension(PageViewModelPath()
                    .Property(XamlIlHelpers.ajix(), inpcAccessor)
                    .Property(column, inpcAccessor)
                    .Build());

            void BindCompiled(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding)
            {
                ctx.ProvideTargetProperty = property;
                CompiledBinding value = binding.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                target.Bind(property, (BindingBase)value);
            }

            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var resource = new DynamicResourceExtension((object)key);
                ctx.ProvideTargetProperty = property;
                BindingBase value = resource.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                target.Bind(property, value);
            }

            void EndElement(object element)
            {
                ctx.PopParent();
                ((ISupportInitialize)element).EndInit();
            }

            DravonexTableCell BeginCell(Panel panel)
            {
                var cell = new DravonexTableCell();
                ((ISupportInitialize)cell).BeginInit();
                panel.Children.Add(cell);
                ctx.PushParent(cell);
                return cell;
            }

            TextBlock BeginTextBlock(Panel panel)
            {
                var textBlock = new TextBlock();
                ((ISupportInitialize)textBlock).BeginInit();
                panel.Children.Add(textBlock);
                ctx.PushParent(textBlock);
                return textBlock;
            }

            void AddTextCell(Panel panel, IPropertyInfo text, IPropertyInfo width, IPropertyInfo visible)
            {
                var cell = BeginCell(panel);
                BindCompiled(cell, DravonexTableCell.TextProperty, ItemBinding(text));
                BindCompiled(cell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding(width));
                BindCompiled(cell, DravonexTableCell.IsColumnVisibleProperty, PageBinding(visible));
                EndElement(cell);
            }

            Button BeginIconButton(Panel panel, string toolTip, IPropertyInfo command, string? extraClass = null)
            {
                var button = new Button();
                ((ISupportInitialize)button).BeginInit();
                panel.Children.Add(button);
                ctx.PushParent(button);
                button.Classes.Add("icon-button");
                if (extraClass != null)
                {
                    button.Classes.Add(extraClass);
                }

                var tip = new LocExtension(toolTip);
                ctx.ProvideTargetProperty = ToolTip.TipProperty;
                object tipValue = tip.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                XamlDynamicSetters.alva(button, tipValue);

                BindCompiled(button, Button.CommandProperty, PageBinding(command));
                BindCompiled(button, Button.CommandParameterProperty, new CompiledBindingExtension());
                return button;
            }

            void EndIconButton(Button button, string iconData)
            {
                var icon = new PathIcon();
                ((ISupportInitialize)icon).BeginInit();
                button.Content = icon;
                icon.Data = Geometry.Parse(iconData);
                icon.Width = 16d;
                icon.Height = 16d;
                ((ISupportInitialize)icon).EndInit();
                EndElement(button);
            }

            ctx.IntermediateRoot = new Border();
            object root = ctx.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var rowBorder = (Border)root;
            ctx.PushParent(rowBorder);
            rowBorder.Padding = new Thickness(24d, 0d, 0d, 0d);
            BindResource(rowBorder, Border.BorderBrushProperty, "BorderBrush");
            rowBorder.BorderThickness = new Thickness(0d, 0d, 0d, 1d);
            rowBorder.MinHeight = 56d;

            var row = new StackPanel();
            ((ISupportInitialize)row).BeginInit();
            rowBorder.Child = row;
            ctx.PushParent(row);
            row.Orientation = Orientation.Horizontal;

            // Name and detail column
            var nameCell = BeginCell(row);
            BindCompiled(nameCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding(XamlIlHelpers.ajja()));
            BindCompiled(nameCell, DravonexTableCell.IsColumnVisibleProperty, PageBinding(XamlIlHelpers.ajjd()));
            var nameStack = new StackPanel();
            ((ISupportInitialize)nameStack).BeginInit();
            nameCell.CellContent = nameStack;
            ctx.PushParent(nameStack);
            nameStack.VerticalAlignment = VerticalAlignment.Center;

            var nameText = BeginTextBlock(nameStack);
            BindCompiled(nameText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.ajkn()));
            nameText.FontSize = 14d;
            nameText.FontWeight = FontWeight.Medium;
            BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            EndElement(nameText);

            var detailText = BeginTextBlock(nameStack);
            BindCompiled(detailText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.ajkq()));
            detailText.FontSize = 12d;
            BindResource(detailText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
            detailText.TextTrimming = TextTrimming.CharacterEllipsis;
            EndElement(detailText);

            EndElement(nameStack);
            EndElement(nameCell);

            // Status badge column
            var statusCell = BeginCell(row);
            BindCompiled(statusCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding(XamlIlHelpers.ajjg()));
            BindCompiled(statusCell, DravonexTableCell.IsColumnVisibleProperty, PageBinding(XamlIlHelpers.ajjj()));
            var statusBadge = new Border();
            ((ISupportInitialize)statusBadge).BeginInit();
            statusCell.CellContent = statusBadge;
            ctx.PushParent(statusBadge);
            statusBadge.VerticalAlignment = VerticalAlignment.Center;
            statusBadge.HorizontalAlignment = HorizontalAlignment.Left;
            statusBadge.Padding = new Thickness(8d, 4d, 8d, 4d);
            statusBadge.CornerRadius = new CornerRadius(4d, 4d, 4d, 4d);
            var statusBackground = ItemBinding(XamlIlHelpers.ajkt());
            statusBackground.Converter = StatusConverters.RentalItemStatusBackground;
            BindCompiled(statusBadge, Border.BackgroundProperty, statusBackground);

            var statusText = new TextBlock();
            ((ISupportInitialize)statusText).BeginInit();
            statusBadge.Child = statusText;
            ctx.PushParent(statusText);
            var statusTextBinding = ItemBinding(XamlIlHelpers.ajkt());
            ctx.PushParent(statusTextBinding);
            var translateConverter = new StaticResourceExtension((object)"TranslateConverter");
            ctx.ProvideTargetProperty = XamlIlHelpers.vwm();
            object translateValue = translateConverter.ProvideValue(ctx);
            ctx.ProvideTargetProperty = null;
            statusTextBinding.Converter = (IValueConverter)translateValue;
            ctx.PopParent();
            BindCompiled(statusText, TextBlock.TextProperty, statusTextBinding);
            statusText.FontSize = 12d;
            statusText.FontWeight = FontWeight.Medium;
            var statusForeground = ItemBinding(XamlIlHelpers.ajkt());
            statusForeground.Converter = StatusConverters.RentalItemStatusForeground;
            BindCompiled(statusText, TextBlock.ForegroundProperty, statusForeground);
            EndElement(statusText);

            EndElement(statusBadge);
            EndElement(statusCell);

            // Plain text columns
            AddTextCell(row, XamlIlHelpers.ajkw(), XamlIlHelpers.ajjm(), XamlIlHelpers.ajjp());
            AddTextCell(row, XamlIlHelpers.ajky(), XamlIlHelpers.ajjs(), XamlIlHelpers.ajjv());
            AddTextCell(row, XamlIlHelpers.ajla(), XamlIlHelpers.ajke(), XamlIlHelpers.ajkh());
            AddTextCell(row, XamlIlHelpers.ajlc(), XamlIlHelpers.ajjy(), XamlIlHelpers.ajkb());
            AddTextCell(row, XamlIlHelpers.ajlj(), XamlIlHelpers.ajjm(), XamlIlHelpers.ajjp());
            AddTextCell(row, XamlIlHelpers.ajlc(), XamlIlHelpers.ajke(), XamlIlHelpers.ajkh());

            // Actions column
            var actionsCell = BeginCell(row);
            BindCompiled(actionsCell, DravonexTableCell.ColumnWidthProperty, ColumnWidthBinding(XamlIlHelpers.ajkk()));
            actionsCell.ShowSeparator = false;
            var actions = new StackPanel();
            ((ISupportInitialize)actions).BeginInit();
            actionsCell.CellContent = actions;
            ctx.PushParent(actions);
            actions.Orientation = Orientation.Horizontal;
            actions.HorizontalAlignment = HorizontalAlignment.Left;
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.Spacing = 4d;

            var calendarButton = BeginIconButton(actions, "View Availability Calendar", XamlIlHelpers.ajle());
            EndIconButton(calendarButton, "M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM9 10H7v2h2v-2zm4 0h-2v2h2v-2zm4 0h-2v2h2v-2z");

            var rentOutButton = BeginIconButton(actions, "Rent Out", XamlIlHelpers.ajlg());
            BindCompiled(rentOutButton, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.ajlj()));
            EndIconButton(rentOutButton, "M12.65 10C11.83 7.67 9.61 6 7 6c-3.31 0-6 2.69-6 6s2.69 6 6 6c2.61 0 4.83-1.67 5.65-4H17v4h4v-4h2v-4H12.65zM7 14c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z");

            var editButton = BeginIconButton(actions, "Edit", XamlIlHelpers.ajll());
            EndIconButton(editButton, "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z");

            var deleteButton = BeginIconButton(actions, "Delete", XamlIlHelpers.ajln(), "danger");
            EndIconButton(deleteButton, "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z");

            EndElement(actions);
            EndElement(actionsCell);

            EndElement(row);
            EndElement(root);
            return root;
        }
    }
}
