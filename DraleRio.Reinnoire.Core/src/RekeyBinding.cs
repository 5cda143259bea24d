/*
 * Produces and checks the message through which a certificate's current key authorises a new key.
 * Message fills a fixed-size buffer in order: the prefix, a zero separator, the enrollment id and
 * the request digest. A token then signs that buffer, EncodeEcdsaSignature turns a raw ECDSA
 * result into DER, and Verify checks the signature against the predecessor certificate.
 */
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// What the current key signs to authorise the replacement key. An ASCII
/// prefix names the purpose, the enrollment id binds the signature to one
/// attempt, and the digest of the request binds it to the new key.
/// </summary>
public static class RekeyBinding
{
    public const string Prefix = "JalleLin-rekey-binding-v1";

    // 26 bytes of prefix, a separator, 16 bytes of id and 32 of digest.
    public const int Length = 75;

    public static byte[] Message(Guid enrollmentId, byte[] csrDer)
    {
        ArgumentNullException.ThrowIfNull(csrDer);
        var message = new byte[Length];
        var span = message.AsSpan();
        // ASCII writes one byte per character from the start of the buffer and returns how many it
        // wrote; the zero separator follows right after.
        int written = System.Text.Encoding.ASCII.GetBytes(Prefix.AsSpan(), span);
        span[written++] = 0;
        // Big-endian keeps the id's byte order fixed, unlike the mixed-endian layout of
        // Guid.ToByteArray.
        enrollmentId.TryWriteBytes(span.Slice(written, 16), bigEndian: true, out _);
        // The digest covers the whole DER request, so a change to the new key or to any other
        // field in it changes the message.
        SHA256.HashData(csrDer, span[(written + 16)..]);
        return message;
    }

    /// <summary>
    /// A token signs ECDSA as a raw r||s sequence; this turns it into a DER
    /// Ecdsa-Sig-Value.
    /// </summary>
    public static byte[] EncodeEcdsaSignature(byte[] rawRs)
    {
        ArgumentNullException.ThrowIfNull(rawRs);
        if (rawRs.Length == 0 || rawRs.Length % 2 != 0)
            throw new ArgumentException("A raw ECDSA signature is two equal halves.", nameof(rawRs));

        // Example: a 64-byte signature gives r from bytes 0 to 31 and s from bytes 32 to 63.
        int half = rawRs.Length / 2;
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // Leading zeros are stripped, and WriteIntegerUnsigned adds a single 0x00 only when
            // the first remaining byte has its high bit set; a half starting 00 80 is written as
            // 00 80, and one starting 00 7F as 7F.
            writer.WriteIntegerUnsigned(Minimal(rawRs.AsSpan(0, half)));
            writer.WriteIntegerUnsigned(Minimal(rawRs.AsSpan(half)));
        }
        return writer.Encode();
    }

    // DER integers carry no leading zero of their own.
    private static ReadOnlySpan<byte> Minimal(ReadOnlySpan<byte> value)
    {
        // At least one byte is kept, so an all-zero half is written as the integer 0.
        while (value.Length > 1 && value[0] == 0)
            value = value[1..];
        return value;
    }

    /// <summary>
    /// Checks the signature against the predecessor certificate's public key;
    /// anything that cannot be checked counts as not verified.
    /// </summary>
    public static bool Verify(X509Certificate2 predecessor, byte[] message, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        if (message == null || signature == null || signature.Length == 0)
            return false;

        try
        {
            using RSA? rsa = predecessor.GetRSAPublicKey();
            // RSA is tried first, with PKCS#1 v1.5 padding; an EC key is tried only when the
            // certificate has no RSA key.
            if (rsa != null)
                return rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            using ECDsa? ecdsa = predecessor.GetECDsaPublicKey();
            // Expects the DER sequence form that EncodeEcdsaSignature produces, not raw r||s.
            if (ecdsa != null)
                return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);

            return false;
        }
        catch (Exception ex) when (ex is CryptographicException or AsnContentException)
        {
            return false;
        }
    }
}
