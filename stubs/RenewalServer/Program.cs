/*
 * STAND-IN for DraleRio's certificate service, which cannot be had here. It serves only what the
 * program's RenewalApi calls: the client-credentials token URL, api/v1/token-renewals/... and
 * api/v1/token-recoveries/..., over HTTP on this machine, plus the plain identification and payment
 * pages that the service's links lead to, over HTTPS with a certificate of its own CA. Opening the
 * identification page marks the order identified; the payment page takes no payment.
 *   dotnet run --project stubs/RenewalServer
 *   dotnet run --project stubs/RenewalServer -- issue $PWD/<public-key.der> <token-serial> <admin-pin> $PWD/<out.cer>
 * The second hands out a first certificate for a token key and adds it to the CurrentUser\My store.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraleRio.Reinnoire.Core;
using DraleRio.RenewalServer;

if (args is ["issue", var keyFile, var serial, var adminPin, var output, ..])
{
    var service = new RenewalService(RenewalServer.Read(args[5..]));
    var key = PublicKey.CreateFromSubjectPublicKeyInfo(File.ReadAllBytes(keyFile), out _);
    var certificate = service.IssueFirst(key, "Token holder", serial, adminPin);
    File.WriteAllBytes(output, certificate.RawData);
    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    store.Add(certificate);
    Console.WriteLine($"Issued {certificate.Subject} by {certificate.Issuer} to {output}");
    return;
}
await RenewalServer.Build(RenewalServer.Read(args)).RunAsync();

namespace DraleRio.RenewalServer
{
    public static class RenewalServer
    {
        public static ServerSettings Read(string[] args) =>
            WebApplication.CreateBuilder(args).Configuration.GetSection("RenewalServer").Get<ServerSettings>() ?? new();

        public static WebApplication Build(ServerSettings settings)
        {
            var service = new RenewalService(settings);
            var builder = WebApplication.CreateBuilder();
            builder.Services.AddSingleton(service);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, settings.HttpPort);
                kestrel.Listen(IPAddress.Loopback, settings.HttpsPort, listen => listen.UseHttps(PageCertificate(service)));
            });
            var app = builder.Build();
            string Pages() => $"https://localhost:{new Uri(app.Urls.First(u => u.StartsWith("https:"))).Port}";

            app.MapPost("/oauth2/token", (HttpRequest request) =>
            {
                var form = request.Form;
                if (form["grant_type"] != "client_credentials" || form["client_id"] != settings.ClientId
                    || form["client_secret"] != settings.ClientSecret)
                    return Results.Json(new { error = "invalid_client" }, statusCode: 401);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                service.AppTokens[token] = 0;
                return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
            });

            var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") && service.AppTokens.ContainsKey(header[7..])
                    ? await next(context) : Error(401, "invalid_token", "No valid access token.");
            });
            MapRenewals(api.MapGroup("/token-renewals"), service, Pages);
            MapRecoveries(api.MapGroup("/token-recoveries"), service);

            app.MapGet("/identification/{id}", (string id) =>
            {
                if (!service.Orders.TryGetValue(id, out var order)) return Results.NotFound();
                order.Identified = true;
                order.Version++;
                service.Log($"Order {id}: holder identified");
                return Results.Content("<html><body><p>Identification done. You can go back to the program.</p></body></html>", "text/html");
            });
            app.MapGet("/payment/{id}", (string id) => service.Orders.ContainsKey(id)
                ? Results.Content("<html><body><p>Unpaid: this replacement of the payment page takes no payment.</p></body></html>", "text/html")
                : Results.NotFound());
            return app;
        }

        private static IResult Error(int status, string reason, string message) =>
            Results.Json(new { code = reason, message, reason }, statusCode: status);

        private static X509Certificate2 PageCertificate(RenewalService service)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var issued = request.Create(service.Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
            return X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }

        private static void MapRenewals(RouteGroupBuilder group, RenewalService service, Func<string> pages)
        {
            var settings = service.Settings;

            // The certificate of the body, if this CA issued it.
            X509Certificate2? Ours(JsonElement body)
            {
                var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body.GetProperty("certificate").GetString()!));
                return service.IssuedHere(certificate) ? certificate : null;
            }
            Order? Open(X509Certificate2 certificate) =>
                service.Orders.Values.FirstOrDefault(o => o.Certificate.Thumbprint == certificate.Thumbprint && !o.Installed);
            Period? Choose(JsonElement body) => body.TryGetProperty("productId", out var id)
                ? settings.Periods.FirstOrDefault(p => p.ProductId == id.GetString())
                : settings.Periods.FirstOrDefault(p => p.Default) ?? settings.Periods.FirstOrDefault();

            // The signed challenge request: the holder's subject and key, signed by that key, with the challenge.
            IResult? Refuse(JsonElement body, X509Certificate2 certificate)
            {
                if (RenewalService.ReadRequest(Convert.FromBase64String(body.GetProperty("csr").GetString()!)) is not { } request)
                    return Error(400, "csr_invalid", "The request's signature does not verify.");
                if (!service.Challenges.TryGetValue(certificate.Thumbprint, out var challenge))
                    return Error(400, "challenge_expired", "Ask for a new challenge.");
                var password = request.OtherRequestAttributes.FirstOrDefault(a => a.Oid?.Value == "1.2.840.113549.1.9.7");
                if (password is null || new System.Formats.Asn1.AsnReader(password.RawData, System.Formats.Asn1.AsnEncodingRules.DER)
                        .ReadCharacterString(System.Formats.Asn1.UniversalTagNumber.UTF8String) != challenge
                    || !request.SubjectName.RawData.SequenceEqual(certificate.SubjectName.RawData)
                    || !request.PublicKey.EncodedKeyValue.RawData.SequenceEqual(certificate.PublicKey.EncodedKeyValue.RawData))
                    return Error(400, "csr_invalid", "The request does not answer the challenge with the certificate's key.");
                return null;
            }

            JsonObject? Billing(X509Certificate2 certificate) => service.Billings.GetValueOrDefault(certificate.Subject);
            object Status(Order o)
            {
                service.Advance(o);
                return new
                {
                    enrollmentId = o.Id, stage = RenewalService.Stage(o), version = o.Version,
                    identificationSatisfied = o.Identified, approved = o.Issued is not null, paymentSettled = o.Paid,
                    productId = o.Period.ProductId, productName = o.Period.Name, validityMonths = o.Period.ValidityMonths,
                    paymentRequired = o.Period.HolderPays, payer = o.Period.HolderPays ? "HOLDER" : "ORGANIZATION",
                    paymentReceived = o.Paid, billingEditable = o.Period.HolderPays && !o.Paid,
                    rekey = o.RekeyRequired
                        ? new { required = true, reason = "WEAK_KEY", csrAccepted = o.RekeyCsr is not null, deskFallback = false }
                        : null,
                };
            }
            // The order that the path and the session header name, or the refusal.
            (Order?, IResult?) Find(string id, HttpRequest request) =>
                !service.Orders.TryGetValue(id, out var order) ? (null, Error(404, "not_found", "No such renewal."))
                : order.Session != request.Headers["X-Renewal-Session"] ? (null, Error(401, "session_invalid", "The session does not match."))
                : (order, null);
            bool Known(string code) => string.Equals(code, settings.Promo.Code, StringComparison.OrdinalIgnoreCase);
            object Quote(Period period, string code)
            {
                if (!period.HolderPays) return new { valid = false, code, reason = "NOT_HOLDER_PAID" };
                if (!Known(code)) return new { valid = false, code, reason = "UNKNOWN" };
                var discount = Math.Round(period.Price * settings.Promo.Percent / 100, 2);
                return new
                {
                    valid = true, code = settings.Promo.Code, campaignName = settings.Promo.Campaign, listPrice = period.Price, discount,
                    finalPrice = period.Price - discount, currency = period.Currency, listTotal = period.Price,
                    finalTotal = period.Price - discount, free = discount == period.Price,
                };
            }

            group.MapPost("/challenges", (JsonElement body) =>
            {
                if (Ours(body) is not { } certificate) return Error(404, "not_found", "This certificate was not issued here.");
                var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                service.Challenges[certificate.Thumbprint] = challenge;
                var open = Open(certificate);
                var result = new JsonObject
                {
                    ["challenge"] = challenge,
                    ["csrTemplate"] = new JsonObject { ["subjectDer"] = Convert.ToBase64String(certificate.SubjectName.RawData), ["signedCsrAccepted"] = false },
                    ["renewalOptions"] = JsonSerializer.SerializeToNode(settings.Periods, JsonSerializerOptions.Web),
                    ["certificateExpired"] = certificate.NotAfter <= DateTime.Now,
                    ["sameKeyRenewalUntil"] = new DateTimeOffset(certificate.NotAfter).AddDays(settings.SameKeyGraceDays).ToString("O"),
                };
                if (open is not null)
                    result["existingOrder"] = new JsonObject { ["productId"] = open.Period.ProductId, ["productName"] = open.Period.Name, ["validityMonths"] = open.Period.ValidityMonths };
                return Results.Json(result);
            });

            group.MapPost("/billing-preview", (JsonElement body) =>
            {
                if (Ours(body) is not { } certificate) return Error(404, "not_found", "This certificate was not issued here.");
                if (Refuse(body, certificate) is { } refused) return refused;
                var period = Choose(body) ?? settings.Periods.First();
                return Results.Json(new
                {
                    orderExists = Open(certificate) is not null, payer = period.HolderPays ? "HOLDER" : "ORGANIZATION",
                    complete = Billing(certificate) is not null, billing = Billing(certificate),
                });
            });

            group.MapPost("/promo-quote", (JsonElement body) =>
            {
                if (Ours(body) is not { } certificate) return Error(404, "not_found", "This certificate was not issued here.");
                if (Refuse(body, certificate) is { } refused) return refused;
                if (Choose(body) is not { } period) return Error(400, "product_unknown", "No such period.");
                return Results.Json(Open(certificate) is not null
                    ? new { valid = false, code = body.GetProperty("promoCode").GetString(), reason = "ORDER_EXISTS" }
                    : Quote(period, body.GetProperty("promoCode").GetString() ?? ""));
            });

            group.MapPost("", (JsonElement body) =>
            {
                if (Ours(body) is not { } certificate) return Error(404, "not_found", "This certificate was not issued here.");
                if (Refuse(body, certificate) is { } refused) return refused;
                if (Open(certificate) is { } open) return Results.Json(new { session = open.Session, renewal = Status(open) });
                if (Choose(body) is not { } period) return Error(400, "product_unknown", "No such period.");
                var billing = body.TryGetProperty("billing", out var given) ? JsonNode.Parse(given.GetRawText())!.AsObject() : Billing(certificate);
                if (period.HolderPays && string.IsNullOrWhiteSpace(billing?["name"]?.GetValue<string>()))
                    return Error(400, "billing_invalid", "The invoice needs a name.");
                var promo = body.TryGetProperty("promoCode", out var code) ? code.GetString() : null;
                if (promo is not null && !(period.HolderPays && Known(promo)))
                    return Error(400, "promo_not_applicable", "The code does not apply.");
                var order = new Order(Guid.NewGuid().ToString(), certificate, Convert.FromBase64String(body.GetProperty("csr").GetString()!), period)
                {
                    Billing = billing, PromoCode = promo,
                    RekeyRequired = certificate.GetRSAPublicKey()!.KeySize < settings.MinimumKeyBits,
                };
                if (billing is not null) service.Billings[certificate.Subject] = billing;
                service.Orders[order.Id] = order;
                service.Log($"Order {order.Id}: {period.Name} for {certificate.Subject}");
                return Results.Json(new { session = order.Session, renewal = Status(order) });
            });

            group.MapGet("/{id}", (string id, HttpRequest request) =>
                Find(id, request) is var (order, refused) && refused is null ? Results.Json(Status(order!)) : refused!);

            group.MapGet("/{id}/actions", (string id, HttpRequest request) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                var expires = DateTimeOffset.UtcNow.AddHours(1).ToString("O");
                return Results.Json(new
                {
                    identification = order.Identified ? null : new { url = $"{pages()}/identification/{id}", expiresAt = expires },
                    payment = !order.Period.HolderPays || order.Paid ? null : new { url = $"{pages()}/payment/{id}", expiresAt = expires },
                });
            });

            group.MapGet("/{id}/billing", (string id, HttpRequest request) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                var result = order.Billing?.DeepClone().AsObject() ?? [];
                result["editable"] = order.Period.HolderPays && !order.Paid;
                result["notEditableReason"] = order.Paid ? "PAID" : null;
                return Results.Json(result);
            });

            group.MapPut("/{id}/billing", (string id, HttpRequest request, JsonObject body) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                if (body["version"]?.GetValue<long>() != order.Version) return Error(409, "conflict", "The order changed meanwhile.");
                if (!order.Period.HolderPays || order.Paid) return Error(409, "wrong_state", "The invoice can no longer change.");
                body.Remove("version");
                if (string.IsNullOrWhiteSpace(body["name"]?.GetValue<string>())) return Error(400, "billing_invalid", "The invoice needs a name.");
                (order.Billing, service.Billings[order.Certificate.Subject]) = (body, body);
                order.Version++;
                return Results.Json(Status(order));
            });

            group.MapPost("/{id}/rekey-authorizations", (string id, HttpRequest request) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                if (RenewalService.Stage(order) != "AWAITING_REKEY") return Error(409, "wrong_state", "No new key is asked for.");
                order.RekeyChallenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var key = new { algorithm = "RSA", bits = settings.MinimumKeyBits };
                return Results.Json(new
                {
                    challenge = order.RekeyChallenge, expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("O"), keyLabel = "DraleRio " + id[..8],
                    csrTemplate = new { subjectDer = Convert.ToBase64String(order.Certificate.SubjectName.RawData), acceptedKeys = new[] { key }, recommendedKey = key },
                });
            });

            group.MapPost("/{id}/rekey-csr", (string id, HttpRequest request, JsonElement body) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                if (RenewalService.Stage(order) != "AWAITING_REKEY" || order.RekeyChallenge is null)
                    return Error(409, "wrong_state", "No new key is asked for.");
                var csr = Convert.FromBase64String(body.GetProperty("csr").GetString()!);
                if (RenewalService.ReadRequest(csr) is not { } made)
                    return Error(400, "csr_invalid", "The request's signature does not verify.");
                using var newKey = made.PublicKey.GetRSAPublicKey();
                if (newKey is null || newKey.KeySize < settings.MinimumKeyBits
                    || made.PublicKey.EncodedKeyValue.RawData.SequenceEqual(order.Certificate.PublicKey.EncodedKeyValue.RawData))
                    return Error(400, "key_unacceptable", "The new key is not acceptable.");
                if (!RekeyBinding.Verify(order.Certificate, RekeyBinding.Message(Guid.Parse(id), csr),
                        Convert.FromBase64String(body.GetProperty("oldKeySignature").GetString()!)))
                    return Error(400, "old_key_signature_invalid", "The old key did not sign the new one.");
                order.RekeyCsr = csr;
                order.Version++;
                service.Log($"Order {id}: new key accepted");
                return Results.Json(Status(order));
            });

            group.MapGet("/{id}/certificate", (string id, HttpRequest request) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                service.Advance(order);
                return order.Issued is { } issued ? Results.Bytes(issued, "application/pkix-cert") : Error(409, "wrong_state", "Not issued yet.");
            });

            group.MapPost("/{id}/installation-acknowledgement", (string id, HttpRequest request) =>
            {
                var (order, refused) = Find(id, request);
                if (order is null) return refused!;
                if (order.Issued is null) return Error(409, "wrong_state", "Not issued yet.");
                if (!order.Installed && service.SerialOf(order.Certificate) is { } serial)
                    service.Register(X509CertificateLoader.LoadCertificate(order.Issued), serial);
                (order.Installed, order.Version) = (true, order.Version + 1);
                service.Log($"Order {id}: installed");
                return Results.Json(Status(order));
            });
        }

        private static void MapRecoveries(RouteGroupBuilder group, RenewalService service)
        {
            var settings = service.Settings;
            var contacts = new[]
            {
                new { channel = "SMS", masked = Mask(settings.Phone, 3), to = settings.Phone },
                new { channel = "EMAIL", masked = Mask(settings.Email, settings.Email.IndexOf('@') is var at and > 1 ? settings.Email.Length - at + 1 : 3), to = settings.Email },
            };
            var shown = contacts.Select(c => new { c.channel, c.masked }).ToArray();
            (RecoveryCase?, IResult?) Find(string id, HttpRequest request) =>
                !service.Cases.TryGetValue(id, out var found) ? (null, Error(404, "not_found", "No such recovery."))
                : found.Session != request.Headers["X-Recovery-Session"] ? (null, Error(401, "session_invalid", "The session does not match."))
                : found.State is "COMPLETED" or "FAILED" ? (null, Error(409, "wrong_state", "The recovery is over."))
                : (found, null);

            group.MapPost("", (JsonElement body) =>
            {
                var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body.GetProperty("certificate").GetString()!));
                if (!service.IssuedHere(certificate) || service.SerialOf(certificate) is not { } serial)
                    return Error(404, "desk_required", "This token was not set up here.");
                var opened = new RecoveryCase(Guid.NewGuid().ToString(), serial);
                service.Cases[opened.Id] = opened;
                service.Log($"Recovery {opened.Id}: opened for token {serial}");
                return Results.Json(new { recoveryId = opened.Id, session = opened.Session, state = opened.State, contacts = shown });
            });

            group.MapGet("/{id}", (string id, HttpRequest request) =>
                Find(id, request) is var (c, refused) && refused is null
                    ? Results.Json(new { state = c!.State, contacts = shown, codesSent = c.Codes.Keys, codesVerified = c.Verified, failureReason = c.FailureReason })
                    : refused!);

            group.MapPost("/{id}/codes", (string id, HttpRequest request, JsonElement body) =>
            {
                var (c, refused) = Find(id, request);
                if (c is null) return refused!;
                var channel = body.GetProperty("channel").GetString();
                if (contacts.FirstOrDefault(k => k.channel == channel) is not { } contact) return Error(400, "channel_unavailable", "No such channel.");
                // No SMS or email is sent here: the six-digit code is only written to the service
                // log, together with the channel and contact it names, so a tester reads the code
                // from that log.
                c.Codes[contact.channel] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                service.Log($"Recovery {id}: code {c.Codes[contact.channel]} sent by {contact.channel} to {contact.to}");
                return Results.Json(new { });
            });

            group.MapPost("/{id}/codes/verification", (string id, HttpRequest request, JsonElement body) =>
            {
                var (c, refused) = Find(id, request);
                if (c is null) return refused!;
                var channel = body.GetProperty("channel").GetString()!;
                if (!c.Codes.TryGetValue(channel, out var code) || code != body.GetProperty("code").GetString())
                    return Error(400, "code_incorrect", "The code is not the one sent.");
                c.Verified.Add(channel);
                if (contacts.All(k => c.Verified.Contains(k.channel))) c.State = "IDENTIFIED";
                return Results.Json(new { });
            });

            group.MapPost("/{id}/admin-pin-lease", (string id, HttpRequest request) =>
            {
                var (c, refused) = Find(id, request);
                if (c is null) return refused!;
                if (c.State is not ("IDENTIFIED" or "ADMIN_PIN_LEASED")) return Error(409, "wrong_state", "The holder is not identified.");
                var reused = c.PendingAdminPin is not null;
                c.PendingAdminPin ??= RandomNumberGenerator.GetString("0123456789", 16);
                (c.LeaseId, c.State) = (Guid.NewGuid().ToString(), "ADMIN_PIN_LEASED");
                return Results.Json(new
                {
                    leaseId = c.LeaseId, serialNumber = c.Serial, pendingAdminPin = c.PendingAdminPin,
                    currentAdminPin = service.AdminPinOf(c.Serial), pendingReused = reused,
                });
            });

            group.MapPost("/{id}/admin-pin-lease/result", (string id, HttpRequest request, JsonElement body) =>
            {
                var (c, refused) = Find(id, request);
                if (c is null) return refused!;
                if (c.LeaseId != body.GetProperty("leaseId").GetString()) return Error(409, "conflict", "Another lease is current.");
                var outcome = body.GetProperty("outcome").GetString();
                if (outcome == "SUCCEEDED") service.SetAdminPin(c.Serial, c.PendingAdminPin!);
                service.Log($"Recovery {id}: admin PIN lease {outcome}");
                return Results.Json(new { });
            });

            group.MapPost("/{id}/completion", (string id, HttpRequest request, JsonElement body) =>
            {
                var (c, refused) = Find(id, request);
                if (c is null) return refused!;
                var reset = body.GetProperty("outcome").GetString() == "USER_PIN_RESET";
                c.State = reset ? "COMPLETED" : "FAILED";
                c.FailureReason = reset ? null : body.TryGetProperty("reason", out var reason) ? reason.GetString() : null;
                service.Log($"Recovery {id}: {c.State} {c.FailureReason}");
                return Results.Json(new { });
            });
        }

        private static string Mask(string value, int keep) =>
            value.Length <= keep ? value : new string('*', value.Length - keep) + value[^keep..];
    }
}
