using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Telemetry;

namespace ZentaVia.Services;

/// <summary>
/// The open company: creates, opens, saves and closes its file (the JSON of <see cref="CompanyData"/>).
/// Every change marked on the data is saved at once; a failed write is offered again through the save error modal.
/// </summary>
public partial class CompanyManager : ObservableObject
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public CompanyData? CompanyData { get; private set; }

    public string? FilePath { get; private set; }

    /// <summary>Raised when a company is opened or closed.</summary>
    public event EventHandler? CompanyChanged;

    /// <summary>Raised after the open company's data changed.</summary>
    public event EventHandler? CompanyDataChanged;

    [ObservableProperty]
    private bool _hasSaveError;

    [ObservableProperty]
    private string? _saveErrorMessage;

    [ObservableProperty]
    private bool _isSavingTransaction;

    public void CreateCompany(string path, string name)
    {
        var data = new CompanyData();
        data.Settings.Company.Name = name;
        Open(data, path);
        // A new company is written at once, so its file exists as soon as it is created.
        SaveCompany();
    }

    public void OpenCompany(string path) =>
        Open(JsonSerializer.Deserialize<CompanyData>(File.ReadAllText(path), JsonOptions)
             ?? throw new InvalidDataException($"{path} is not a company file."), path);

    public void CloseCompany()
    {
        if (CompanyData != null)
            CompanyData.Modified -= OnModified;
        CompanyData = null;
        FilePath = null;
        HasSaveError = false;
        App.UndoRedoManager.Clear();
        CompanyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes the company file; a failure opens the save error modal.</summary>
    public bool SaveCompany()
    {
        if (CompanyData == null || FilePath == null)
            return false;
        try
        {
            // The file is written to a temporary file and then moved over the real one, so a
            // failed write leaves the existing file as it was.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(CompanyData, JsonOptions));
            File.Move(temp, FilePath, true);
            HasSaveError = false;
            return true;
        }
        catch (Exception ex)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "CompanyManager.SaveCompany");
            SaveErrorMessage = ex.Message;
            HasSaveError = true;
            return false;
        }
    }

    [RelayCommand]
    private async Task RetrySave()
    {
        IsSavingTransaction = true;
        // Yields first, so the saving flag can be shown before the synchronous write runs.
        await Task.Yield();
        SaveCompany();
        IsSavingTransaction = false;
    }

    [RelayCommand]
    private void DismissSaveError() => HasSaveError = false;

    private void Open(CompanyData data, string path)
    {
        // Only one company is open at a time. Opening another closes the current one first and
        // raises CompanyChanged for both.
        if (CompanyData != null)
            CloseCompany();
        CompanyData = data;
        FilePath = path;
        data.Modified += OnModified;
        CompanyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnModified(object? sender, EventArgs e)
    {
        // Every change saves the whole file, synchronously, before listeners are told.
        SaveCompany();
        CompanyDataChanged?.Invoke(this, EventArgs.Empty);
    }
}
