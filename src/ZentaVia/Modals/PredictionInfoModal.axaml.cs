using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>
/// Modal explaining how the prediction system works.
/// </summary>
public partial class PredictionInfoModal : UserControl
{
    public PredictionInfoModal()
    {
        // Builds the controls declared in the matching AXAML markup.
        InitializeComponent();
    }
}
