using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DraleRio.Reinnoire.Core.Online;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace DraleRio.Reinnoire.Core;



/// <summary>
/// Rekeying against the PKCS#11 token. The key pair is made on the token next to the
/// old one, under a label built from the enrollment (see <see cref="RekeyAuthorization"/>),
/// and never leaves it: the CSR proof and the continuity statement are signed there,
/// with the two private keys. An old key that needs a context-specific login
/// (CKA_ALWAYS_AUTHENTICATE) is declined rather than unlocked.
/// The token is asked where a new pair sits instead of assuming it, and a pair that
/// sits elsewhere than asked for is not signed with.
/// </summary>
public sealed partial class Pkcs11Rekey(RekeyPlacement placement = RekeyPlacement.LikeOldKey) : ITokenRekey
{
    /// <summary>Where the new pair is placed relative to the old one.</summary>
    private readonly RekeyPlacement placement = placement;

    /// <summary>What the new private key is asked to carry.</summary>
    internal sealed record PlacementPolicy(
        bool AlwaysAuthenticate, bool Decrypt, bool Unwrap, byte[]? Role);

    /// <summary>The placement-relevant attributes of a private key, read together.</summary>
    internal sealed record KeyPlacement(
        byte[]? Role, bool? AlwaysAuthenticate, bool? Decrypt, bool? Unwrap);

    /// <summary>
    /// CKA_VENDOR_DEFINED | 0x1219: the role mark on a private key. It is not a
    /// published standard constant: the attribute is set where the policy carries
    /// a role, and read back without pretending nothing failed.
    /// </summary>
    internal const ulong VendorRoleAttribute = 0x8000_1219;

    /// <summary>Signs the continuity statement with the old private key and builds the request around it.</summary>
    public RekeyRequest CreateRequest(byte[] predecessorDer, Guid enrollmentId,
        RekeyAuthorization authorization, RekeyKeySpec spec, RekeyKeyPlan plan, string pin)
    {
        // The predecessor's certificate both picks the slot and identifies the old key, and the
        // slot handed to the callback is not used here. The placement chosen at construction and
        // the PIN are passed on into the static overload.
        return WithUserSession(predecessorDer, pin, (session, _) =>
            CreateRequest(session, predecessorDer, enrollmentId, authorization, spec, plan, placement, pin));
    }

    /// <summary>Imports the issued certificate and reads back the object that was made.</summary>
    public void InstallCertificate(byte[] predecessorDer, byte[] issuedDer, string pin)
    {
        // The key pair is identified by its modulus, which is public, and nothing is
        // parsed out of a certificate's extension list this adapter wrote itself.
        using var issued = X509CertificateLoader.LoadCertificate(issuedDer);
        using var predecessor = X509CertificateLoader.LoadCertificate(predecessorDer);
        // GetPublicKey returns the raw key bytes, so equal bytes mean the issuer certified the old
        // key again rather than the new pair. That case is refused before the token is touched.
        if (issued.GetPublicKey().AsSpan().SequenceEqual(predecessor.GetPublicKey()))
        {
            throw new InvalidOperationException(Localizer.L("error.rekey.keyMismatch"));
        }

        // Throws keyMismatch for a non-RSA issued certificate before any session is opened,
        // because Install finds the pair only by RSA modulus and exponent.
        var issuedKey = ModulusAndExponent(issued);
        // The slot is found through the predecessor, so the issued certificate must go onto the
        // token that still holds the old certificate.
        WithUserSession(predecessorDer, pin, (session, _) =>
        {
            Install(session, issued, issuedDer, issuedKey);
            // The return value only exists to fit the generic helper.
            return true;
        });
        AddToStore(issuedDer);
    }
    /// <summary>
    /// Removes only an RSA pair that carries no certificate, matches the predecessor's
    /// modulus and exponent, and can be destroyed without destroying a key pair that
    /// has a certificate.
    /// </summary>
    public OldCertificateRemoval RemoveOldCertificate(byte[] predecessorDer, byte[] successorDer, string pin)
    {
        // Byte equality, not the certificate thumbprint.
        if (predecessorDer.AsSpan().SequenceEqual(successorDer))
        {
            // Without this check, the successor test in RemoveCertificate would find the very
            // object it then destroys.
            throw new InvalidOperationException(Localizer.L("error.rekey.successorMissing"));
        }

        // The slot is chosen by the successor, which must already be installed. C# evaluates
        // constructor arguments left to right, so the certificate removal runs first, and a throw
        // there (successor missing, wrong class) stops the call before any key is touched.
        // RemoveOldKey itself catches every exception.
        return WithUserSession(successorDer, pin, (session, _) =>
            new OldCertificateRemoval(
                RemoveCertificate(session, predecessorDer, successorDer),
                RemoveOldKey(session, predecessorDer)));
    }

    /// <summary>The matching and guarded scan, unit-testable without a reader.</summary>
    public UnusedKeyScan FindUnusedKeys(byte[] certificateDer)
    {
        // Unlike the other entry points, this opens a read-only session and never logs in. Every
        // PKCS#11 error is logged and rethrown as an InvalidOperationException that names the
        // function and the return value.
        try
        {
            using var library = Pkcs11Module.Load();
            // When no present token carries this certificate, the localized no-token message is
            // thrown.
            var slot = FindSlot(library, certificateDer)
                ?? throw new InvalidOperationException(Localizer.L("recovery.noToken"));
            using var session = slot.OpenSession(SessionType.ReadOnly);
            return ScanUnusedKeys(session);
        }
        catch (Pkcs11Exception exception)
        {
            AppLog.Error($"PKCS#11 {exception.Method} answered {exception.RV}", exception);
            throw new InvalidOperationException(
                $"PKCS#11 {exception.Method} answered {exception.RV}", exception);
        }
    }
    /// <summary>Removes the keys the screen confirmed, by the confirmed identity only.</summary>
    public UnusedKeyRemoval RemoveUnusedKeys(byte[] certificateDer, IReadOnlyList<UnusedKey> confirmed, string pin)
    {
        // The confirmed list is checked against the token again inside RemoveUnused; nothing here
        // relies on the earlier scan.
        return WithUserSession(certificateDer, pin, (session, _) => RemoveUnused(session, confirmed));
    }
    /// <inheritdoc />
    public Pkcs11ModuleInfo DescribeModule()
    {
        return Pkcs11Module.Describe();
    }

    /// <summary>
    /// The key identifier a generated pair is given: SHA-1 of the DER RSAPublicKey,
    /// the subjectPublicKey of RFC 5280's first method.
    /// </summary>
    internal static byte[] KeyIdOf(RSAParameters publicKey)
    {
        // Example: a modulus {0x00, 0xC3, ...} is stripped to {0xC3, ...}, and
        // WriteIntegerUnsigned then writes back the single leading zero DER needs when the high
        // bit is set. The hash therefore depends only on the key, not on how many zero bytes the
        // parameters carried.
        var rsaPublicKey = new AsnWriter(AsnEncodingRules.DER);
        using (rsaPublicKey.PushSequence())
        {
            rsaPublicKey.WriteIntegerUnsigned(
                StripZeros(publicKey.Modulus ?? throw new ArgumentException("No modulus", nameof(publicKey))));
            rsaPublicKey.WriteIntegerUnsigned(
                StripZeros(publicKey.Exponent ?? throw new ArgumentException("No exponent", nameof(publicKey))));
        }

        // SHA-1 gives a 20-byte id, the same length as the random id GenerateOnce assigns before
        // the pair exists.
        return SHA1.HashData(rsaPublicKey.Encode());
    }

    /// <summary>The pair an earlier attempt should have kept: a sound one with no certificate, if any.</summary>
    internal static byte[]? PickReuse(IReadOnlyList<EarlierPair> pairs)
    {
        // The last qualifying pair in plan order wins. When none qualifies, LastOrDefault returns
        // the default struct, whose Id is null, and null tells the caller to generate a new pair.
        // A pair that has a certificate, or whose placement differs from this run's, is never
        // picked.
        return pairs.LastOrDefault(p => p is { Sound: true, Placed: true, HasCertificate: false }).Id;
    }

    /// <summary>What this rekeying's protected objects are asked to be.</summary>
    internal static PlacementPolicy PolicyFor(RekeyPlacement placement, KeyPlacement oldKey)
    {
        // Signature placement asks for a per-use login and for no decryption, no unwrapping and no
        // role, whatever the old key carries. Otherwise the old key's values are copied, and an
        // attribute the token would not read falls back to the permissive value: no per-use login,
        // with decrypt and unwrap allowed. Example: an old key reading role null,
        // alwaysAuthenticate null, decrypt false, unwrap null gives (false, false, true, null).
        return placement == RekeyPlacement.Signature
            ? new PlacementPolicy(true, false, false, null)
            : new PlacementPolicy(
                oldKey.AlwaysAuthenticate ?? false,
                oldKey.Decrypt ?? true,
                oldKey.Unwrap ?? true,
                oldKey.Role);
    }

