/*
 * Holds the add and edit form, the history list and the delete step for customers. The Customers
 * page reaches it through App. Each add, edit and delete is applied to the company's customer list
 * through ViewModelBase's record helpers, so it can be undone; Changed is passed to them so that
 * CustomersChanged fires. OpenAddModal or OpenEditModal fills the fields and sets _editing. Save
 * then checks the name, builds a Customer from the trimmed fields, and either copies it over
 * _editing or adds it with a new Id. History lists the revenue records whose CustomerId is the
 * customer's, and the Customers page uses it too.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One record of a customer's history.</summary>
public record CustomerHistoryItem(DateTime Date, string Description, string Amount)
{
    public string DateText => DateFormatService.Format(Date);
}

/// <summary>
/// The customer modals shared by the Customers page: add/edit form, history, and delete with confirmation.
/// Every change is undoable and raises <see cref="CustomersChanged"/>.
/// </summary>
public partial class CustomerModalsViewModel : ViewModelBase
{
    /// <summary>
    /// The choices are stored untranslated, as the customer's Status text.
    /// </summary>
    public IReadOnlyList<string> Statuses { get; } = ["Active", "Inactive"];

    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// NameError is raised along with Name, so the error clears while the user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError))] private string _name = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _status = "Active";
    /// <summary>
    /// Stays false until the first Save, so a fresh form opens without an error. Fill sets it back
    /// to false.
    /// </summary>
    [ObservableProperty] private bool _showValidation;
    [ObservableProperty] private bool _isHistoryModalOpen;
    [ObservableProperty] private string _historyTitle = "";
    [ObservableProperty] private IReadOnlyList<CustomerHistoryItem> _historyItems = [];

    /// <summary>
    /// Null means the form adds a customer. Otherwise it holds the live Customer object from the
    /// company data that Save will change.
    /// </summary>
    private Customer? _editing;

    public event EventHandler? CustomersChanged;

    public string ModalTitle => IsEditing ? "Edit Customer".Translate() : "Add Customer".Translate();

    /// <summary>
    /// A name of only spaces counts as empty.
    /// </summary>
    public string? NameError => ShowValidation && string.IsNullOrWhiteSpace(Name) ? "Enter the customer's name.".Translate() : null;

    /// <summary>
    /// The title depends on IsEditing, and the error on ShowValidation, so each change raises the
    /// dependent property by hand.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(ModalTitle));

    partial void OnShowValidationChanged(bool value) => OnPropertyChanged(nameof(NameError));

    public void OpenAddModal()
    {
        // Filling from a new Customer resets the fields to a new customer's values.
        _editing = null;
        Fill(new Customer());
        IsEditing = false;
        IsModalOpen = true;
    }

    public void OpenEditModal(string id)
    {
        // For an unknown Id, the modal stays closed.
        _editing = Data?.Customers.FirstOrDefault(c => c.Id == id);
        if (_editing is null)
            return;
        Fill(_editing);
        IsEditing = true;
        IsModalOpen = true;
    }

    /// <summary>Shows the customer's records: the revenue that names the customer, newest first.</summary>
    public void OpenHistoryModal(string id)
    {
        if (Data?.Customers.FirstOrDefault(c => c.Id == id) is not { } customer)
            return;
        HistoryTitle = "History of {0}".TranslateFormat(customer.Name);
        // History returns records in data order, so they are sorted newest first here.
        HistoryItems = History(customer).OrderByDescending(h => h.Date).ToList();
        IsHistoryModalOpen = true;
    }

    /// <summary>The company's revenue records that name the customer.</summary>
    public static IEnumerable<CustomerHistoryItem> History(Customer customer) =>
        (Data?.Revenues ?? []).Where(r => r.CustomerId == customer.Id).Select(r => new CustomerHistoryItem(r.Date,
            "Revenue {0}: {1}".TranslateFormat(r.Id, string.Join(", ", r.LineItems.Select(l => l.Description))),
            Core.Models.Common.CurrencyInfo.FormatAmount(r.Total, r.OriginalCurrency)));

    [RelayCommand]
    private void CloseHistory() => IsHistoryModalOpen = false;

    [RelayCommand]
    private void Close() => IsModalOpen = false;

    [RelayCommand]
    private void Save()
    {
        // Set before the check, so a failed save shows the name error.
        ShowValidation = true;
        // NameError is read after ShowValidation is set, so it reflects the current name; on an
        // error the modal stays open.
        if (Data is not { } data || NameError != null)
            return;
        // The text fields are trimmed. Status comes from the fixed list and is taken as it is.
        var values = new Customer { Name = Name.Trim(), Email = Email.Trim(), Phone = Phone.Trim(), Address = Address.Trim(), Status = Status };
        if (_editing is { } customer)
        {
            // The snapshot taken before the copy is what undo puts back.
            var before = customer.Clone();
            // Copy skips the Id, so the Id is set here to keep both objects alike.
            values.Id = customer.Id;
            // The edit is applied first and then recorded. By then customer.Name already holds the
            // new name, which the undo label uses.
            Copy(values, customer);
            RecordChange($"Edit customer '{customer.Name}'", () => Copy(before, customer), () => Copy(values, customer), Changed);
        }
        else
        {
            // The new Id comes from IdGenerator over the current company data.
            values.Id = new IdGenerator(data).NextCustomerId();
            AddRecord(data.Customers, values, $"Add customer '{values.Name}'", Changed);
        }
        IsModalOpen = false;
    }

    public async Task DeleteAsync(string id)
    {
        try
        {
            // With no company or an unknown Id, nothing happens.
            if (Data is not { } data || data.Customers.FirstOrDefault(c => c.Id == id) is not { } customer)
                return;
            // Passes the confirmation title, a message with the customer's name after a blank
            // line, and the undo label.
            await DeleteRecordAsync(data.Customers, customer, "Delete Customer".Translate(), "Are you sure you want to delete this customer?\n\n{0}".TranslateFormat(customer.Name),
                $"Delete customer '{customer.Name}'", Changed);
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown, so the calling page command does not fault.
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "Customer.Delete");
        }
    }

    /// <summary>
    /// Reads the current company on each access, so a company switch is seen.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private void Fill(Customer customer)
    {
        // Validation is reset before filling, so a stale error from the last form does not show.
        ShowValidation = false;
        (Name, Email, Phone, Address, Status) = (customer.Name, customer.Email, customer.Phone, customer.Address, customer.Status);
    }

    /// <summary>
    /// Copies only the five form fields and leaves every other property of the target as it was.
    /// </summary>
    private static void Copy(Customer from, Customer to) =>
        (to.Name, to.Email, to.Phone, to.Address, to.Status) = (from.Name, from.Email, from.Phone, from.Address, from.Status);

    private void Changed() => CustomersChanged?.Invoke(this, EventArgs.Empty);
}
