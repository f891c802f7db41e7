namespace ZentaVia.Services;

/// <summary>An undoable change: what it was, and how to take it back and do it again.</summary>
public class DelegateAction(string description, Action undo, Action redo)
{
    public string Description { get; } = description;

    public void Undo() => undo();

    public void Redo() => redo();
}

/// <summary>
/// The undo and redo history of the open company. Each action remembers the page it was made on, and
/// <see cref="UndoRedoPerformed"/> names that page so it can refresh.
/// </summary>
public class UndoRedoManager
{
    private readonly Stack<(DelegateAction Action, string? Page)> _undo = new();
    private readonly Stack<(DelegateAction Action, string? Page)> _redo = new();

    /// <summary>The page the user is on; the main window sets it.</summary>
    public string? CurrentPage { get; set; }

    /// <summary>Raised after an undo or redo, with the page of the action.</summary>
    public event EventHandler<string?>? UndoRedoPerformed;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public void RecordAction(DelegateAction action)
    {
        // The page is captured when the action is recorded. A new action clears redo, because
        // those steps no longer follow the current state.
        _undo.Push((action, CurrentPage));
        _redo.Clear();
    }

    public void Undo() => Move(_undo, _redo, a => a.Undo());

    public void Redo() => Move(_redo, _undo, a => a.Redo());

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private void Move(Stack<(DelegateAction Action, string? Page)> from, Stack<(DelegateAction Action, string? Page)> to, Action<DelegateAction> run)
    {
        // An empty stack is a no-op, and no event is raised.
        if (!from.TryPop(out var entry))
            return;
        // The entry moves to the other stack only after the action returns.
        run(entry.Action);
        to.Push(entry);
        UndoRedoPerformed?.Invoke(this, entry.Page);
    }
}
