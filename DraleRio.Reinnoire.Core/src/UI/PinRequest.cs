namespace DraleRio.Reinnoire.Core.UI;

/// <summary>
/// What the smart card credential prompt asks: its purpose, an optional note and the
/// text of the confirming action.
/// </summary>
public sealed record PinRequest(string Purpose, string? Note, string ConfirmText)
{
    /// <summary>The prompt for a certificate request about to be signed.</summary>
    public static PinRequest ForRequest(string name, bool signed, bool online)
        => new(Localizer.L("pin.body.request", name),
               signed ? Localizer.L("pin.note.twice") : null,
               Localizer.L(online ? "pin.confirm.signSend" : "pin.confirm.sign"));

    /// <summary>The prompt for resuming a signing.</summary>
    public static PinRequest ForResume(string name, bool signed)
        => new(Localizer.L("pin.body.resume", name),
               signed ? Localizer.L("pin.note.twice") : null,
               Localizer.L("pin.confirm.resume"));

    /// <summary>The prompt for taking a received certificate onto the card.</summary>
    public static PinRequest ForInstall(string name)
        => new(Localizer.L("pin.body.install", name), null, Localizer.L("pin.confirm.install"));

    /// <summary>The prompt for re-keying a certificate on the card.</summary>
    public static PinRequest ForRekey(string name)
        => new(Localizer.L("pin.body.rekey", name), null, Localizer.L("pin.confirm.rekey"));

    /// <summary>The prompt for removing the card's old certificate.</summary>
    public static PinRequest ForRemoveOld(string name)
        => new(Localizer.L("pin.body.removeOld", name), null, Localizer.L("pin.confirm.removeOld"));

    /// <summary>The prompt for removing several unused card keys at once.</summary>
    public static PinRequest ForUnusedKeys(int count)
        => new(Localizer.L("pin.body.cleanup", count), null, Localizer.L("pin.confirm.removeOld"));
}
