/*
 * Combines a recovery PIN policy with a token's PIN limits into one rule, then checks the bounds
 * it keeps and the localized message it gives for each kind of refused PIN.
 */
using System.Text;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.Online;

namespace DraleRio.Reinnoire.Core.Tests;

public class RecoveryPinRuleTests
{
    [Fact]
    public void Combine_takes_the_stricter_bounds_and_refuses_pins_that_break_them()
    {
        var rule = RecoveryPinRule.Combine(new RecoveryPinPolicy(6, 0, "ASCII", true), new TokenAdminInfo("1", 4, 16, SoRetryRisk.Normal));
        // The policy's minimum of 6 beats the token's 4, and the policy's maximum of 0 leaves the
        // token's 16 in force.
        Assert.Equal((6, 16), (rule.MinLength, rule.MaxLength));
        Assert.Null(rule.Refusal(Encoding.ASCII.GetBytes("Ab1!xyz")));
        Assert.Equal(Localizer.L("recovery.pin.tooShort", 6), rule.Refusal(Encoding.ASCII.GetBytes("Ab1!")));
        // Eight characters but missing character classes that Ab1!xyz has, so the classes message
        // wins over length.
        Assert.Equal(Localizer.L("recovery.pin.classes"), rule.Refusal(Encoding.ASCII.GetBytes("abcdefg1")));
        // Long enough and varied, but the space is refused as a character.
        Assert.Equal(Localizer.L("recovery.pin.characters"), rule.Refusal(Encoding.ASCII.GetBytes("Ab1! xyz")));
    }
}
