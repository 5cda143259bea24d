/*
 * Two records report a renewal step's outcome, with a replacement pairing the earlier certificate
 * and its successor's bytes.
 */
using DraleRio.Reinnoire.Core.UI;
namespace DraleRio.Reinnoire.Core.Online;
/// <summary>
/// Optional members default to null or false, so callers name only those that apply.
/// </summary>
public sealed record OnlineRenewalResult(StatusKind Kind, string Message, RenewalStatus Status, bool KeepPolling, string? Title = null, RenewableCertificate? RetiredPredecessor = null, ReplacedCertificate? Replaced = null, bool IsStage = false, bool RekeyCancelled = false, bool TokenFull = false);
public sealed record ReplacedCertificate(RenewableCertificate Predecessor, byte[] SuccessorDer);
