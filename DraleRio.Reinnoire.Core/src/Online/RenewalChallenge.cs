/*
 * Carries the result of checking a signed certificate request: the challenge, the subject's DER
 * bytes, and optional renewal options, existing order, expiry and same-key deadline.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Result of verifying the signed CSR.
/// </summary>
public sealed record RenewalChallenge(
    string Challenge,
    byte[] SubjectDer,
    bool SignedCsrAccepted = false,
    IReadOnlyList<RenewalOption>? Options = null,
    bool ReportsExistingOrder = false,
    ExistingRenewalOrder? ExistingOrder = null,
    bool? CertificateExpired = null,
    DateTimeOffset? SameKeyRenewalUntil = null)
{
    /// <summary>
    /// Returns an empty list instead of null when no options were given.
    /// </summary>
    public IReadOnlyList<RenewalOption> RenewalOptions => Options ?? Array.Empty<RenewalOption>();
}
