using Avalonia.Controls;
using ZentaVia.Localization;

namespace ZentaVia.Views;

/// <summary>
/// The program's window: the page navigation on the left, the chosen page beside it, and the modals above both.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>One entry per page in the build: its title and how to make its view with its view model.</summary>
    private static readonly (string Title, Func<Control> Create)[] Pages = [];

    /// <summary>The modal views, each bound to its App-level view model.</summary>
    private static readonly Func<Control>[] Modals = [];

    public MainWindow()
    {
        InitializeComponent();
        foreach (var (title, create) in Pages)
        {
            var button = new Button { Content = title.Translate(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Classes = { "ghost" } };
            button.Click += (_, _) => PageHost.Content = create();
            Navigation.Children.Add(button);
        }
        foreach (var create in Modals)
            ModalLayer.Children.Add(create());
    }
}
