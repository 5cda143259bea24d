/*
 * Describes a failed renewal call by step, HTTP status, error code, reason and server message.
 */
using System.Net;

namespace DraleRio.Reinnoire.Core.Online;

/// A server refusal or a dead link.
public sealed class RenewalApiException : Exception
{
    public RenewalApiStep Step { get; }
    public HttpStatusCode Status { get; }
    public string? Code { get; }
    public string? ServerMessage { get; }

    public RenewalApiException(RenewalApiStep step, HttpStatusCode status, string? code, string? serverMessage, string? reason)
        : base($"{step} failed: {(int)status} {code ?? "-"}")
        => (Step, Status, Code, ServerMessage, Reason) = (step, status, code, serverMessage, reason);

    /// Compare structured fields, not prose.
    public bool Is(string? code, string? reason) => Code == code && Reason == reason;
    /// <summary>
    /// Is compares this and Code exactly, so null matches only null.
    /// </summary>
    public string? Reason { get; }
}
