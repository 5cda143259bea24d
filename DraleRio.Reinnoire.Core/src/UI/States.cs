namespace DraleRio.Reinnoire.Core.UI;

/// <summary>The tone of a status line.</summary>
public enum StatusKind { None, Info, Success, Error }

/// <summary>Where a step of the activity list stands.</summary>
public enum StepState { Next, Active, Done }

/// <summary>What the holder does next on a renewal.</summary>
public enum NextStepKind { Wait, Identify, Pay, NewKey, Install }

/// <summary>The billing form's checked fields.</summary>
public enum BillingField { CompanyName, FiscalCode, TradeRegistryNumber, VatStatus, VatNumber, Country, County, City }
