/*
 * Lists the company's invoice templates as cards, each with a base64 PNG of a sample invoice drawn
 * with it, and lets the user make one active, edit its name and four colours with a live preview,
 * or delete one. The editor keeps its values in the Edit properties and builds a validated clone
 * of the template from them, so the stored template changes only on save. Every change goes
 * through Record, which hands undo and redo actions to RecordChange together with Load, the method
 * that rebuilds the card list.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One template card: its name, colours and a picture of a sample invoice drawn with it.</summary>
public class InvoiceTemplateCardViewModel(InvoiceTemplate template, string previewImage)
{
    public InvoiceTemplate Template { get; } = template;
    public string Id => Template.Id;
    public string Name => Template.Name;
    /// <summary>
    /// An active template shows the word Active in place of its description.
    /// </summary>
    public string Description => Template.IsActive ? "Active".Translate() : Template.Description;
    public bool IsActive => Template.IsActive;
    public string HeaderColor => Template.HeaderColor;
    public string AccentColor => Template.AccentColor;
    public string TextColor => Template.TextColor;
    public string SecondaryColor => Template.SecondaryColor;

    /// <summary>A PNG of a sample invoice drawn with the template, as base64.</summary>
    public string? PreviewImage { get; } = previewImage;
}

/// <summary>
/// The invoice template list: make one active (new invoices are drawn with it), edit a template's name and colours,
/// delete one (never the last). Changes are undoable.
/// </summary>
public partial class InvoiceTemplateDesignerViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editHeaderColor = "";
    [ObservableProperty] private string _editAccentColor = "";
    [ObservableProperty] private string _editTextColor = "";
    [ObservableProperty] private string _editSecondaryColor = "";
    [ObservableProperty] private string? _editError;
    [ObservableProperty] private Bitmap? _editPreview;

    /// <summary>
    /// The stored template being edited; the Edit properties hold the unsaved values until
    /// SaveTemplate copies them onto it.
    /// </summary>
    private InvoiceTemplate? _editing;

    public ObservableCollection<InvoiceTemplateCardViewModel> Templates { get; } = [];

    /// <summary>
    /// Read from the app's company manager on each use, so it follows whichever company is open.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    public void Open()
    {
        Load();
        IsEditing = false;
        IsOpen = true;
    }

    private void Load()
    {
        // Cleared first, so the list stays empty when no company is open.
        Templates.Clear();
        if (Data is not { } data)
            return;
        foreach (var template in InvoiceRules.Templates(data))
            Templates.Add(new InvoiceTemplateCardViewModel(template, Convert.ToBase64String(InvoiceRenderer.RenderPng(data, InvoiceRenderer.Sample(), template, 0.4f, InvoiceRenderer.PageWidth * 160 / 220))));
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void SetActiveTemplate(InvoiceTemplateCardViewModel? card)
    {
        // Choosing the template that is already active does nothing and records no step.
        if (Data is not { } data || card is null || card.IsActive)
            return;
        // The previously active template, if any, is what undo switches back to.
        var before = data.InvoiceTemplates.FirstOrDefault(t => t.IsActive);
        InvoiceRules.SetActive(data, card.Template);
        Record($"Use invoice template '{card.Name}'", () => { if (before != null) InvoiceRules.SetActive(data, before); }, () => InvoiceRules.SetActive(data, card.Template));
    }

    [RelayCommand]
    private void EditTemplate(InvoiceTemplateCardViewModel? card)
    {
        if (card is null)
            return;
        _editing = card.Template;
        (EditName, EditHeaderColor, EditAccentColor, EditTextColor, EditSecondaryColor, EditError) =
            (card.Name, card.HeaderColor, card.AccentColor, card.TextColor, card.SecondaryColor, null);
        IsEditing = true;
        UpdatePreview();
    }

    /// <summary>
    /// Each colour change redraws the preview; name changes do not.
    /// </summary>
    partial void OnEditHeaderColorChanged(string value) => UpdatePreview();

    partial void OnEditAccentColorChanged(string value) => UpdatePreview();

    partial void OnEditTextColorChanged(string value) => UpdatePreview();

    partial void OnEditSecondaryColorChanged(string value) => UpdatePreview();

    /// <summary>
    /// Null when nothing is being edited, the trimmed name is empty, or any trimmed colour is not #
    /// plus six hex digits: "#1a2B3c" passes, "#FFF" and "1A2B3C" fail. Otherwise the edits go onto
    /// a clone, leaving the stored template untouched.
    /// </summary>
    private InvoiceTemplate? Edited() =>
        _editing is null || EditName.Trim().Length == 0 || new[] { EditHeaderColor, EditAccentColor, EditTextColor, EditSecondaryColor }.Any(c => !System.Text.RegularExpressions.Regex.IsMatch(c.Trim(), "^#[0-9A-Fa-f]{6}$"))
            ? null
            : Set(_editing.Clone());

    private InvoiceTemplate Set(InvoiceTemplate t)
    {
        (t.Name, t.HeaderColor, t.AccentColor, t.TextColor, t.SecondaryColor) = (EditName.Trim(), EditHeaderColor.Trim(), EditAccentColor.Trim(), EditTextColor.Trim(), EditSecondaryColor.Trim());
        return t;
    }

    private void UpdatePreview()
    {
        // An invalid entry leaves the previous preview in place instead of clearing it.
        if (IsEditing && Data is { } data && Edited() is { } template)
            EditPreview = new Bitmap(new MemoryStream(InvoiceRenderer.RenderPng(data, InvoiceRenderer.Sample(), template, 0.6f)));
    }

    /// <summary>Keeps the edited name and colours; refused without a name or with a colour that is not #RRGGBB.</summary>
    [RelayCommand]
    private void SaveTemplate()
    {
        if (Edited() is not { } edited || _editing is not { } template)
        {
            // The editor stays open so the values can be corrected.
            EditError = "Enter a name and colours written as #RRGGBB.".Translate();
            return;
        }
        // The before copy and the validated clone are the two states undo and redo copy back; only
        // the name and four colours move, so other template properties stay as they are.
        var before = template.Clone();
        void Copy(InvoiceTemplate from) =>
            (template.Name, template.HeaderColor, template.AccentColor, template.TextColor, template.SecondaryColor) = (from.Name, from.HeaderColor, from.AccentColor, from.TextColor, from.SecondaryColor);
        Copy(edited);
        Record($"Edit invoice template '{template.Name}'", () => Copy(before), () => Copy(edited));
        IsEditing = false;
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    /// <summary>Deletes a template, never the last one; the first left becomes active when the active one goes.</summary>
    [RelayCommand]
    private async Task DeleteTemplate(InvoiceTemplateCardViewModel? card)
    {
        // The last template can never be deleted; the count is checked before the confirmation is
        // asked.
        if (Data is not { } data || card is null || data.InvoiceTemplates.Count <= 1)
            return;
        if (!await ConfirmDeleteAsync("Delete Template".Translate(), "Delete the invoice template '{0}'?".TranslateFormat(card.Name)))
            return;
        var template = card.Template;
        // The position is kept so undo puts the template back where it was.
        var index = data.InvoiceTemplates.IndexOf(template);
        void Remove()
        {
            data.InvoiceTemplates.Remove(template);
            // Deleting the active template hands activity to the first one left, which exists
            // because at least two were present.
            if (template.IsActive)
                InvoiceRules.SetActive(data, data.InvoiceTemplates[0]);
        }
        void Restore()
        {
            // Math.Min keeps the index within the list if it has shrunk since the delete.
            data.InvoiceTemplates.Insert(Math.Min(index, data.InvoiceTemplates.Count), template);
            // The template's own IsActive flag decides whether it is made active again.
            if (template.IsActive)
                InvoiceRules.SetActive(data, template);
        }
        // The delete happens here, before Record, which only logs how to reverse and repeat it.
        Remove();
        Record($"Delete invoice template '{card.Name}'", Restore, Remove);
    }

    /// <summary>
    /// Load is handed to RecordChange as its callback, the same method that rebuilds the cards.
    /// </summary>
    private void Record(string description, Action undo, Action redo) => RecordChange(description, undo, redo, Load);
}