    /// <summary>Whether a private key carries what this rekeying asked it to be.</summary>
    internal static bool IsPlaced(PlacementPolicy policy, KeyPlacement key)
    {
        // Only two things are compared: the per-use login flag and the role. Decrypt and Unwrap
        // are requested at generation but not checked here, and an unread login flag on the key
        // does not count against it.
        if (key.AlwaysAuthenticate is { } alwaysAuthenticate && alwaysAuthenticate != policy.AlwaysAuthenticate)
        {
            return false;
        }

        // A missing role on either side passes; when both are present the bytes must match
        // exactly. Example: a policy role {0x01} fails against a key role {0x02} and passes
        // against a null role.
        return policy.Role is null || key.Role is null || key.Role.SequenceEqual(policy.Role);
    }

    /// <summary>
    /// An object may be destroyed only when every condition holds: it is a public or private key,
    /// it carries exactly this run's label, and it reports CKA_LOCAL true (unread counts as no). It
    /// must also not be the old private key, and its modulus must not be one that a certificate on
    /// the token carries. Any unread class or label fails.
    /// </summary>
    internal static bool IsOrphanHalf(OrphanObject o, string keyLabel)
    {
        return o.Class is CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY
            && string.Equals(o.Label, keyLabel, StringComparison.Ordinal)
            && o.Local == true
            && !o.IsOldKey
            && !o.MatchesCertificate;
    }

    /// <summary>
    /// DescribeOldKey fills both match flags with fixed values, and the handles it gets were already
    /// matched to the predecessor's key, so here the class decides: only a readable public or
    /// private key class passes.
    /// </summary>
    internal static bool IsOldKeyHalf(OldKeyObject o)
    {
        return o.Class is CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY
            && o.MatchesPredecessor
            && !o.MatchesAnotherCertificate;
    }

    /// <summary>A key object is a half gone only when the object itself is a key.</summary>
    internal static bool IsUnusedKeyHalf(UnusedKeyObject o)
    {
        // A key that a certificate still names is never unused, whatever its class.
        if (o.MatchesCertificate)
        {
            return false;
        }

        // A private key must have been generated on the token (CKA_LOCAL true; an unread value
        // counts as no), while a public key needs no such proof. Any other class, including an
        // unreadable one, is refused.
        return o.Class switch
        {
            CKO.CKO_PRIVATE_KEY => o.Local == true,
            CKO.CKO_PUBLIC_KEY => true,
            _ => false
        };
    }
    /// <summary>Signs the transfer message with the certificate's own key, on the token or in software.</summary>
    internal static byte[] SignBinding(
        X509Certificate2 predecessor, byte[] message, Func<CKM, byte[], byte[]> sign)
    {
        byte[] signature;
        string algorithm;
        // RSA versus EC is decided by the certificate's public key, so the mechanism follows the
        // key the certificate names.
        using (var rsa = predecessor.GetRSAPublicKey())
        {
            if (rsa is not null)
            {
                algorithm = "RSA";
                // CKM_SHA256_RSA_PKCS hashes on the token, so the whole message is passed in.
                signature = sign(CKM.CKM_SHA256_RSA_PKCS, message);
            }
            else
            {
                using var ecdsa = predecessor.GetECDsaPublicKey();
                // A certificate with neither an RSA nor an ECDSA key leaves nothing to sign with.
                if (ecdsa is null)
                {
                    throw new OldKeyMissingException();
                }

                algorithm = "EC";
                // CKM_ECDSA signs a hash it is given: the message is hashed with SHA-256
                // here and the token returns the raw r||s.
                var rs = sign(CKM.CKM_ECDSA, SHA256.HashData(message));
                // RekeyBinding converts the token's raw r||s. Input it rejects with
                // ArgumentException is reported the same way as a signature that fails to verify.
                try { signature = RekeyBinding.EncodeEcdsaSignature(rs); }
                catch (ArgumentException exception)
                {
                    throw new InvalidOperationException(
                        "The old key's signature does not verify against the current certificate.", exception);
                }
            }
        }

        // Every signature from either branch is checked against the certificate before it is
        // returned, so a wrong key object or mechanism is caught here.
        if (!RekeyBinding.Verify(predecessor, message, signature))
        {
            throw new InvalidOperationException(
                "The old key's signature does not verify against the current certificate.");
        }

        AppLog.Info("Binding signed with the old " + algorithm + " key");
        return signature;
    }

    /// <summary>Maps a CKR the token reported for a bad login to the app's pin-failure kind, or null.</summary>
    internal static TokenPinFailure? ToPinFailure(CKR value)
    {
        // Only a wrong or locked PIN maps to a kind. Any other code gives null, which makes the
        // filtered catch in WithUserSession fall through to the generic one.
        return value switch
        {
            CKR.CKR_PIN_INCORRECT => TokenPinFailure.WrongPin,
            CKR.CKR_PIN_LOCKED => TokenPinFailure.Blocked,
            _ => null
        };
    }

