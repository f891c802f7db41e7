/*
 * Drives the single supplier form used for both adding and editing, plus the delete confirmation.
 * OpenAddModal and OpenEditModal load the fields through Fill. Save validates, then either copies
 * the values onto the existing supplier or adds a new one, and registers undo and redo actions
 * that call Changed. A logo is held at the same time as a base64 string for saving and as a Bitmap
 * for the preview. DeleteAsync asks for confirmation through DeleteRecordAsync and logs any
 * exception instead of throwing it.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The supplier modals shared by the Suppliers page: add/edit form with an optional logo, and delete with
/// confirmation. Every change is undoable and raises <see cref="SuppliersChanged"/>.
/// </summary>
public partial class SupplierModalsViewModel : ViewModelBase
{
    public IReadOnlyList<string> PaymentTermsOptions { get; } = ["Due on receipt", "Net 15", "Net 30", "Net 45", "Net 60", "Net 90"];

    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// Each change to Name makes NameError be read again, so the error clears as soon as a name is
    /// typed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError))] private string _name = "";
    [ObservableProperty] private string _contactPerson = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string? _country;
    [ObservableProperty] private string? _paymentTerms;
    /// <summary>
    /// Setting the preview also updates HasLogo.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo))] private Bitmap? _logoSource;
    [ObservableProperty] private string? _logoMessage;
    [ObservableProperty] private bool _showValidation;

    /// <summary>
    /// This is null in add mode. In edit mode it is the live supplier object from the company data,
    /// and Save changes it in place.
    /// </summary>
    private Supplier? _editing;
    /// <summary>
    /// The base64 logo that Save stores on the supplier. It is kept in step with LogoSource by
    /// Fill, LoadLogo and RemoveLogo.
    /// </summary>
    private string? _logo;

    public event EventHandler? SuppliersChanged;

    public string ModalTitle => IsEditing ? "Edit Supplier".Translate() : "Add Supplier".Translate();

    public bool HasLogo => LogoSource != null;

    /// <summary>
    /// This stays null until Save sets ShowValidation, so a freshly opened empty form shows no
    /// error.
    /// </summary>
    public string? NameError => ShowValidation && string.IsNullOrWhiteSpace(Name) ? "Enter the supplier's name.".Translate() : null;

    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(ModalTitle));

    partial void OnShowValidationChanged(bool value) => OnPropertyChanged(nameof(NameError));

    /// <summary>The stored base64 logo as an image, or null.</summary>
    public static Bitmap? LogoImage(string? logo) => logo is null ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(logo)));

    public void OpenAddModal()
    {
        // Clearing _editing makes Save take the add path.
        _editing = null;
        // Filling from a new Supplier resets every field to that type's defaults.
        Fill(new Supplier());
        IsEditing = false;
        IsModalOpen = true;
    }

    public void OpenEditModal(string id)
    {
        // If the id is not found, or there is no company data, the modal stays closed.
        _editing = Data?.Suppliers.FirstOrDefault(s => s.Id == id);
        if (_editing is null)
            return;
        Fill(_editing);
        IsEditing = true;
        IsModalOpen = true;
    }

    [RelayCommand]
    private void Close() => IsModalOpen = false;

    [RelayCommand]
    private async Task UploadLogo()
    {
        // A null path from the picker, such as a cancelled choice, leaves the logo unchanged.
        if (await EditCompanyModalViewModel.PickLogoAsync() is { } path)
            LoadLogo(path);
    }

    /// <summary>Takes a PNG or JPG of up to 5 MB as the logo; anything else is refused with a message.</summary>
    public void LoadLogo(string path)
    {
        // On success, the string, the preview and the message are set together. On refusal, only
        // the message changes and the previous logo is kept.
        if (EditCompanyModalViewModel.ReadLogo(path) is { } logo)
            (_logo, LogoSource, LogoMessage) = (logo.Base64, logo.Image, null);
        else
            LogoMessage = "The logo has to be a PNG or JPG file of up to 5 MB.".Translate();
    }

    /// <summary>
    /// Saving after this stores a null logo.
    /// </summary>
    [RelayCommand]
    private void RemoveLogo() => (_logo, LogoSource, LogoMessage) = (null, null, null);

    [RelayCommand]
    private void Save()
    {
        // ShowValidation is set first, because NameError reports nothing until it is true.
        ShowValidation = true;
        // With no company data or a blank name, Save returns and the modal stays open.
        if (Data is not { } data || NameError != null)
            return;
        // Text fields are trimmed, and a country or payment terms with no choice is stored as "".
        var values = new Supplier
        {
            Name = Name.Trim(), ContactPerson = ContactPerson.Trim(), Email = Email.Trim(), Phone = Phone.Trim(),
            Country = Country ?? "", PaymentTerms = PaymentTerms ?? "", Logo = _logo
        };
        if (_editing is { } supplier)
        {
            // A snapshot is taken before the copy, so undo can copy the old values back onto the
            // same object and redo can copy the new ones. The description is built after the copy,
            // so it uses the new name.
            var before = supplier.Clone();
            values.Id = supplier.Id;
            Copy(values, supplier);
            RecordChange($"Edit supplier '{supplier.Name}'", () => Copy(before, supplier), () => Copy(values, supplier), Changed);
        }
        else
        {
            // The new id comes from an IdGenerator built over the current company data.
            values.Id = new IdGenerator(data).NextSupplierId();
            AddRecord(data.Suppliers, values, $"Add supplier '{values.Name}'", Changed);
        }
        // The modal closes only after a save has gone through.
        IsModalOpen = false;
    }

    public async Task DeleteAsync(string id)
    {
        try
        {
            // An unknown id, or no company data, returns silently.
            if (Data is not { } data || data.Suppliers.FirstOrDefault(s => s.Id == id) is not { } supplier)
                return;
            await DeleteRecordAsync(data.Suppliers, supplier, "Delete Supplier".Translate(), "Are you sure you want to delete this supplier?\n\n{0}".TranslateFormat(supplier.Name),
                $"Delete supplier '{supplier.Name}'", Changed);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so a caller awaiting DeleteAsync sees it
            // finish normally.
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "Supplier.Delete");
        }
    }

    /// <summary>
    /// The company data is read on every access, so it always reflects the company that is
    /// currently loaded.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private void Fill(Supplier supplier)
    {
        // Validation is switched off so that opening the form shows no error. An empty country or
        // payment terms becomes null, so those pickers start with no chosen value.
        ShowValidation = false;
        (Name, ContactPerson, Email, Phone, Country, PaymentTerms) =
            (supplier.Name, supplier.ContactPerson, supplier.Email, supplier.Phone, string.IsNullOrEmpty(supplier.Country) ? null : supplier.Country, string.IsNullOrEmpty(supplier.PaymentTerms) ? null : supplier.PaymentTerms);
        (_logo, LogoSource, LogoMessage) = (supplier.Logo, LogoImage(supplier.Logo), null);
    }

    /// <summary>
    /// Copies every field except Id.
    /// </summary>
    private static void Copy(Supplier from, Supplier to) =>
        (to.Name, to.ContactPerson, to.Email, to.Phone, to.Country, to.PaymentTerms, to.Logo) =
        (from.Name, from.ContactPerson, from.Email, from.Phone, from.Country, from.PaymentTerms, from.Logo);

    private void Changed() => SuppliersChanged?.Invoke(this, EventArgs.Empty);
}
