/*
 * Remembers which old certificates a rekey replaced, as predecessor/successor thumbprint pairs in
 * old-certificates.json beside the program's other memories, so the offer to delete the old one
 * comes back on a later start. Nothing secret is stored; read or write failures are logged.
 */
using System.Text.Json;

namespace DraleRio.Reinnoire.Core;

public sealed class JsonOldCertificateMemory : IOldCertificateMemory
{
    private readonly string _path;
    private readonly List<OldCertificatePair> _pairs = [];

    public JsonOldCertificateMemory(string? path = null)
    {
        _path = path ?? Path.Combine(AppLog.Directory, "old-certificates.json");
        try
        {
            if (File.Exists(_path))
                _pairs.AddRange(JsonSerializer.Deserialize<List<OldCertificatePair>>(File.ReadAllText(_path)) ?? []);
        }
        catch (Exception ex) { AppLog.Error("Reading the old certificate list failed; starting empty", ex); }
    }

    /// <summary>A copy, so callers may forget pairs while walking it.</summary>
    public IReadOnlyList<OldCertificatePair> Pairs => _pairs.ToList();

    public void Remember(string predecessor, string successor)
    {
        _pairs.RemoveAll(p => string.Equals(p.Predecessor, predecessor, StringComparison.OrdinalIgnoreCase));
        _pairs.Add(new OldCertificatePair(predecessor, successor));
        Save();
    }

    public void Forget(string predecessor)
    {
        if (_pairs.RemoveAll(p => string.Equals(p.Predecessor, predecessor, StringComparison.OrdinalIgnoreCase)) > 0)
            Save();
    }

    private void Save()
    {
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_pairs)); }
        catch (Exception ex) { AppLog.Error("Saving the old certificate list failed", ex); }
    }
}
