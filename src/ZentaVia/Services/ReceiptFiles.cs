/*
 * Stores receipt files in the open company's receipts folder and keeps their paths relative to the
 * company file's folder. It also opens the main window's file and folder pickers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>The receipt files kept in the company's receipts folder (<see cref="ReceiptAttachmentService.Folder"/>), and the file dialogs for them.</summary>
public static class ReceiptFiles
{
    private static readonly FilePickerFileType ReceiptTypes = new("Receipts") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.pdf", "*.txt"] };

    /// <summary>
    /// With no company file open, this resolves to the directory of a relative "company", which is
    /// the current directory.
    /// </summary>
    private static string CompanyFolder => Path.GetDirectoryName(Path.GetFullPath(App.CompanyManager.FilePath ?? "company")) ?? "";

    public static string FullPath(Receipt receipt) => Path.Combine(CompanyFolder, receipt.FilePath);

    /// <summary>Copies a file into the receipts folder under the receipt's id; returns its path relative to the company folder.</summary>
    public static string Store(string sourceFile, string receiptId)
    {
        // Assumes a company file is open, because Folder returns null otherwise.
        var folder = ReceiptAttachmentService.Folder()!;
        // The extension is lowercased, and an existing file with the same id is overwritten.
        var target = Path.Combine(folder, receiptId + Path.GetExtension(sourceFile).ToLowerInvariant());
        Directory.CreateDirectory(folder);
        File.Copy(sourceFile, target, true);
        return Path.GetRelativePath(CompanyFolder, target);
    }

    /// <summary>
    /// Without a desktop main window, every picker returns null.
    /// </summary>
    private static TopLevel? Window => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static async Task<string?> PickReceiptAsync()
    {
        var files = Window == null ? [] : await Window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Scan Receipt".Translate(), FileTypeFilter = [ReceiptTypes]
        });
        // Only the first file is used, and a pick with no local path gives null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickSaveAsync(string fileName) => Window == null ? null
        : (await Window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Download".Translate(), SuggestedFileName = fileName }))?.TryGetLocalPath();

    public static async Task<string?> PickFolderAsync(string title)
    {
        var folders = Window == null ? [] : await Window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
