/*
 * A SoftHSM2 token of the test's own, in a temporary folder: SOFTHSM2_CONF points softhsm at it,
 * REINNOIRE_PKCS11_MODULE points the program at libsofthsm2.so. The token holds an RSA key (id 01)
 * made on it; Issue certifies a token key by a test CA ("DraleRio" in its name) and, by default,
 * puts the certificate on the token and in the CurrentUser\My store. Dispose removes from that
 * store every certificate of the CAs used, and the folder. Tests using it join the Collection,
 * which runs them one at a time: the environment and the store are the process's.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

[CollectionDefinition(SoftHsmToken.Collection, DisableParallelization = true)]
public sealed class SoftHsmCollection { }

public sealed class SoftHsmToken : IDisposable
{
    public const string Collection = "SoftHSM2 token";
    public string ModulePath => "/usr/lib/softhsm/libsofthsm2.so";
    public string SoPin => "12345678";
    public string UserPin => "1234";
    public string Label => "Reinnoire test";
    public string Folder { get; } = Directory.CreateTempSubdirectory("softhsm").FullName;

    /// <summary>This token's own CA, unique by name so that Dispose finds what it issued.</summary>
    public X509Certificate2 Ca { get; } = CreateCa($"CN=DraleRio Test CA {Guid.NewGuid():N}, O=DraleRio");

    private readonly HashSet<string> _issuers = [];

    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    public SoftHsmToken(bool withKey = true)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "tokens"));
        var conf = Path.Combine(Folder, "softhsm2.conf");
        File.WriteAllText(conf, $"directories.tokendir = {Folder}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
        // softhsm reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
        setenv("SOFTHSM2_CONF", conf, 1);
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        Environment.SetEnvironmentVariable("REINNOIRE_PKCS11_MODULE", ModulePath);
        Run("softhsm2-util", "--init-token", "--free", "--label", Label, "--so-pin", SoPin, "--pin", UserPin);
        if (withKey)
            GenerateKey("01");
    }

    /// <summary>An RSA 2048 pair generated on the token, with this hex CKA_ID.</summary>
    public void GenerateKey(string id) =>
        Tool("--login", "--pin", UserPin, "--keypairgen", "--key-type", "rsa:2048", "--id", id, "--label", "key" + id);

    public static X509Certificate2 CreateCa(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddYears(-1), DateTimeOffset.Now.AddYears(5));
    }

    /// <summary>A certificate by the CA for the token key with this id (or for the given public key).</summary>
    public X509Certificate2 Issue(X509Certificate2 ca, string id = "01", bool install = true,
        int startedDaysAgo = 10, int validDays = 365, PublicKey? publicKey = null)
    {
        _issuers.Add(ca.Subject);
        var request = new CertificateRequest(new X500DistinguishedName("CN=Ana Test, O=Test"),
            publicKey ?? ReadPublicKey(id), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = request.Create(ca, DateTimeOffset.Now.AddDays(-startedDaysAgo),
            DateTimeOffset.Now.AddDays(validDays), RandomNumberGenerator.GetBytes(8));
        if (!install)
            return certificate;
        var file = Path.Combine(Folder, certificate.Thumbprint + ".cer");
        File.WriteAllBytes(file, certificate.RawData);
        Tool("--login", "--pin", UserPin, "--write-object", file, "--type", "cert", "--id", id);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }

    public PublicKey ReadPublicKey(string id)
    {
        var file = Path.Combine(Folder, id + ".pub");
        Tool("--read-object", "--type", "pubkey", "--id", id, "-o", file);
        return PublicKey.CreateFromSubjectPublicKeyInfo(File.ReadAllBytes(file), out _);
    }

    /// <summary>The main view model over the real store, builder and installer, with a test PIN prompt.</summary>
    public static MainViewModel CreateMain(IPinPrompt prompt) =>
        new(new CertificateStore(), new RenewalRequestBuilder(), new CertificateInstaller(), new TaskRunner(), prompt);

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in store.Certificates.Where(c => _issuers.Contains(c.Issuer)))
            store.Remove(certificate);
        Directory.Delete(Folder, recursive: true);
    }

    private void Tool(params string[] arguments) => Run("pkcs11-tool", ["--module", ModulePath, .. arguments]);

    private static void Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} failed: {error} {output.Result}");
    }
}

/// <summary>Runs token work on the thread pool, as StaRunner does on its own thread.</summary>
public sealed class TaskRunner : IWorkRunner
{
    public Task<T> RunAsync<T>(Func<T> work) => Task.Run(work);
}

/// <summary>Answers the PIN prompts in turn (null cancels) and keeps the error each was shown.</summary>
public sealed class PinAnswers(params string?[] answers) : IPinPrompt
{
    private readonly Queue<string?> _answers = new(answers);
    public List<string?> Errors { get; } = [];

    public Task<string?> RequestPinAsync(PinRequest request, string? error)
    {
        Errors.Add(error);
        return Task.FromResult(_answers.Dequeue());
    }
}
