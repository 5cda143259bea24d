/*
 * Stands in for NetSparkleUpdater's appcast handling: AppCastHelper fetches the feed (over HTTP,
 * or from a file path or file URI), and XMLAppCastGenerator reads and writes the Sparkle RSS form
 * (items with an enclosure carrying url, sparkle:version and sparkle:shortVersionString, and a
 * sparkle:releaseNotesLink).
 */
using System.Xml.Linq;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.AppCastHandlers;

public sealed class AppCastHelper
{
    private static readonly HttpClient Http = new();
    private readonly SparkleUpdater _owner;

    internal AppCastHelper(SparkleUpdater owner) => _owner = owner;

    public async Task<string> DownloadAppCast()
    {
        var url = _owner.AppCastUrl;
        _owner.LogWriter?.PrintMessage("Downloading the appcast from {0}", url);
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return await Http.GetStringAsync(uri);
        return await File.ReadAllTextAsync(uri is { IsFile: true } ? uri.LocalPath : url);
    }
}

public sealed class XMLAppCastGenerator(ILogger? logger = null) : IAppCastGenerator
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>
    /// Each item keeps only its title, sparkle:version, sparkle:shortVersionString, enclosure url
    /// and sparkle:releaseNotesLink. NetSparkleUpdater's own generator also reads the publication
    /// date, description, operating system, length, type and signature, which are dropped here.
    /// </summary>
    public AppCast DeserializeAppCast(string appCastString)
    {
        var channel = XDocument.Parse(appCastString).Root?.Element("channel");
        var appCast = new AppCast { Title = channel?.Element("title")?.Value ?? "" };
        foreach (var item in channel?.Elements("item") ?? [])
        {
            var enclosure = item.Element("enclosure");
            appCast.Items.Add(new AppCastItem
            {
                Title = item.Element("title")?.Value ?? "",
                Version = (string?)enclosure?.Attribute(Sparkle + "version") ?? item.Element(Sparkle + "version")?.Value,
                ShortVersion = (string?)enclosure?.Attribute(Sparkle + "shortVersionString") ?? item.Element(Sparkle + "shortVersionString")?.Value,
                DownloadLink = (string?)enclosure?.Attribute("url") ?? "",
                ReleaseNotesLink = item.Element(Sparkle + "releaseNotesLink")?.Value.Trim() ?? "",
            });
        }
        logger?.PrintMessage("The appcast lists {0} item(s)", appCast.Items.Count);
        return appCast;
    }

    public Task<AppCast?> DeserializeAppCastAsync(string appCastString) => Task.FromResult<AppCast?>(DeserializeAppCast(appCastString));

    public AppCast DeserializeAppCastFromFile(string filePath) => DeserializeAppCast(File.ReadAllText(filePath));

    public async Task<AppCast?> DeserializeAppCastFromFileAsync(string filePath) => DeserializeAppCast(await File.ReadAllTextAsync(filePath));

    /// <summary>
    /// Only the channel title and those same five fields are written per item. NetSparkleUpdater's
    /// generator also writes the publication date, description, length, type and signature when an
    /// item has them.
    /// </summary>
    public string SerializeAppCast(AppCast appCast)
    {
        var channel = new XElement("channel", new XElement("title", appCast.Title));
        foreach (var item in appCast.Items)
            channel.Add(new XElement("item",
                new XElement("title", item.Title),
                item.ReleaseNotesLink.Length > 0 ? new XElement(Sparkle + "releaseNotesLink", item.ReleaseNotesLink) : null,
                new XElement("enclosure",
                    new XAttribute("url", item.DownloadLink),
                    item.Version is null ? null : new XAttribute(Sparkle + "version", item.Version),
                    item.ShortVersion is null ? null : new XAttribute(Sparkle + "shortVersionString", item.ShortVersion))));
        return new XDocument(new XElement("rss", new XAttribute("version", "2.0"),
            new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle.NamespaceName), channel)).ToString();
    }

    public Task<string> SerializeAppCastAsync(AppCast appCast) => Task.FromResult(SerializeAppCast(appCast));

    public void SerializeAppCastToFile(AppCast appCast, string outputPath) => File.WriteAllText(outputPath, SerializeAppCast(appCast));

    public Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath) => File.WriteAllTextAsync(outputPath, SerializeAppCast(appCast));
}
