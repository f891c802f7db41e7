namespace ZentaVia.ViewModels;

/// <summary>Whether a table shows its row check boxes.</summary>
public class SelectionState
{
    /// <summary>
    /// False until set, so the check boxes start hidden.
    /// </summary>
    public bool ShowCheckboxes { get; set; }
}
