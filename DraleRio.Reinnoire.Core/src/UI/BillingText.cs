/*
 * Turns a BillingData into summary strings: the name it shows, an optional fiscal code line and a
 * one-line address, with labels taken from Localizer.
 */
using DraleRio.Reinnoire.Core.Online;
using System.Linq;

namespace DraleRio.Reinnoire.Core.UI;

/// <summary>
/// The billing details as one readable block, for the signing summary.
/// </summary>
public static class BillingText
{
    /// <summary>
    /// Companies show CompanyName as it is; individuals fall back to a localized placeholder when
    /// Name is empty.
    /// </summary>
    public static string Who(BillingData b)
        => b.IsCompany ? b.CompanyName : (b.Name.Length == 0 ? Localizer.L("billing.summary.holder") : b.Name);

    /// <summary>
    /// Null when there is nothing to show, so callers can skip the line.
    /// </summary>
    public static string? FiscalCode(BillingData b)
        => b.IsCompany && b.FiscalCode.Length > 0 ? Localizer.L("billing.summary.cui", b.FiscalCode) : null;

    public static string Address(BillingData b)
    {
        var at = b.Where;
        var parts = new List<string>();
        // Example: Street "Main" with Number "" gives "Main"; if both are empty, nothing is added.
        var street = string.Join(" ", new[] { at.Street, at.Number }.Where(s => s.Length > 0));
        if (street.Length > 0) parts.Add(street);
        Add(parts, "billing.addr.building", at.Building);
        Add(parts, "billing.addr.staircase", at.Staircase);
        Add(parts, "billing.addr.entrance", at.Entrance);
        Add(parts, "billing.addr.floor", at.Floor);
        Add(parts, "billing.addr.apartment", at.Apartment);
        parts.AddRange(new[] { at.City, at.County, at.PostalCode, at.Country }.Where(s => s.Length > 0));
        return string.Join(", ", parts);
    }

    private static void Add(List<string> parts, string key, string value)
    {
        if (value.Length > 0) parts.Add(Localizer.L(key, value));
    }
}
