/*
 * Headless UI checks of the shell: the main window's theme resources and table styles, the modal
 * overlay's close rules, and how the Loc markup extension rejoins a key that was split at
 * apostrophes. Each test builds its own window or object and reads the result straight from
 * controls or resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls;
using ZentaVia.Localization;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class ShellTests
{
    [AvaloniaFact]
    public void MainWindow_opens_with_theme_and_table_styles()
    {
        // The rows control has the table-rows class and is put in the window's ModalLayer panel so
        // the window's styles reach it. The asserts expect a StackPanel items panel with one child
        // per source item, here 2.
        var rows = new ItemsControl { Classes = { "table-rows" }, ItemsSource = new[] { "a", "b" } };
        var window = new MainWindow();
        window.Show();
        ((Panel)window.FindControl<Panel>("ModalLayer")!).Children.Add(rows);
        window.UpdateLayout();

        Assert.IsAssignableFrom<ISolidColorBrush>(window.FindResource("PrimaryBrush"));
        Assert.Equal(30.0, window.FindResource("FormControlHeightCompact"));
        Assert.IsType<StackPanel>(rows.ItemsPanelRoot);
        Assert.Equal(2, rows.ItemsPanelRoot!.Children.Count);
    }

    [AvaloniaFact]
    public void ModalOverlay_closes_on_backdrop_and_escape_only_where_allowed()
    {
        var closed = 0;
        // ClosingCommand only counts calls and never clears IsOpen, so the overlay stays open and
        // each later click or key still reaches it.
        var overlay = new ModalOverlay { IsOpen = true, ClosingCommand = new RelayCommand(() => closed++), ModalContent = new Border { Width = 100, Height = 100 } };
        var window = new Window { Width = 600, Height = 400, Content = overlay };
        window.Show();

        // Point (5,5) is outside the 100×100 content, on the backdrop. With both close options at
        // their defaults, this click and Escape give 2 calls.
        window.MouseDown(new(5, 5), MouseButton.Left);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(2, closed);
        Assert.Equal(552, overlay.AvailableWidth);

        // With both options off, the same click and key must leave the count at 2.
        overlay.CloseOnBackdropClick = false;
        overlay.CloseOnEscape = false;
        window.MouseDown(new(5, 5), MouseButton.Left);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(2, closed);

        overlay.IsOpen = false;
        window.UpdateLayout();
        Assert.False(((Visual)overlay.GetVisualChildren().First()).IsVisible);
    }

    [AvaloniaFact]
    public void Loc_key_split_at_apostrophes_comes_back_whole()
    {
        // The pieces are joined with an apostrophe between each pair, so ("Won", "t fit") gives
        // "Won't fit". The service provider is passed as null.
        Assert.Equal("Won't fit", new LocExtension("Won", "t fit").ProvideValue(null!));
        Assert.Equal("Click 'Edit Dashboard' to add widgets", new LocExtension("Click ", "Edit Dashboard", " to add widgets").ProvideValue(null!));
    }
}
