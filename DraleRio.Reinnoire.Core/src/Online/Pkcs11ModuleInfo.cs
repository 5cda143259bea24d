/*
 * Identifies the loaded PKCS#11 library file by name and SHA-256 value, with an optional version
 * and signer. Describe turns these into one log line that omits any part that is missing.
 */
namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Identification of the specific PKCS#11 shared library file in use,
/// independent of the token that it answers for.
///
/// <c>FileVersion</c> and <c>Publisher</c> are best-effort and may be
/// null.
/// </summary>
public sealed record Pkcs11ModuleInfo(
    string File,
    string? FileVersion,
    string Sha256,
    string? Publisher)
{
    /// <summary>
    /// File name of the library.
    /// </summary>
    public string File { get; init; } = File;

    /// <summary>
    /// Describe treats null and empty alike. File "p11.so" with version "2.1" and no publisher
    /// gives "p11.so 2.1".
    /// </summary>
    public string? FileVersion { get; init; } = FileVersion;

    /// <summary>
    /// Describe leaves this out, so the log line alone does not pin down the file's content.
    /// </summary>
    public string Sha256 { get; init; } = Sha256;

    /// <summary>
    /// Who signed the library file, or null when that could not be
    /// determined.
    /// </summary>
    public string? Publisher { get; init; } = Publisher;

    /// <summary>
    /// Joins the file name, version and publisher into one line
    /// for the log.
    /// </summary>
    public string Describe() =>
        File
        + (string.IsNullOrEmpty(FileVersion) ? "" : " " + FileVersion)
        + (string.IsNullOrEmpty(Publisher) ? "" : " (" + Publisher + ")");
}
