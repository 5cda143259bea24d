/*
 * Builds a PKCS#10 request for a new RSA key whose signature comes from a function the caller
 * supplies, then reloads the result to prove what it carries. Build hands CertificateRequest a
 * TokenSignatureGenerator, which passes the bytes to be signed to that function and declares
 * sha256WithRSAEncryption. SelfCheck parses the request back and throws unless its subject, key,
 * extensions and attributes are exactly as intended.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Builds the PKCS#10 request for a new key: the subject is carried byte for
/// byte, the challenge is the only attribute, and the signature comes from the
/// caller.
/// </summary>
public static class RekeyRequestBuilder
{
    private const string ChallengePasswordOid = "1.2.840.113549.1.9.7";
    private const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";

    public static byte[] Build(byte[] subjectDer, RSAParameters publicKey, string challenge,
        Func<byte[], byte[]> sign)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // challengePassword is encoded as a DER UTF8String, so a non-ASCII challenge is carried
        // without change.
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, challenge);

        using RSA key = RSA.Create(publicKey);
        // The subject is built from the caller's raw DER rather than from a string, so its bytes
        // pass through unchanged, which SelfCheck then verifies.
        var request = new CertificateRequest(new X500DistinguishedName(subjectDer),
            new PublicKey(key), HashAlgorithmName.SHA256);
        request.OtherRequestAttributes.Add(
            new AsnEncodedData(new Oid(ChallengePasswordOid), writer.Encode()));

        // CertificateRequest asks the generator for the algorithm identifier and the public key,
        // and passes it the bytes to be signed.
        byte[] der = request.CreateSigningRequest(new TokenSignatureGenerator(publicKey, sign));
        // No predecessor key is passed, so the check that the new key differs from the old one is
        // skipped here.
        SelfCheck(der, subjectDer, publicKey, null);
        return der;
    }

    internal static void SelfCheck(byte[] der, byte[] subjectDer, RSAParameters publicKey,
        byte[]? predecessorPublicKey)
    {
        // Loading also verifies the request's signature against its own key, so a signer that
        // returns a wrong signature makes this throw. UnsafeLoadCertificateExtensions is what
        // fills CertificateExtensions; without it, the extension check below would always pass.
        CertificateRequest request = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        if (!request.SubjectName.RawData.AsSpan().SequenceEqual(subjectDer))
            throw new InvalidOperationException("The rekey request does not carry the subject byte-for-byte.");

        using RSA key = RSA.Create(publicKey);
        // Only the key bits of the SubjectPublicKeyInfo are compared, so predecessorPublicKey must
        // be given in that same encoded-key-value form, not as a whole SPKI.
        byte[] carried = request.PublicKey.EncodedKeyValue.RawData;
        if (!carried.AsSpan().SequenceEqual(new PublicKey(key).EncodedKeyValue.RawData))
            throw new InvalidOperationException("The rekey request does not carry the new public key.");
        if (predecessorPublicKey != null && carried.AsSpan().SequenceEqual(predecessorPublicKey))
            throw new InvalidOperationException("The rekey request carries the predecessor's key.");
        if (request.CertificateExtensions.Count != 0)
            throw new InvalidOperationException("The rekey request carries extensions.");
        // Exactly one attribute is allowed, and it must be challengePassword; a request with none,
        // or with a second attribute, fails.
        if (request.OtherRequestAttributes.Count != 1
            || request.OtherRequestAttributes[0].Oid?.Value != ChallengePasswordOid)
            throw new InvalidOperationException("The rekey request must carry the challenge as its only attribute.");
    }

    // The caller's signer produces the signature; the algorithm is always
    // sha256WithRSAEncryption.
    private sealed class TokenSignatureGenerator : X509SignatureGenerator
    {
        private readonly RSAParameters _publicKey;
        private readonly Func<byte[], byte[]> _sign;

        public TokenSignatureGenerator(RSAParameters publicKey, Func<byte[], byte[]> sign)
        {
            _publicKey = publicKey;
            _sign = sign;
        }

        /// <summary>
        /// The hash algorithm argument is ignored, so the caller's function must itself produce a
        /// SHA-256 RSA PKCS#1 signature over data, or the reload in SelfCheck fails.
        /// </summary>
        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm) => _sign(data);

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                // sha256WithRSAEncryption, with explicit NULL parameters.
                writer.WriteObjectIdentifier(Sha256WithRsaOid);
                writer.WriteNull();
            }
            return writer.Encode();
        }

        protected override PublicKey BuildPublicKey()
        {
            using RSA key = RSA.Create(_publicKey);
            return new PublicKey(key);
        }
    }
}
