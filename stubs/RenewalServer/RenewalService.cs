/*
 * STAND-IN for DraleRio's certificate service (the certificate authority's server), which cannot be
 * had here. The state of the replacement: a local CA with "DraleRio" in its name, made at the first
 * start and kept in the data folder with the tokens it set up (serial, admin PIN) and the
 * certificates it issued for them; orders, challenges and recovery cases live in memory. The log
 * file of the data folder is where one-time codes are "sent".
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraleRio.RenewalServer;

public sealed class ServerSettings
{
    public int HttpPort { get; set; } = 5080;
    public int HttpsPort { get; set; } = 5443;
    public string ClientId { get; set; } = "reinnoire";
    public string ClientSecret { get; set; } = "local";
    public string DataFolder { get; set; } = "";
    public int MinimumKeyBits { get; set; } = 2048;
    public int SameKeyGraceDays { get; set; } = 30;
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public List<Period> Periods { get; set; } = [];
    public Promo Promo { get; set; } = new();
}

public sealed class Period
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public int ValidityMonths { get; set; }
    public decimal Price { get; set; }
    public string Currency { get; set; } = "";
    public bool Default { get; set; }
    public bool HolderPays { get; set; } = true;
}

public sealed class Promo
{
    public string Code { get; set; } = "";
    public string Campaign { get; set; } = "";
    public int Percent { get; set; }
}

internal sealed class Order(string id, X509Certificate2 certificate, byte[] csr, Period period)
{
    public byte[] Csr { get; } = csr;
    public string Id { get; } = id;
    public string Session { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public X509Certificate2 Certificate { get; } = certificate;
    public Period Period { get; } = period;
    public JsonObject? Billing { get; set; }
    public string? PromoCode { get; set; }
    public bool Identified { get; set; }
    public bool Paid { get; set; }
    public bool Installed { get; set; }
    public bool RekeyRequired { get; set; }
    public string? RekeyChallenge { get; set; }
    public byte[]? RekeyCsr { get; set; }
    public byte[]? Issued { get; set; }
    public long Version { get; set; } = 1;
}

internal sealed class RecoveryCase(string id, string serial)
{
    public string Id { get; } = id;
    public string Session { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public string Serial { get; } = serial;
    public string State { get; set; } = "AWAITING_CODES";
    public Dictionary<string, string> Codes { get; } = [];
    public HashSet<string> Verified { get; } = [];
    public string? LeaseId { get; set; }
    public string? PendingAdminPin { get; set; }
    public string? FailureReason { get; set; }
}

public sealed class RenewalService
{
    public RenewalService(ServerSettings settings)
    {
        Settings = settings;
        Folder = settings.DataFolder is { Length: > 0 } folder ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "reinnoire-renewal-server");
        Directory.CreateDirectory(Folder);
        var caFile = Path.Combine(Folder, "ca.pfx");
        if (!File.Exists(caFile))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN=DraleRio Local CA {Guid.NewGuid():N}, O=DraleRio", key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(caFile, made.Export(X509ContentType.Pfx));
        }
        Ca = X509CertificateLoader.LoadPkcs12FromFile(caFile, null, X509KeyStorageFlags.Exportable);
        var registry = Path.Combine(Folder, "tokens.json");
        if (File.Exists(registry))
            _registry = JsonSerializer.Deserialize<Registry>(File.ReadAllText(registry))!;
    }

    public ServerSettings Settings { get; }
    public string Folder { get; }
    public X509Certificate2 Ca { get; }
    public string LogFile => Path.Combine(Folder, "server.log");

    internal ConcurrentDictionary<string, Order> Orders { get; } = [];
    internal ConcurrentDictionary<string, RecoveryCase> Cases { get; } = [];
    internal ConcurrentDictionary<string, string> Challenges { get; } = [];
    internal ConcurrentDictionary<string, byte> AppTokens { get; } = [];
    internal ConcurrentDictionary<string, JsonObject> Billings { get; } = [];

    private sealed record Registry(Dictionary<string, string> AdminPins, Dictionary<string, string> Tokens);
    private readonly Registry _registry = new([], []);

    public void Log(string line)
    {
        Console.WriteLine(line);
        lock (_registry) File.AppendAllText(LogFile, $"{DateTimeOffset.UtcNow:O} {line}\n");
    }

    /// <summary>A first certificate for a token key, and the token (serial, admin PIN) set up for it.</summary>
    public X509Certificate2 IssueFirst(PublicKey key, string holder, string serial, string adminPin)
    {
        var certificate = X509CertificateLoader.LoadCertificate(
            Issue(new X500DistinguishedName($"CN={holder}, O=DraleRio holders"), key, 12));
        Register(certificate, serial, adminPin);
        return certificate;
    }

    /// <summary>Records that the token with this serial and admin PIN holds the certificate's key.</summary>
    public void Register(X509Certificate2 certificate, string serial, string? adminPin = null)
    {
        lock (_registry)
        {
            _registry.Tokens[certificate.Thumbprint] = serial;
            if (adminPin is not null) _registry.AdminPins[serial] = adminPin;
            Save();
        }
    }

    private void Save() => File.WriteAllText(Path.Combine(Folder, "tokens.json"), JsonSerializer.Serialize(_registry));

    internal string? SerialOf(X509Certificate2 certificate)
    {
        lock (_registry) return _registry.Tokens.GetValueOrDefault(certificate.Thumbprint);
    }

    internal string? AdminPinOf(string serial)
    {
        lock (_registry) return _registry.AdminPins.GetValueOrDefault(serial);
    }

    internal void SetAdminPin(string serial, string adminPin)
    {
        lock (_registry)
        {
            _registry.AdminPins[serial] = adminPin;
            Save();
        }
    }

    public byte[] Issue(X500DistinguishedName subject, PublicKey key, int months)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        using var issued = request.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddMonths(months), RandomNumberGenerator.GetBytes(12));
        return issued.RawData;
    }

    /// <summary>True for a certificate that this CA signed, current or expired.</summary>
    public bool IssuedHere(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        return chain.Build(certificate);
    }

    /// <summary>Approval follows identification, and payment where the order needs it; then the CA issues.</summary>
    internal void Advance(Order order)
    {
        if (order.Issued is not null || !order.Identified || (order.Period.HolderPays && !order.Paid)
            || (order.RekeyRequired && order.RekeyCsr is null))
            return;
        var request = ReadRequest(order.RekeyCsr ?? order.Csr)!;
        order.Issued = Issue(order.Certificate.SubjectName, request.PublicKey, order.Period.ValidityMonths);
        order.Version++;
        Log($"Order {order.Id}: certificate issued");
    }

    /// <summary>The PKCS#10 request, or null when its signature does not verify.</summary>
    internal static CertificateRequest? ReadRequest(byte[] der)
    {
        try
        {
            return CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    internal static string Stage(Order order) =>
        order.Installed ? "INSTALLED"
        : order.Issued is not null ? "CERTIFICATE_READY"
        : !order.Identified ? "AWAITING_IDENTIFICATION"
        : order.Period.HolderPays && !order.Paid ? "AWAITING_PAYMENT"
        : order.RekeyRequired && order.RekeyCsr is null ? "AWAITING_REKEY"
        : "AWAITING_ISSUANCE";
}
