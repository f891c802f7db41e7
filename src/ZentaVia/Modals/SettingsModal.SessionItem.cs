/*
 * Builds in code the visual for one session entry: a card whose two-column grid holds the item's
 * Text and LastSeen on the left and a revoke button on the right. Text fields bind to the item's
 * own data context. The button's command is found on the data context of the nearest ItemsControl
 * ancestor, so the control needs to sit inside an ItemsControl whose data context exposes
 * RevokeSessionCommand.
 */
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZentaVia.Modals;

public partial class SettingsModal : UserControl
{
    #region Session item template

    /// <summary>
    /// The provider is used only to resolve the localized "Revoke" label.
    /// </summary>
    private static Control BuildSessionItem(IServiceProvider provider)
    {
        var card = new Border
        {
            Padding = new Thickness(16, 16, 16, 16),
            Margin = new Thickness(0, 0, 0, 4)
        };
        card.Classes.Add("item-card");

        // The star column takes the leftover width for the text, and the Auto column sizes to the
        // button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            ColumnSpacing = 16,
            MinHeight = 40
        };
        card.Child = grid;

        var infoPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var titleText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Text"));
        titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextPrimaryBrush"));
        infoPanel.Children.Add(titleText);

        var lastSeenText = new TextBlock
        {
            FontSize = 12
        };
        // The localized format string places the LastSeen value at {0}.
        lastSeenText.Bind(TextBlock.TextProperty, new Binding("LastSeen") { StringFormat = LocalizationManager.GetString("Last seen {0}") });
        lastSeenText.Bind(TextBlock.ForegroundProperty, lastSeenText.GetResourceObservable("TextTertiaryBrush"));
        infoPanel.Children.Add(lastSeenText);

        var revokeButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 6, 12, 6),
            MinHeight = 0
        };
        Grid.SetColumn(revokeButton, 1);
        revokeButton.Classes.Add("danger-outline-button");

        var revokeContent = new LocExtension("Revoke").ProvideValue(provider);
        // ProvideValue can yield either a binding or a plain value, so both cases are handled.
        if (revokeContent is BindingBase revokeContentBinding)
            revokeButton.Bind(ContentControl.ContentProperty, revokeContentBinding);
        else
            revokeButton.Content = revokeContent;

        // Inside the template, DataContext is the session itself, so the command has to be reached
        // through the ancestor ItemsControl.
        revokeButton.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(SettingsModalViewModel.RevokeSessionCommand)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the whole session item as the command parameter.
        revokeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(revokeButton);

        return card;
    }

    #endregion
}
