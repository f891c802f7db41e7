using CommunityToolkit.Mvvm.ComponentModel;
using ZentaVia.Core.Data;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    /// <summary>Asks whether to delete; true when the user confirms.</summary>
    protected static Task<bool> ConfirmDeleteAsync(string title, string message) =>
        App.ConfirmModalViewModel.ShowAsync(title, message, "Delete".Translate());

    /// <summary>Asks whether to close a form whose edits are not saved.</summary>
    protected static Task<bool> ConfirmDiscardEditsAsync() =>
        App.ConfirmModalViewModel.ShowAsync("Discard changes?".Translate(), "Your changes have not been saved. Close without saving them?".Translate(), "Discard".Translate());

    /// <summary>Asks whether to close a new item's form that has something typed in it.</summary>
    protected static Task<bool> ConfirmDiscardNewAsync() =>
        App.ConfirmModalViewModel.ShowAsync("Discard this item?".Translate(), "What you entered has not been saved. Close without saving it?".Translate(), "Discard".Translate());

    /// <summary>
    /// Records a change just made as undoable; after it, its undo and its redo the company is marked modified and
    /// <paramref name="changed"/> runs.
    /// </summary>
    protected static void RecordChange(string description, Action undo, Action redo, Action changed)
    {
        // The company is captured now, so undo and redo mark the company that was open when the
        // change was made.
        var data = App.CompanyManager.CompanyData;
        void Changed()
        {
            data?.MarkAsModified();
            changed();
        }
        // RecordChange treats the change as already made, so Changed runs once here and again
        // after each undo or redo.
        App.UndoRedoManager.RecordAction(new DelegateAction(description, () => { undo(); Changed(); }, () => { redo(); Changed(); }));
        Changed();
    }

    private static EventHandler? _productCreated;

    /// <summary>Opens the product form; the product saved there is handed to <paramref name="created"/>.</summary>
    protected static void CreateProductThen(Action<Core.Models.Inventory.Product> created)
    {
        // The new product is found as the first one not in this snapshot of the products that
        // existed before.
        var known = App.CompanyManager.CompanyData?.Products.ToHashSet() ?? [];
        // Only one wait is pending at a time. A second call drops the earlier callback.
        if (_productCreated != null)
            App.ProductModalsViewModel.ProductsChanged -= _productCreated;
        _productCreated = (_, _) =>
        {
            // The handler removes itself, so only the first ProductsChanged counts. If no new
            // product is found then, created is never called.
            App.ProductModalsViewModel.ProductsChanged -= _productCreated;
            _productCreated = null;
            if (App.CompanyManager.CompanyData?.Products.FirstOrDefault(p => !known.Contains(p)) is { } product)
                created(product);
        };
        App.ProductModalsViewModel.ProductsChanged += _productCreated;
        App.ProductModalsViewModel.OpenAddModal();
    }

    /// <summary>Adds a record to its list as an undoable change.</summary>
    protected static void AddRecord<T>(List<T> list, T record, string description, Action changed)
    {
        // The record is added before RecordChange, which takes the change as done.
        list.Add(record);
        RecordChange(description, () => RecordLists.RemoveRecord(list, record), () => RecordLists.RestoreRecord(list, record), changed);
    }

    /// <summary>Asks, then takes a record out of its list as an undoable change.</summary>
    protected static async Task DeleteRecordAsync<T>(List<T> list, T record, string title, string message, string description, Action changed)
    {
        // Cancel leaves the list and the undo history untouched.
        if (!await ConfirmDeleteAsync(title, message))
            return;
        RecordLists.RemoveRecord(list, record);
        RecordChange(description, () => RecordLists.RestoreRecord(list, record), () => RecordLists.RemoveRecord(list, record), changed);
    }

    /// <summary>Changes a record in its list as an undoable change: undo and redo put back copies made before and after.</summary>
    protected static void ChangeRecord<T>(List<T> list, T record, Func<T, T> copy, string description, Action<T> change, Action changed)
    {
        // current tracks the object now in the list. Each Put places a fresh copy, so the before
        // and after snapshots never enter the list and stay unchanged for later undo and redo.
        var current = record;
        var before = copy(record);
        change(record);
        var after = copy(record);
        void Put(T snapshot)
        {
            var index = list.IndexOf(current);
            current = copy(snapshot);
            // If the object is no longer in the list, only current moves on.
            if (index >= 0)
                list[index] = current;
        }
        RecordChange(description, () => Put(before), () => Put(after), changed);
    }
}

/// <summary>The one confirm modal of the main window: a question with Cancel and a confirm button.</summary>
public partial class ConfirmModalViewModel : ObservableObject
{
    private TaskCompletionSource<bool>? _answer;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _confirmText = "";

    public Task<bool> ShowAsync(string title, string message, string confirmText)
    {
        // An earlier question still open is answered false, so its caller doesn't wait forever.
        _answer?.TrySetResult(false);
        (Title, Message, ConfirmText) = (title, message, confirmText);
        _answer = new TaskCompletionSource<bool>();
        IsOpen = true;
        return _answer.Task;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Confirm() => Answer(true);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Cancel() => Answer(false);

    private void Answer(bool result)
    {
        IsOpen = false;
        // _answer is cleared so a second Confirm or Cancel does nothing.
        _answer?.TrySetResult(result);
        _answer = null;
    }
}
