/*
 * Holds the billing form's state as string values keyed by property name, plus a company flag, a
 * VAT status and per-field error messages, and raises change notifications so bound controls stay
 * in step. Load fills everything from a BillingData and raises one all-properties notification.
 * Edits go through Set, which can clear the edited field's error. TryRead packs the values back,
 * normalizes and validates them through BillingRules, and stores localized messages that the
 * *Error properties expose. Errors clear one field at a time as the user edits, so each message
 * disappears when its field changes.
 */
using DraleRio.Reinnoire.Core.Online;
using System.ComponentModel;

namespace DraleRio.Reinnoire.Core.UI;

/// <summary>
/// The bindable model behind the billing details form.
/// </summary>
public sealed class BillingForm : INotifyPropertyChanged
{
    /// <summary>
    /// Keyed by the caller's property name through CallerMemberName, so the keys Load writes must
    /// spell the property names exactly, or the property reads empty.
    /// </summary>
    private readonly Dictionary<string, string> _values = new();
    private readonly Dictionary<BillingField, string> _errors = new();
    private bool _isCompany;
    /// <summary>
    /// Empty until loaded or chosen, so neither VAT option reads as checked.
    /// </summary>
    private string _vatStatus = "";

    public bool IsIndividual
    {
        get => !_isCompany;
        // A false assignment is ignored, so the pair works as radio buttons: the newly checked
        // option sets the flag, and the unchecked one changes nothing.
        set { if (value) SetCompany(false); }
    }
    public bool IsCompany
    {
        get => _isCompany;
        set { if (value) SetCompany(true); }
    }

    public string Name { get => Get(); set => Set(value); }
    public string CompanyName { get => Get(); set => Set(value, BillingField.CompanyName); }
    public string FiscalCode { get => Get(); set => Set(value, BillingField.FiscalCode); }
    public string TradeRegistryNumber { get => Get(); set => Set(value, BillingField.TradeRegistryNumber); }
    public string VatNumber { get => Get(); set => Set(value, BillingField.VatNumber); }
    public string BankName { get => Get(); set => Set(value); }
    public string BankAccount { get => Get(); set => Set(value); }

    public bool IsVatPayer
    {
        get => _vatStatus == BillingData.VatPayer;
        // Same pattern as IsCompany: only true acts, and the status switches through SetVatStatus.
        set { if (value) SetVatStatus(BillingData.VatPayer); }
    }
    public bool IsNonVatPayer
    {
        get => _vatStatus == BillingData.NonVatPayer;
        set { if (value) SetVatStatus(BillingData.NonVatPayer); }
    }

    public string Street { get => Get(); set => Set(value); }
    public string Number { get => Get(); set => Set(value); }
    public string Building { get => Get(); set => Set(value); }
    public string Staircase { get => Get(); set => Set(value); }
    public string Entrance { get => Get(); set => Set(value); }
    public string Floor { get => Get(); set => Set(value); }
    public string Apartment { get => Get(); set => Set(value); }
    public string City { get => Get(); set => Set(value, BillingField.City); }
    public string County { get => Get(); set => Set(value, BillingField.County); }
    public string PostalCode { get => Get(); set => Set(value); }
    public string Country { get => Get(); set => Set(value, BillingField.Country); }

    // Validation messages, one per field, for binding under each control.
    public string CompanyNameError => Error(BillingField.CompanyName);
    public string FiscalCodeError => Error(BillingField.FiscalCode);
    public string TradeRegistryNumberError => Error(BillingField.TradeRegistryNumber);
    public string VatStatusError => Error(BillingField.VatStatus);
    public string VatNumberError => Error(BillingField.VatNumber);
    public string CityError => Error(BillingField.City);
    public string CountyError => Error(BillingField.County);
    public string CountryError => Error(BillingField.Country);

