/*
 * Plain records for the results of unused-key scans and removals and of removing an old
 * certificate.
 */
namespace DraleRio.Reinnoire.Core;

/// <summary>
/// One unused key: its RSA modulus and exponent, and its label.
/// </summary>
public sealed record UnusedKey(byte[] Modulus, byte[] Exponent, string Label)
{
    /// <summary>
    /// Taken from the modulus length in bytes: a 256-byte modulus gives 2048 bits.
    /// </summary>
    public int Bits => Modulus.Length * 8;
}

/// <summary>
/// A listing of unused keys.
/// </summary>
/// <param name="Complete">
/// True when the listing is complete; false means more unused keys may exist
/// than were listed.
/// </param>
public sealed record UnusedKeyScan(IReadOnlyList<UnusedKey> Keys, bool Complete);

/// <summary>
/// How many unused keys were removed and how many were kept.
/// </summary>
public sealed record UnusedKeyRemoval(int Removed, int Kept);

/// <summary>
/// Result of removing an old certificate: whether the certificate was
/// removed, and what became of its key.
/// </summary>
public sealed record OldCertificateRemoval(bool CertificateRemoved, OldKeyOutcome Key);
