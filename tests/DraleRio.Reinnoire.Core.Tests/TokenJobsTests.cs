/*
 * Runs the token jobs through the program's own classes on a SoftHSM2 token: listing, request
 * signing with PIN retries, response install, unused-key cleanup, rekey signing and SO
 * administration. Each test makes its own token with an RSA 2048 key under id 01. It issues
 * certificates from the token's CA and builds the main view model with a queue of scripted PIN
 * answers, which it checks afterwards.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>The token jobs, through the program's own classes on a SoftHSM2 token.</summary>
[Collection(SoftHsmToken.Collection)]
public sealed class TokenJobsTests
{
    [Fact]
    public async Task ListsTheDraleRioCertificateWhoseKeyIsOnTheToken()
    {
        using var token = new SoftHsmToken();
        // No PIN answers are queued, so listing must never ask for a PIN.
        var main = SoftHsmToken.CreateMain(new PinAnswers());
        await main.RefreshAsync();
        // The token has a key but no certificate yet, so nothing is listed until Issue runs.
        Assert.True(main.NoCertificates);

        var issued = token.Issue(token.Ca);
        await main.RefreshAsync();
        var item = Assert.Single(main.Certificates);
        Assert.Equal(issued.Thumbprint, item.Thumbprint);
        // With the defaults, the certificate started 10 days ago and runs 365 days, so it reads as
        // Valid.
        Assert.Equal(ExpiryState.Valid, item.ExpiryState);
    }

    [Fact]
    public async Task RequestIsSignedOnTheTokenAfterAWrongPin()
    {
        using var token = new SoftHsmToken();
        var issued = token.Issue(token.Ca);
        // The first request gets 0000, is asked again and then cancelled. The second request gets
        // 0000, then the correct PIN.
        var prompt = new PinAnswers("0000", null, "0000", token.UserPin);
        var main = SoftHsmToken.CreateMain(prompt);
        await main.RefreshAsync();

        // A wrong PIN is asked again with the token's message; cancelling then leaves no request.
        Assert.Null(await main.GenerateRequestAsync());
        // Errors[1] is the message shown with the second prompt, after the first wrong PIN.
        Assert.Equal(Localizer.L("pin.error.wrong"), prompt.Errors[1]);
        Assert.False(main.HasLastRequest);

        var pem = await main.GenerateRequestAsync();
        var file = Path.Combine(token.Folder, "request.csr");
        main.SaveRequest(file, pem!);
        var fields = PemEncoding.Find(File.ReadAllText(file));
        // Decodes only the Base64 between the PEM markers before parsing the request.
        var request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(File.ReadAllText(file)[fields.Base64Data]),
            HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
        Assert.Equal(issued.SubjectName.RawData, request.SubjectName.RawData);
        // The request keeps the certificate's subject and the token key's public key.
        Assert.Equal(issued.PublicKey.EncodedKeyValue.RawData, request.PublicKey.EncodedKeyValue.RawData);
    }

    [Fact]
    public async Task InstallsAResponseForTheTokenKeyAndRefusesOneForAnotherKey()
    {
        using var token = new SoftHsmToken();
        // The installed certificate started 100 days ago; its renewal starts 1 day ago, runs 730
        // days and stays off the token until installed.
        token.Issue(token.Ca, startedDaysAgo: 100);
        var renewed = token.Issue(token.Ca, install: false, startedDaysAgo: 1, validDays: 730);
        var main = SoftHsmToken.CreateMain(new PinAnswers(token.UserPin));
        bool? stripShown = null;
        // Keeps the last value ShowStatusBar had when its change was raised.
        main.PropertyChanged += (_, e) => stripShown = e.PropertyName == nameof(main.ShowStatusBar) ? main.ShowStatusBar : stripShown;
        var response = Path.Combine(token.Folder, "response.cer");
        File.WriteAllBytes(response, renewed.RawData);

        await main.InstallAsync(response);
        Assert.Equal(StatusKind.Success, main.StatusKind);
        Assert.True(stripShown);
        // After install, only the renewal is listed for the key.
        Assert.Equal(renewed.Thumbprint, Assert.Single(main.Certificates).Thumbprint);

        using var other = RSA.Create(2048);
        // Certified for a key made in memory, so no token key matches it.
        var foreign = token.Issue(token.Ca, install: false,
            publicKey: new CertificateRequest("CN=x", other, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).PublicKey);
        File.WriteAllBytes(response, foreign.RawData);
        await main.InstallAsync(response);
        Assert.Equal(StatusKind.Error, main.StatusKind);
        Assert.Contains(Localizer.L("error.install.noMatchingKey"), main.StatusMessage);
    }

    [Fact]
    public void FindsAndRemovesTheKeysNoCertificateUses()
    {
        using var token = new SoftHsmToken();
        var issued = token.Issue(token.Ca);
        // A second key with no certificate on the token.
        token.GenerateKey("02");
        var rekey = new Pkcs11Rekey();

        var scan = rekey.FindUnusedKeys(issued.RawData);
        Assert.Equal("key02", Assert.Single(scan.Keys).Label);
        // The removal reports UnusedKeyRemoval(1, 0) for the one key found, and a new scan finds
        // none.
        Assert.Equal(new UnusedKeyRemoval(1, 0), rekey.RemoveUnusedKeys(issued.RawData, scan.Keys, token.UserPin));
        Assert.Empty(rekey.FindUnusedKeys(issued.RawData).Keys);
    }

    [Fact]
    public void SignsTheRekeyRequestWithANewKeyThatAsksALoginForEachSignature()
    {
        using var token = new SoftHsmToken();
        var issued = token.Issue(token.Ca);
        // The authorization accepts only RSA 2048, and the request uses that first accepted key.
        var authorization = new RekeyAuthorization("challenge", issued.SubjectName.RawData, [new(RekeyKeySpec.Rsa, 2048)], null, "rekey");

        var request = new Pkcs11Rekey(RekeyPlacement.Signature).CreateRequest(issued.RawData, Guid.NewGuid(), authorization,
            authorization.AcceptedKeys[0], new RekeyKeyPlan(false, [], _ => { }), token.UserPin);
        // Read back from the token, the new key asks for a login before every signature.
        Assert.True(request.ReadBack.AlwaysAuthenticate);
        Assert.NotEmpty(request.Csr);
    }

    [Fact]
    public void AdministersTheTokenAsSecurityOfficer()
    {
        using var token = new SoftHsmToken();
        var issued = token.Issue(token.Ca);
        var admin = new Pkcs11TokenAdmin();
        // Here the PINs are encoded as UTF-8.
        byte[] Bytes(string pin) => Encoding.UTF8.GetBytes(pin);

        var info = admin.Inspect(issued.RawData)!;
        Assert.Equal(SoRetryRisk.Normal, info.SoRisk);
        // Before the change, 87654321 is not the SO PIN, so it is refused.
        Assert.Equal(TokenAdminResult.PinIncorrect, admin.ConfirmSoPin(info.Serial, Bytes("87654321")));
        Assert.Equal(new SoPinChange(TokenAdminResult.Done, true), admin.ChangeSoPin(info.Serial, Bytes(token.SoPin), Bytes("87654321")));
        Assert.Equal(TokenAdminResult.Done, admin.ConfirmSoPin(info.Serial, Bytes("87654321")));
        Assert.Equal(TokenAdminResult.Done, admin.InitUserPin(info.Serial, Bytes("87654321"), Bytes("5678")));
        // The user PIN set by the SO opens the certificate's key, which reports 2048 bits.
        Assert.Equal(2048, TokenKeys.WithRsa(KeyProviderInfo.TryRead(issued)!, "5678", rsa => rsa.KeySize));
    }
}