    public void Load(BillingData billing)
    {
        var data = billing ?? new BillingData(BillingData.Individual, "", "", "", "", "", "", "", "", null);
        var at = data.Where;
        _values.Clear();
        _errors.Clear();
        _isCompany = data.IsCompany;
        _vatStatus = data.VatStatus;
        _values["Name"] = data.Name; _values["CompanyName"] = data.CompanyName;
        _values["FiscalCode"] = data.FiscalCode; _values["TradeRegistryNumber"] = data.TradeRegistryNumber;
        _values["VatNumber"] = data.VatNumber; _values["BankName"] = data.BankName;
        _values["BankAccount"] = data.BankAccount;
        _values["Street"] = at.Street; _values["Number"] = at.Number;
        _values["Building"] = at.Building; _values["Staircase"] = at.Staircase;
        _values["Entrance"] = at.Entrance; _values["Floor"] = at.Floor;
        _values["Apartment"] = at.Apartment; _values["City"] = at.City;
        _values["County"] = at.County; _values["PostalCode"] = at.PostalCode;
        // A blank country falls back to "RO"; other blank fields stay empty.
        _values["Country"] = string.IsNullOrWhiteSpace(at.Country) ? "RO" : at.Country;
        // A null property name tells bindings that every property changed, which covers all values
        // and error texts in one event.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public BillingData? TryRead()
    {
        // Normalizes before validating, so both the returned data and the error messages reflect
        // the normalized values rather than the raw input.
        var who = BillingRules.Normalize(new BillingData(
            IsCompany ? BillingData.LegalEntity : BillingData.Individual,
            Name, CompanyName, FiscalCode, TradeRegistryNumber, _vatStatus, VatNumber,
            BankName, BankAccount,
            new BillingAddress(Street, Number, Building, Staircase, Entrance, Floor,
                               Apartment, City, County, PostalCode, Country)));
        _errors.Clear();
        // Each result maps a field to a message key; a later result for the same field overwrites
        // an earlier one.
        foreach (var (field, key) in BillingRules.Validate(who)) _errors[field] = Localizer.L(key);
        RaiseErrors();
        // Null means at least one error message is now set.
        return _errors.Count == 0 ? who : null;
    }

    public bool HasErrors => _errors.Count > 0;

    private void SetCompany(bool company)
    {
        if (_isCompany == company) return;
        _isCompany = company;
        Raise(nameof(IsIndividual));
        Raise(nameof(IsCompany));
    }

    private void SetVatStatus(string status)
    {
        if (_vatStatus == status) return;
        _vatStatus = status;
        Raise(nameof(IsVatPayer));
        Raise(nameof(IsNonVatPayer));
        ClearError(BillingField.VatStatus);
        // Choosing non-VAT-payer also drops any VAT number error.
        if (status != BillingData.VatPayer) ClearError(BillingField.VatNumber);
    }

    private string Get([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        => _values.TryGetValue(name, out var v) ? v : "";

    private void Set(string value, BillingField? field = null,
                     [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        value ??= "";
        // An unchanged value, after null is mapped to empty, raises nothing and leaves errors in
        // place.
        if (Get(name) == value) return;
        _values[name] = value;
        Raise(name);
        // Example: setting City to "Cluj" stores it under "City", raises City, then removes a City
        // error if one exists, which raises CityError and HasErrors.
        if (field is { } f) ClearError(f);
    }

    private string Error(BillingField field) => _errors.TryGetValue(field, out var v) ? v : "";

    private void ClearError(BillingField field)
    {
        if (!_errors.Remove(field)) return;
        // Relies on each enum name plus "Error" matching an error property; for example,
        // BillingField.County raises CountyError.
        Raise(field + "Error");
        Raise(nameof(HasErrors));
    }

    private void RaiseErrors()
    {
        // Raised for every field, not only the changed ones, because the previous errors were
        // cleared all at once.
        foreach (BillingField field in Enum.GetValues<BillingField>()) Raise(field + "Error");
        Raise(nameof(HasErrors));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
