/*
 * Bundles the client's name and version with the optional library record, so one object reports
 * both which build and which PKCS#11 module acted.
 */
namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Identity of this application as a client: its name, its version and
/// the PKCS#11 library that answered for the HSM.
/// </summary>
/// <param name="Module">Null when the PKCS#11 library could not be
/// identified.</param>
public sealed record ApplicationInfo(
    string Name,
    string Version,
    Pkcs11ModuleInfo? Module)
{
    public string Name { get; init; } = Name;

    public string Version { get; init; } = Version;

    public Pkcs11ModuleInfo? Module { get; init; } = Module;
}
