/*
 * Edits the open company's details, logo, currency and opening bank balance in form fields, and
 * writes them back only on Save. OpenModal copies the settings into the fields, and the computed
 * properties report what blocks saving. Save builds new settings from a clone, fetches an exchange
 * rate when the currency changed, then swaps the settings in and records an undo step.
 * RetryCurrency runs Save again with a flag that keeps the loading indicator hidden.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Edit Company modal: the company's details, logo, currency and opening bank balance.
/// A currency change fetches the exchange rate first and converts the opening balance with it.
/// </summary>
public partial class EditCompanyModalViewModel : ViewModelBase
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, checked against the file length before the file is read.
    /// </summary>
    private const long MaxLogoBytes = 5 * 1024 * 1024;

    public IReadOnlyList<string> Currencies => CurrencyInfo.Codes;

    public IReadOnlyList<string> BusinessTypes { get; } =
        ["Sole proprietorship", "Partnership", "Corporation", "Limited liability company", "Non-profit", "Other"];

    public IReadOnlyList<string> Industries { get; } =
    [
        "Retail", "Professional services", "Construction", "Food and hospitality", "Manufacturing", "Technology",
        "Health care", "Transportation", "Real estate", "Creative and media", "Other"
    ];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoMessage), nameof(CanSave))] private string _companyName = "";
    /// <summary>
    /// The currency code also appears in OpeningBalanceLabel, so that label updates with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoMessage), nameof(CanSave), nameof(OpeningBalanceLabel))] private string? _selectedCurrency;
    [ObservableProperty] private string? _selectedBusinessType;
    [ObservableProperty] private string? _selectedIndustry;
    [ObservableProperty] private string? _selectedPhoneCountry;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PhoneError), nameof(CanSave))] private string _phoneNumber = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoMessage), nameof(CanSave), nameof(IsRegionRequired))] private string? _country;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoMessage), nameof(CanSave))] private string? _region;
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo))] private Bitmap? _logoSource;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoMessage))] private string? _logoMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EditOpeningBalanceText), nameof(OpeningBalanceError), nameof(CanSave))] private bool _isEditingOpeningBalance;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpeningBalanceError), nameof(CanSave))] private string _openingBalanceText = "";
    [ObservableProperty] private bool _isLoadingCurrency;
    [ObservableProperty] private bool _showCurrencyError;
    [ObservableProperty] private string? _currencyErrorMessage;
    [ObservableProperty] private bool _isRetryingCurrency;

    /// <summary>
    /// The saved form of the logo as base64; LogoSource is only its decoded image for display.
    /// </summary>
    private string? _logo;
    /// <summary>
    /// The balance as loaded, shown read-only; edits go through OpeningBalanceText instead.
    /// </summary>
    private decimal _openingBalance;

    public bool HasLogo => LogoSource != null;

    public bool IsRegionRequired => RegionInput.HasRegions(Country);

    /// <summary>What the form still needs before it can be saved, or why the logo was refused.</summary>
    public string? InfoMessage => LogoMessage ?? MissingField;

    /// <summary>
    /// Reports only the first missing field, in the order name, currency, country and region. The
    /// region label comes from the country's label converter, lower-cased.
    /// </summary>
    private string? MissingField =>
        string.IsNullOrWhiteSpace(CompanyName) ? "Enter the company name.".Translate()
        : SelectedCurrency is null ? "Choose the default currency.".Translate()
        : string.IsNullOrWhiteSpace(Country) ? "Choose the country.".Translate()
        : IsRegionRequired && string.IsNullOrWhiteSpace(Region) ? "Choose the {0}.".TranslateFormat(RegionInput.LabelConverter.Convert(Country, typeof(string), null, CultureInfo.CurrentCulture)!.ToString()!.ToLowerInvariant())
        : null;

    public string? PhoneError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PhoneNumber))
                return null;
            // Spaces, hyphens, parentheses and dots are allowed but not counted, so "12 34-56.7"
            // has 7 digits and passes.
            var digits = PhoneNumber.Count(char.IsAsciiDigit);
            return PhoneNumber.All(c => char.IsAsciiDigit(c) || " -().".Contains(c)) && digits is >= 7 and <= 15
                ? null
                : "Enter a phone number of 7 to 15 digits.".Translate();
        }
    }

    /// <summary>
    /// Save checks this too, so a blocked form does nothing even if the command is run.
    /// </summary>
    public bool CanSave => MissingField is null && PhoneError is null && OpeningBalanceError is null;

    public string OpeningBalanceDisplay => CurrencyInfo.FormatAmount(_openingBalance, CurrencyService.CurrentCurrencyCode);

    public string EditOpeningBalanceText => IsEditingOpeningBalance ? "Cancel".Translate() : "Edit".Translate();

    public string OpeningBalanceLabel => "Opening bank balance ({0})".TranslateFormat(SelectedCurrency ?? "");

    public string OpeningBalancePlaceholder => "0.00";

    public string OpeningBalanceHint =>
        "The money in your business bank account on the day your books start. Use a minus sign for an overdraft.".Translate();

    /// <summary>
    /// Blank text is allowed while editing, and Save then treats it as 0.
    /// </summary>
    public string? OpeningBalanceError =>
        IsEditingOpeningBalance && !string.IsNullOrWhiteSpace(OpeningBalanceText) && ParseBalance() is null
            ? "Enter an amount such as 1250.00 or -300.".Translate()
            : null;

    /// <summary>Loads the open company into the form and shows it.</summary>
    public void OpenModal()
    {
        // Without an open company the modal does not open.
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        var company = data.Settings.Company;
        CompanyName = company.Name;
        SelectedCurrency = data.Settings.Localization.Currency;
        // Empty strings become null so the selectors show no choice instead of an empty item.
        SelectedBusinessType = NullIfEmpty(company.BusinessType);
        SelectedIndustry = NullIfEmpty(company.Industry);
        SelectedPhoneCountry = NullIfEmpty(company.PhoneCountry);
        PhoneNumber = company.Phone;
        Email = company.Email;
        // Country is set before Region because OnCountryChanged clears Region for countries with a
        // region list; the other order would wipe the loaded region.
        Country = NullIfEmpty(company.Country);
        Region = company.Region;
        City = company.City;
        Address = company.Address;
        _logo = company.Logo;
        LogoSource = _logo is null ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(_logo)));
        LogoMessage = null;
        _openingBalance = data.Settings.OpeningBankBalance;
        // _openingBalance is a plain field, so the display has to be notified by hand.
        OnPropertyChanged(nameof(OpeningBalanceDisplay));
        // Written in invariant culture with two decimals so ParseBalance reads it back exactly.
        OpeningBalanceText = _openingBalance.ToString("0.00", CultureInfo.InvariantCulture);
        IsEditingOpeningBalance = false;
        ShowCurrencyError = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void EditOpeningBalance() => IsEditingOpeningBalance = !IsEditingOpeningBalance;

    [RelayCommand]
    private async Task UploadLogo()
    {
        if (await PickLogoAsync() is { } path)
            LoadLogo(path);
    }

    /// <summary>Asks for a PNG or JPG file; its path, or null when none was chosen.</summary>
    public static async Task<string?> PickLogoAsync()
    {
        // Only a classic desktop lifetime with a main window has a storage provider; in any other
        // case no picker opens.
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is null)
            return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Upload Logo".Translate(),
            FileTypeFilter = [new FilePickerFileType("PNG, JPG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
        });
        // Only the first chosen file is used, and a file with no local path gives null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>Takes a PNG or JPG of up to 5 MB as the logo; anything else is refused with a message.</summary>
    public void LoadLogo(string path)
    {
        // On refusal the current logo is kept and only the message changes.
        if (ReadLogo(path) is not { } logo)
        {
            LogoMessage = "The logo has to be a PNG or JPG file of up to 5 MB.".Translate();
            return;
        }
        (_logo, LogoSource) = logo;
        LogoMessage = null;
    }

    /// <summary>A PNG or JPG of up to 5 MB as base64 and image; null for anything else.</summary>
    public static (string Base64, Bitmap Image)? ReadLogo(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Extension and size are checked before anything is read, so an oversized file is never
        // loaded.
        if (extension is not (".png" or ".jpg" or ".jpeg") || new FileInfo(path).Length > MaxLogoBytes)
            return null;
        var bytes = File.ReadAllBytes(path);
        // Bitmap throws when the bytes are not a readable image, for example a renamed text file,
        // and that case is refused like a wrong extension.
        try
        {
            return (Convert.ToBase64String(bytes), new Bitmap(new MemoryStream(bytes)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        _logo = null;
        LogoSource = null;
        LogoMessage = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (App.CompanyManager.CompanyData is not { } data || !CanSave)
            return;
        // before is a copy of the live settings, and after is a copy of before, so nothing live
        // changes until the assignment below.
        var before = data.Settings.Clone();
        var after = before.Clone();
        after.Company = new CompanyInfo
        {
            Name = CompanyName.Trim(), BusinessType = SelectedBusinessType ?? "", Industry = SelectedIndustry ?? "",
            PhoneCountry = SelectedPhoneCountry ?? "", Phone = PhoneNumber.Trim(), Email = Email.Trim(), Country = Country ?? "",
            Region = IsRegionRequired || !string.IsNullOrWhiteSpace(Region) ? Region ?? "" : "", City = City.Trim(),
            Address = Address.Trim(), Logo = _logo
        };
        // CanSave has already ruled out a null currency.
        after.Localization.Currency = SelectedCurrency!;
        // Without an edit the opening balance stays as it was, unless the currency conversion
        // below changes it.
        if (IsEditingOpeningBalance)
            after.OpeningBankBalance = ParseBalance() ?? 0;

        if (after.Localization.Currency != before.Localization.Currency)
        {
            // A retry leaves the loading indicator off.
            IsLoadingCurrency = !IsRetryingCurrency;
            try
            {
                var rate = await ExchangeRates.FetchAsync(data, before.Localization.Currency, after.Localization.Currency, DateTime.Today);
                // A balance the user typed is taken as already in the new currency; otherwise the
                // old one is converted, so 1000.00 at a rate of 0.92 becomes 920.00.
                if (!IsEditingOpeningBalance)
                    after.OpeningBankBalance = Math.Round(before.OpeningBankBalance * rate, 2);
            }
            catch (Exception ex)
            {
                // On failure the settings stay untouched and the modal stays open with the error;
                // the finally block still clears the loading flag.
                CurrencyErrorMessage = ex.Message;
                ShowCurrencyError = true;
                return;
            }
            finally
            {
                IsLoadingCurrency = false;
            }
        }

        // Undo and redo swap whole settings objects, so one step restores every field together.
        data.Settings = after;
        App.UndoRedoManager.RecordAction(new DelegateAction(
            "Edit company",
            () => { data.Settings = before; data.MarkAsModified(); },
            () => { data.Settings = after; data.MarkAsModified(); }));
        data.MarkAsModified();
        ShowCurrencyError = false;
        IsOpen = false;
    }

    [RelayCommand]
    private async Task RetryCurrency()
    {
        IsRetryingCurrency = true;
        await Save();
        // The flag is reset after Save completes, whether Save succeeded or returned early.
        IsRetryingCurrency = false;
    }

    [RelayCommand]
    private void DismissCurrencyError() => ShowCurrencyError = false;

    partial void OnCountryChanged(string? value)
    {
        // The region is cleared only for countries with a region list; for other countries the
        // typed region stays.
        if (RegionInput.HasRegions(value))
            Region = null;
    }

    /// <summary>
    /// Takes an optional leading sign and a decimal point in invariant culture, so "1250.00" and
    /// "-300" parse but "1,250" does not; surrounding spaces are trimmed first.
    /// </summary>
    private decimal? ParseBalance() =>
        decimal.TryParse(OpeningBalanceText.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
}
