namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Tells a service that could not be reached, or that did not answer in time, apart from one that
/// answered with a refusal, and names the message for it.
/// </summary>
public static class NoAnswer
{
    public static bool Is(Exception ex) => ex is HttpRequestException or TimeoutException
        or TaskCanceledException { InnerException: TimeoutException };

    public static string MessageKey(Exception ex) => ex is HttpRequestException ? "online.network" : "online.timeout";
}

/// <summary>Which identification and payment links the program opens: absolute https only.</summary>
public static class HandoffUrl
{
    public static bool IsAcceptable(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
