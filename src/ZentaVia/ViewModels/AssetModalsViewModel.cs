using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Assets;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CcaChoice = ZentaVia.Core.Services.ExpenseAssetLink.CcaChoice;

namespace ZentaVia.ViewModels;

/// <summary>
/// The two forms the Assets screen opens over the list: record what an asset
/// cost and how fast it wears out, and record that one has been sold, given
/// away or thrown out. They sit together because they act on the same list.
/// </summary>
public partial class AssetModalsViewModel : ViewModelBase
{
    /// <summary>
    /// Raised after every saved change and after every undo or redo of one, so the list can reload.
    /// </summary>
    public event EventHandler? AssetsChanged;

    public IReadOnlyList<string> MethodOptions => AssetOptions.Methods;

    public IReadOnlyList<string> DisposalKindOptions => AssetOptions.DisposalKinds;

    // ─── Add / edit form state ───────────────────────────────────────────

    [ObservableProperty]
    private bool _isFormOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormTitle), nameof(FormSaveText))]
    private bool _isEditMode;

    /// <summary>
    /// Null while adding. Set to the stored asset while editing, and changed only on save.
    /// </summary>
    private FixedAsset? _editing;

    /// <summary>The expense this asset was bought with, when it was opened from the Expenses screen.</summary>
    private string? _sourceExpenseId;

    [ObservableProperty]
    private string? _sourceExpenseText;

    // Editable copy of the form, bound straight to the fields.

    [ObservableProperty]
    private string _modalName = string.Empty;

    [ObservableProperty]
    private List<AssetTypeOption> _typeOptions = [];

    /// <summary>The type's kind and rate come with it: pick land and you are not depreciating it at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLand), nameof(ShowPriorDepreciation))]
    private AssetTypeOption? _modalType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPriorDepreciation), nameof(PriorDepreciationLabel))]
    private DateTimeOffset? _modalPurchaseDate = DateTimeOffset.Now;

    [ObservableProperty]
    private decimal? _modalCost;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStraightLine))]
    private string _modalMethod = "Straight line";

    [ObservableProperty]
    private decimal? _modalUsefulLife;

    [ObservableProperty]
    private decimal? _modalRate;

    [ObservableProperty]
    private decimal? _modalEndValue;

    /// <summary>The claims already made before the first year you track — ignored for land.</summary>
    [ObservableProperty]
    private decimal? _modalPriorDepreciation;

    [ObservableProperty]
    private string _modalNotes = string.Empty;

    [ObservableProperty]
    private string? _modalError;

    /// <summary>The yearly depreciation, in words.</summary>
    [ObservableProperty]
    private string _yearlyFigureText = string.Empty;

    [ObservableProperty]
    private bool _hasYearlyFigure;

    [ObservableProperty]
    private bool _isScheduleOpen;

    [ObservableProperty]
    private string? _ccaClassHint;

    /// <summary>
    /// True while the form is filled in by code, so that setting the type doesn't replace the
    /// method and rate with the type's own.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Taken once the form is filled in, so that only the user's own changes count when closing.
    /// </summary>
    private FormState? _original;

    /// <summary>
    /// From the company for a new asset, the asset's own when editing, and the expense's original
    /// currency when bought through one.
    /// </summary>
    private string _currency = "USD";

    /// <summary>Each year's claim for the whole-year table.</summary>
    public ObservableCollection<AssetScheduleRow> ScheduleRows { get; } = [];

    public string FormTitle => IsEditMode ? "Edit Asset".Translate() : "Add Asset".Translate();

    public string FormSaveText => IsEditMode ? "Save Changes".Translate() : "Add Asset".Translate();

    public bool IsLand => ModalType?.Type == AssetType.Land;

    public bool IsStraightLine => ModalMethod == "Straight line";

    /// <summary>
    /// The year tracking began, when the asset was bought before it and was not bought through an expense.
    /// Null otherwise, when there is no year before it to have been claimed in.
    /// </summary>
    private int? PriorDepreciationYear
    {
        get
        {
            // An asset bought through an expense, or with no date, is never asked about earlier
            // claims.
            if (_sourceExpenseId is not null || _editing?.ExpenseId is not null
                || ModalPurchaseDate is not { } purchasedOn)
            {
                return null;
            }

            // Tracking starts at the saved year, else the year the asset was created (local time),
            // else this year for a new one. Bought in 2019 and tracked from 2022 asks for what was
            // claimed before 2022.
            int trackedFrom = _editing?.TrackedFrom?.Year ?? _editing?.CreatedAt.ToLocalTime().Year ?? DateTime.Today.Year;

            return purchasedOn.Year < trackedFrom ? trackedFrom : null;
        }
    }

    /// <summary>The question is only asked for an asset that does wear.</summary>
    public bool ShowPriorDepreciation => !IsLand && PriorDepreciationYear is not null;

    public string PriorDepreciationLabel =>
        "Depreciation already claimed before {0}".TranslateFormat(PriorDepreciationYear ?? DateTime.Today.Year);

    /// <summary>The class and first-year rule behind the type the user has chosen now: what the reports will claim for it.</summary>
    private CcaChoice? CurrentCcaChoice =>
        IsLand || ModalPurchaseDate is not { } purchasedOn
            ? null
            : CanadianAssetRates.Choice(ModalType?.CcaClass, purchasedOn.Date);

    private void PrepareTypes()
    {
        TypeOptions = CanadianAssetRates.TypeOptions(Data);

        // Only for a company these rates apply to.
        if (CanadianAssetRates.AppliesTo(Data))
        {
            CanadianAssetRates.CheckForUpdateOnce();
        }
    }

    /// <summary>Fills the method and rate in from the type the user just chose.</summary>
    private void UseTypeRate()
    {
        if (CurrentCcaChoice is not { } choice)
        {
            return;
        }

        // A type with a rule always switches to declining balance at its rate, even if straight
        // line was chosen.
        ModalMethod = "Declining balance";
        ModalRate = choice.RatePercent;
    }

    /// <summary>Everything the form shows, as one value to compare afterwards.</summary>
    private FormState Capture() => new(
        ModalName, ModalType?.Label ?? string.Empty, ModalPurchaseDate, ModalCost, ModalMethod, ModalUsefulLife, ModalRate, ModalEndValue, ModalPriorDepreciation, ModalNotes);

    public void OpenAddModal()
    {
        ResetForm();
        _currency = Data?.Settings.Localization.Currency ?? "USD";

        // The default type's own method and rate, chosen the way the picker would choose them.
        UseTypeRate();
        // Taken after the defaults are applied, so the type's rate isn't seen as a change.
        _original = Capture();
        IsEditMode = false;
        IsFormOpen = true;
    }

    public void OpenEditModal(AssetDisplayItem item)
    {
        FixedAsset? asset = Data?.Assets.FirstOrDefault(a => a.Id == item.Id);
        if (asset is null)
        {
            return;
        }

        ResetForm();

        // Loaded with everything else: picking the type fills in its rate, which would overwrite the saved method and rate.
        _loading = true;
        _editing = asset;
        _currency = asset.Currency;
        ModalName = asset.Name;
        // The list is refreshed before the type is chosen, so the picker already holds the option
        // being selected.
        List<AssetTypeOption> types = TypeOptions.ToList();
        AssetTypeOption type = CanadianAssetRates.Find(types, asset.Type, asset.CcaClass);
        TypeOptions = types;
        ModalType = type;
        ModalPurchaseDate = new DateTimeOffset(asset.PurchaseDate);
        ModalCost = asset.Cost;
        ModalMethod = asset.Method == DepreciationMethod.DecliningBalance ? "Declining balance" : "Straight line";
        ModalUsefulLife = asset.UsefulLifeYears;
        ModalRate = asset.RatePercent;
        // A zero is shown as an empty field, as a new form would show it.
        ModalEndValue = asset.EndValue == 0 ? null : asset.EndValue;
        ModalPriorDepreciation = asset.PriorDepreciation == 0 ? null : asset.PriorDepreciation;
        ModalNotes = asset.Notes;

        if (!string.IsNullOrEmpty(asset.ExpenseId))
        {
            SourceExpenseText = "Bought with expense {0}".TranslateFormat(asset.ExpenseId);
        }

        // The preview and the snapshot come after loading, so they see the finished form.
        _loading = false;
        UpdatePreview();
        _original = Capture();
        IsEditMode = true;
        IsFormOpen = true;
    }

    /// <summary>
    /// Opens the form for the asset an expense was bought with, when it has one; otherwise opens a new asset filled in from that expense.
    /// </summary>
    public void OpenForExpense(string expenseId)
    {
        CompanyData? data = Data;
        Expense? expense = data?.Expenses.FirstOrDefault(e => e.Id == expenseId);
        if (data is null || expense is null)
        {
            return;
        }

        // One asset per expense: open what is there rather than starting a second one for the same purchase.
        FixedAsset? existing = ExpenseAssetLink.AssetFor(data, expenseId);
        if (existing is not null)
        {
            OpenEditModal(new AssetDisplayItem { Id = existing.Id });
            return;
        }

        ResetForm();
        _sourceExpenseId = expense.Id;
        _currency = expense.OriginalCurrency;

        ModalName = expense.Description;
        ModalPurchaseDate = new DateTimeOffset(expense.Date);
        // The cost is taken from the expense under the company's purchase tax rule, not copied as
        // the expense total.
        ModalCost = PurchaseTax.Cost(expense, PurchaseTax.RuleFor(data));

        SourceExpenseText = "From expense {0}. The reports count this cost as depreciation instead of as an expense.".TranslateFormat(expense.Id);
        UseTypeRate();
        UpdatePreview();
        _original = Capture();
        IsEditMode = false;
        IsFormOpen = true;
    }

    [RelayCommand]
    private async Task RequestCloseFormAsync()
    {
        // FormState is a record, so this compares every field by value.
        if (Capture() != _original
            && !(IsEditMode ? await ConfirmDiscardEditsAsync() : await ConfirmDiscardNewAsync()))
        {
            return;
        }

        IsFormOpen = false;
    }

    [RelayCommand]
    private void ToggleSchedule() => IsScheduleOpen = !IsScheduleOpen;

    [RelayCommand]
    private void SaveForm()
    {
        CompanyData? data = Data;
        if (data is null || !ValidateForm())
        {
            return;
        }

        FixedAsset formAsset = BuildFromForm();

        if (_editing is { } asset)
        {
            // The form is copied into the stored instance, not swapped for a new one. Undo and
            // redo copy the before and after clones back into that same instance.
            FixedAsset before = asset.Clone();
            asset.CopyFrom(formAsset);
            FixedAsset after = asset.Clone();

            Record(
                $"Edit asset '{asset.Name}'",
                () => asset.CopyFrom(before),
                () => asset.CopyFrom(after));
        }
        else
        {
            // The id, the expense link and the creation time are set only here, when the asset is
            // first added.
            formAsset.Id = new IdGenerator(data).NextAssetId(null);
            formAsset.ExpenseId = _sourceExpenseId;
            formAsset.CreatedAt = DateTime.UtcNow;
            data.Assets.Add(formAsset);

            Record(
                $"Add asset '{formAsset.Name}'",
                () => RecordLists.RemoveRecord(data.Assets, formAsset),
                () => RecordLists.RestoreRecord(data.Assets, formAsset));
        }

        IsFormOpen = false;
    }

    /// <summary>
    /// Applies the form's rules and stops the check at the first one broken, so the message always names the thing
    /// to fix first: the name, then when it was bought, then with a cost over zero, then the claims the method needs
    /// and the value it ends at being below what it cost.
    /// </summary>
    private bool ValidateForm()
    {
        ModalError = null;

        // Empty cost and end value count as zero, so an empty cost fails and an empty end value
        // passes.
        decimal cost = ModalCost ?? 0;
        decimal endValue = ModalEndValue ?? 0;

        if (string.IsNullOrWhiteSpace(ModalName))
        {
            ModalError = "Give the asset a name.".Translate();
        }
        else if (ModalPurchaseDate is null)
        {
            ModalError = "Enter the date it was bought.".Translate();
        }
        else if (cost <= 0)
        {
            ModalError = "Enter what it cost.".Translate();
        }
        else if (!IsLand && IsStraightLine && !(ModalUsefulLife is > 0))
        {
            ModalError = "Enter how many years it will be used for.".Translate();
        }
        else if (!IsLand && !IsStraightLine && !(ModalRate is > 0 and <= 100))
        {
            ModalError = "Enter a yearly rate above 0 and up to 100 percent.".Translate();
        }
        else if (!IsLand && (endValue < 0 || endValue >= cost))
        {
            ModalError = "The value at the end has to be less than what it cost.".Translate();
        }
        else if (ShowPriorDepreciation && (ModalPriorDepreciation < 0 || ModalPriorDepreciation > cost - endValue))
        {
            ModalError = "The depreciation already claimed can't be more than it can lose in value.".Translate();
        }

        return ModalError is null;
    }

    /// <summary>
    /// The form as an asset: what the method does not use (the useful life, the rate, the value at the end)
    /// is left out, and all of it for an asset that never wears out.
    /// </summary>
    private FixedAsset BuildFromForm()
    {
        bool land = IsLand;
        bool priorShown = ShowPriorDepreciation;
        CcaChoice? cca = CurrentCcaChoice;

        return new FixedAsset
        {
            Id = _editing?.Id ?? string.Empty,
            Name = ModalName.Trim(),
            Type = ModalType?.Type ?? AssetType.Other,
            PurchaseDate = ModalPurchaseDate?.Date ?? DateTime.Today,
            Cost = ModalCost ?? 0,
            Currency = _currency,
            ExpenseId = _editing?.ExpenseId ?? _sourceExpenseId,
            Method = land || IsStraightLine ? DepreciationMethod.StraightLine : DepreciationMethod.DecliningBalance,
            UsefulLifeYears = land || !IsStraightLine ? null : ModalUsefulLife,
            RatePercent = land || IsStraightLine ? null : ModalRate,
            CcaClass = land ? null : ModalType?.CcaClass,

            // Whatever the user has since set the first-year rule by will do the same to any asset they edit afterwards.
            FirstYearFactor = land || IsStraightLine ? null : cca?.FirstYearFactor,

            EndValue = land ? 0 : ModalEndValue ?? 0,
            PriorDepreciation = priorShown ? ModalPriorDepreciation ?? 0 : 0,
            TrackedFrom = priorShown ? new DateTime(PriorDepreciationYear!.Value, 1, 1) : null,
            DisposedDate = _editing?.DisposedDate,
            DisposalKind = _editing?.DisposalKind,
            SalePrice = _editing?.SalePrice ?? 0,
            Notes = ModalNotes.Trim(),
            CreatedAt = _editing?.CreatedAt ?? DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
    }

    private void ResetForm()
    {
        // Loading is on so that the default type doesn't fill its rate. Callers apply the rate
        // themselves when they want it.
        _loading = true;
        PrepareTypes();
        _editing = null;
        _sourceExpenseId = null;
        SourceExpenseText = null;

        ModalName = string.Empty;
        // Null when the list has no furniture and equipment option.
        ModalType = TypeOptions.FirstOrDefault(o => o.Type == AssetType.FurnitureAndEquipment);
        ModalPurchaseDate = DateTimeOffset.Now;
        ModalCost = null;
        ModalMethod = "Straight line";
        ModalUsefulLife = null;
        ModalRate = null;
        ModalEndValue = null;
        ModalPriorDepreciation = null;
        ModalNotes = string.Empty;
        ModalError = null;
        IsScheduleOpen = false;

        _loading = false;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // These depend on the editing and expense fields, which don't notify, so they are raised
        // on every preview.
        OnPropertyChanged(nameof(ShowPriorDepreciation));
        OnPropertyChanged(nameof(PriorDepreciationLabel));

        CcaChoice? cca = CurrentCcaChoice;
        CcaClassHint = cca is null ? null
            : IsStraightLine ? "CRA depreciates this class by a yearly rate. Choose Declining balance to follow it.".Translate()
            : CanadianAssetRates.Describe(cca);

        ScheduleRows.Clear();
        YearlyFigureText = string.Empty;
        HasYearlyFigure = false;

        // No schedule without a cost over zero and a date, and the yearly figure stays hidden.
        if (ModalCost is not > 0 || ModalPurchaseDate is null)
        {
            return;
        }

        FixedAsset asset = BuildFromForm();
        // Previewed as if still owned, so the table shows every year rather than stopping at the
        // sale.
        asset.DisposedDate = null;

        foreach (AssetDepreciation.DepreciationYear year in AssetDepreciation.Schedule(asset))
        {
            ScheduleRows.Add(new AssetScheduleRow(year.Year, Money(year.Amount), Money(year.BookValueAfter)));
        }

        if (ScheduleRows.Count == 0)
        {
            return;
        }

        string first = Money(AssetDepreciation.FirstYear(asset));
        // The rule-based wording takes the first row's year and amount, because the first year may
        // differ from the yearly rate.
        YearlyFigureText = !asset.FollowsCca
            ? asset.Method == DepreciationMethod.StraightLine
                ? "{0} a year".TranslateFormat(first)
                : "{0} in the first year, then less each year".TranslateFormat(first)
            : "{0} in {1}, then {2}% of what is left each year".TranslateFormat(
                ScheduleRows[0].Amount, ScheduleRows[0].Year, asset.RatePercent!.Value.ToString("0.##"));
        HasYearlyFigure = true;
    }

    partial void OnModalTypeChanged(AssetTypeOption? value)
    {
        // Only a type the user picks fills in its rate. Types set while loading keep the saved
        // values.
        if (!_loading)
        {
            UseTypeRate();
        }

        UpdatePreview();
    }

    partial void OnModalPurchaseDateChanged(DateTimeOffset? value) => UpdatePreview();

    partial void OnModalCostChanged(decimal? value) => UpdatePreview();

    partial void OnModalMethodChanged(string value) => UpdatePreview();

    partial void OnModalUsefulLifeChanged(decimal? value) => UpdatePreview();

    partial void OnModalRateChanged(decimal? value) => UpdatePreview();

    partial void OnModalEndValueChanged(decimal? value) => UpdatePreview();

    partial void OnModalPriorDepreciationChanged(decimal? value) => UpdatePreview();

    // ─── Sold, given away or disposed ────────────────────────────────────

    [ObservableProperty]
    private bool _isDisposeOpen;

    private FixedAsset? _disposing;

    [ObservableProperty]
    private string _disposeAssetName = string.Empty;

    [ObservableProperty]
    private string _disposeBookValueText = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? _disposeDate = DateTimeOffset.Now;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSale))]
    private string _disposeKind = "Sold";

    [ObservableProperty]
    private decimal? _disposeSalePrice;

    [ObservableProperty]
    private string _disposeResultText = string.Empty;

    [ObservableProperty]
    private bool _isDisposeGain;

    [ObservableProperty]
    private string? _disposeError;

    public bool IsSale => DisposeKind == "Sold";

    public void OpenDisposeModal(AssetDisplayItem item)
    {
        FixedAsset? asset = Data?.Assets.FirstOrDefault(a => a.Id == item.Id);
        // An asset that has already left the business is not opened again. It has to be put back
        // first.
        if (asset is null || asset.IsDisposed)
        {
            return;
        }

        _disposing = asset;
        _currency = asset.Currency;
        DisposeAssetName = asset.Name;
        DisposeDate = DateTimeOffset.Now;
        DisposeKind = "Sold";
        DisposeSalePrice = null;
        DisposeError = null;
        UpdateDisposeResult();
        IsDisposeOpen = true;
    }

    [RelayCommand]
    private void RequestCloseDispose()
    {
        IsDisposeOpen = false;
        _disposing = null;
    }

    [RelayCommand]
    private void SaveDispose()
    {
        FixedAsset? asset = _disposing;
        if (asset is null)
        {
            return;
        }

        // The date has to be given and no earlier than the purchase.
        if (DisposeDate is not { } leftOn)
        {
            DisposeError = "Enter the date it left the business.".Translate();
            return;
        }

        // Leaving on the day it was bought is allowed.
        if (leftOn.Date < asset.PurchaseDate.Date)
        {
            DisposeError = "It can't leave the business before the date it was bought.".Translate();
            return;
        }

        if (IsSale && DisposeSalePrice.GetValueOrDefault() < 0)
        {
            DisposeError = "The sale price can't be negative.".Translate();
            return;
        }

        FixedAsset before = asset.Clone();
        asset.DisposedDate = leftOn.Date;
        asset.DisposalKind = IsSale ? AssetDisposalKind.Sold : AssetDisposalKind.Disposed;
        // Anything not sold leaves for nothing.
        asset.SalePrice = IsSale ? DisposeSalePrice ?? 0 : 0;

        asset.UpdatedAt = DateTime.UtcNow;
        FixedAsset after = asset.Clone();

        Record(
            IsSale ? $"Edit asset '{asset.Name}' to record its sale" : $"Edit asset '{asset.Name}' to record its disposal",
            () => asset.CopyFrom(before),
            () => asset.CopyFrom(after));

        IsDisposeOpen = false;
        _disposing = null;
    }

    private void UpdateDisposeResult()
    {
        FixedAsset? asset = _disposing;
        if (asset is null)
        {
            return;
        }

        // Measured on a copy that has the date being asked for, so the book value and the gain are the year's own.
        FixedAsset copy = asset.Clone();
        // With no date yet, today's date is used.
        copy.DisposedDate = (DisposeDate ?? DateTimeOffset.Now).Date;
        decimal bookValue = AssetDepreciation.BookValueAtDisposal(copy);
        DisposeBookValueText = Money(bookValue);

        // Anything not sold counts as zero proceeds. Sold for 300 with a book value of 500 is a
        // loss of 200.
        decimal result = (IsSale ? DisposeSalePrice ?? 0 : 0) - bookValue;
        // Breaking even shows as a gain.
        IsDisposeGain = result >= 0;
        DisposeResultText = result > 0
            ? "Gain of {0}".TranslateFormat(Money(result))
            : result < 0
                ? "Loss of {0}".TranslateFormat(Money(-result))
                : "No gain or loss".Translate();
    }

    partial void OnDisposeDateChanged(DateTimeOffset? value) => UpdateDisposeResult();

    partial void OnDisposeKindChanged(string value) => UpdateDisposeResult();

    partial void OnDisposeSalePriceChanged(decimal? value) => UpdateDisposeResult();

    /// <summary>Puts an asset that has left the business back on it, of itself rather than through a modal.</summary>
    public void ReverseDisposal(AssetDisplayItem item)
    {
        FixedAsset? asset = Data?.Assets.FirstOrDefault(a => a.Id == item.Id);
        if (asset is null || !asset.IsDisposed)
        {
            return;
        }

        FixedAsset before = asset.Clone();
        asset.DisposedDate = null;
        asset.DisposalKind = null;
        asset.SalePrice = 0;

        asset.UpdatedAt = DateTime.UtcNow;
        FixedAsset after = asset.Clone();

        Record(
            $"Edit asset '{asset.Name}' to put it back on the books",
            () => asset.CopyFrom(before),
            () => asset.CopyFrom(after));
    }

    // ─── Delete ──────────────────────────────────────────────────────────

    public async void OpenDeleteConfirm(AssetDisplayItem item)
    {
        // Nothing awaits an async void, so any error is caught and logged here instead of
        // escaping.
        try
        {
            CompanyData? data = Data;
            FixedAsset? asset = data?.Assets.FirstOrDefault(a => a.Id == item.Id);
            if (data is null || asset is null)
            {
                return;
            }

            // A bought asset still counts as the expense it replaced until it is deleted, so the wording says so.
            string message = string.IsNullOrEmpty(asset.ExpenseId)
                ? "Are you sure you want to delete this asset?\n\n{0}".TranslateFormat(asset.Name)
                : "Are you sure you want to delete this asset?\n\n{0}\n\nExpense {1} will count as an expense again.".TranslateFormat(asset.Name, asset.ExpenseId);

            if (!await ConfirmDeleteAsync("Delete Asset".Translate(), message))
            {
                return;
            }

            // Removed before recording. Undo puts back this same instance.
            RecordLists.RemoveRecord(data.Assets, asset);

            Record(
                $"Delete asset '{asset.Name}'",
                () => RecordLists.RestoreRecord(data.Assets, asset),
                () => RecordLists.RemoveRecord(data.Assets, asset));
        }
        catch (Exception ex)
        {
            App.ErrorLogger?.LogError(ex, ErrorCategory.UI, "Asset.OpenDeleteConfirm");
        }
    }

    // ─── Shared ──────────────────────────────────────────────────────────

    private static CompanyData? Data => App.CompanyManager?.CompanyData;

    private void RaiseAssetsChanged() => AssetsChanged?.Invoke(this, EventArgs.Empty);

    private void Record(string description, Action undo, Action redo)
    {
        // The company is captured now, so undo and redo mark the records this change was made on.
        CompanyData? data = Data;

        // Recorded after the change is already made, so Record doesn't run redo. It only marks the
        // change and raises the event once itself.
        App.UndoRedoManager.RecordAction(new DelegateAction(
            description,
            () =>
            {
                undo();
                data?.MarkAsModified();
                RaiseAssetsChanged();
            },
            () =>
            {
                redo();
                data?.MarkAsModified();
                RaiseAssetsChanged();
            }));

        data?.MarkAsModified();
        RaiseAssetsChanged();
    }

    private string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, _currency);

    /// <summary>The form as one value: closing the form compares two of these to say whether the user had changed anything.</summary>
    private sealed record FormState(
        string Name,
        string Type,
        DateTimeOffset? PurchaseDate,
        decimal? Cost,
        string Method,
        decimal? UsefulLife,
        decimal? Rate,
        decimal? EndValue,
        decimal? PriorDepreciation,
        string Notes);
}
