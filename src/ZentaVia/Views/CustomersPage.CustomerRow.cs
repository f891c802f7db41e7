/*
 * Builds in code the visual tree for one customer row of a table: a Border with a bottom line,
 * holding a horizontal StackPanel of DravonexTableCell columns. Per-row values such as name,
 * email, phone and avatar bind to the row's own data context. Column widths, visibility flags and
 * action commands go through PageBinding to the DataContext of the nearest ItemsControl ancestor,
 * so every row shares the page's sizing and commands. The order in which cells are added to the
 * StackPanel sets the column order from left to right.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;

namespace ZentaVia.Views
{
    public partial class CustomersPage : UserControl
    {
        private partial class CustomerRowTemplate
        {
            /// <summary>
            /// Returns a new tree on each call, so each row gets its own controls. The
            /// serviceProvider is used only to resolve the localized tooltips in CreateIconButton.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                var row = new Border
                {
                    Padding = new Thickness(24, 0, 0, 0),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    MinHeight = 52
                };
                // A dynamic resource reference lets the border brush follow theme resource changes
                // at runtime rather than being fixed once.
                row[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrush");
                // Adds or removes the "highlighted-row" style class as the row item's
                // IsHighlighted value changes, so styles that select on that class apply only to
                // highlighted rows.
                row.BindClass("highlighted-row", new Binding("IsHighlighted"), null);

                var cells = new StackPanel { Orientation = Orientation.Horizontal };
                row.Child = cells;

                // Customer column: avatar, name and secondary line
                var customerCell = new DravonexTableCell();
                // Width and visibility come from the page rather than the row item, so hiding or
                // resizing the customer column affects every row together.
                customerCell[!DravonexTableCell.ColumnWidthProperty] = PageBinding("ColumnWidths.CustomerColumnWidth");
                customerCell[!DravonexTableCell.IsColumnVisibleProperty] = PageBinding("ShowCustomerColumn");

                var customerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A corner radius of half the 40 by 40 size rounds the avatar into a circle, and
                // ClipToBounds keeps its child from drawing past the border's bounds.
                var avatar = new Border
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(20),
                    Margin = new Thickness(0, 0, 12, 0),
                    ClipToBounds = true
                };
                Grid.SetColumn(avatar, 0);
                avatar[!Border.BackgroundProperty] = new DynamicResourceExtension("PrimaryBrush");

                // The Panel places the initials and the image in the same space. HasProfileImage
                // and its negation keep exactly one of them visible.
                var avatarPanel = new Panel();
                var initials = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                initials[!TextBlock.TextProperty] = new Binding("Initials");
                // The leading "!" in the binding path negates the boolean, so the initials show
                // only when there is no profile image.
                initials[!Visual.IsVisibleProperty] = new Binding("!HasProfileImage");
                avatarPanel.Children.Add(initials);

                // UniformToFill covers the whole avatar and crops any overflow, so non-square
                // photos fill the circle without distortion.
                var image = new Image { Stretch = Stretch.UniformToFill };
                image[!Image.SourceProperty] = new Binding("ProfileImage");
                image[!Visual.IsVisibleProperty] = new Binding("HasProfileImage");
                avatarPanel.Children.Add(image);

                avatar.Child = avatarPanel;
                customerGrid.Children.Add(avatar);

                var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(namePanel, 1);

                // CharacterEllipsis cuts long names inside the star-sized grid column instead of
                // letting them push the layout wider.
                var nameText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameText[!TextBlock.TextProperty] = new Binding("Name");
                nameText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimaryBrush");
                namePanel.Children.Add(nameText);

                var emailText = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                emailText[!TextBlock.TextProperty] = new Binding("Email");
                emailText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextTertiaryBrush");
                namePanel.Children.Add(emailText);

                customerGrid.Children.Add(namePanel);
                customerCell.CellContent = customerGrid;
                cells.Children.Add(customerCell);

                // Each plain column binds its text to the row item and its width and visibility to
                // page-level paths, for example ShowPhoneColumn for the phone column.
                cells.Children.Add(CreateTextCell("Phone", "ColumnWidths.PhoneColumnWidth", "ShowPhoneColumn"));
                cells.Children.Add(CreateTextCell("Address", "ColumnWidths.AddressColumnWidth", "ShowAddressColumn"));
                cells.Children.Add(CreateTextCell("LastTransactionDate", "ColumnWidths.LastTransactionColumnWidth", "ShowLastTransactionColumn"));
                cells.Children.Add(CreateTextCell("Status", "ColumnWidths.StatusColumnWidth", "ShowStatusColumn"));

                // Actions column
                var actionsCell = new DravonexTableCell { ShowSeparator = false };
                actionsCell[!DravonexTableCell.ColumnWidthProperty] = PageBinding("ColumnWidths.ActionsColumnWidth");

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 4
                };
                // The tooltip strings are passed as keys to LocExtension. Only the delete button
                // sets the danger flag, which adds the "danger" style class.
                actions.Children.Add(CreateIconButton(serviceProvider, "View History", "ViewHistoryCommand",
                    "M12 8v4l3 3m6-3a9 9 0 11-18 0 9 9 0 0118 0z", false));
                actions.Children.Add(CreateIconButton(serviceProvider, "Edit", "EditCustomerCommand",
                    "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z", false));
                actions.Children.Add(CreateIconButton(serviceProvider, "Delete", "DeleteCustomerCommand",
                    "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z", true));

                actionsCell.CellContent = actions;
                cells.Children.Add(actionsCell);

                return row;
            }

            /// <summary>
            /// Prefixes the path with "DataContext." and resolves it from the nearest ItemsControl
            /// ancestor. For example, "ShowStatusColumn" becomes "DataContext.ShowStatusColumn" on
            /// that control. It only resolves once the row is attached beneath an ItemsControl.
            /// </summary>
            private static Binding PageBinding(string path)
            {
                return new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }

            private static DravonexTableCell CreateTextCell(string textPath, string widthPath, string visiblePath)
            {
                var cell = new DravonexTableCell();
                cell[!DravonexTableCell.TextProperty] = new Binding(textPath);
                cell[!DravonexTableCell.ColumnWidthProperty] = PageBinding(widthPath);
                cell[!DravonexTableCell.IsColumnVisibleProperty] = PageBinding(visiblePath);
                return cell;
            }

            private static Button CreateIconButton(IServiceProvider serviceProvider, string tip, string commandPath, string iconData, bool danger)
            {
                var button = new Button();
                button.Classes.Add("icon-button");
                if (danger)
                {
                    button.Classes.Add("danger");
                }

                // ProvideValue may return either a binding or a plain value. A binding is attached
                // with Bind so the tooltip can update, and any other value is set directly.
                object tipValue = new LocExtension(tip).ProvideValue(serviceProvider);
                if (tipValue is BindingBase tipBinding)
                {
                    button.Bind(ToolTip.TipProperty, tipBinding);
                }
                else
                {
                    ToolTip.SetTip(button, tipValue);
                }

                // The command path is resolved on the page, while the parameter below is the row
                // item. One command instance therefore serves every row and learns which customer
                // was clicked.
                button[!Button.CommandProperty] = PageBinding(commandPath);
                // A Binding with no path binds to the whole DataContext, which here is the row's
                // customer item.
                button[!Button.CommandParameterProperty] = new Binding();

                // Geometry.Parse reads the SVG-style path string when the row is built, so
                // malformed path data would throw during Build.
                button.Content = new PathIcon
                {
                    Data = Geometry.Parse(iconData),
                    Width = 16,
                    Height = 16
                };
                return button;
            }
        }
    }
}
