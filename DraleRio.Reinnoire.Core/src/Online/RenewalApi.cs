/*
 * Wraps the certificate service's renewal and token-recovery HTTP endpoints in typed async
 * methods, and maps each JSON reply into the records the rest of the program consumes. Every
 * endpoint call goes through SendAsync. SendAsync gets a bearer token from GetAppTokenAsync, which
 * caches it in _appToken under _tokenGate until shortly before it expires. It then adds the
 * session header and a fresh X-Request-Id, and relies on EnsureSuccessAsync to log the status and
 * turn any non-success reply into a RenewalApiException. On success the caller owns the returned
 * response and disposes it with using. Unrecognised stage, payer and recovery-state strings map to
 * Unknown, and several optional fields become null instead of raising errors, while a missing
 * required field raises InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraleRio.Reinnoire.Core.Online;

public sealed class RenewalApi : IRenewalApi, IRecoveryApi
{
    /// <summary>
    /// The injected now delegate is the only clock the token cache consults, so a test can drive
    /// token expiry with a fixed or stepping clock; without one it reads UTC wall time. The same
    /// HttpClient carries both the token request and every API request.
    /// </summary>
    public RenewalApi(HttpClient http, RenewalApiOptions options, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _options = options;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Sends no session (null) because none exists yet, only the base64 certificate. The reply must
    /// carry a challenge and a base64 subject DER. The existing order and the same-key renewal
    /// deadline are read leniently, so they never fail the call.
    /// </summary>
    public async Task<RenewalChallenge> RequestChallengeAsync(byte[] certificateDer, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Challenge, HttpMethod.Post,
            "api/v1/token-renewals/challenges",
            null, new { certificate = Convert.ToBase64String(certificateDer) }, ct,
            sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<ChallengeDto>(response, ct);
        // Both values are required. Convert.FromBase64String below would still throw
        // FormatException if SubjectDer is present but not valid base64.
        if (string.IsNullOrEmpty(dto.Challenge) || string.IsNullOrEmpty(dto.CsrTemplate?.SubjectDer))
            throw new InvalidDataException("The challenge response is incomplete.");
        // Passes the raw element, so an absent member, a JSON null and an object each stay
        // distinguishable; ToExistingOrder explains the three outcomes.
        var (hasOrder, order) = ToExistingOrder(dto.ExistingOrder);
        return new RenewalChallenge(dto.Challenge, Convert.FromBase64String(dto.CsrTemplate.SubjectDer),
            dto.CsrTemplate.SignedCsrAccepted, ToOptions(dto.RenewalOptions), hasOrder, order,
            dto.CertificateExpired, ParseMoment(dto.SameKeyRenewalUntil));
    }

    /// <summary>
    /// Adds each optional argument to the body only when it is non-null, so the server sees the
    /// member as absent rather than as null. The returned session string is what the per-enrollment
    /// calls below take as their session argument.
    /// </summary>
    public async Task<RenewalSession> UploadRequestAsync(
        byte[] certificateDer, byte[] csrDer, string? productId = null, bool? declaredDataChanged = null,
        BillingData? billing = null, string? promoCode = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["certificate"] = Convert.ToBase64String(certificateDer),
            ["csr"] = Convert.ToBase64String(csrDer),
        };
        if (productId is not null) body["productId"] = productId;
        // The pattern unwraps the bool?, so an explicit false is still sent and only a null
        // argument omits the member.
        if (declaredDataChanged is { } changed) body["declaredDataChanged"] = changed;
        if (billing is not null) body["billing"] = ToBillingDto(billing);
        if (promoCode is not null) body["promoCode"] = promoCode;
        using var response = await SendAsync(RenewalApiStep.Upload, HttpMethod.Post, "api/v1/token-renewals",
            null, body, ct, sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<SessionDto>(response, ct);
        // The session and the embedded status object are both required. ToStatus then additionally
        // requires an enrollment id inside the status.
        if (string.IsNullOrEmpty(dto.Session) || dto.Renewal is null)
            throw new InvalidDataException("The upload response is incomplete.");
        return new RenewalSession(dto.Session, ToStatus(dto.Renewal));
    }

    /// <summary>
    /// Builds the same certificate-and-CSR body as the upload, without billing or promo data. A
    /// missing OrderExists reads as false and a missing Complete reads as true. An empty or missing
    /// payer becomes null rather than RenewalPayer.Unknown.
    /// </summary>
    public async Task<RenewalBillingPreview> PreviewBillingAsync(
        byte[] certificateDer, byte[] csrDer, string? productId = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["certificate"] = Convert.ToBase64String(certificateDer),
            ["csr"] = Convert.ToBase64String(csrDer),
        };
        if (productId is not null) body["productId"] = productId;
        using var response = await SendAsync(
            RenewalApiStep.BillingPreview, HttpMethod.Post,
            "api/v1/token-renewals/billing-preview", null, body, ct,
            sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<BillingPreviewDto>(response, ct);
        return new RenewalBillingPreview(
            dto.OrderExists ?? false,
            string.IsNullOrEmpty(dto.Payer) ? null : ParsePayer(dto.Payer),
            dto.Complete ?? true,
            dto.Billing is null ? null : FromBillingDto(dto.Billing));
    }

    /// <summary>
    /// The reply has two shapes. A non-valid quote keeps only the code and a reason, which falls
    /// back to "UNKNOWN", and every price field is null. A valid quote runs each amount through
    /// ParsePrice and turns blank campaign names and currencies into null.
    /// </summary>
    public async Task<PromoQuote> QuotePromoAsync(
        byte[] certificateDer, byte[] csrDer, string productId, string promoCode,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["certificate"] = Convert.ToBase64String(certificateDer),
            ["csr"] = Convert.ToBase64String(csrDer),
        };
        if (productId is not null) body["productId"] = productId;
        body["promoCode"] = promoCode;
        using var response = await SendAsync(
            RenewalApiStep.PromoQuote, HttpMethod.Post,
            "api/v1/token-renewals/promo-quote", null, body, ct,
            sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<PromoQuoteDto>(response, ct);
        // Comparing with true treats both false and a missing Valid member as an invalid code.
        if (dto.Valid != true)
            return new PromoQuote(false, dto.Code,
                string.IsNullOrEmpty(dto.Reason) ? "UNKNOWN" : dto.Reason,
                null, null, null, null, null, null, null, false);
        return new PromoQuote(
            true, dto.Code, null,
            string.IsNullOrWhiteSpace(dto.CampaignName) ? null : dto.CampaignName,
            ParsePrice(dto.ListPrice), ParsePrice(dto.Discount), ParsePrice(dto.FinalPrice),
            string.IsNullOrWhiteSpace(dto.Currency) ? null : dto.Currency,
            ParsePrice(dto.ListTotal), ParsePrice(dto.FinalTotal),
            dto.Free ?? false);
    }

    /// <summary>
    /// The enrollment id is escaped as a single path segment, so an id containing '/' or '?' cannot
    /// change the route.
    /// </summary>
    public async Task<RenewalStatus> GetStatusAsync(string enrollmentId, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Status, HttpMethod.Get,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}", session, null, ct,
            sessionHeader: "X-Renewal-Session");
        return ToStatus(await ReadAsync<StatusDto>(response, ct));
    }

    /// <summary>
    /// Returns the response body bytes exactly as received, with no JSON parsing and no check of
    /// the content type.
    /// </summary>
    public async Task<byte[]> DownloadCertificateAsync(string enrollmentId, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Certificate, HttpMethod.Get,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/certificate", session, null, ct,
            sessionHeader: "X-Renewal-Session");
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Sends the caller's version number as the only body member, {"version": n}, and returns the
    /// status the server answers with.
    /// </summary>
    public async Task<RenewalStatus> AcknowledgeInstallationAsync(
        string enrollmentId, string session, long version, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Acknowledge, HttpMethod.Post,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/installation-acknowledgement",
            session, new { version }, ct,
            sessionHeader: "X-Renewal-Session");
        return ToStatus(await ReadAsync<StatusDto>(response, ct));
    }

    /// <summary>
    /// Each link passes through ToLink on its own, so a bad payment link does not discard a good
    /// identification link.
    /// </summary>
    public async Task<RenewalActions> GetActionsAsync(string enrollmentId, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Actions, HttpMethod.Get,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/actions", session, null, ct,
            sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<ActionsDto>(response, ct);
        return new RenewalActions(ToLink(dto.Identification, "identification"), ToLink(dto.Payment, "payment"));
    }

    public async Task<RenewalBilling> GetBillingAsync(string enrollmentId, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.Billing, HttpMethod.Get,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/billing", session, null, ct,
            sessionHeader: "X-Renewal-Session");
        // Reads the body once as a JsonElement and deserialises that same flat object twice: once
        // for the editability flags and once for the billing fields. A missing Editable reads as
        // false.
        var node = await ReadAsync<JsonElement>(response, ct);
        var read = JsonSerializer.Deserialize<BillingReadDto>(node, Json)
            ?? throw new InvalidDataException("The billing response is empty.");
        var billing = FromBillingDto(JsonSerializer.Deserialize<BillingDto>(node, Json));
        return new RenewalBilling(billing, read.Editable ?? false,
            string.IsNullOrEmpty(read.NotEditableReason) ? null : read.NotEditableReason);
    }

    public async Task<RenewalStatus> UpdateBillingAsync(
        string enrollmentId, string session, long version, BillingData billing, CancellationToken ct = default)
    {
        // Serialises the billing fields to a mutable JSON object with the camelCase web options,
        // then inserts "version" at index 0 so it is written as the first member.
        var body = JsonSerializer.SerializeToNode(ToBillingDto(billing), Json)!.AsObject();
        body.Insert(0, "version", (JsonNode)version);
        using var response = await SendAsync(RenewalApiStep.Billing, HttpMethod.Put,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/billing", session, body, ct,
            sessionHeader: "X-Renewal-Session");
        return ToStatus(await ReadAsync<StatusDto>(response, ct));
    }

    public async Task<RekeyAuthorization> AuthorizeRekeyAsync(
        string enrollmentId, string session, CancellationToken ct = default)
    {
        // The empty dictionary serialises to {}. Because SendAsync only attaches content when the
        // body is non-null, this is what makes the POST carry a JSON body at all.
        using var response = await SendAsync(RenewalApiStep.RekeyAuthorization, HttpMethod.Post,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/rekey-authorizations",
            session,
            new Dictionary<string, object?>(), ct,
            sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<RekeyAuthorizationDto>(response, ct);
        // Challenge, subject DER and key label are all mandatory. A missing old-key signature is
        // tolerated and becomes null below.
        if (string.IsNullOrEmpty(dto.Challenge) || string.IsNullOrEmpty(dto.CsrTemplate?.SubjectDer)
            || string.IsNullOrEmpty(dto.KeyLabel))
            throw new InvalidDataException("The rekey authorization is incomplete.");
        var template = dto.CsrTemplate;
        // The list inside the CSR template wins, and the top-level list is only consulted when the
        // template's copy is missing or JSON null. Present makes null and absent equivalent.
        var keys = Present(template.AcceptedKeys) ?? Present(dto.AcceptedKeys);
        var accepted = new List<RekeyKeySpec>();
        // Each array entry is filtered by ReadRekeyKey, so the result can be empty even when the
        // server sent entries. A non-array value is only logged, which leaves the accepted list
        // empty.
        if (keys is { ValueKind: JsonValueKind.Array } list)
        {
            foreach (var entry in list.EnumerateArray())
                if (ReadRekeyKey(entry, "accepted") is { } key) accepted.Add(key);
        }
        else AppLog.Info("The rekey authorization has no acceptedKeys list ("
            + (keys?.ValueKind.ToString() ?? "absent") + ")");
        // Uses the same template-first lookup. ReadRekeyKey may still return null, for example
        // when the recommended key is not RSA.
        var recommendedNode = Present(template.RecommendedKey) ?? Present(dto.RecommendedKey);
        return new RekeyAuthorization(dto.Challenge, Convert.FromBase64String(template.SubjectDer),
            accepted, recommendedNode is { } node ? ReadRekeyKey(node, "recommended") : null,
            dto.KeyLabel, string.IsNullOrWhiteSpace(template.OldKeySignature) ? null : template.OldKeySignature);
    }

    public async Task<RenewalStatus> UploadRekeyRequestAsync(
        string enrollmentId, string session, byte[] csrDer, KeyReadBack readBack,
        ApplicationInfo application, byte[] oldKeySignature, CancellationToken ct = default)
    {
        // Refuses null and zero-length signatures before any network traffic happens, so no token
        // request is made for them.
        if (oldKeySignature is null || oldKeySignature.Length == 0)
            throw new ArgumentException("The old-key signature is required.", nameof(oldKeySignature));
        // The signature is added after the shared body is built, as its own base64 member beside
        // csr, keyReadBack and application.
        var body = RekeyUploadBody(csrDer, readBack, application);
        body["oldKeySignature"] = Convert.ToBase64String(oldKeySignature);
        using var response = await SendAsync(RenewalApiStep.RekeyUpload, HttpMethod.Post,
            $"api/v1/token-renewals/{Uri.EscapeDataString(enrollmentId)}/rekey-csr", session, body, ct,
            sessionHeader: "X-Renewal-Session");
        return ToStatus(await ReadAsync<StatusDto>(response, ct));
    }

    /// <summary>
    /// Local Put skips null values, so each key attribute that was not read back is omitted from
    /// keyReadBack rather than sent as null. The nested dictionaries serialise as JSON objects.
    /// </summary>
    private static Dictionary<string, object?> RekeyUploadBody(
        byte[] csrDer, KeyReadBack readBack, ApplicationInfo application)
    {
        var read = new Dictionary<string, object?>();
        void Put(string name, object? value) { if (value is not null) read[name] = value; }
        Put("ckaId", readBack.CkaId);
        Put("locatedBy", readBack.LocatedBy);
        Put("role", readBack.Role);
        Put("alwaysAuthenticate", readBack.AlwaysAuthenticate);
        Put("sign", readBack.Sign);
        Put("decrypt", readBack.Decrypt);
        Put("unwrap", readBack.Unwrap);
        Put("local", readBack.Local);
        Put("neverExtractable", readBack.NeverExtractable);
        Put("alwaysSensitive", readBack.AlwaysSensitive);
        Put("extractable", readBack.Extractable);
        // Joins name and version with a space and caps the result at 200 characters, as Truncate
        // does for the module description.
        var app = new Dictionary<string, object?> { ["build"] = Truncate(application.Name + " " + application.Version) };
        if (application.Module is { } module) app["module"] = Truncate(module.Describe());
        return new Dictionary<string, object?>
        {
            ["csr"] = Convert.ToBase64String(csrDer),
            ["keyReadBack"] = read,
            ["application"] = app,
        };
    }

    /// <summary>
    /// A 250-character value keeps its first 200 UTF-16 characters, and shorter values pass through
    /// unchanged.
    /// </summary>
    private static string Truncate(string value)
        => value.Length <= 200 ? value : value[..200];

    /// <summary>
    /// Maps field for field with no defaulting; the caller's values, including empty strings, are
    /// sent as given.
    /// </summary>
    private static BillingDto ToBillingDto(BillingData b) => new(
        b.EntityType, b.Name, b.CompanyName, b.FiscalCode, b.TradeRegistryNumber, b.VatStatus, b.VatNumber,
        b.BankName, b.BankAccount,
        new AddressDto(b.Where.Street, b.Where.Number, b.Where.Building, b.Where.Staircase, b.Where.Entrance,
            b.Where.Floor, b.Where.Apartment, b.Where.City, b.Where.County, b.Where.PostalCode, b.Where.Country));

    /// <summary>
    /// Missing values come back as empty strings, with two exceptions: EntityType falls back to
    /// "INDIVIDUAL", and Country falls back to the fixed code when it is null or empty. A missing
    /// address yields an address of empty strings plus that country.
    /// </summary>
    private static BillingData FromBillingDto(BillingDto d)
    {
        var a = d.Address;
        return new BillingData(
            d.EntityType ?? BillingData.Individual, d.Name ?? "", d.CompanyName ?? "", d.FiscalCode ?? "",
            d.TradeRegistryNumber ?? "", d.VatStatus ?? "", d.VatNumber ?? "",
            d.BankName ?? "", d.BankAccount ?? "",
            new BillingAddress(a?.Street ?? "", a?.Number ?? "", a?.Building ?? "", a?.Staircase ?? "",
                a?.Entrance ?? "", a?.Floor ?? "", a?.Apartment ?? "", a?.City ?? "", a?.County ?? "",
                a?.PostalCode ?? "", string.IsNullOrEmpty(a?.Country) ? "RO" : a!.Country));
    }

    private static RenewalLink? ToLink(LinkDto? dto, string name)
    {
        // The property pattern requires both a URL and an expiry. HandoffUrl.IsAcceptable then has
        // the final say on the URL itself.
        if (dto is not { Url: { } url, ExpiresAt: { } expiresAt }
            || !HandoffUrl.IsAcceptable(url))
        {
            // Only logs when the server sent a link object; an absent link is silently null.
            if (dto is not null) AppLog.Info("The " + name + " handoff was not an https link with an expiry; ignored");
            return null;
        }
        return new RenewalLink(url, expiresAt);
    }

    /// <summary>
    /// Uses the invariant culture and AssumeUniversal, so a value without an offset is read as UTC.
    /// A null, empty or unparseable value becomes null. The message names sameKeyRenewalUntil
    /// because that challenge field is the only caller.
    /// </summary>
    private static DateTimeOffset? ParseMoment(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed)) return parsed;
        AppLog.Info("The challenge's sameKeyRenewalUntil is not a date; ignored");
        return null;
    }

    /// <summary>
    /// An absent member has ValueKind Undefined and means no order. An object means an order with
    /// guarded details. Any other kind, including a JSON null, reports that an order exists but
    /// with no details: (true, null).
    /// </summary>
    private static (bool HasOrder, ExistingRenewalOrder? Order) ToExistingOrder(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Undefined:
                return (false, null);
            case JsonValueKind.Object:
                var dto = JsonSerializer.Deserialize<ExistingOrderDto>(element, Json);
                // A validity of 0 or -3 months becomes null, and so does a blank product id or
                // name.
                return (true, new ExistingRenewalOrder(
                    string.IsNullOrEmpty(dto?.ProductId) ? null : dto!.ProductId,
                    string.IsNullOrWhiteSpace(dto?.ProductName) ? null : dto!.ProductName,
                    dto?.ValidityMonths is > 0 ? dto.ValidityMonths : null ));
            default:
                return (true, null);
        }
    }

    /// <summary>
    /// Carries no session, so the header name passed here is never used. The session it returns
    /// travels in X-Recovery-Session on every later recovery call.
    /// </summary>
    public async Task<RecoveryCase> StartRecoveryAsync(byte[] certificateDer, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.RecoveryStart, HttpMethod.Post,
            "api/v1/token-recoveries", null, new { certificate = Convert.ToBase64String(certificateDer) },
            ct, sessionHeader: "X-Renewal-Session");
        var dto = await ReadAsync<RecoveryCaseDto>(response, ct);
        if (string.IsNullOrEmpty(dto.RecoveryId) || string.IsNullOrEmpty(dto.Session))
            throw new InvalidDataException("The recovery response is incomplete.");
        return new RecoveryCase(dto.RecoveryId, dto.Session, ParseRecoveryState(dto.State),
            ToContacts(dto.Contacts));
    }

    public async Task<RecoveryView> GetRecoveryAsync(string id, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.RecoveryStatus, HttpMethod.Get,
            RecoveryPath(id), session, null, ct, RecoverySessionHeader);
        var dto = await ReadAsync<RecoveryViewDto>(response, ct);
        // An older server may omit the policy entirely. The view then gets lengths of 0, a null
        // format and RejectRepeated false.
        var policy = dto.PinPolicy;
        return new RecoveryView(
            ParseRecoveryState(dto.State), ToContacts(dto.Contacts),
            ToChannels(dto.CodesSent), ToChannels(dto.CodesVerified),
            string.IsNullOrEmpty(dto.FailureReason) ? null : dto.FailureReason,
            new RecoveryPinPolicy(
                policy?.MinLength ?? 0, policy?.MaxLength ?? 0, policy?.Format, policy?.RejectRepeated ?? false));
    }

    /// <summary>
    /// The body is ignored. Success means only that EnsureSuccessAsync did not throw, and the using
    /// disposes the response right away. Verification, lease reporting and completion work the same
    /// way.
    /// </summary>
    public async Task SendRecoveryCodeAsync(string id, string session, string channel, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.RecoveryCode, HttpMethod.Post,
            RecoveryPath(id) + "/codes", session, new { channel }, ct, RecoverySessionHeader);
    }

    public async Task VerifyRecoveryCodeAsync(
        string id, string session, string channel, string code, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.RecoveryVerification, HttpMethod.Post,
            RecoveryPath(id) + "/codes/verification", session, new { channel, code }, ct, RecoverySessionHeader);
    }

    public async Task<RecoveryLease> LeaseAdminPinAsync(string id, string session, CancellationToken ct = default)
    {
        using var response = await SendAsync(RenewalApiStep.RecoveryLease, HttpMethod.Post,
            RecoveryPath(id) + "/admin-pin-lease", session, null, ct, RecoverySessionHeader);
        // Reads raw bytes instead of deserialising, so the PINs never pass through a string. The
        // finally wipes the body buffer even when parsing throws.
        var body = await response.Content.ReadAsByteArrayAsync(ct);
        try { return ParseLease(body); }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    public async Task ReportLeaseAsync(string id, string session, string leaseId, string outcome,
        string? authenticatedWith, CancellationToken ct = default)
    {
        // A null authenticatedWith is still written, as a JSON null member, because the web
        // serializer options keep null properties.
        using var response = await SendAsync(RenewalApiStep.RecoveryLeaseResult, HttpMethod.Post,
            RecoveryPath(id) + "/admin-pin-lease/result", session,
            new { leaseId, outcome, authenticatedWith }, ct, RecoverySessionHeader);
    }

    public async Task CompleteRecoveryAsync(
        string id, string session, string outcome, string? reason, CancellationToken ct = default)
    {
        // Choosing between two anonymous types omits the reason member entirely when it is null,
        // rather than sending "reason": null.
        object body = reason is null ? new { outcome } : new { outcome, reason };
        using var response = await SendAsync(RenewalApiStep.RecoveryCompletion, HttpMethod.Post,
            RecoveryPath(id) + "/completion", session, body, ct, RecoverySessionHeader);
    }

    private static string RecoveryPath(string id) => "api/v1/token-recoveries/" + Uri.EscapeDataString(id);

    /// <summary>
    /// Walks the UTF-8 body with a forward-only reader and looks only at top-level members. Secrets
    /// are copied straight into byte arrays. leaseId, serialNumber and a non-empty pendingAdminPin
    /// are required, while currentAdminPin may be null or absent, and pendingReused defaults to
    /// false.
    /// </summary>
    internal static RecoveryLease ParseLease(byte[] body)
    {
        string? leaseId = null, serial = null;
        byte[]? current = null, pending = null;
        var reused = false;
        var reader = new Utf8JsonReader(body);
        while (reader.Read())
        {
            // Property names of the root object sit at depth 1. Names inside nested values are
            // deeper and are passed over.
            if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1) continue;
            // Each branch first moves the reader onto the value. GetString and GetBoolean throw
            // InvalidOperationException when the value has the wrong JSON type.
            if (reader.ValueTextEquals("leaseId")) { reader.Read(); leaseId = reader.GetString(); }
            else if (reader.ValueTextEquals("serialNumber")) { reader.Read(); serial = reader.GetString(); }
            else if (reader.ValueTextEquals("currentAdminPin")) { reader.Read(); current = SecretOrNull(ref reader); }
            else if (reader.ValueTextEquals("pendingAdminPin")) { reader.Read(); pending = SecretOrNull(ref reader); }
            else if (reader.ValueTextEquals("pendingReused")) { reader.Read(); reused = reader.GetBoolean(); }
            else { reader.Read(); reader.Skip(); }
        }
        if (string.IsNullOrEmpty(leaseId) || string.IsNullOrEmpty(serial)
            || pending is null || pending.Length == 0)
        {
            // The partially read secrets are wiped before the exception propagates, because no
            // caller will ever receive them.
            if (current is not null) CryptographicOperations.ZeroMemory(current);
            if (pending is not null) CryptographicOperations.ZeroMemory(pending);
            throw new InvalidDataException("The lease response is incomplete.");
        }
        // The RecoveryLease receives these arrays directly, so wiping them afterwards is its
        // holder's job.
        return new RecoveryLease(leaseId, serial, current, pending, reused);
    }

    // Network secret material never survives outside the _byte graph_: no copy becomes a `string`.
    private static byte[]? SecretOrNull(ref Utf8JsonReader reader)
    {
        // A JSON null yields null. Any other non-string token makes CopyString throw.
        if (reader.TokenType == JsonTokenType.Null) return null;
        // The raw span length is the escaped length, which is never shorter than the unescaped
        // text, so the buffer always fits. For example, 8 raw bytes holding an escape may unescape
        // to 3 bytes, and only those 3 are returned.
        var buffer = new byte[reader.ValueSpan.Length];
        try
        {
            var count = reader.CopyString(buffer);
            return buffer.AsSpan(0, count).ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>
    /// Drops null and empty channel names and returns an empty list when the server sent none.
    /// </summary>
    private static IReadOnlyList<string> ToChannels(List<string>? channels)
        => channels?.Where(static c => !string.IsNullOrEmpty(c)).ToList() ?? [];

    /// <summary>
    /// Keeps only contacts that have both a channel and a masked value. Incomplete entries vanish
    /// without a log entry.
    /// </summary>
    private static IReadOnlyList<RecoveryContact> ToContacts(List<RecoveryContactDto>? contacts)
        => contacts?.Where(static c => !string.IsNullOrEmpty(c?.Channel) && !string.IsNullOrEmpty(c?.Masked))
            .Select(static c => new RecoveryContact(c.Channel!, c.Masked!)).ToList() ?? [];

    /// <summary>
    /// Matching is exact and case-sensitive. A null or unfamiliar state, including a lowercase one,
    /// becomes Unknown.
    /// </summary>
    internal static RecoveryState ParseRecoveryState(string state) => state switch
    {
        "AWAITING_CODES" => RecoveryState.AwaitingCodes,
        "IDENTIFIED" => RecoveryState.Identified,
        "ADMIN_PIN_LEASED" => RecoveryState.AdminPinLeased,
        "COMPLETED" => RecoveryState.Completed,
        "FAILED" => RecoveryState.Failed,
        "EXPIRED" => RecoveryState.Expired,
        _ => RecoveryState.Unknown,
    };

    /// <summary>
    /// Callers pass a relative path and an optional session and body. The response is returned only
    /// after EnsureSuccessAsync accepts it; a failed status throws instead.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(RenewalApiStep step, HttpMethod method, string path,
        string? session, object? body, CancellationToken ct, string sessionHeader = "X-Renewal-Session")
    {
        // The token is fetched before the request is built, so it may trigger its own HTTP round
        // trip first.
        var token = await GetAppTokenAsync(ct);
        // The paths have no leading slash, so they resolve under ApiBaseUrl. By standard Uri
        // rules, a base address that does not end in '/' loses its last segment during this
        // resolution.
        using var request = new HttpRequestMessage(method, new Uri(_options.ApiBaseUrl, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (session is not null) request.Headers.Add(sessionHeader, session);
        // The body uses the camelCase web options and is sent as explicit UTF-8 JSON bytes.
        if (body is not null)
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
            };
        // A response with no id at all names this ONE flow.
        var requestId = Guid.NewGuid().ToString("N");
        request.Headers.Add("X-Request-Id", requestId);
        // The request is disposed when this method returns, but the response is not. Ownership
        // passes to the caller on success, and EnsureSuccessAsync disposes it on failure.
        var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(step, response, ct, requestId);
        return response;
    }

    /// <summary>
    /// The semaphore lets only one caller check or refresh the cache at a time, so concurrent
    /// requests share a single token fetch. The cached token is reused while now is strictly before
    /// the stored expiry.
    /// </summary>
    private async Task<string> GetAppTokenAsync(CancellationToken ct)
    {
        await _tokenGate.WaitAsync(ct);
        try
        {
            if (_appToken is not null && _now() < _appTokenExpires) return _appToken;
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenUrl);
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _options.ClientId,
                ["client_secret"] = _options.ClientSecret,
            });
            using var response = await _http.SendAsync(request, ct);
            // No request id is generated for the token call, so the log shows the server's
            // X-Request-Id or "-".
            await EnsureSuccessAsync(RenewalApiStep.AppToken, response, ct);
            var dto = await ReadAsync<TokenDto>(response, ct);
            if (string.IsNullOrEmpty(dto.AccessToken)) throw new InvalidDataException("The token response is incomplete.");
            _appToken = dto.AccessToken;
            // The expiry is set 30 seconds early. With expires_in 3600 the token is reused for
            // 3570 seconds. With 20 or a missing value (0), Max clamps to 0, so the next call
            // fetches a new token.
            _appTokenExpires = _now().AddSeconds(Math.Max(0, dto.ExpiresIn - 30));
            return _appToken;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>
    /// Logs every response, successful or not, with the request id: the server's echoed
    /// X-Request-Id is preferred over the id this client sent. A failure is turned into a
    /// RenewalApiException carrying the step, the status and whatever error fields could be read.
    /// </summary>
    private static async Task EnsureSuccessAsync(RenewalApiStep step, HttpResponseMessage response, CancellationToken ct,
        string? sentRequestId = null)
    {
        var requestId = response.Headers.TryGetValues("X-Request-Id", out var values)
            ? values.FirstOrDefault() : sentRequestId;
        // The log timestamp reads the system clock directly, not the injected now delegate.
        AppLog.Info($"Renewal API {step}: HTTP {(int)response.StatusCode} (request id {requestId ?? "-"}, "
            + $"at {DateTimeOffset.UtcNow:HH:mm:ss.fff} UTC)");
        if (response.IsSuccessStatusCode) return;
        string? code = null, message = null, reason = null;
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorDto>(Json, ct);
            // A server that names its error "error" instead of "code" still fills the code.
            code = error?.Code ?? error?.Error;
            message = error?.Message;
            reason = string.IsNullOrEmpty(error?.Reason) ? null : error!.Reason;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        response.Dispose();
        throw new RenewalApiException(step, response.StatusCode, code, message, reason);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // A literal JSON null body deserialises to null and is rejected here. Malformed JSON
        // throws JsonException from the read itself.
        var value = await response.Content.ReadFromJsonAsync<T>(Json, ct);
        if (value is null) throw new InvalidDataException("The server returned an empty response.");
        return value;
    }

    private static RenewalStatus ToStatus(StatusDto dto)
    {
        // The enrollment id is the only status field that is required. A null or unfamiliar stage
        // becomes RenewalStage.Unknown.
        if (dto.EnrollmentId is null) throw new InvalidDataException("The status has no enrollment id.");
        // DeskRequired and PredecessorExpired default to false, while PaymentRequired,
        // PaymentReceived and BillingEditable stay nullable so that "not said" survives. Blank
        // product data and non-positive months become null.
        return new RenewalStatus(dto.EnrollmentId, ParseStage(dto.Stage), dto.Version,
            dto.IdentificationSatisfied, dto.Approved, dto.PaymentSettled,
            string.IsNullOrEmpty(dto.ProductId) ? null : dto.ProductId,
            string.IsNullOrWhiteSpace(dto.ProductName) ? null : dto.ProductName,
            dto.ValidityMonths is > 0 ? dto.ValidityMonths : null,
            dto.PaymentRequired,
            dto.Payer is null ? null : ParsePayer(dto.Payer),
            dto.PaymentReceived,
            dto.DeskRequired ?? false,
            dto.PredecessorExpired ?? false,
            dto.BillingEditable,
            dto.Rekey is null ? null : new RekeyInfo(
                dto.Rekey.Required ?? false,
                string.IsNullOrWhiteSpace(dto.Rekey.Reason) ? null : dto.Rekey.Reason,
                string.IsNullOrWhiteSpace(dto.Rekey.NewSubject) ? null : dto.Rekey.NewSubject,
                dto.Rekey.CsrAccepted ?? false,
                dto.Rekey.DeskFallback ?? false));
    }

    /// <summary>
    /// Unrecognised wire values stay <see cref="RenewalPayer.Unknown"/> rather than throwing out of a
    /// read method — an old desktop must not be broken because the server learnt someone new.
    /// </summary>
    internal static RenewalPayer ParsePayer(string payer) => payer switch
    {
        "HOLDER" => RenewalPayer.Holder,
        "ORGANIZATION" => RenewalPayer.Organization,
        "SICAP" => RenewalPayer.Sicap,
        "NONE" => RenewalPayer.None,
        _ => RenewalPayer.Unknown,
    };

    /// <summary>
    /// Entries without a product id or name are logged and skipped rather than failing the list.
    /// Negative or missing validity months become 0.
    /// </summary>
    private static IReadOnlyList<RenewalOption> ToOptions(List<RenewalOptionDto>? options)
    {
        if (options is null) return [];
        var list = new List<RenewalOption>();
        foreach (var o in options)
        {
            if (o is null || string.IsNullOrEmpty(o.ProductId) || string.IsNullOrWhiteSpace(o.Name))
            {
                AppLog.Info("Renewal option without a product id or name ignored");
                continue;
            }
            list.Add(new RenewalOption(o.ProductId, o.Name, Math.Max(0, o.ValidityMonths ?? 0),
                ParsePrice(o.Price), string.IsNullOrWhiteSpace(o.Currency) ? null : o.Currency, o.Default,
                // Without an announcement about the payer, the holder pays, as ever.
                o.HolderPays ?? true));
        }
        return list;
    }

    /// <summary>
    /// `null` when the quote omitted it or the value does not convert — never a guess, never a
    /// reason to refuse the renewal preview the operator came for.
    /// </summary>
    private static decimal? ParsePrice(JsonElement? price)
    {
        // Strings are parsed with invariant rules that allow thousands separators, so "1,250.00"
        // gives 1250.00. A JSON number is read as-is. Booleans, objects, nulls and out-of-range
        // numbers give null.
        if (price is { } element)
            switch (element.ValueKind)
            {
                case JsonValueKind.String when decimal.TryParse(element.GetString(),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed):
                    return parsed;
                case JsonValueKind.Number when element.TryGetDecimal(out var number):
                    return number;
            }
        return null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. A null or unfamiliar stage becomes Unknown.
    /// </summary>
    internal static RenewalStage ParseStage(string stage) => stage switch
    {
        "AWAITING_IDENTIFICATION" => RenewalStage.AwaitingIdentification,
        "AWAITING_REVIEW" => RenewalStage.AwaitingReview,
        "AWAITING_PAYMENT" => RenewalStage.AwaitingPayment,
        "AWAITING_REKEY" => RenewalStage.AwaitingRekey,
        "AWAITING_CSR" => RenewalStage.AwaitingCsr,
        "AWAITING_ISSUANCE" => RenewalStage.AwaitingIssuance,
        "CERTIFICATE_READY" => RenewalStage.CertificateReady,
        "INSTALLED" => RenewalStage.Installed,
        "OPERATOR_REQUIRED" => RenewalStage.OperatorRequired,
        "CLOSED" => RenewalStage.Closed,
        _ => RenewalStage.Unknown,
    };

    // A null MEMBER and an ABSENT one are the same offer: the server may send the field with no
    // value, and "no usable list" must not surface as a JsonException from the reader.
    private static JsonElement? Present(JsonElement? value)
        => value is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } found ? found : null;

    /// <summary>
    /// The checks run in a fixed order: the entry must be an object, then have an algorithm, be
    /// RSA, have an integer size, and fall within 2048 to 4096 inclusive. For example,
    /// {"algorithm":"rsa","bits":3072} yields RSA 3072, while a size of 1024, or "2048" given as a
    /// string, is dropped with a logged reason.
    /// </summary>
    private static RekeyKeySpec? ReadRekeyKey(JsonElement entry, string kind)
    {
        RekeyKeySpec? Drop(string what, string why)
        {
            AppLog.Info($"Rekey {kind} key dropped: {what} ({why})");
            return null;
        }
        if (entry.ValueKind != JsonValueKind.Object) return Drop($"a {entry.ValueKind} value", "not a key object");
        var algorithm = entry.TryGetProperty("algorithm", out var name)
            && name.ValueKind == JsonValueKind.String ? name.GetString()!.Trim() : null;
        // A missing bits member stays a default element with ValueKind Undefined, which the log
        // text shows as "-".
        var bits = entry.TryGetProperty("bits", out var b) ? b : default;
        var curve = entry.TryGetProperty("curve", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
        // This description is built before any check, so every drop message shows exactly what the
        // server offered.
        var shown = $"{algorithm ?? "-"} bits={(bits.ValueKind == JsonValueKind.Undefined ? "-" : bits.GetRawText())} curve={curve ?? "-"}";
        if (string.IsNullOrEmpty(algorithm)) return Drop(shown, "no algorithm");
        // Only RSA keys are created here — an EC spec can never be fulfilled.
        if (!string.Equals(algorithm, RekeyKeySpec.Rsa, StringComparison.OrdinalIgnoreCase))
            return Drop(shown, "only RSA keys are created by this application");
        if (bits.ValueKind != JsonValueKind.Number || !bits.TryGetInt32(out var size)) return Drop(shown, "no whole-number size");
        if (size is < MinRekeyRsaBits or > MaxRekeyRsaBits)
            return Drop(shown, "size not supported on the token");
        return new RekeyKeySpec(RekeyKeySpec.Rsa, size);
    }

    /// <summary>
    /// Explicit names are needed because these members are snake_case. A missing expires_in reads
    /// as 0.
    /// </summary>
    private sealed record TokenDto(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>
    /// ExistingOrder is deliberately a non-nullable JsonElement, so an absent member surfaces as
    /// ValueKind Undefined, which is what ToExistingOrder tests for.
    /// </summary>
    private sealed record ChallengeDto(
        string? Challenge, CsrTemplateDto? CsrTemplate, List<RenewalOptionDto>? RenewalOptions,
        JsonElement ExistingOrder, bool? CertificateExpired, string? SameKeyRenewalUntil);

    /// <summary>
    /// SignedCsrAccepted is non-nullable, so a template without it reads as false.
    /// </summary>
    private sealed record CsrTemplateDto(string? SubjectDer, bool SignedCsrAccepted);

    /// <summary>
    /// Price is kept as a raw element so that ParsePrice can accept either a string or a number. A
    /// missing Default reads as false.
    /// </summary>
    private sealed record RenewalOptionDto(
        string? ProductId, string? Name, int? ValidityMonths, JsonElement? Price, string? Currency, bool Default,
        bool? HolderPays);

    /// <summary>Each field arrives with its own guards (blank product id, non-positive months).</summary>
    private sealed record ExistingOrderDto(string? ProductId, string? ProductName, int? ValidityMonths);

    private sealed record SessionDto(string? Session, StatusDto? Renewal);

    /// <summary>
    /// Non-nullable members such as Version and Approved read as 0 or false when missing. The
    /// nullable ones let ToStatus choose its own defaults.
    /// </summary>
    private sealed record StatusDto(
        string? EnrollmentId, string? Stage, long Version, bool IdentificationSatisfied, bool Approved,
        bool PaymentSettled, string? ProductId, string? ProductName, int? ValidityMonths,
        bool? PaymentRequired, string? Payer, bool? PaymentReceived,
        bool? DeskRequired, bool? PredecessorExpired, bool? BillingEditable, RekeyDto? Rekey);

    private sealed record RekeyDto(
        bool? Required, string? Reason, string? NewSubject, bool? CsrAccepted, bool? DeskFallback);

    /// <summary>
    /// Key lists can appear both here and inside the template. AuthorizeRekeyAsync prefers the
    /// template's copy.
    /// </summary>
    private sealed record RekeyAuthorizationDto(
        string? Challenge, string? ExpiresAt, RekeyTemplateDto? CsrTemplate,
        JsonElement? AcceptedKeys, JsonElement? RecommendedKey, string? KeyLabel);

    private sealed record RekeyTemplateDto(
        string? SubjectDer, string? ChallengeAttributeOid, string? SignatureHash, int? MaxCsrBytes,
        string? OldKeySignature, JsonElement? AcceptedKeys, JsonElement? RecommendedKey);

    private sealed record ActionsDto(LinkDto? Identification, LinkDto? Payment);

    /// <summary>
    /// Serves both as the outgoing billing body and as the incoming billing shape, with members
    /// named in camelCase by the web options.
    /// </summary>
    private sealed record BillingDto(
        string? EntityType, string? Name, string? CompanyName, string? FiscalCode, string? TradeRegistryNumber,
        string? VatStatus, string? VatNumber, string? BankName, string? BankAccount, AddressDto? Address);

    private sealed record AddressDto(
        string? Street, string? Number, string? Building, string? Staircase, string? Entrance, string? Floor,
        string? Apartment, string? City, string? County, string? PostalCode, string? Country);

    /// <summary>
    /// Deserialised from the same JSON object as BillingDto, so its two members sit alongside the
    /// billing fields.
    /// </summary>
    private sealed record BillingReadDto(bool? Editable, string? NotEditableReason);

    private sealed record BillingPreviewDto(bool? OrderExists, string? Payer, bool? Complete, BillingDto? Billing);

    private sealed record PromoQuoteDto(
        bool? Valid, string? Code, string? Reason, string? CampaignName,
        JsonElement? ListPrice, JsonElement? Discount, JsonElement? FinalPrice, string? Currency,
        JsonElement? ListTotal, JsonElement? FinalTotal, bool? Free);

    /// <summary>
    /// The serializer parses ExpiresAt itself. A value in a non-ISO format makes the whole actions
    /// response fail with JsonException.
    /// </summary>
    private sealed record LinkDto(string? Url, DateTimeOffset? ExpiresAt);

    private sealed record ErrorDto(string? Code, string? Error, string? Message, string? Reason);

    // ---- token recovery ---------------------------------------------------

    private sealed record RecoveryContactDto(string? Channel, string? Masked);

    private sealed record RecoveryCaseDto(string? RecoveryId, string? Session, string? State, List<RecoveryContactDto>? Contacts);

    /// <summary>The POLICY the device needs to draft an <c>adminPIN</c> — absent on an old server.</summary>
    private sealed record RecoveryPolicyDto(int MinLength, int MaxLength, string? Format, bool RejectRepeated);

    private sealed record RecoveryViewDto(
        string? State, List<RecoveryContactDto>? Contacts, List<string>? CodesSent,
        List<string>? CodesVerified, string? FailureReason, RecoveryPolicyDto? PinPolicy);

    /// <summary>
    /// The web defaults give camelCase names, case-insensitive matching and reading of numbers from
    /// strings, so "12" can fill an int? such as ValidityMonths.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly RenewalApiOptions _options;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Guards _appToken and _appTokenExpires together; both are only read or written while it is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private string? _appToken;
    /// <summary>
    /// Starts at the default value. The null check on _appToken is what forces the first fetch.
    /// </summary>
    private DateTimeOffset _appTokenExpires;

    /// <summary>
    /// Inclusive bounds used by ReadRekeyKey; a recommended key outside them is dropped just like
    /// an accepted one.
    /// </summary>
    private const int MinRekeyRsaBits = 2048;
    private const int MaxRekeyRsaBits = 4096;
    /// <summary>
    /// Carries the recovery session for every call after StartRecoveryAsync, instead of the renewal
    /// header.
    /// </summary>
    private const string RecoverySessionHeader = "X-Recovery-Session";
}
