/*
 * Builds a CMS ContentInfo of type signedData around a DER request, with the request embedded.
 * SignedAttributes encodes the content type, the SHA-256 of the request and a SigningCertificateV2
 * that holds the hash of the signer certificate. The callback signs those DER bytes, and Wrap
 * verifies the result with the certificate's RSA key. Wrap then writes the SignedData with the
 * certificate and one SignerInfo identified by issuer and serial. The callback must produce an RSA
 * PKCS#1 v1.5 signature over SHA-256 of exactly the bytes it receives, because those bytes are
 * embedded after retagging.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Wraps a DER-encoded request in a CMS SignedData envelope with signed attributes, built with
/// <see cref="AsnWriter"/>; the signature itself is produced by the caller's callback.
/// </summary>
internal static class SignedRequest
{
    private const string SignedDataOid = "1.2.840.113549.1.7.2";
    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string ContentTypeOid = "1.2.840.113549.1.9.3";
    private const string MessageDigestOid = "1.2.840.113549.1.9.4";
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";

    /// <summary>
    /// The constructed [0] tag serves as the explicit wrapper of content, the explicit wrapper of
    /// eContent and the implicit tag replacing the certificates SET.
    /// </summary>
    private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0, true);

    public static byte[] Wrap(byte[] innerDer, X509Certificate2 signer, Func<byte[], byte[]> sign)
    {
        var attributes = SignedAttributes(innerDer, signer.RawData);
        // The callback receives the DER SET of attributes with its SET tag, which is the form CMS
        // signs.
        var signature = sign(attributes);

        // The callback's signature is checked against the certificate's key here, where a mistake
        // would otherwise surface as a refused request with no message.
        using (var rsa = signer.GetRSAPublicKey() ?? throw new InvalidOperationException("The signer certificate has no RSA key."))
        {
            if (!rsa.VerifyData(attributes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new InvalidOperationException("The wrapper was not signed by the certificate's key.");
            }
        }

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(SignedDataOid);
            using (writer.PushSequence(Context0))
            {
                using (writer.PushSequence())
                {
                    // SignedData version 1 goes with eContentType id-data and a signer identified
                    // by issuer and serial.
                    writer.WriteInteger(1);
                    using (writer.PushSetOf())
                    {
                        // The digestAlgorithms set holds only SHA-256, written without parameters.
                        WriteAlgorithm(writer, Sha256Oid, nullParameters: false);
                    }

                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(DataOid);
                        // The request bytes are embedded as an OCTET STRING inside an explicit
                        // [0], so the signature is not detached.
                        using (writer.PushSequence(Context0))
                        {
                            writer.WriteOctetString(innerDer);
                        }
                    }

                    using (writer.PushSetOf(Context0))
                    {
                        // The certificates field, tagged implicit [0], carries only the signer
                        // certificate and no chain.
                        writer.WriteEncodedValue(signer.RawData);
                    }

                    using (writer.PushSetOf())
                    {
                        using (writer.PushSequence())
                        {
                            writer.WriteInteger(1);
                            using (writer.PushSequence())
                            {
                                writer.WriteEncodedValue(signer.IssuerName.RawData);
                                // The serial is written from the certificate's own big-endian
                                // serial bytes, so it matches the issued certificate.
                                writer.WriteInteger(signer.SerialNumberBytes.Span);
                            }

                            WriteAlgorithm(writer, Sha256Oid, nullParameters: false);

                            // The signedAttrs that were hashed and signed start at their SET tag;
                            // the signer info embeds that same encoding with its tag replaced by
                            // context-specific 0. Patching the first octet avoids re-encoding.
                            var tagged = (byte[])attributes.Clone();
                            // A DER SET starts with 0x31, and replacing it with 0xA0 gives
                            // constructed context-specific 0 while the length and content octets
                            // stay the same.
                            tagged[0] = 0xA0;
                            writer.WriteEncodedValue(tagged);

                            // The signature algorithm carries explicit NULL parameters, unlike the
                            // parameterless digest algorithm above.
                            WriteAlgorithm(writer, Sha256WithRsaOid, nullParameters: true);
                            writer.WriteOctetString(signature);
                        }
                    }
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>
    /// Under DER, the SET OF sorts its elements, so the order of the three attributes follows their
    /// encodings rather than the call order.
    /// </summary>
    private static byte[] SignedAttributes(byte[] innerDer, byte[] certificateDer)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSetOf())
        {
            WriteAttribute(writer, ContentTypeOid, w => w.WriteObjectIdentifier(DataOid));
            // The message digest covers the raw request bytes, the same bytes placed in eContent.
            WriteAttribute(writer, MessageDigestOid, w => w.WriteOctetString(SHA256.HashData(innerDer)));
            WriteAttribute(writer, SigningCertificateV2Oid, w =>
            {
                using (w.PushSequence())
                {
                    using (w.PushSequence())
                    {
                        // ESSCertIDv2 with the default id-sha256 and no issuerSerial: only the
                        // certificate's hash.
                        using (w.PushSequence())
                        {
                            // The hash covers the whole DER of the certificate as passed in, and
                            // it must be SHA-256 since no algorithm is written.
                            w.WriteOctetString(SHA256.HashData(certificateDer));
                        }
                    }
                }
            });
        }

        return writer.Encode();
    }

    /// <summary>
    /// Each attribute is a SEQUENCE of an OID and a SET that holds the values the callback writes,
    /// which here is one value each.
    /// </summary>
    private static void WriteAttribute(AsnWriter writer, string oid, Action<AsnWriter> value)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf())
            {
                value(writer);
            }
        }
    }

    private static void WriteAlgorithm(AsnWriter writer, string oid, bool nullParameters)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (nullParameters)
            {
                writer.WriteNull();
            }
        }
    }
}
