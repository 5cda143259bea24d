/*
 * The client's forced-upgrade policy. UpdaterController hands every appcast it reads to
 * ApplyAppcast, which takes the highest sparkle:version named by a sparkle:criticalUpdate element
 * as the minimum version that may still go online. A minimum above the running version makes an
 * update required; a minimum at or below it, or none, allows the online commands again. Changed
 * fires whenever the required version changes, so MainViewModel's banner follows it.
 */
using System.Reflection;
using System.Xml.Linq;

namespace DraleRio.Reinnoire.Core;

public sealed class UpdateGate
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    private readonly Version _running;

    /// <summary>
    /// Written by the hourly policy read off the UI thread and read by the online commands on it.
    /// </summary>
    private volatile Version? _required;

    /// <param name="running">The version compared with the policy; by default the entry
    /// assembly's.</param>
    public UpdateGate(Version? running = null)
    {
        _running = Normalize(running ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
    }

    public event Action? Changed;

    public bool IsUpdateRequired => _required is not null;

    /// <summary>The minimum version the policy asks for, while it is above the running one.</summary>
    public Version? RequiredVersion => _required;

    /// <summary>False while an update is required, so the online command does not start.</summary>
    public bool TryEnter() => _required is null;

    /// <summary>
    /// Reads the policy out of a raw appcast. A feed that does not parse throws and leaves the
    /// previous policy in place; the callers log it.
    /// </summary>
    public void ApplyAppcast(string appcastXml)
    {
        var minimum = XDocument.Parse(appcastXml)
            .Descendants(Sparkle + "criticalUpdate")
            .Select(c => Version.TryParse((string?)c.Attribute(Sparkle + "version"), out var v) ? Normalize(v) : null)
            .Where(v => v is not null)
            .Max();

        var required = minimum is not null && minimum > _running ? minimum : null;
        if (required == _required)
            return;
        _required = required;
        AppLog.Info(required is null
            ? "Update policy: this version may go online"
            : $"Update policy: version {required} or newer is required, running {_running}");
        Changed?.Invoke();
    }

    /// <summary>
    /// Missing parts count as zero, so "2.4" and "2.4.0.0" compare as the same version.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
