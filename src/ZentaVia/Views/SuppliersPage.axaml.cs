/*
 * Builds in code the row template for the suppliers table. Each row is a bordered horizontal strip
 * of DravonexTableCell columns. The supplier name, email, contact, phone, country and payment
 * terms come from the row item. Column widths, column visibility and the edit and delete commands
 * come instead from the DataContext of the nearest ItemsControl, so every row reads the same
 * layout state. Theme brushes are bound through resource observables rather than set once. The
 * page constructor only loads the XAML part.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using static ZentaVia.Localization.LocalizationService;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

public partial class SuppliersPage : UserControl
{
    /// <summary>
    /// Path markup that CreateActionButton turns into the 16x16 button icons through
    /// Geometry.Parse.
    /// </summary>
    private const string EditIconData = "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";
    private const string DeleteIconData = "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";

    /// <summary>
    /// A single static template is shared by all rows; each time it is applied, the lambda ignores
    /// its arguments and builds a fresh control tree whose bindings resolve against the item set as
    /// its DataContext.
    /// </summary>
    public static readonly FuncDataTemplate<object> SupplierRowTemplate = new((_, _) => CreateSupplierRow());

    public SuppliersPage() => InitializeComponent();

    /// <summary>
    /// Cells are added to a horizontal StackPanel, so they appear left to right in exactly the
    /// order they are added below.
    /// </summary>
    private static Control CreateSupplierRow()
    {
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");
        // Adds the highlighted-row style class while the item's IsHighlighted is true and removes
        // it when it turns false.
        row.BindClass("highlighted-row", new Binding("IsHighlighted"), null);

        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        // Supplier column: avatar, name and email
        var supplierCell = CreateCell("SupplierColumnWidth", "ShowSupplierColumn");
        var supplierGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        supplierCell.CellContent = supplierGrid;

        var avatar = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            ClipToBounds = true
        };
        Grid.SetColumn(avatar, 0);
        BindResource(avatar, Border.BackgroundProperty, "PrimaryBrush");

        var avatarContent = new Panel();
        avatar.Child = avatarContent;

        var initials = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        // The leading "!" negates the bound value, and the logo below binds the same HasLogo
        // without it, so only one of initials or logo is visible at a time.
        initials.Bind(Visual.IsVisibleProperty, new Binding("!HasLogo"));
        avatarContent.Children.Add(initials);

        var logo = new Image { Stretch = Stretch.UniformToFill };
        logo.Bind(Image.SourceProperty, new Binding("LogoSource"));
        logo.Bind(Visual.IsVisibleProperty, new Binding("HasLogo"));
        avatarContent.Children.Add(logo);

        supplierGrid.Children.Add(avatar);

        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nameStack, 1);

        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        nameStack.Children.Add(name);

        var email = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        email.Bind(TextBlock.TextProperty, new Binding("Email"));
        BindResource(email, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        nameStack.Children.Add(email);

        supplierGrid.Children.Add(nameStack);
        cells.Children.Add(supplierCell);

        // Detail columns
        cells.Children.Add(CreateTextCell("ContactPerson", "ContactColumnWidth", "ShowContactColumn"));
        cells.Children.Add(CreateTextCell("Phone", "PhoneColumnWidth", "ShowPhoneColumn"));
        cells.Children.Add(CreateTextCell("Country", "CountryColumnWidth", "ShowCountryColumn"));
        cells.Children.Add(CreateTextCell("PaymentTerms", "TermsColumnWidth", "ShowTermsColumn"));

        // Actions column
        var actionsCell = CreateCell("ActionsColumnWidth", null);
        // This is the last cell in the row, so it has no following column to separate from.
        actionsCell.ShowSeparator = false;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        actionsCell.CellContent = actions;

        actions.Children.Add(CreateActionButton("Edit", "EditSupplierCommand", EditIconData, false));
        actions.Children.Add(CreateActionButton("Delete", "DeleteSupplierCommand", DeleteIconData, true));

        cells.Children.Add(actionsCell);

        return row;
    }

    private static DravonexTableCell CreateTextCell(string textPath, string widthProperty, string visibleProperty)
    {
        var cell = new DravonexTableCell();
        cell.Bind(DravonexTableCell.TextProperty, new Binding(textPath));
        BindColumn(cell, widthProperty, visibleProperty);
        return cell;
    }

    private static DravonexTableCell CreateCell(string widthProperty, string? visibleProperty)
    {
        var cell = new DravonexTableCell();
        BindColumn(cell, widthProperty, visibleProperty);
        return cell;
    }

    private static void BindColumn(DravonexTableCell cell, string widthProperty, string? visibleProperty)
    {
        // For example, "PhoneColumnWidth" becomes the path
        // DataContext.ColumnWidths.PhoneColumnWidth on the ItemsControl ancestor.
        cell.Bind(DravonexTableCell.ColumnWidthProperty, ListBinding($"ColumnWidths.{widthProperty}"));
        if (visibleProperty != null)
            cell.Bind(DravonexTableCell.IsColumnVisibleProperty, ListBinding(visibleProperty));
    }

    private static Button CreateActionButton(string tooltipKey, string commandProperty, string iconData, bool isDanger)
    {
        var button = new Button();
        button.Classes.Add("icon-button");
        if (isDanger)
            button.Classes.Add("danger");
        // The localized text is fetched once, when the button is built, with no service provider
        // passed to the extension.
        ToolTip.SetTip(button, new LocExtension(tooltipKey).ProvideValue(null!));
        button.Bind(Button.CommandProperty, ListBinding(commandProperty));
        // A Binding with no path yields the DataContext itself, which is the row's item, so the
        // command receives the supplier to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconData),
            Width = 16,
            Height = 16
        };
        return button;
    }

    /// <summary>
    /// A row's DataContext is its item, so list-level values need this relative source. It walks up
    /// to the first ItemsControl ancestor and reads from that control's DataContext. For example,
    /// "EditSupplierCommand" becomes DataContext.EditSupplierCommand on that control.
    /// </summary>
    private static Binding ListBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };

    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
    {
        // The resource observable emits the current value and then emits again whenever the
        // resource under that key changes.
        control.Bind(property, control.GetResourceObservable(resourceKey));
    }
}
