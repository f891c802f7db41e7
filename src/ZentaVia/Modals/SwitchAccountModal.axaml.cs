/*
 * Lets the user confirm the highlighted account with Enter: a key handler runs the view model's
 * select command on the current selection, doing nothing until a switch-account view model is the
 * data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>
/// Modal for switching between accounts.
/// </summary>
public partial class SwitchAccountModal : UserControl
{
    public SwitchAccountModal()
    {
        InitializeComponent();
        KeyDown += Modal_KeyDown;
    }

    private void Modal_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not SwitchAccountModalViewModel vm)
            return;

        // Handle Enter key on selected account
        if (e.Key == Key.Enter && vm.SelectedAccount != null)
        {
            vm.SelectAccountCommand.Execute(vm.SelectedAccount);
            // Marking the event handled stops this Enter press from bubbling on to parent
            // controls.
            e.Handled = true;
        }
    }
}
