/*
 * Tests BillingRules: Normalize clears the fields the chosen entity type does not carry and tidies
 * the fiscal code and country, and Validate returns (field, text key) pairs in a fixed order for
 * an empty county, a failed CUI check digit, a VAT payer with no VAT number and a country other
 * than Romania.
 */
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

public class BillingRulesTests
{
    private static readonly BillingAddress Cluj = new("Str. Mare", "1", City: "Cluj-Napoca", County: "Cluj", Country: " ro ");

    [Fact]
    public void Normalize_drops_what_the_entity_does_not_carry()
    {
        var person = BillingRules.Normalize(new BillingData(BillingData.Individual, " Ana ", "Firma", "18547290", "J1", BillingData.VatPayer, "RO1", Address: Cluj));
        Assert.Equal(("Ana", "", "", "", "RO"), (person.Name, person.CompanyName, person.FiscalCode, person.VatStatus, person.Where.Country));
        // For a legal entity that pays no VAT, the spaces go from the fiscal code, its prefix is
        // upper-cased and the VAT number is cleared.
        var company = BillingRules.Normalize(new BillingData(BillingData.LegalEntity, CompanyName: "Firma", FiscalCode: "ro 1854 7290",
            TradeRegistryNumber: "J1", VatStatus: BillingData.NonVatPayer, VatNumber: "RO18547290", Address: Cluj));
        Assert.Equal(("RO18547290", ""), (company.FiscalCode, company.VatNumber));
        Assert.Empty(BillingRules.Validate(company));
    }

    [Fact]
    public void Validate_checks_the_cui_digit_the_vat_number_and_a_romanian_county()
    {
        // 18547291 differs from the accepted 18547290 only in its last digit, which the CUI check
        // rejects.
        var company = new BillingData(BillingData.LegalEntity, CompanyName: "Firma", FiscalCode: "18547291", TradeRegistryNumber: "J1",
            VatStatus: BillingData.VatPayer, Address: Cluj with { County = "", Country = "RO" });
        Assert.Equal([(BillingField.County, "billing.error.required"), (BillingField.FiscalCode, "billing.error.cui"),
            (BillingField.VatNumber, "billing.error.required")], BillingRules.Validate(company));
        var abroad = new BillingData(BillingData.Individual, Address: new BillingAddress(City: "Wien", Country: "AUT"));
        Assert.Equal([(BillingField.Country, "billing.error.country")], BillingRules.Validate(abroad));
    }
}
