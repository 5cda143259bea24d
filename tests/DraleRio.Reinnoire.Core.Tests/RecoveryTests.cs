/*
 * Recovers a token's PIN through the Recovery page of the main view model. Codes are sent by the
 * local service, and each one is read back from the service's log file. After the new PIN is set,
 * the test opens the token directly through PKCS#11 to prove the new user PIN works and the old
 * one fails.
 */
using System.Text;
using System.Text.RegularExpressions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>PIN recovery from MainViewModel's Recovery page, against the replacement service and a SoftHSM2 token.</summary>
[Collection(SoftHsmToken.Collection)]
public sealed class RecoveryTests
{
    /// <summary>The last code the replacement sent, read from its log as a try would.</summary>
    private static string LastCode(LocalRenewalService local) =>
        Regex.Matches(File.ReadAllText(local.Service.LogFile), @"code (\d{6}) sent").Last().Groups[1].Value;

    [Fact]
    public async Task RecoversTheTokenWithANewPinThatOpensIt()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        await local.Main.StartRecoveryAsync();
        var recovery = local.Main.Recovery!;
        // The service offers two contacts for the recovery.
        Assert.Equal(2, recovery.Contacts.Count);
        // Repeats send, read and verify until the page leaves code entry, however many codes it
        // asks for.
        while (recovery.IsEnteringCode)
        {
            await recovery.SendCodeAsync();
            recovery.Code = LastCode(local);
            await recovery.VerifyCodeAsync();
        }
        Assert.True(recovery.IsChoosingPin, recovery.Message);
        (recovery.NewPin, recovery.RepeatPin) = ("abc", "abc");
        await recovery.ResetPasswordAsync();
        // The three-character PIN is refused, with a minimum length of 4 in the message.
        Assert.Equal(Localizer.L("recovery.pin.tooShort", 4), recovery.Message);
        (recovery.NewPin, recovery.RepeatPin) = ("Ab1!xyz", "Ab1!xyz");
        await recovery.ResetPasswordAsync();
        Assert.True(recovery.IsFinished, recovery.Message);

        using var library = Pkcs11Module.Load();
        using var session = library.GetSlotList(SlotsType.WithTokenPresent)
            .Single(s => s.GetTokenInfo().Label.Trim() == local.Token.Label).OpenSession(SessionType.ReadOnly);
        // The old user PIN is now refused by the token with CKR_PIN_INCORRECT.
        Assert.Equal(CKR.CKR_PIN_INCORRECT,
            Assert.Throws<Pkcs11Exception>(() => session.Login(CKU.CKU_USER, Encoding.ASCII.GetBytes(local.Token.UserPin))).RV);
        session.Login(CKU.CKU_USER, Encoding.ASCII.GetBytes("Ab1!xyz"));
        session.Logout();
    }

    [Fact]
    public async Task AWrongCodeIsRefusedWithTheProgramsMessage()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        await local.Main.StartRecoveryAsync();
        var recovery = local.Main.Recovery!;
        await recovery.SendCodeAsync();
        // Picks a six-digit code that cannot equal the one just sent. If 000000 was sent, it uses
        // 000001.
        recovery.Code = LastCode(local) == "000000" ? "000001" : "000000";
        await recovery.VerifyCodeAsync();

        // A wrong code keeps the page on code entry.
        Assert.True(recovery.IsEnteringCode);
        Assert.Equal(Localizer.L("recovery.code.wrong"), recovery.Message);
    }
}
