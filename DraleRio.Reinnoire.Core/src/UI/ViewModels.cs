/*
 * Turns renewal data from the online layer into ready-to-show text and flags: renewal offers, a
 * billing card, certificate list entries and the holder's next-step strip. PeriodOption and
 * CertificateItem work out all their text once, in their constructors, using PeriodText and
 * Localizer keys formatted in Localizer.Culture. NextStep.For reads a RenewalStatus and local
 * flags to choose one action or wait. SegmentsOf builds the rail of done and next steps, and
 * InStep marks the active one on a copy of that rail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleRio.Reinnoire.Core.Online;

namespace DraleRio.Reinnoire.Core.UI;

/// <summary>One offer from the portal's renewal page.</summary>
/// <param name="byLength">
/// Spell the title from <see cref="Core.Online.RenewalOption.ValidityMonths"/>, and read the
/// length from the name when the server sent none, so it says "for one year" rather than echoing
/// "Certificat calificat 1 an". Callers that have no length to go by pass <c>false</c> and the
/// name stands.
/// </param>
public sealed class PeriodOption
{
    /// <summary>
    /// Name and Detail are fixed here. For example, with ValidityMonths 0 and the name "Certificat
    /// calificat 1 an", Months gives 12, so Name is the one-year Duration text and Detail holds
    /// only the price or the partner note.
    /// </summary>
    public PeriodOption(Online.RenewalOption option, bool byLength = true)
    {
        Option = option;

        int months = PeriodText.Months(option);
        // A known length is needed to title by length, so months of 0 falls back to option.Name
        // even when the caller passed true.
        byLength &= months > 0;
        Name = byLength ? PeriodText.Duration(months) : option.Name;

        var facts = new List<string>();

        // The length belongs to the title once that already says it, so it is only listed here
        // when the title is the offer's name:
        if (!byLength && months > 0) facts.Add(PeriodText.Duration(months));
        // A partner-paid offer never shows a price, even when one is set. A holder-paid offer with
        // no price adds no fact.
        if (!option.HolderPays)
            facts.Add(Localizer.L("period.paidByPartner"));
        else if (option.Price is decimal price)
            facts.Add(PeriodText.Price(price, option.Currency));

        // With no facts this is the empty string, which HasDetail reads as nothing to show.
        Detail = string.Join(" · ", facts);
    }

    public Online.RenewalOption Option { get; }

    public string Name { get; }

    /// <summary>The offer's length, price and who carries it, as one "fact · fact" line —
    /// empty when there is none of them.</summary>
    public string Detail { get; }

    /// <summary>True when there is anything to show under the name.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>True when the partner carries this offer's cost rather than the holder.</summary>
    public bool PaidByPartner => !Option.HolderPays;
}

/// <summary>The billing data the order carries, as a read-only card.</summary>
public sealed class BillingCard
{
    public BillingCard(Online.BillingData billing)
    {
        // FiscalCode may come back null and Address empty; HasFiscalCode and HasAddress test
        // exactly those two shapes.
        Who = BillingText.Who(billing);
        FiscalCode = BillingText.FiscalCode(billing);
        Address = BillingText.Address(billing);
    }

    public string Who { get; }

    public string? FiscalCode { get; }

    /// <summary>Whether there is a fiscal code to show.</summary>
    public bool HasFiscalCode => FiscalCode is not null;

    public string Address { get; }

    /// <summary>Whether there is an address to show — billing may carry none.</summary>
    public bool HasAddress => Address.Length > 0;
}

/// <summary>
/// A moment as a date on the Bucharest wall clock, in the holder's language.
/// </summary>
public static class HolderDate
{
    /// <summary>
    /// Resolved once, on first use of the class. If both lookups fail, dates fall back to the
    /// machine's local wall clock.
    /// </summary>
    private static readonly TimeZoneInfo Bucharest = FindBucharest();

    /// <summary>
    /// Converting first puts a moment on the Bucharest calendar day. For example, 22:30 UTC in
    /// summer (UTC+3) reads as the next day.
    /// </summary>
    public static string Format(DateTimeOffset moment) =>
        TimeZoneInfo.ConvertTime(moment, Bucharest).ToString("d MMMM yyyy", Localizer.Culture);

    // The zone is "Europe/Bucharest" where IANA ids are known and "GTB Standard Time" on Windows;
    // the local zone stands in when neither is found:
    private static TimeZoneInfo FindBucharest()
    {
        // The IANA id is tried first and the Windows id second; the first that resolves is used.
        foreach (var id in new[] { "Europe/Bucharest", "GTB Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // A missing or invalid zone is logged and the next id is tried, so a lookup never
                // throws out of the type initializer.
                AppLog.Error($"Time zone {id} not available", ex);
            }
        }
        return TimeZoneInfo.Local;
    }
}

/// <summary>How an offer's length and price read to the holder.</summary>
public static partial class PeriodText
{
    /// <summary>
    /// An option's length in months: the explicit
    /// <see cref="Core.Online.RenewalOption.ValidityMonths"/> where it is positive, else the length
    /// stated in the name, else zero.
    /// </summary>
    public static int Months(Online.RenewalOption option) =>
        option.ValidityMonths > 0 ? option.ValidityMonths : MonthsFromName(option.Name) ?? 0;

    /// <summary>
    /// The length a name states at its end — "1 an", "6 luni", "2 years" — in months.
    /// <see langword="null"/> where <paramref name="name"/> states no such length, or one outside
    /// 1 to 120.
    /// </summary>
    public static int? MonthsFromName(string? name)
    {
        // The regex only matches a number and unit at the very end of the name, after the start or
        // whitespace. "1 an gratuit" therefore yields null.
        if (name is null || NameLength().Match(name) is not { Success: true } match)
            return null;

        // The 1 to 120 bound applies to the number before conversion. "10 ani" gives 120 months,
        // and "100 ani" passes the check and gives 1200 months.
        if (!int.TryParse(match.Groups[1].Value, out int number) || number is <= 0 or > 120)
            return null;

        // "an" also covers "ani", and "year" covers "years"; any other unit the regex accepts
        // counts as months. For example, "2 years" gives 24 and "6 luni" gives 6.
        bool years = match.Groups[2].Value.StartsWith("an", StringComparison.OrdinalIgnoreCase)
                  || match.Groups[2].Value.StartsWith("year", StringComparison.OrdinalIgnoreCase);

        return years ? number * 12 : number;
    }

    /// <summary>
    /// Source-generated at build. IgnoreCase lets "1 AN" match, and CultureInvariant keeps the case
    /// folding independent of the holder's culture.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?:^|\s)(\d{1,3})\s*(ani|an|years|year|luni|lun[aă]|months|month)\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex NameLength();

    /// <summary>"7 luni" / "2 ani" for a month count — in years when the count is whole years.
    /// Counts from 20 up use their own form ("de ani" / "de luni").</summary>
    public static string Duration(int months)
    {
        (int count, string one, string some, string many) = months % 12 == 0
            ? (months / 12, "period.year", "period.years", "period.yearsMany")
            : (months, "period.month", "period.months", "period.monthsMany");

        // For example, 24 months gives count 2 with period.years, 18 gives period.months with 18,
        // 240 gives 20 years with period.yearsMany, and 12 gives the bare period.year text. Zero
        // months would read as 0 years.
        return count == 1 ? Localizer.L(one) : Localizer.L(count >= 20 ? many : some, count);
    }

    /// <summary>"500 RON +TVA" — an offer's price as one line, in the holder's locale.
    /// <paramref name="currency"/> joins verbatim after the number; the doubled space an empty
    /// <paramref name="currency"/> leaves behind is collapsed.</summary>
    public static string Price(decimal price, string? currency) =>
        Localizer.L("period.price",
            // A whole amount reads without decimals:
            price.ToString(price % 1 == 0 ? "N0" : "N2", Localizer.Culture),
            currency ?? "").Replace("  ", " ");

    /// <summary>"2.460,00 RON" — an amount with its currency, in the holder's locale.</summary>
    public static string Total(decimal amount, string currency) =>
        (amount.ToString("N2", Localizer.Culture) + " " + currency).TrimEnd();
}

/// <summary>A certificate as the page lists it: the store's record, with the phrases the holder
/// reads worked out for the given moment.</summary>
public sealed class CertificateItem
{
    /// <summary>
    /// One now is passed in, so every item on a page is judged against the same moment. The phrases
    /// do not update as time passes.
    /// </summary>
    public CertificateItem(RenewableCertificate source, DateTime now)
    {
        Source = source;

        ExpiryState = source.GetExpiryState(now);
        int days = source.DaysRemaining(now);

        // Expired wins over any day count. Otherwise only exactly 1 takes the singular key, so 0
        // days still uses the plural form with its number.
        ExpiryBadge = ExpiryState == ExpiryState.Expired ? Localizer.L("cert.expired")
                    : days == 1 ? Localizer.L("cert.dayLeft")
                    : Localizer.L("cert.daysLeft", days);

        // NotAfter is formatted as it is stored, with no Bucharest conversion, unlike
        // HolderDate.Format.
        ExpiryText = Localizer.L("cert.expires", source.NotAfter.ToString("d MMMM yyyy", Localizer.Culture));
        SerialText = Localizer.L("cert.serial", source.SerialNumber);
    }

    public RenewableCertificate Source { get; }

    public string Thumbprint => Source.Thumbprint;

    /// <summary>The certificate holder's name, as the certificate states it.</summary>
    /// <remarks>Rendered as-is and never translated.</remarks>
    public string DisplayName => Source.DisplayName;

    /// <summary>How close the certificate is to lapsing, or whether it has.</summary>
    public ExpiryState ExpiryState { get; }

    /// <summary>"Expirat" / "Expiră mâine" / "Expiră în 3 zile".</summary>
    public string ExpiryBadge { get; }

    /// <summary>"Expiră la 27 mai 2026" — its own label, apart from <see cref="ExpiryBadge"/>.</summary>
    public string ExpiryText { get; }

    public string IssuerName => Source.IssuerName;

    public string SerialText { get; }

    /// <summary>The provider's storage reference name, shown verbatim.</summary>
    public string ProviderName => Source.ProviderName;
}

/// <summary>The holder's next thing to do, with where it sits on the renewal's rail of steps.
/// <paramref name="Segments"/> are the rail's steps in order: identification, payment where the
/// order has a payment step, approval, the new key where one is required, and setup.</summary>
public sealed record NextStep(NextStepKind Kind, string Title, string Body,
    int Number, int Total, IReadOnlyList<StepState> Segments,
    bool AlsoPay = false, string? AlsoPayBody = null, bool Resume = false)
{
    public bool IsIdentify => Kind == NextStepKind.Identify;

    public bool IsPay => Kind == NextStepKind.Pay;

    public bool IsNewKey => Kind == NextStepKind.NewKey;

    public bool IsInstall => Kind == NextStepKind.Install;

    /// <summary>Nothing for the holder to press — the strip drops its action button.</summary>
    public bool IsWaiting => Kind == NextStepKind.Wait;

    /// <summary>True for every step but a wait.</summary>
    public bool IsAction => Kind != NextStepKind.Wait;

    /// <summary>"Step 2 of 5" / "Pasul 2 din 5".</summary>
    public string Progress => Localizer.L("next.progress", Number, Total);

    /// <summary>The step a <paramref name="status"/> points at, or <see langword="null"/> where
    /// there is none to show. <paramref name="rekeyBody"/> is the text for a pending new key;
    /// <paramref name="rekeyCancelled"/> says the holder stopped the new key, so the step offers
    /// to resume it.</summary>
    public static NextStep? For(RenewalStatus? status, bool certificateReady, bool rekeyPending,
        bool hasIdentificationLink, bool hasPaymentLink, string rekeyBody = "", bool rekeyCancelled = false)
    {
        // Without a status there is no strip at all.
        if (status is null)
            return null;

        // An unknown payer counts as holder-side, as do the holder and the portal.
        bool payerCollectsPayment = status.Payer is null or RenewalPayer.Holder or RenewalPayer.Portal;

        // The order still has a payment outstanding that the holder's side collects:
        bool alsoPay = status.HasPaymentStep && !status.PaymentIn && payerCollectsPayment;

        // alsoPay means the payment is not yet in, while needsPayment further requires it not to
        // be settled. Only needsPayment makes Pay the main step; alsoPay just adds the side note.
        bool needsPayment = alsoPay && !status.PaymentSettled;

        (var segments, var steps) = SegmentsOf(status, certificateReady);

        string? alsoPayBody = alsoPay ? Localizer.L(
            status.PaymentDeferred ? "rail.payment.later" : "rail.anyOrder") : null;

        // The order of checks sets priority. A ready certificate beats any new-key state, and both
        // beat the server's stage.
        if (certificateReady)
            return InStep(NextStepKind.Install, Localizer.L("online.stage.certificateReady.title"),
                Localizer.L("next.install.body"), false);

        // A pending new key shows the caller's text, or the cancelled text when the holder stopped
        // it.
        if (rekeyPending)
            return InStep(NextStepKind.NewKey, Localizer.L("online.stage.awaitingRekey.title"),
                rekeyCancelled ? Localizer.L("rekey.cancelled") : rekeyBody);

        // A cancelled new key leaves the order still waiting on one, so the step offers to
        // resume it:
        if (rekeyCancelled && status is { Stage: RenewalStage.AwaitingRekey, Rekey.Required: true, Rekey.CsrAccepted: false })
            return InStep(NextStepKind.NewKey, Localizer.L("online.stage.awaitingRekey.title"),
                Localizer.L("rekey.resume")) with { Resume = true };

        // The stage is only reached when no local certificate or new-key state took over.
        switch (status.Stage)
        {
            case RenewalStage.CertificateReady:
            case RenewalStage.Installed:
            case RenewalStage.Cancelled:
                // A finished order puts nothing new on screen — the strip goes:
                return null;

            // The key request is already accepted, so the holder only waits for the server.
            case RenewalStage.AwaitingRekey when status.Rekey?.CsrAccepted == true:
                return InStep(NextStepKind.Wait, Localizer.L("online.stage.awaitingRekey.received.title"),
                    Localizer.L("online.stage.awaitingRekey.received"));

            // The order awaits a new key with none accepted, pending locally or cancelled, so
            // there is nothing to show.
            case RenewalStage.AwaitingRekey:
                return null;

            default:
                // Identification is asked for before payment, and the pay note rides along on it.
                if (!status.IdentificationSatisfied)
                    return InStep(NextStepKind.Identify, Localizer.L("next.identify.title"),
                        Localizer.L(hasIdentificationLink ? "next.identify.body" : "next.identify.body.email"), alsoPay);

                if (needsPayment)
                    return InStep(NextStepKind.Pay, Localizer.L("next.pay.title"),
                        Localizer.L(hasPaymentLink ? "next.pay.body" : "next.pay.body.email"));

                (var key, bool stepAlsoPay) = !status.Approved ? ("online.stage.awaitingReview", alsoPay)
                    : status.PaymentBeingConfirmed ? ("online.stage.awaitingPayment.received", false)
                    : !status.HasPaymentStep || status.PaymentSettled ? ("online.stage.processing", alsoPay)
                    : status.Payer == RenewalPayer.Organization ? ("online.stage.awaitingPayment.organization", false)
                    : status.Payer == RenewalPayer.Sicap ? ("online.stage.awaitingPayment.sicap", false)
                    : ("online.stage.processing", alsoPay);
                // The chain picks a wait key, which is read both as key.title and as key. For
                // example, approved with an unsettled payment step, payment not being confirmed
                // and payer Organization gives awaitingPayment.organization, with no pay note.
                return InStep(NextStepKind.Wait, Localizer.L($"{key}.title"), Localizer.L(key), stepAlsoPay);
        }

        // Captures segments, steps and alsoPayBody from For, so it can only run after SegmentsOf.
        NextStep InStep(NextStepKind kind, string title, string body, bool alsoPay = false)
        {
            // An action lights the step it acts on; a wait lights the first step not yet done:
            int active = kind switch
            {
                NextStepKind.Identify => steps.Identify,
                NextStepKind.Pay => steps.Pay ?? steps.Identify,
                NextStepKind.NewKey => steps.NewKey ?? steps.Install,
                NextStepKind.Install => steps.Install,
                _ => segments.FindIndex(x => x != StepState.Done) is var i and >= 0 ? i : steps.Install
            };

            // A step already done stays Done, so a wait on a finished rail lights nothing new.
            // Number is active plus one and Total is the rail length: rail [Done, Done, Next,
            // Next] gives step 3 of 4.
            var marks = segments.ToList();
            if (marks[active] != StepState.Done)
                marks[active] = StepState.Active;

            return new NextStep(kind, title, body, active + 1, marks.Count, marks,
                alsoPay, alsoPay ? alsoPayBody : null);
        }
    }

    /// <summary>Where each step the holder acts on sits on the rail.</summary>
    private sealed record StepIndexes(int Identify, int? Pay, int? NewKey, int Install);

    private static (List<StepState>, StepIndexes) SegmentsOf(RenewalStatus status, bool certificateReady)
    {
        // Not done is always Next; the Active state only comes from InStep.
        StepState Of(bool done) => done ? StepState.Done : StepState.Next;

        // These stages and a ready certificate mean the order is past approval and any new key.
        bool needsApply = certificateReady ||
                          status.Stage is RenewalStage.AwaitingDelivery or RenewalStage.CertificateReady;

        var segments = new List<StepState> { Of(status.IdentificationSatisfied) };

        int? pay = null;
        // The pay segment exists only with a payment step, which shifts every later index by one.
        if (status.HasPaymentStep)
        {
            pay = segments.Count;
            segments.Add(Of(status.PaymentIn));
        }

        segments.Add(Of(status.Approved));

        int? newKey = null;
        // Rekey is dereferenced only when Required is true, so a null Rekey adds no segment.
        if (status.Rekey?.Required ?? false)
        {
            newKey = segments.Count;

            // The new key is done once its request was accepted, or the order has moved past it:
            segments.Add(Of(status.Rekey.CsrAccepted || needsApply ||
                            status.Stage is RenewalStage.AwaitingReview or RenewalStage.Processing));
        }

        // Setup counts as done only once the stage is Installed.
        segments.Add(Of(status.Stage == RenewalStage.Installed));

        // Identification is always index 0 and setup always the last index, whatever optional
        // steps sit between.
        return (segments, new StepIndexes(0, pay, newKey, segments.Count - 1));
    }
}
