/*
 * The billing form's rules. Normalize trims every field, writes the country in capitals and the
 * fiscal code without spaces, and drops what does not belong to the entity: company fields for an
 * individual and the VAT number for a company that pays no VAT. Validate names each checked field
 * that breaks a rule, with the message key for it.
 */
namespace DraleRio.Reinnoire.Core.Online;

public static class BillingRules
{
    /// <summary>The CUI control key, weighted from the right against the digits before the check digit.</summary>
    private const string CuiKey = "753217532";

    public static BillingData Normalize(BillingData billing)
    {
        var a = billing.Where;
        var company = billing.IsCompany;
        var vat = company && billing.VatStatus.Trim() == BillingData.VatPayer;
        return new BillingData(billing.EntityType.Trim(), billing.Name.Trim(),
            company ? billing.CompanyName.Trim() : "",
            company ? billing.FiscalCode.Replace(" ", "").ToUpperInvariant() : "",
            company ? billing.TradeRegistryNumber.Trim() : "",
            company ? billing.VatStatus.Trim() : "",
            vat ? billing.VatNumber.Replace(" ", "").ToUpperInvariant() : "",
            billing.BankName.Trim(), billing.BankAccount.Replace(" ", "").ToUpperInvariant(),
            new BillingAddress(a.Street.Trim(), a.Number.Trim(), a.Building.Trim(), a.Staircase.Trim(), a.Entrance.Trim(),
                a.Floor.Trim(), a.Apartment.Trim(), a.City.Trim(), a.County.Trim(), a.PostalCode.Trim(),
                a.Country.Trim().ToUpperInvariant()));
    }

    /// <summary>Expects normalized data. A Romanian address needs its county or sector.</summary>
    public static IEnumerable<(UI.BillingField Field, string Key)> Validate(BillingData billing)
    {
        var a = billing.Where;
        if (a.Country.Length != 2 || !a.Country.All(char.IsAsciiLetterUpper))
            yield return (UI.BillingField.Country, "billing.error.country");
        if (a.City.Length == 0) yield return (UI.BillingField.City, "billing.error.required");
        if (a.County.Length == 0 && a.Country == "RO") yield return (UI.BillingField.County, "billing.error.required");
        if (!billing.IsCompany) yield break;
        if (billing.CompanyName.Length == 0) yield return (UI.BillingField.CompanyName, "billing.error.required");
        if (billing.FiscalCode.Length == 0) yield return (UI.BillingField.FiscalCode, "billing.error.required");
        else if (!IsCui(billing.FiscalCode)) yield return (UI.BillingField.FiscalCode, "billing.error.cui");
        if (billing.TradeRegistryNumber.Length == 0) yield return (UI.BillingField.TradeRegistryNumber, "billing.error.required");
        if (billing.VatStatus is not (BillingData.VatPayer or BillingData.NonVatPayer))
            yield return (UI.BillingField.VatStatus, "billing.error.vatStatus");
        else if (billing.VatStatus == BillingData.VatPayer && billing.VatNumber.Length == 0)
            yield return (UI.BillingField.VatNumber, "billing.error.required");
    }

    /// <summary>
    /// 2 to 10 digits, with or without RO in front; the last is the check digit. Example: 18547290
    /// passes, since 001854729 weighted by the key gives 111, and 1110 mod 11 is 10, which counts as 0.
    /// </summary>
    internal static bool IsCui(string code)
    {
        var digits = code.StartsWith("RO", StringComparison.Ordinal) ? code[2..] : code;
        if (digits.Length is < 2 or > 10 || !digits.All(char.IsAsciiDigit)) return false;
        var body = digits[..^1].PadLeft(CuiKey.Length, '0');
        var sum = 0;
        for (var i = 0; i < CuiKey.Length; i++) sum += (body[i] - '0') * (CuiKey[i] - '0');
        return sum * 10 % 11 % 10 == digits[^1] - '0';
    }
}
