using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Services;

/// <summary>The receipt files kept beside the company file, in the folder "&lt;company&gt; Receipts".</summary>
public static class ReceiptFiles
{
    private static string CompanyFolder => Path.GetDirectoryName(Path.GetFullPath(App.CompanyManager.FilePath ?? "company")) ?? "";

    public static string FullPath(Receipt receipt) => Path.Combine(CompanyFolder, receipt.FilePath);

    /// <summary>Copies a file into the receipts folder under the receipt's id; returns its path relative to the company folder.</summary>
    public static string Store(string sourceFile, string receiptId)
    {
        var folder = Path.GetFileNameWithoutExtension(App.CompanyManager.FilePath ?? "company") + " Receipts";
        var relative = Path.Combine(folder, receiptId + Path.GetExtension(sourceFile).ToLowerInvariant());
        Directory.CreateDirectory(Path.Combine(CompanyFolder, folder));
        File.Copy(sourceFile, Path.Combine(CompanyFolder, relative), true);
        return relative;
    }

    /// <summary>Opens the receipt's file with the system's viewer.</summary>
    public static void Open(Receipt receipt)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window } && File.Exists(FullPath(receipt)))
            _ = window.Launcher.LaunchFileInfoAsync(new FileInfo(FullPath(receipt)));
    }
}
