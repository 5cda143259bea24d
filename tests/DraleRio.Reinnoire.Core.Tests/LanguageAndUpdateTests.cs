/*
 * Tests that setting Localizer.Language raises LanguageChanged only when the language changes and
 * that the texts follow it. Tests that an UpdateGate fed appcast XML takes the criticalUpdate
 * version as a minimum and drives MainViewModel's UpdateRequired flag, its banner, and whether
 * recovery may start.
 */
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>Switching Localizer's language changes every text on screen, so nothing runs beside it.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
public sealed class LanguageCollection { }

[Collection(nameof(LanguageTests))]
public sealed class LanguageTests
{
    [Fact]
    public void Switching_the_language_raises_the_event_once_and_the_texts_follow()
    {
        var english = Localizer.L("update.required.heading");
        var raised = 0;
        Action changed = () => raised++;
        Localizer.LanguageChanged += changed;
        try
        {
            Localizer.Language = AppLanguage.Romanian;
            // Setting the same language a second time must raise no second event.
            Localizer.Language = AppLanguage.Romanian;

            Assert.Equal(1, raised);
            Assert.NotEqual(english, Localizer.L("update.required.heading"));
        }
        finally
        {
            // Restored in finally, so that later tests get English texts even when an assertion
            // fails.
            Localizer.Language = AppLanguage.English;
            Localizer.LanguageChanged -= changed;
        }
        Assert.Equal(english, Localizer.L("update.required.heading"));
    }
}

public sealed class UpdateGateTests
{
    /// <summary>
    /// Builds a Sparkle appcast whose criticalUpdate version is the minimum that the gate compares
    /// with the running version.
    /// </summary>
    internal static string Appcast(string minimum) => $"""
        <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
          <channel><item>
            <title>Version 2.6.0</title>
            <sparkle:criticalUpdate sparkle:version="{minimum}" />
            <enclosure url="http://localhost/app.exe" sparkle:version="2.6.0" />
          </item></channel>
        </rss>
        """;

    [Fact]
    public async Task A_minimum_above_the_running_version_refuses_recovery_until_a_policy_at_it_allows_again()
    {
        var gate = new UpdateGate(new Version(2, 4, 1));
        // No certificate is selected, so an allowed recovery stops at once and never reaches the
        // service or the token.
        var main = NoToken.Main(recovery: new TokenRecovery(null!, null!, new NoToken()), updateGate: gate);
        var raised = new List<string?>();
        main.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // 2.5 is above the running 2.4.1, so an update is required, and the banner shows the
        // minimum as 2.5.0.
        gate.ApplyAppcast(Appcast("2.5"));
        Assert.Contains(nameof(MainViewModel.UpdateRequired), raised);
        Assert.True(main.UpdateRequired);
        Assert.Equal(Localizer.L("update.required.banner", "2.5.0"), main.UpdateRequiredMessage);
        await main.StartRecoveryAsync();
        // The recovery was refused, so it never ran and is not shown as stopped.
        Assert.False(main.Recovery!.IsStopped);

        gate.ApplyAppcast(Appcast("2.4.1.0"));
        Assert.False(main.UpdateRequired);
        Assert.Equal("", main.UpdateRequiredMessage);
        await main.StartRecoveryAsync();
        Assert.True(main.Recovery.IsStopped);
    }
}