    /// <summary>A session for the holder's PIN, with the session closed and the PIN buffer cleared in all cases.</summary>
    private T WithUserSession<T>(byte[] predecessorDer, string pin, Func<ISession, ISlot, T> work)
    {
        // The PIN is handed to Login as bytes so that this copy can be zeroed in the finally
        // block; the string itself stays as the caller passed it.
        var pinBytes = Encoding.UTF8.GetBytes(pin);
        try
        {
            using var library = Pkcs11Module.Load();
            // Slot lookup opens and closes its own read-only session on each slot before this
            // read-write session is opened.
            var slot = FindSlot(library, predecessorDer)
                ?? throw new InvalidOperationException(Localizer.L("recovery.noToken"));
            using var session = slot.OpenSession(SessionType.ReadWrite);
            // Logout is passed in so that a token still logged in from an earlier run can be reset
            // once.
            LoginWithPin(() => session.Login(CKU.CKU_USER, pinBytes), session.Logout);
            // Logout runs even when the work throws. LogoutQuietly never throws, so it cannot hide
            // the work's exception.
            try
            {
                return work(session, slot);
            }
            finally
            {
                LogoutQuietly(session);
            }
        }
        catch (Pkcs11Exception exception) when (ToPinFailure(exception.RV) is { } failure)
        {
            // This filter is tried first: a wrong or locked PIN, reported by Login or by the work,
            // becomes a TokenPinException carrying the kind, and it is logged as info rather than
            // as an error.
            AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV}");
            throw new TokenPinException(failure, exception);
        }
        catch (Pkcs11Exception exception)
        {
            // Every other PKCS#11 failure is wrapped in an InvalidOperationException naming the
            // function and the return value. Exceptions that are not from PKCS#11 pass through
            // unchanged.
            AppLog.Error($"PKCS#11 {exception.Method} answered {exception.RV}", exception);
            throw new InvalidOperationException(
                $"PKCS#11 {exception.Method} answered {exception.RV}", exception);
        }
        finally
        {
            // Runs after the session and the library are disposed, both on success and on every
            // exception.
            Array.Clear(pinBytes);
        }
    }

    /// <summary>Logs in, logging out once first when the token still has the application logged in from an earlier run.</summary>
    internal static void LoginWithPin(Action login, Action logout)
    {
        // Only CKR_USER_ALREADY_LOGGED_IN gets a retry, and only one. A failure of the logout or
        // of the second login propagates to the caller.
        try
        {
            login();
        }
        catch (Pkcs11Exception exception) when (exception.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            AppLog.Info("The token was already logged in for this application; logging out and in with the PIN");
            // Logging out ends the stale login, so the second attempt is made with this PIN.
            logout();
            login();
        }
    }

    /// <summary>
    /// Returns the first slot with a present token on which Pkcs11Module.Carries finds the
    /// certificate, or null. Each probe session is disposed before the next slot is tried.
    /// </summary>
    private static ISlot? FindSlot(IPkcs11Library library, byte[] predecessorDer)
    {
        foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent))
        {
            using var session = slot.OpenSession(SessionType.ReadOnly);
            if (Pkcs11Module.Carries(session, predecessorDer))
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>
    /// Logs and swallows any exception from Logout, so a failing logout never replaces the result
    /// or the exception of the work it follows.
    /// </summary>
    private static void LogoutQuietly(ISession session)
    {
        try
        {
            session.Logout();
        }
        catch (Exception exception)
        {
            AppLog.Error("Logging out of the token failed", exception);
        }
    }

    /// <summary>Generates the pair and builds the request's key parts. The orphan guard is passed by the caller.</summary>
    private static RekeyRequest CreateRequest(
        ISession session, byte[] predecessorDer, Guid enrollmentId,
        RekeyAuthorization authorization, RekeyKeySpec spec, RekeyKeyPlan plan, RekeyPlacement placement, string pin)
    {
        // The old key is found before anything is created. A key that requires a per-use login
        // stops the run before any orphan is destroyed or any pair is generated.
        using var predecessor = X509CertificateLoader.LoadCertificate(predecessorDer);
        var oldKey = FindOldKey(session, predecessor, predecessorDer) ?? throw new OldKeyMissingException();
        if (AlwaysAuthenticate(session, oldKey))
        {
            AppLog.Info("The old key requires a context-specific login; stopping");
            throw new OldKeyContextLoginException();
        }

        // The old key is the ground the new one is placed against: its guards and
        // its taste, which are facts of one token, not preferences.
        var sitting = ReadPlacement(session, oldKey);
        // The wanted placement is derived once from the old key and is then used three ways: to
        // judge earlier pairs for reuse, to ask for attributes at generation, and to check where a
        // generated pair landed.
        var wants = PolicyFor(placement, sitting);
        AppLog.Info($"Rekey placement {placement}: old key {Describe(sitting)}; new key asks " +
            $"alwaysAuthenticate={wants.AlwaysAuthenticate} decrypt={wants.Decrypt} unwrap={wants.Unwrap} " +
            $"role={FormatRole(wants.Role) ?? "-"}");

        var keyLabel = authorization.KeyLabel;
        // Certificate ids and moduli are gathered once, before any destroy or generation. They
        // drive the has-certificate test for reuse and the guards in DestroyOrphans, and ids the
        // token withholds are dropped by OfType.
        var certificateIds = CertificateValues(session)
            .Select(c => TryReadBytes(session, c.Object, CKA.CKA_ID))
            .OfType<byte[]>()
            .ToList();

        var certificateModuli = CertificateModuli(session);
        // Null when unreadable. DestroyOrphans then cannot skip the old key by its id and relies
        // on the handle comparison in DescribeOrphan.
        var oldKeyId = TryReadBytes(session, oldKey, CKA.CKA_ID);
        IObjectHandle? publicHandle = null;
        IObjectHandle? privateHandle = null;
        byte[]? reuseId = null;
        // Reuse is considered only when the plan asks for it; otherwise every earlier id becomes
        // an orphan candidate.
        if (plan.ReuseEarlier)
        {
            var earlierPairs = new List<EarlierPair>();
            var candidates = new Dictionary<string, (IObjectHandle Public, IObjectHandle Private)>(StringComparer.Ordinal);
            foreach (var id in plan.Earlier)
            {
                // An earlier id with only one half, or with halves under another label, cannot be
                // reused, but it stays in the orphan list.
                if (FindPair(session, id, keyLabel) is not { } p)
                {
                    continue;
                }

                // An unreadable modulus becomes an empty array, which matches no certificate
                // modulus.
                var pairModulus = StripZeros(
                    ReadBytes(session, p.Public, CKA.CKA_MODULUS) ?? Array.Empty<byte>());
                // A certificate is linked to the pair either by CKA_ID or by modulus, and either
                // link makes PickReuse pass the pair over.
                var hasCertificate = certificateIds.Any(c => c.SequenceEqual(id))
                    || certificateModuli.Any(m => m.SequenceEqual(pairModulus));
                var placed = IsPlaced(wants, ReadPlacement(session, p.Private));
                // The log line covers only pairs that placement alone keeps from reuse.
                if (!placed && !hasCertificate)
                {
                    AppLog.Info("Rekey pair " + Convert.ToHexString(id).ToLowerInvariant()
                        + " sits elsewhere than this run wants; not reused");
                }
                // Soundness comes from ReadProvenance on the private half, the same reading that
                // later decides whether a new key may sign.
                earlierPairs.Add(new EarlierPair(id, ReadProvenance(session, p.Private).Sound, hasCertificate, placed));
                // TryAdd keeps the first handles seen for an id listed twice. The key is uppercase
                // hex, matching the lookup below.
                candidates.TryAdd(Convert.ToHexString(id), p);
            }

            reuseId = PickReuse(earlierPairs);
            if (reuseId is not null)
            {
                // The lookup cannot miss: PickReuse returns an Id taken from earlierPairs, and
                // every entry in earlierPairs had its handles added under the same hex.
                var pair = candidates[Convert.ToHexString(reuseId)];
                publicHandle = pair.Public;
                privateHandle = pair.Private;
            }
        }

        // Every earlier id except the reused one goes to DestroyOrphans, and all of them do when
        // nothing is reused. Ids kept by a guard or by a failed destroy come back as unresolved
        // and are carried in the request.
        var orphans = plan.Earlier.Where(id => reuseId is null || !id.SequenceEqual(reuseId)).ToList();
        var unresolved = DestroyOrphans(
            session, orphans, keyLabel, oldKey, oldKeyId, certificateIds, certificateModuli);

        var reusedPair = publicHandle is not null;
        // A pair is generated only when there is none to reuse. A reused pair skips the landing
        // check because PickReuse already required Placed.
        if (publicHandle is null || privateHandle is null)
        {
            // Sizes are tried in the order RekeyKeySpec.SizesToTry gives for this authorization
            // and spec. plan.Remember is passed down so that the id can be recorded during
            // generation.
            var generated = GenerateFirstSupported(session, keyLabel, RekeyKeySpec.SizesToTry(authorization, spec),
                wants, plan.Remember);
            publicHandle = generated.Public;
            privateHandle = generated.Private;
            // Asked of the token: a pair that does not carry what this rekeying
            // wants must not be signed with, and is none of this application's.
            var landed = ReadPlacement(session, privateHandle);
            // A pair that landed elsewhere goes through the same guarded DestroyOrphans path as
            // earlier pairs, so a guard that holds leaves it on the token. The run ends with
            // RekeyPlacementException either way.
            if (!IsPlaced(wants, landed))
            {
                AppLog.Error("The new key did not land where it was asked to",
                    new InvalidOperationException($"asked {placement}, got {Describe(landed)}"));
                // Without a readable, non-empty id there is nothing to search for, so the pair
                // stays on the token and only the exception follows.
                if (TryReadBytes(session, privateHandle, CKA.CKA_ID) is { Length: > 0 } id)
                {
                    DestroyOrphans(
                        session, new[] { id }, keyLabel, oldKey, oldKeyId, certificateIds, certificateModuli);
                }

                throw new RekeyPlacementException();
            }
        }

        // Modulus and exponent are read from the public half and stripped; if either is missing,
        // the run stops before anything is signed.
        var modulus = StripZeros(
            ReadBytes(session, publicHandle, CKA.CKA_MODULUS)
                ?? throw new InvalidOperationException("The token did not return the new key's modulus."));
        var publicExponent = StripZeros(
            ReadBytes(session, publicHandle, CKA.CKA_PUBLIC_EXPONENT)
                ?? throw new InvalidOperationException("The token did not return the new key's exponent."));
        var newKey = new RSAParameters { Modulus = modulus, Exponent = publicExponent };
        // The id is the SHA-1 of the public key. SetKeyId returns the id the token actually keeps,
        // which stays the generated one if the token refuses the write, and that returned id is
        // the one remembered and sent.
        var keyId = KeyIdOf(newKey);
        keyId = SetKeyId(session, publicHandle, privateHandle, keyId);
        plan.Remember(keyId);

        // The full description is read from the objects themselves, on both a
        // generated pair and a reused one. A reading that the token withholds
        // is left out, never guessed.
        var readBack = ReadBack(session, publicHandle, privateHandle, modulus.Length * 8);
        // The CkaId and LocatedBy set here replace whatever the read-back carried; the id is
        // lowercase hex for the request and the logs.
        readBack = WithUsage(session, privateHandle, readBack) with
        {
            CkaId = Convert.ToHexString(keyId).ToLowerInvariant(),
            LocatedBy = reusedPair ? KeyReadBack.Reused : KeyReadBack.Generated
        };

        // Soundness is judged from the provenance flags that were read back. An unsound key stops
        // the run before either signature is made, and the exception carries the full reading.
        if (!readBack.Sound)
        {
            AppLog.Info("The new key is not sound: " +
                $"local={readBack.Local} neverExtractable={readBack.NeverExtractable} " +
                $"alwaysSensitive={readBack.AlwaysSensitive} sensitive={readBack.Sensitive} " +
                $"extractable={readBack.Extractable} token={readBack.Token}; nothing is signed");
            throw new UnsoundKeyException(readBack);
        }

        // The request is signed with the new key, on the token.
        var mechanism = session.Factories.MechanismFactory;
        // The request is built around the new public key and the authorization's subject and
        // challenge. Its signature is made on the token with the new private key through the
        // callback, with the context-specific login that a key asking for a per-use login needs.
        var request = RekeyRequestBuilder.Build(
            authorization.SubjectDer, newKey, authorization.Challenge,
            data => wants.AlwaysAuthenticate
                ? session.Sign(mechanism.Create(CKM.CKM_SHA256_RSA_PKCS), privateHandle, pin, data)
                : session.Sign(mechanism.Create(CKM.CKM_SHA256_RSA_PKCS), privateHandle, data));
        AppLog.Info(
            $"Rekey key {(reusedPair ? "reused" : "generated")}: label \"{keyLabel}\"" +
            $", {readBack.ModulusBits} bits" +
            $", local={readBack.Local} neverExtractable={readBack.NeverExtractable}" +
            $" alwaysSensitive={readBack.AlwaysSensitive} sensitive={readBack.Sensitive}" +
            $" extractable={readBack.Extractable} token={readBack.Token} type={readBack.KeyType}" +
            $" id {readBack.CkaId}" +
            $" sign={readBack.Sign} decrypt={readBack.Decrypt} unwrap={readBack.Unwrap}" +
            $" alwaysAuthenticate={readBack.AlwaysAuthenticate} role={readBack.Role ?? "-"}");

        // The continuity statement is also signed by the token, with the old key.
        var message = RekeyBinding.Message(enrollmentId, request);
        // The continuity statement is built from the finished request, so it can only be signed
        // after the request exists. It is signed with the old key handle found at the start.
        var continuityProof = SignBinding(
            predecessor, message, (ckm, data) => session.Sign(session.Factories.MechanismFactory.Create(ckm), oldKey, data));
        // unresolved lists earlier ids that were left on the token; they are reported to the
        // caller rather than failing the rekey.
        return new RekeyRequest(
            request, readBack, keyLabel, keyId, reusedPair, continuityProof, unresolved);
    }

    /// <summary>A private key object carrying this enrollment's old public key.</summary>
    private static IObjectHandle? FindOldKey(ISession session, X509Certificate2 predecessor, byte[] predecessorDer)
    {
        // RSA and EC are told apart by the predecessor's public key. For any other key type the
        // method returns null, and the caller then throws OldKeyMissingException.
        var attributes = session.Factories.ObjectAttributeFactory;
        byte[]? CertificateObjectId()
        {
            // Only a certificate object whose value equals the predecessor's DER byte for byte
            // counts. When none does, the default tuple's Object is null.
            var value = CertificateValues(session).FirstOrDefault(
                c => c.Der.SequenceEqual(predecessorDer)).Object;
            return value is null ? null : TryReadBytes(session, value, CKA.CKA_ID);
        }

        using var rsa = predecessor.GetRSAPublicKey();
        if (rsa is not null)
        {
            // RSA: the private object's own CKA_MODULUS is its handle; where a token
            // stores none on the private half, the certificate object's CKA_ID links
            // it to the private half.
            if (FindKeyByModulus(session, ModulusAndExponent(predecessor)) is { } match)
            {
                return match;
            }

            // The fallback is an RSA private key with the certificate object's CKA_ID, and the
            // first such object is returned as it is.
            if (CertificateObjectId() is not { Length: > 0 } value)
            {
                return null;
            }

            return session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                attributes.Create(CKA.CKA_ID, value)
            }).FirstOrDefault();
        }

        // EC: there is no modulus to compare. The certificate object's CKA_ID locates
        // the private object, which is checked against the public object's point where
        // the token keeps one.
        using var ecdsa = predecessor.GetECDsaPublicKey();
        if (ecdsa is not null)
        {
            // Builds the uncompressed point 0x04 || X || Y, the form the token's CKA_EC_POINT is
            // compared in.
            var q = ecdsa.ExportParameters(false).Q;
            byte[] point = [0x04, .. q.X!, .. q.Y!];

            if (CertificateObjectId() is not { Length: > 0 } value)
            {
                return null;
            }

            foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC),
                attributes.Create(CKA.CKA_ID, value)
            }))
            {
                var publicHalf = session.FindAllObjects(new List<IObjectAttribute>
                {
                    attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                    attributes.Create(CKA.CKA_ID, value)
                }).FirstOrDefault();
                // The public half with the same id supplies the point. A private key whose public
                // half is missing, or withholds the point, is accepted on the id alone.
                var tokenPoint = publicHalf is null ? null : TryReadBytes(session, publicHalf, CKA.CKA_EC_POINT);
                // When a point can be read, the private key is accepted only if the unwrapped
                // point equals the certificate's; otherwise the next private object with this id
                // is tried.
                if (tokenPoint is not { Length: > 0 } || UnwrapPoint(tokenPoint).SequenceEqual(point))
                {
                    return handle;
                }
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// CKA_EC_POINT is normally a DER OCTET STRING wrapped around the point; a value that does not
    /// parse as one is compared raw.
    /// </summary>
    private static byte[] UnwrapPoint(byte[] value)
    {
        try { return new AsnReader(value, AsnEncodingRules.DER).ReadOctetString(); }
        catch (AsnContentException) { return value; }
    }

    /// <summary>Reads the CKA_ALWAYS_AUTHENTICATE flag of a key object.</summary>
    private static bool AlwaysAuthenticate(ISession session, IObjectHandle key)
    {
        // A readable true value declines the old key. An unreadable value, or a token answering
        // that the attribute is invalid or sensitive, counts as false, and other PKCS#11 errors
        // propagate to WithUserSession.
        try
        {
            var attribute = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ALWAYS_AUTHENTICATE })[0];
            return !attribute.CannotBeRead && attribute.GetValueAsBool();
        }
        catch (Pkcs11Exception exception) when (
            exception.RV is CKR.CKR_ATTRIBUTE_TYPE_INVALID or CKR.CKR_ATTRIBUTE_SENSITIVE)
        {
            // The token does not expose the flag: not declared, so not refused.
            return false;
        }
    }

    /// <summary>Reads the taste of a private key: the role it declares and the protections it carries.</summary>
    private static KeyPlacement ReadPlacement(ISession session, IObjectHandle privateKey)
    {
        // Each flag is read in its own call so that one refused attribute does not blank the
        // others. Any PKCS#11 error gives null, which PolicyFor and IsPlaced treat as unknown.
        bool? Flag(CKA attribute)
        {
            try
            {
                var value = session.GetAttributeValue(
                    privateKey, new List<CKA> { attribute })[0];
                return value.CannotBeRead ? null : value.GetValueAsBool();
            }
            catch (Pkcs11Exception exception)
            {
                // Unread here, not unset.
                AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV} for {attribute}");
                return null;
            }
        }

        byte[]? role = null;
        try
        {
            var value = session.GetAttributeValue(
                privateKey, new List<ulong> { VendorRoleAttribute })[0];
            // An unreadable or empty role value is kept as null, meaning no role.
            role = value.CannotBeRead ? null : value.GetValueAsByteArray() is { Length: > 0 } bytes ? bytes : null;
        }
        catch (Pkcs11Exception exception)
        {
            // On a token that keeps no role mark, there is no role to ask about.
            AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV} for the vendor role attribute");
        }

        return new KeyPlacement(role, Flag(CKA.CKA_ALWAYS_AUTHENTICATE), Flag(CKA.CKA_DECRYPT), Flag(CKA.CKA_UNWRAP));
    }

    /// <summary>One line for the diagnostic log of a placement decision.</summary>
    private static string Describe(KeyPlacement key)
    {
        // Null values are printed as a dash.
        return $"role={FormatRole(key.Role) ?? "-"} alwaysAuthenticate={key.AlwaysAuthenticate?.ToString() ?? "-"} " +
            $"decrypt={key.Decrypt?.ToString() ?? "-"} unwrap={key.Unwrap?.ToString() ?? "-"}";
    }

    /// <summary>Generates at the first size the token takes, moving on to the next size only when the failure allows it.</summary>
    private static (IObjectHandle Public, IObjectHandle Private) GenerateFirstSupported(
        ISession session, string label, IReadOnlyList<RekeyKeySpec> sizes, PlacementPolicy policy,
        Action<byte[]> remember)
    {
        // sizes must hold at least one entry, since an empty list makes sizes[0] throw. On the
        // last size the filter is false, so that exception propagates unchanged.
        for (var index = 0; ; index++)
        {
            try
            {
                return Generate(session, label, sizes[index], policy, remember);
            }
            catch (Pkcs11Exception exception) when (index + 1 < sizes.Count && MayTryLargerSize(exception.RV))
            {
                // The failure is logged as an error but swallowed, and the loop then tries index +
                // 1.
                AppLog.Error($"PKCS#11 {exception.Method} answered {exception.RV} for RSA " +
                    $"{sizes[index].Bits}; trying RSA {sizes[index + 1].Bits}", exception);
            }
        }
    }

    /// <summary>Whether a failure may be retried at the next size: anything but a failure of the token, the session or the login.</summary>
    internal static bool MayTryLargerSize(CKR rv)
    {
        // The listed codes concern memory, the device, the session, the login or the library's
        // state, where a different size cannot help. Any other code, mechanism and template errors
        // included, allows the next size.
        return rv switch
        {
            CKR.CKR_HOST_MEMORY => false,
            CKR.CKR_DEVICE_MEMORY => false,
            CKR.CKR_DEVICE_REMOVED => false,
            CKR.CKR_FUNCTION_CANCELED => false,
            CKR.CKR_PIN_EXPIRED => false,
            CKR.CKR_SESSION_CLOSED => false,
            CKR.CKR_SESSION_HANDLE_INVALID => false,
            CKR.CKR_TOKEN_NOT_PRESENT => false,
            CKR.CKR_USER_NOT_LOGGED_IN => false,
            CKR.CKR_CRYPTOKI_NOT_INITIALIZED => false,
            _ => true
        };
    }
    /// <summary>
    /// One key pair generation with the attributes rekeying asks for: a private object
    /// that signs, decrypts and unwraps as the placement policy asks, and a key that
    /// will not leave the token. The token may still change any of these; what it
    /// actually did is read back afterwards, not taken from these requests.
    /// </summary>
    private static (IObjectHandle Public, IObjectHandle Private) GenerateOnce(
        ISession session, string label, RekeyKeySpec spec, PlacementPolicy policy,
        Action<byte[]> remember)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        // A random 20-byte id tags both halves so that the pair can be found before its real id is
        // known. SetKeyId later replaces it with the SHA-1 key id where the token allows.
        var id = RandomNumberGenerator.GetBytes(20);
        // Remembered before the pair is made, so that a run cut short leaves an id
        // the next run can find.
        remember(id);

        // The public half is a non-private token object that may only verify; encryption and
        // wrapping are switched off. The exponent bytes 01 00 01 are 65537.
        var publicAttributes = new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
            attributes.Create(CKA.CKA_TOKEN, true),
            attributes.Create(CKA.CKA_PRIVATE, false),
            attributes.Create(CKA.CKA_LABEL, label),
            attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_VERIFY, true),
            attributes.Create(CKA.CKA_ENCRYPT, false),
            attributes.Create(CKA.CKA_WRAP, false),
            attributes.Create(CKA.CKA_MODULUS_BITS, (ulong)spec.Bits),
            attributes.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 })
        };

        // The private half is a private token object, sensitive and non-extractable, that may
        // sign. Decrypt, unwrap and the per-use login follow the placement policy, and signing
        // with recovery is off.
        var privateAttributes = new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
            attributes.Create(CKA.CKA_TOKEN, true),
            attributes.Create(CKA.CKA_PRIVATE, true),
            attributes.Create(CKA.CKA_LABEL, label),
            attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_SIGN, true),
            // What the pair comes back with is read from the token and is never assumed.
            attributes.Create(CKA.CKA_DECRYPT, policy.Decrypt),
            attributes.Create(CKA.CKA_UNWRAP, policy.Unwrap),
            attributes.Create(CKA.CKA_SIGN_RECOVER, false),
            attributes.Create(CKA.CKA_SENSITIVE, true),
            attributes.Create(CKA.CKA_EXTRACTABLE, false),
            // The token's own word is the one read back.
            attributes.Create(CKA.CKA_ALWAYS_AUTHENTICATE, policy.AlwaysAuthenticate)
        };
        // The vendor role attribute is added only when the policy carries a role, so a token
        // without one is never sent it.
        if (policy.Role is not null)
        {
            // Read back like everything else.
            privateAttributes.Add(attributes.Create(VendorRoleAttribute, policy.Role));
        }

        try
        {
            // Both halves share the label and the id, which FindPair and DestroyOrphans use later
            // to find them.
            session.GenerateKeyPair(
                session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                publicAttributes, privateAttributes, out var publicKey, out var privateKey);
            return (publicKey, privateKey);
        }
        catch (Pkcs11Exception exception) when (exception.RV == CKR.CKR_DEVICE_MEMORY)
        {
            // A full device is reported as TokenFullException rather than as a generic PKCS#11
            // failure; other errors propagate unchanged.
            AppLog.Error($"PKCS#11 {exception.Method} answered {exception.RV}", exception);
            throw new TokenFullException(exception);
        }
    }

    /// <summary>Writes the computed key id onto both halves of the pair and returns the id the private half carries afterwards.</summary>
    private static byte[] SetKeyId(ISession session, IObjectHandle publicKey, IObjectHandle privateKey, byte[] keyId)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        var fixedWarned = false;
        foreach (var handle in new[] { publicKey, privateKey })
        {
            // A half that already carries the id is not written to.
            var current = ReadBytes(session, handle, CKA.CKA_ID);
            if (current is not null && current.SequenceEqual(keyId))
            {
                continue;
            }

            try
            {
                session.SetAttributeValue(handle, new List<IObjectAttribute>
                {
                    attributes.Create(CKA.CKA_ID, keyId)
                });
            }
            catch (Pkcs11Exception exception)
            {
                // A token that fixes its own CKA_ID is not an error: the read-back is
                // what the request and the record carry.
                if (!fixedWarned)
                {
                    // fixedWarned limits the log to one entry even when both halves refuse the
                    // write.
                    AppLog.Error($"PKCS#11 {exception.Method} answered {exception.RV}: " +
                        "the key keeps the CKA_ID it was generated with", exception);
                }

                fixedWarned = true;
            }
        }

        // The private half's id is the one used from here on.
        return ReadBytes(session, privateKey, CKA.CKA_ID) ?? keyId;
    }

    /// <summary>Reads the private half's provenance and the public half's modulus size.</summary>
    private static KeyReadBack ReadBack(ISession session, IObjectHandle publicKey, IObjectHandle privateKey, int fallbackBits)
    {
        // The provenance flags come from ReadProvenance; only the size is added here.
        var readBack = ReadProvenance(session, privateKey);
        var bits = fallbackBits;
        try
        {
            var value = session.GetAttributeValue(
                publicKey, new List<CKA> { CKA.CKA_MODULUS_BITS })[0].GetValueAsUlong();
            // Zero, or a value above int.MaxValue, keeps the fallback computed from the modulus
            // length.
            if (value > 0 && value <= int.MaxValue)
            {
                bits = (int)value;
            }
        }
        catch (Pkcs11Exception exception)
        {
            AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV} for CKA_MODULUS_BITS; using the modulus length");
        }

        return readBack with { ModulusBits = bits };
    }

    /// <summary>
    /// The token's own account of a key object's provenance and protection flags.
    /// An attribute the token withholds counts against the key: unset, or extractable.
    /// </summary>
    private static KeyReadBack ReadProvenance(ISession session, IObjectHandle privateKey)
    {
        // All seven attributes are read in one call, and the indexes below follow this list: 0
        // local, 1 never-extractable, 2 always-sensitive, 3 sensitive, 4 extractable, 5 token, 6
        // key type.
        var values = session.GetAttributeValue(
            privateKey,
            new List<CKA> { CKA.CKA_LOCAL, CKA.CKA_NEVER_EXTRACTABLE, CKA.CKA_ALWAYS_SENSITIVE,
                CKA.CKA_SENSITIVE, CKA.CKA_EXTRACTABLE, CKA.CKA_TOKEN, CKA.CKA_KEY_TYPE });
        var unread = values.Where(v => v.CannotBeRead)
            .Select(v => ((CKA)v.Type).ToString()).ToList();
        // whenUnreadable decides how a withheld answer counts. Every flag except extractable
        // defaults to false and extractable defaults to true, so withholding an answer never makes
        // a key look sounder.
        bool Flag(int index, bool whenUnreadable)
        {
            return values[index].CannotBeRead ? whenUnreadable : values[index].GetValueAsBool();
        }

        if (unread.Count > 0)
        {
            AppLog.Info("The token did not answer " + string.Join(", ", unread) + " on the new private key");
        }

        string keyType;
        if (values[6].CannotBeRead)
        {
            keyType = "UNKNOWN";
        }
        else
        {
            // The key type prints as RSA for CKK_RSA, and otherwise as the enum name without its
            // CKK_ prefix; for example, CKK_EC gives EC.
            var type = (CKK)values[6].GetValueAsUlong();
            keyType = type == CKK.CKK_RSA ? "RSA" : type.ToString().Replace("CKK_", "");
        }

        // Size, usage flags, role, id and location are left at 0 or null here; ReadBack, WithUsage
        // and CreateRequest fill them in later.
        return new KeyReadBack(
            Flag(0, false), Flag(1, false), Flag(2, false), Flag(3, false), Flag(4, true), Flag(5, false),
            keyType, 0, null, null, null, null, null, null, null);
    }

    /// <summary>Reads the flags this generation asked the token for, which the token may have changed.</summary>
    private static KeyReadBack WithUsage(
        ISession session, IObjectHandle privateKey, KeyReadBack readBack)
    {
        // The order is sign, decrypt, unwrap, always-authenticate. A PKCS#11 error on the grouped
        // read leaves all four null rather than guessing.
        bool?[] usage = new bool?[4];
        try
        {
            var values = session.GetAttributeValue(
                privateKey,
                new List<CKA> { CKA.CKA_SIGN, CKA.CKA_DECRYPT, CKA.CKA_UNWRAP, CKA.CKA_ALWAYS_AUTHENTICATE });
            for (var index = 0; index < usage.Length; index++)
            {
                usage[index] = values[index].CannotBeRead ? null : values[index].GetValueAsBool();
            }
        }
        catch (Pkcs11Exception exception)
        {
            AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV} for the new key's usage flags; leaving them out");
        }

        string? role = null;
        try
        {
            var value = session.GetAttributeValue(
                privateKey, new List<ulong> { VendorRoleAttribute })[0];
            // The role is stored in its log form from FormatRole. It is null when unreadable,
            // empty or longer than eight bytes.
            role = value.CannotBeRead ? null : FormatRole(value.GetValueAsByteArray());
        }
        catch (Pkcs11Exception exception)
        {
            AppLog.Info($"PKCS#11 {exception.Method} answered {exception.RV} for the vendor role attribute; leaving it out");
        }

        return readBack with
        {
            Sign = usage[0], Decrypt = usage[1], Unwrap = usage[2],
            AlwaysAuthenticate = usage[3], Role = role
        };
    }

    /// <summary>How a token's role value appears in the logs: a 64-bit word, hex, gap-free.</summary>
    internal static string? FormatRole(byte[]? value)
    {
        // Only values of one to eight bytes are formatted; anything else, null and empty included,
        // gives null.
        if (value is not { Length: > 0 and <= 8 })
        {
            return null;
        }

        ulong number = 0;
        // Bytes are taken from the last to the first, so the first byte ends up least significant.
        // Example: {0x01, 0x02} gives 0x0201.
        for (var index = value.Length - 1; index >= 0; index--)
        {
            number = (number << 8) | value[index];
        }

        // X8 pads to at least eight hex digits with no separators: 0x0201 prints as 0x00000201,
        // and an eight-byte value prints all sixteen digits.
        return $"0x{number:X8}";
    }

    /// <summary>The private object whose modulus matches, found without an exhaustive label scan.</summary>
    private static IObjectHandle? FindPrivateKey(ISession session, byte[] id, byte[]? publicModulus)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        // Among the private keys with this CKA_ID, the first whose stripped modulus equals the
        // given one is returned. A private half that withholds its modulus, or a null
        // publicModulus, makes the first object the answer outright.
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            attributes.Create(CKA.CKA_ID, id)
        }))
        {
            var modulus = TryReadBytes(session, handle, CKA.CKA_MODULUS);
            if (modulus is null || publicModulus is null
                || StripZeros(modulus).AsSpan().SequenceEqual(StripZeros(publicModulus)))
            {
                return handle;
            }
        }

        return null;
    }

    /// <summary>The modulus of every certificate object on the token.</summary>
    private static List<byte[]> CertificateModuli(ISession session)
    {
        var moduli = new List<byte[]>();
        // Only RSA certificates contribute, and their moduli are stripped of leading zeros to
        // match the other comparisons.
        foreach (var der in CertificateValues(session).Select(c => c.Der))
        {
            try
            {
                using var certificate = X509CertificateLoader.LoadCertificate(der);
                using var key = certificate.GetRSAPublicKey();
                if (key is not null)
                {
                    moduli.Add(StripZeros(key.ExportParameters(false).Modulus!));
                }
            }
            catch (CryptographicException exception)
            {
                // A certificate object the library cannot parse is left out; the
                // others still count.
                AppLog.Error("A certificate object on the token could not be parsed", exception);
            }
        }

        // A certificate that cannot be parsed is left out of this list with no flag to the caller.
        // CertificateKeys, used for unused keys, reports such a certificate as incomplete instead.
        return moduli;
    }

    /// <summary>Adds the issued certificate as a certificate object and reads it back. The key pair's CKA_ID is the link.</summary>
    private static void Install(
        ISession session, X509Certificate2 issued, byte[] issuedDer, (byte[] Modulus, byte[] Exponent) issuedKey)
    {
        // FindKeyByModulus is tried first: when no RSA private key on the token carries the issued
        // key, keyMismatch is thrown and no certificate object is created.
        var attributes = session.Factories.ObjectAttributeFactory;
        // The issued certificate must be linked to the token's key pair before the
        // certificate object is created.
        var privateKey = FindKeyByModulus(session, issuedKey)
            ?? throw new InvalidOperationException(Localizer.L("error.rekey.keyMismatch"));
        // Exact DER equality finds an earlier install of the same certificate.
        var existing = CertificateValues(session).FirstOrDefault(c => c.Der.SequenceEqual(issuedDer)).Object;
        IObjectHandle certificateObject;
        if (existing is not null)
        {
            // A reinstall of the same file: the object already agrees with what would
            // be created, so it is reused rather than duplicated.
            AppLog.Info("The issued certificate is already on the token; reusing the object");
            certificateObject = existing;
        }
        else
        {
            // CKA_ISSUER and CKA_SERIAL_NUMBER come from the file, nothing typed.
            var serial = new AsnWriter(AsnEncodingRules.DER);
            // CKA_SERIAL_NUMBER holds the DER INTEGER, not the bare serial. WriteIntegerUnsigned
            // adds a zero byte when the top bit is set, so serial 0x80 becomes 02 02 00 80.
            serial.WriteIntegerUnsigned(issued.SerialNumberBytes.Span);

            // The certificate object takes the key pair's label and CKA_ID.
            var subjectKeyAttributes = session.GetAttributeValue(
                privateKey, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_ID });

            // The label and the id are copied from the private half (index 0 label, index 1 id),
            // so the certificate object shares its CKA_ID with the key pair. An unreadable label
            // or id becomes an empty array.
            certificateObject = session.CreateObject(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                attributes.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                attributes.Create(CKA.CKA_TOKEN, true),
                attributes.Create(CKA.CKA_PRIVATE, false),
                attributes.Create(CKA.CKA_LABEL, subjectKeyAttributes[0].GetValueAsByteArray() ?? Array.Empty<byte>()),
                attributes.Create(CKA.CKA_ID, subjectKeyAttributes[1].GetValueAsByteArray() ?? Array.Empty<byte>()),
                attributes.Create(CKA.CKA_SUBJECT, issued.SubjectName.RawData),
                attributes.Create(CKA.CKA_ISSUER, issued.IssuerName.RawData),
                attributes.Create(CKA.CKA_SERIAL_NUMBER, serial.Encode()),
                attributes.Create(CKA.CKA_VALUE, issuedDer)
            });
        }

        // The value is read back in both branches and must equal the issued DER; a missing or
        // different value throws installNotVerified.
        var roundTrip = ReadBytes(session, certificateObject, CKA.CKA_VALUE);
        if (roundTrip is null || !roundTrip.AsSpan().SequenceEqual(issuedDer))
        {
            throw new InvalidOperationException(Localizer.L("error.rekey.installNotVerified"));
        }

        AppLog.Info("The issued certificate is on the token and read back");
    }

    /// <summary>Destroys the earlier pairs under this run's label that every guard lets go; the ids kept are returned.</summary>
    private static List<byte[]> DestroyOrphans(
        ISession session,
        IReadOnlyList<byte[]> ids,
        string keyLabel,
        IObjectHandle oldKey,
        byte[]? oldKeyId,
        List<byte[]> certificateIds,
        List<byte[]> certificateModuli)
    {
        // An id that is the old key's or a certificate's is kept but not returned, and so is an id
        // with no objects left. Only ids whose objects fail a guard or fail to be destroyed are
        // returned.
        var unresolved = new List<byte[]>();
        var attributes = session.Factories.ObjectAttributeFactory;
        // Duplicates are removed by their hex form, so an id listed twice is examined once.
        foreach (var id in ids.DistinctBy(Convert.ToHexString))
        {
            var hex = Convert.ToHexString(id).ToLowerInvariant();
            if ((oldKeyId is not null && oldKeyId.SequenceEqual(id))
                || certificateIds.Any(c => c.SequenceEqual(id)))
            {
                AppLog.Info($"Rekey pair {hex} is the old key's or carries a certificate: not an orphan, kept");
                continue;
            }

            // The search is by id alone, across every class and label, so any non-key object
            // sharing the id makes the guard below keep the whole id.
            var handles = session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_ID, id)
            });
            if (handles.Count == 0)
            {
                continue;
            }

            // Every object must pass before any is destroyed; one failing guard keeps the whole
            // id.
            if (!handles.All(o => IsOrphanHalf(DescribeOrphan(session, o, oldKey, certificateModuli), keyLabel)))
            {
                // The pair is reported, left alone, and returned.
                AppLog.Info($"Rekey pair {hex} fails a guard: kept");
                unresolved.Add(id);
                continue;
            }

            try
            {
                // A failure partway through can leave some halves destroyed and others not; the id
                // is then reported as unresolved.
                foreach (var handle in handles)
                {
                    DestroyKeyObject(session, handle);
                }

                AppLog.Info($"Rekey orphan {hex} destroyed ({handles.Count} objects)");
            }
            catch (Exception exception) when (exception is Pkcs11Exception or InvalidOperationException)
            {
                // Left in place, logged, and surfaced: a failed destroy is a warning,
                // not a crash mid-rekey.
                AppLog.Error($"Destroying the rekey orphan {hex} failed", exception);
                unresolved.Add(id);
            }
        }

        return unresolved;
    }

    /// <summary>An orphan's class, label, side and token residence: the guards' evidence.</summary>
    private static OrphanObject DescribeOrphan(
        ISession session, IObjectHandle handle, IObjectHandle oldKey, List<byte[]> certificateModuli)
    {
        // Class, label and local are read together. Each unreadable value becomes null, which
        // IsOrphanHalf treats as failing.
        var values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_LABEL, CKA.CKA_LOCAL });
        var modulus = TryReadBytes(session, handle, CKA.CKA_MODULUS);
        CKO? objectClass = values[0].CannotBeRead ? null : (CKO)values[0].GetValueAsUlong();
        var label = values[1].CannotBeRead ? null : values[1].GetValueAsString();
        bool? local = values[2].CannotBeRead ? null : values[2].GetValueAsBool();
        // The old key is recognised by the handle's object id, which still works when its CKA_ID
        // could not be read.
        var isOldKey = handle.ObjectId == oldKey.ObjectId;
        // Only an object with a readable modulus can match a certificate.
        var matchesCertificate = modulus is not null
            && certificateModuli.Any(m => m.SequenceEqual(StripZeros(modulus)));
        return new OrphanObject(objectClass, label, local, isOldKey, matchesCertificate);
    }

    /// <summary>Destroys one key object, and checks the class before the call.</summary>
    private static void DestroyKeyObject(ISession session, IObjectHandle handle)
    {
        // The class is read again just before the destroy, so only key objects are destroyed here.
        // Anything else throws, and DestroyOrphans catches that and reports the id.
        var value = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
        var objectClass = (CKO)value;
        if (objectClass is not (CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY))
        {
            throw new InvalidOperationException(
                $"An orphan object has class {objectClass}; not destroyed.");
        }

        session.DestroyObject(handle);
    }

    /// <summary>The public and private halves of the pair under this id and label, if both are on the token.</summary>
    private static (IObjectHandle Public, IObjectHandle Private)? FindPair(
        ISession session, byte[] id, string keyLabel)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        // Both halves must carry both the id and the label; if either half is missing, no pair is
        // returned.
        var publicHandle = session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_LABEL, keyLabel)
        }).FirstOrDefault();
        var privateHandle = session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            attributes.Create(CKA.CKA_ID, id),
            attributes.Create(CKA.CKA_LABEL, keyLabel)
        }).FirstOrDefault();
        return publicHandle is not null && privateHandle is not null ? (publicHandle, privateHandle) : null;
    }

    /// <summary>Removes the old certificate object, found by its DER value, once the successor is on the token.</summary>
    private static bool RemoveCertificate(ISession session, byte[] predecessorDer, byte[] successorDer)
    {
        // The certificate values are read once and serve both the successor check and the search
        // for the predecessor.
        var candidates = CertificateValues(session);
        if (!candidates.Any(c => c.Der.SequenceEqual(successorDer)))
        {
            // The successor must be on the token before the old certificate goes.
            throw new InvalidOperationException(Localizer.L("error.rekey.successorMissing"));
        }

        // The predecessor is found by exact DER, and only the first of several identical objects
        // is removed.
        var target = candidates.FirstOrDefault(c => c.Der.SequenceEqual(predecessorDer)).Object;
        if (target is null)
        {
            AppLog.Info("The old certificate object is no longer on the token");
            // false means nothing was removed, which is also the result of a second call after an
            // earlier call succeeded.
            return false;
        }

        // The class is read again before the destroy, even though the search was by certificate
        // class.
        var objectClass = (CKO)session.GetAttributeValue(target, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
        if (objectClass != CKO.CKO_CERTIFICATE)
        {
            throw new InvalidOperationException(
                $"The old certificate object has class {objectClass}; not removed.");
        }

        session.DestroyObject(target);
        AppLog.Info("The old certificate object was removed from the token, as the holder asked");
        return true;
    }

    /// <summary>Removes the old enrollment's private key object, only when no certificate on the token names that key.</summary>
    private static OldKeyOutcome RemoveOldKey(ISession session, byte[] predecessorDer)
    {
        // Every exception raised inside ends in Kept, so a failure here never undoes or hides the
        // certificate removal that ran before it.
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(predecessorDer);
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is null)
            {
                // A non-RSA key is kept; the certificate object still went.
                AppLog.Info("The old certificate's key is not RSA; it is kept");
                return OldKeyOutcome.Kept;
            }

            var key = ModulusAndExponent(certificate);
            // A key that another certificate on the token still names is kept.
            var matches = false;
            // The predecessor's own value is skipped, so a leftover copy of the old certificate
            // does not count as another user. A certificate that fails to parse throws into the
            // outer catch, and the key is kept.
            foreach (var (_, der) in CertificateValues(session))
            {
                if (der.SequenceEqual(predecessorDer))
                {
                    continue;
                }

                using var other = X509CertificateLoader.LoadCertificate(der);
                using var otherRsa = other.GetRSAPublicKey();
                if (otherRsa is not null && SameKey(ModulusAndExponent(other), key))
                {
                    matches = true;
                }
            }

            if (matches)
            {
                AppLog.Info("Another certificate on the token is for the old key; it is kept");
                return OldKeyOutcome.StillUsed;
            }

            // The private key is found by modulus and exponent, either on the object itself or
            // through a public half with the same CKA_ID.
            if (FindKeyByModulus(session, key) is not { } handle)
            {
                AppLog.Info("No private key on the token is the old certificate's");
                return OldKeyOutcome.NotFound;
            }

            if (!IsOldKeyHalf(DescribeOldKey(session, handle)))
            {
                AppLog.Info("The object found as the old private key is not a key; nothing is removed");
                return OldKeyOutcome.Kept;
            }

            // The private half goes first. Public halves are then removed one at a time, and a
            // failure on one of them neither stops the others nor changes the Removed outcome.
            DestroyKeyHalf(session, handle);
            AppLog.Info("The old private key was removed from the token, as the holder asked");
            // The public halves of the same key go as well; a failure there is logged.
            foreach (var publicHandle in PublicKeysFor(session, key))
            {
                try
                {
                    if (IsOldKeyHalf(DescribeOldKey(session, publicHandle)))
                    {
                        DestroyKeyHalf(session, publicHandle);
                    }
                }
                catch (Exception exception) when (exception is Pkcs11Exception or InvalidOperationException)
                {
                    AppLog.Error("Removing the old public key failed; the private key is gone", exception);
                }
            }

            return OldKeyOutcome.Removed;
        }
        catch (Exception exception)
        {
            // Left on the token, never a failure that undoes a certificate already removed.
            AppLog.Error("Removing the old key from the token failed; it is kept", exception);
            return OldKeyOutcome.Kept;
        }
    }

    /// <summary>An object's class: the guards' evidence.</summary>
    private static OldKeyObject DescribeOldKey(ISession session, IObjectHandle handle)
    {
        // Only the class is read. Both match flags are fixed, because callers reach this only with
        // handles already matched to the predecessor's key by modulus and exponent.
        var value = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS })[0];
        return new OldKeyObject(
            value.CannotBeRead ? null : (CKO)value.GetValueAsUlong(),
            MatchesPredecessor: true,
            MatchesAnotherCertificate: false);
    }

    /// <summary>Whether two modulus-and-exponent pairs are the same key.</summary>
    private static bool SameKey((byte[] Modulus, byte[] Exponent) a, (byte[] Modulus, byte[] Exponent) b)
    {
        // Both sides must already be stripped of leading zeros; a stripped and an unstripped form
        // of the same number compare unequal.
        return a.Modulus.SequenceEqual(b.Modulus) && a.Exponent.SequenceEqual(b.Exponent);
    }

    /// <summary>Every public key object on the token for this modulus and exponent: the half of the pair left behind.</summary>
    private static List<IObjectHandle> PublicKeysFor(ISession session, (byte[] Modulus, byte[] Exponent) key)
    {
        // Every RSA public key object is scanned and its stripped modulus and exponent compared;
        // objects withholding either are skipped.
        var attributes = session.Factories.ObjectAttributeFactory;
        var found = new List<IObjectHandle>();
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA)
        }))
        {
            var modulus = TryReadBytes(session, handle, CKA.CKA_MODULUS);
            var exponent = TryReadBytes(session, handle, CKA.CKA_PUBLIC_EXPONENT);
            if (modulus is not null && exponent is not null
                && SameKey((StripZeros(modulus), StripZeros(exponent)), key))
            {
                found.Add(handle);
            }
        }

        return found;
    }

    /// <summary>Destroys one key object, and checks the class before the call.</summary>
    private static void DestroyKeyHalf(ISession session, IObjectHandle handle)
    {
        // The class is read again before the destroy. A non-key class throws
        // InvalidOperationException, which both RemoveOldKey and RemoveUnused catch.
        var value = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
        var objectClass = (CKO)value;
        if (objectClass is not (CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY))
        {
            throw new InvalidOperationException(
                $"A key object to delete has class {objectClass}; not destroyed.");
        }

        session.DestroyObject(handle);
    }

    /// <summary>The public-key halves of every certificate on the token. Complete is false when any certificate cannot be parsed, so nothing is called unused.</summary>
    private static List<(byte[] Modulus, byte[] Exponent)> CertificateKeys(ISession session, out bool complete)
    {
        // complete starts true and turns false at the first certificate the library cannot parse.
        // Non-RSA certificates are skipped without affecting it.
        complete = true;
        var keys = new List<(byte[] Modulus, byte[] Exponent)>();
        foreach (var der in CertificateValues(session).Select(c => c.Der))
        {
            try
            {
                using var certificate = X509CertificateLoader.LoadCertificate(der);
                using var rsa = certificate.GetRSAPublicKey();
                if (rsa is not null)
                {
                    keys.Add(ModulusAndExponent(certificate));
                }
            }
            catch (CryptographicException exception)
            {
                // A certificate object the library cannot parse could name any key,
                // so the list is marked incomplete.
                AppLog.Error("A certificate object on the token could not be parsed; no key is called unused", exception);
                complete = false;
            }
        }

        return keys;
    }

    /// <summary>Every RSA public key object on the token whose key no certificate on the token carries.</summary>
    private static UnusedKeyScan ScanUnusedKeys(ISession session)
    {
        // An incomplete certificate list ends the scan with nothing listed, since any key could
        // belong to the certificate that failed to parse.
        var used = CertificateKeys(session, out var complete);
        if (!complete)
        {
            return new UnusedKeyScan(Array.Empty<UnusedKey>(), Complete: false);
        }

        var attributes = session.Factories.ObjectAttributeFactory;
        var unused = new List<UnusedKey>();
        // Only public key objects are scanned; RemoveUnused finds the private half later.
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
            attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA)
        }))
        {
            var modulus = TryReadBytes(session, handle, CKA.CKA_MODULUS);
            var exponent = TryReadBytes(session, handle, CKA.CKA_PUBLIC_EXPONENT);
            if (modulus is null || exponent is null)
            {
                continue;
            }

            var key = (StripZeros(modulus), StripZeros(exponent));
            // A key that a certificate carries, or that another public object already listed, is
            // skipped, so each key appears at most once.
            if (used.Any(k => SameKey(k, key)) || unused.Any(u => SameKey((u.Modulus, u.Exponent), key)))
            {
                continue;
            }

            var labelBytes = TryReadBytes(session, handle, CKA.CKA_LABEL);
            // The label is decoded as UTF-8 and is null when the token withholds it.
            var label = labelBytes is null ? null : Encoding.UTF8.GetString(labelBytes);
            unused.Add(new UnusedKey(key.Item1, key.Item2, label));
        }

        AppLog.Info($"Unused keys on the token: {unused.Count} [{string.Join(", ",
            unused.Select(k => $"{k.Label ?? "-"}/{k.Bits}"))}]");
        return new UnusedKeyScan(unused, Complete: true);
    }

    /// <summary>Removes the confirmed keys' objects: both halves, destroyed only with the pair's identity still re-read on the token.</summary>
    private static UnusedKeyRemoval RemoveUnused(ISession session, IReadOnlyList<UnusedKey> confirmed)
    {
        // Re-read at the time of confirmation: a pair the token has changed is
        // not destroyed on the strength of the old scan.
        var used = CertificateKeys(session, out var complete);
        if (!complete)
        {
            // A certificate object the library cannot parse could name any of these
            // keys: nothing is destroyed, and the result counts every pair as kept.
            return new UnusedKeyRemoval(0, confirmed.Count);
        }

        // Each confirmed pair ends in exactly one of removed or skipped, so the two counts add up
        // to confirmed.Count.
        var removed = 0;
        var skipped = 0;
        foreach (var pair in confirmed)
        {
            var key = (pair.Modulus, pair.Exponent);
            var label = $"{pair.Label ?? "-"}/{pair.Bits}";
            try
            {
                // stillUsed is checked against the fresh certificate list, so a key that received
                // a certificate since the scan is kept.
                var stillUsed = used.Any(k => SameKey(k, key));
                // Without a private half matching by modulus and exponent, nothing is destroyed,
                // not even a public half.
                var handle = FindKeyByModulus(session, key);
                if (handle is null
                    || !IsUnusedKeyHalf(DescribeUnused(session, handle, matchesCertificate: stillUsed)))
                {
                    AppLog.Info($"Unused key {label}: {(handle is null ? "no private key found" : "a guard holds")}; kept");
                    skipped++;
                    continue;
                }

                // The private half goes first. Public halves follow under the same guard, and a
                // failure on one of them is logged without turning the pair into a skip.
                DestroyKeyHalf(session, handle);
                // An earlier token may have left the public half next to the
                // private key, eligible under the same guard: removed as well.
                foreach (var publicHandle in PublicKeysFor(session, key))
                {
                    try
                    {
                        if (IsUnusedKeyHalf(DescribeUnused(session, publicHandle, matchesCertificate: stillUsed)))
                        {
                            DestroyKeyHalf(session, publicHandle);
                        }
                    }
                    catch (Exception exception) when (exception is Pkcs11Exception or InvalidOperationException)
                    {
                        AppLog.Error($"Removing the public half of unused key {label} failed; the private key is gone", exception);
                    }
                }

                AppLog.Info($"Unused key {label} removed from the token, as the holder confirmed");
                removed++;
            }
            catch (Exception exception) when (exception is Pkcs11Exception or InvalidOperationException)
            {
                AppLog.Error($"Removing unused key {label} failed; it is kept", exception);
                skipped++;
            }
        }

        return new UnusedKeyRemoval(removed, skipped);
    }

    /// <summary>An object's class, residence and unused-key guards: the evidence of this scan's criteria.</summary>
    private static UnusedKeyObject DescribeUnused(ISession session, IObjectHandle handle, bool matchesCertificate)
    {
        // Class and CKA_LOCAL are read together. Unreadable values become null, which
        // IsUnusedKeyHalf treats as refusing a private key and any unknown class.
        var values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_LOCAL });
        return new UnusedKeyObject(
            values[0].CannotBeRead ? null : (CKO)values[0].GetValueAsUlong(),
            values[1].CannotBeRead ? null : values[1].GetValueAsBool(),
            matchesCertificate);
    }

    /// <summary>
    /// Returns the first RSA private key object whose stripped modulus and exponent equal the given
    /// pair, which must already be stripped. The values come from the private object or, when it
    /// withholds either, from the first public object with the same CKA_ID.
    /// </summary>
    private static IObjectHandle? FindKeyByModulus(ISession session, (byte[] Modulus, byte[] Exponent) key)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            attributes.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA)
        }))
        {
            var modulus = TryReadBytes(session, handle, CKA.CKA_MODULUS);
            var exponent = TryReadBytes(session, handle, CKA.CKA_PUBLIC_EXPONENT);
            if (modulus is null || exponent is null)
            {
                // Some tokens keep the modulus only on the public half, found by
                // the same CKA_ID.
                var id = TryReadBytes(session, handle, CKA.CKA_ID);
                if (id is null || id.Length == 0)
                {
                    continue;
                }

                var publicHalf = session.FindAllObjects(new List<IObjectAttribute>
                {
                    attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                    attributes.Create(CKA.CKA_ID, id)
                }).FirstOrDefault();
                if (publicHalf is null)
                {
                    continue;
                }

                // ReadBytes lets any PKCS#11 error propagate here, whereas TryReadBytes above maps
                // an invalid or sensitive attribute to null.
                modulus = ReadBytes(session, publicHalf, CKA.CKA_MODULUS);
                exponent = ReadBytes(session, publicHalf, CKA.CKA_PUBLIC_EXPONENT);
            }

            if (modulus is not null && exponent is not null
                && StripZeros(modulus).SequenceEqual(key.Modulus)
                && StripZeros(exponent).SequenceEqual(key.Exponent))
            {
                return handle;
            }
        }

        return null;
    }

    /// <summary>
    /// Lists every certificate object with its CKA_VALUE. Objects whose value is unreadable or
    /// withheld are left out, so callers comparing DER never see them.
    /// </summary>
    private static List<(IObjectHandle Object, byte[] Der)> CertificateValues(ISession session)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        var values = new List<(IObjectHandle, byte[])>();
        foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>
        {
            attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
        }))
        {
            var der = TryReadBytes(session, handle, CKA.CKA_VALUE);
            if (der is not null)
            {
                values.Add((handle, der));
            }
        }

        return values;
    }

    /// <summary>
    /// Returns null for a value the token reports as unreadable, but lets every PKCS#11 exception
    /// through.
    /// </summary>
    private static byte[]? ReadBytes(ISession session, IObjectHandle handle, CKA attribute)
    {
        var value = session.GetAttributeValue(handle, new List<CKA> { attribute })[0];
        return value.CannotBeRead ? null : value.GetValueAsByteArray();
    }

    /// <summary>
    /// Like ReadBytes, except that an invalid or sensitive attribute also gives null; every other
    /// PKCS#11 error still propagates.
    /// </summary>
    private static byte[]? TryReadBytes(ISession session, IObjectHandle handle, CKA attribute)
    {
        try { return ReadBytes(session, handle, attribute); }
        // CKR_*_SENSITIVE is exactly what a truthful token answers for a private
        // half: "cannot be read" is a value of its own, not a failure to hide.
        catch (Pkcs11Exception exception) when (
            exception.RV is CKR.CKR_ATTRIBUTE_TYPE_INVALID or CKR.CKR_ATTRIBUTE_SENSITIVE)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws keyMismatch for a non-RSA certificate. The parts it returns are stripped, as
    /// FindKeyByModulus and SameKey expect.
    /// </summary>
    private static (byte[] Modulus, byte[] Exponent) ModulusAndExponent(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPublicKey()
            ?? throw new InvalidOperationException(Localizer.L("error.rekey.keyMismatch"));
        var parameters = rsa.ExportParameters(false);
        return (StripZeros(parameters.Modulus!), StripZeros(parameters.Exponent!));
    }

    /// <summary>ASN.1 INTEGER is signed; leaves one zero when the value bits are all clear.</summary>
    private static byte[] StripZeros(byte[] value)
    {
        // Drops leading zero bytes but always keeps the last byte. Examples: {0x00, 0x80, 0x01}
        // gives {0x80, 0x01}, {0x00, 0x00} gives {0x00}, and an empty array comes back as it is.
        // When nothing is stripped, the same array is returned rather than a copy.
        var index = 0;
        while (index < value.Length - 1 && value[index] == 0)
        {
            index++;
        }

        return index == 0 ? value : value[index..];
    }

    /// <summary>A key pair already on the token, and whether a certificate came with it.</summary>
    internal readonly record struct EarlierPair(byte[] Id, bool Sound, bool HasCertificate, bool Placed = true);

    /// <summary>What the token says about one key object: its class and whether it carried the predecessor's key.</summary>
    internal readonly record struct OldKeyObject(CKO? Class, bool MatchesPredecessor, bool MatchesAnotherCertificate);

    /// <summary>What the token says about an orphan candidate's object: class, label and residence.</summary>
    internal readonly record struct OrphanObject(
        CKO? Class, string? Label, bool? Local, bool IsOldKey, bool MatchesCertificate);

    /// <summary>What the token says about a key object during the unused-key scan.</summary>
    internal readonly record struct UnusedKeyObject(CKO? Class, bool? Local, bool MatchesCertificate);
}
