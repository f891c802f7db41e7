/*
 * Handles dragging files onto the import modal's drop zone: while dragging, a copy effect is shown
 * if any file passes the view model's IsAccepted check, and on drop each file's local path goes to
 * the bound view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

public partial class QuickBooksImportModal : UserControl
{
    public QuickBooksImportModal()
    {
        InitializeComponent();
        // InitializeComponent must run first so that DropZone is set before the handlers are
        // attached.
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        // One accepted file is enough to show Copy; no files, or none accepted, shows None.
        e.DragEffects = files != null && Array.Exists(files, f =>
                QuickBooksImportModalViewModel.IsAccepted(f.TryGetLocalPath()))
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not QuickBooksImportModalViewModel vm) return;
        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return;
        // The drop does not repeat the IsAccepted check; paths that come back null are skipped.
        foreach (var path in Array.ConvertAll(files, f => f.TryGetLocalPath()))
        {
            if (path != null) vm.AddFile(path);
        }
    }
}
