namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Represents the session id and renewal status returned when a machine already has an active renewal.
/// </summary>
/// <param name="Session">The active cloud session id.</param>
/// <param name="Renewal">The renewal status delivered by the backend.</param>
public sealed record RenewalSession(string Session, RenewalStatus Renewal);

/// <summary>
/// Represents the billing address of the cloud order.
/// </summary>
/// <param name="Street">The billing street.</param>
/// <param name="Number">The billing house or building number.</param>
/// <param name="Building">The optional building identifier.</param>
/// <param name="Staircase">The optional staircase identifier.</param>
/// <param name="Entrance">The optional entrance identifier.</param>
/// <param name="Floor">The optional floor identifier.</param>
/// <param name="Apartment">The optional apartment identifier.</param>
/// <param name="City">The billing city.</param>
/// <param name="County">The optional billing county.</param>
/// <param name="PostalCode">The optional postal code.</param>
/// <param name="Country">The ISO-2 country code.</param>
public sealed record BillingAddress(
	string Street = "", string Number = "", string Building = "", string Staircase = "", string Entrance = "", string Floor = "", string Apartment = "",
	string City = "", string County = "", string PostalCode = "", string Country = "RO")
{
	/// <summary>
	/// Returns a text that hides the address fields.
	/// </summary>
	public override string ToString()
		=> "BillingAddress { redacted }";
}

/// <summary>
/// Billing data from the cloud order. Shared between the Close billing screen and the renewal page.
/// </summary>
public sealed record BillingData(
	string EntityType, string Name = "", string CompanyName = "", string FiscalCode = "", string TradeRegistryNumber = "", string VatStatus = "", string VatNumber = "",
	string BankName = "", string BankAccount = "", BillingAddress Address = null)
{
	/// <summary>
	/// Represents an individual billing entity.
	/// </summary>
	public const string Individual = "INDIVIDUAL";
	
	/// <summary>
	/// Represents a legal billing entity.
	/// </summary>
	public const string LegalEntity = "LEGAL_ENTITY";
	
	/// <summary>
	/// Represents a VAT payer status.
	/// </summary>
	public const string VatPayer = "VAT_PAYER";
	
	/// <summary>
	/// Represents a non-VAT payer status.
	/// </summary>
	public const string NonVatPayer = "NON_VAT_PAYER";

	/// <summary>
	/// Gets whether the billing data belongs to a company.
	/// </summary>
	public bool IsCompany
		=> EntityType == LegalEntity;

	/// <summary>
	/// Gets the effective address, falling back to an empty one.
	/// </summary>
	public BillingAddress Where
		=> Address ?? new BillingAddress();

	/// <summary>
	/// Returns a text that hides the billing fields.
	/// </summary>
	public override string ToString()
		=> "BillingData { redacted }";
}

/// <summary>
/// Represents pre-filled billing data and edit flags for checkout.
/// </summary>
/// <param name="Data">The billing data returned by the cloud.</param>
/// <param name="Editable">Whether the checkout screen lets the user modify billing fields.</param>
/// <param name="NotEditableReason">The cloud reason when billing cannot change.</param>
public sealed record RenewalBilling(BillingData Data, bool Editable, string NotEditableReason = null)
{
	/// <summary>
	/// Represents a paid based billing option.
	/// </summary>
	public const string Paid = "PAID";
}

/// <summary>
/// Represents the neutral snapshot consumed by every checkout screen.
/// </summary>
/// <param name="OrderExists">Whether the cloud order already exists.</param>
/// <param name="Payer">The selected payer, when valid.</param>
/// <param name="Complete">Whether the order can continue to confirmation/payment.</param>
/// <param name="Billing">The effective billing data for the selected payer.</param>
public sealed record RenewalBillingPreview(bool OrderExists, RenewalPayer? Payer, bool Complete, BillingData Billing);
