/*
 * Runs security-officer work on a SoftHSM2 token through Pkcs11TokenAdmin. Inspect finds the token
 * from a certificate's bytes and returns its serial. Later calls use that serial: changing the SO
 * PIN, confirming it and setting a new user PIN. A direct PKCS#11 login then proves the result.
 */
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>Security-officer work through Pkcs11TokenAdmin on a SoftHSM2 token.</summary>
[Collection(SoftHsmToken.Collection)]
public sealed class TokenAdminTests
{
    /// <summary>
    /// PINs are passed as ASCII bytes.
    /// </summary>
    private static byte[] Pin(string pin) => Encoding.ASCII.GetBytes(pin);

    [Fact]
    public void ChangesTheSoPinAndSetsAUserPinThatOpensTheToken()
    {
        using var token = new SoftHsmToken();
        var cert = token.Issue(token.Ca);
        var admin = new Pkcs11TokenAdmin();

        var info = admin.Inspect(cert.RawData);
        Assert.NotNull(info);
        Assert.NotEmpty(info.Serial);
        Assert.Equal(SoRetryRisk.Normal, info.SoRisk);

        // Changing the SO PIN reports Done, with true as its second field.
        Assert.Equal(new SoPinChange(TokenAdminResult.Done, true),
            admin.ChangeSoPin(info.Serial, Pin(token.SoPin), Pin("87654321")));
        // After the change, the old SO PIN is refused and the new one is accepted.
        Assert.Equal(TokenAdminResult.PinIncorrect, admin.ConfirmSoPin(info.Serial, Pin(token.SoPin)));
        Assert.Equal(TokenAdminResult.Done, admin.ConfirmSoPin(info.Serial, Pin("87654321")));
        // Setting the user PIN needs the new SO PIN; the user PIN becomes 4321.
        Assert.Equal(TokenAdminResult.Done, admin.InitUserPin(info.Serial, Pin("87654321"), Pin("4321")));

        // The new user PIN opens the token and the old one no longer does.
        using var library = Pkcs11Module.Load();
        // Finds the slot by the serial that Inspect returned.
        var slot = library.GetSlotList(SlotsType.WithTokenPresent)
            .Single(s => s.GetTokenInfo().SerialNumber.Trim() == info.Serial);
        using var session = slot.OpenSession(SessionType.ReadOnly);
        var wrong = Assert.Throws<Pkcs11Exception>(() => session.Login(CKU.CKU_USER, Pin(token.UserPin)));
        Assert.Equal(CKR.CKR_PIN_INCORRECT, wrong.RV);
        session.Login(CKU.CKU_USER, Pin("4321"));
        session.Logout();
    }

    [Fact]
    public void AWrongCurrentSoPinIsRefusedBeforeLogin()
    {
        using var token = new SoftHsmToken();
        var info = new Pkcs11TokenAdmin().Inspect(token.Issue(token.Ca).RawData)!;

        // A wrong current SO PIN gives PinIncorrect, with false as the second field, where the
        // successful change gave true.
        Assert.Equal(new SoPinChange(TokenAdminResult.PinIncorrect, false),
            new Pkcs11TokenAdmin().ChangeSoPin(info.Serial, Pin("00000000"), Pin("87654321")));
    }
}
