using ZentaVia.Services;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>
/// Code-behind for the entire RentalRecordsModals user control.
/// Hosts multiple modal overlays for the rental records page.
/// </summary>
public partial class RentalRecordsModals : UserControl
{
    /// <summary>
    /// InitializeComponent loads the markup, which holds the overlays; the view model comes only
    /// through the ViewModel property below.
    /// </summary>
    public RentalRecordsModals() => InitializeComponent();

    /// <summary>
    /// Styled property for the view model.
    /// </summary>
    public static readonly StyledProperty<RentalRecordsModalsViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<RentalRecordsModals, RentalRecordsModalsViewModel?>(nameof(ViewModel));

    /// <summary>
    /// Gets or sets the view model.
    /// </summary>
    public RentalRecordsModalsViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
