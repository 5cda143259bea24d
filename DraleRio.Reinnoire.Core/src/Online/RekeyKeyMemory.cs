/*
 * Remembers on-card key ids per certificate thumbprint and key label. The in-memory class keeps
 * them as hex strings in nested dictionaries and reports each mutation through a callback. The
 * JSON class wraps one such instance, loads it from a file when constructed and rewrites the whole
 * file on every reported change.
 */
using System.Text.Json;

namespace DraleRio.Reinnoire.Core.Online;

/// <summary>Which on-card key ids one of our cards is known to have, per
/// thumbprint and per key.</summary>
public interface IRekeyKeyMemory
{
    IReadOnlyList<byte[]> KeysFor(string thumbprint, string keyLabel);
    void Remember(string thumbprint, string keyLabel, byte[] keyId);

    /// <summary>Replaces every remembered key id of one key at once.</summary>
    void Replace(string thumbprint, string keyLabel, IEnumerable<byte[]> keyIds);

    void ForgetAll(string thumbprint);
}

/// <summary>Process-local memory.</summary>
public sealed class InMemoryRekeyKeyMemory : IRekeyKeyMemory
{
    /// <summary>
    /// Thumbprints match case-insensitively but key labels case-sensitively; ids are kept as
    /// uppercase hex text so they can be compared and serialized as strings.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, List<string>>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<byte[]> KeysFor(string thumbprint, string keyLabel)
    {
        // An unknown thumbprint or label gives an empty list, never null; each call decodes new
        // arrays, so callers cannot change the stored ids.
        if (!_keys.TryGetValue(thumbprint, out var byLabel) || !byLabel.TryGetValue(keyLabel, out var ids))
            return new List<byte[]>();
        return ids.Select(Convert.FromHexString).ToList();
    }

    public void Remember(string thumbprint, string keyLabel, byte[] keyId)
    {
        var ids = IdsOf(thumbprint, keyLabel);
        var hex = Convert.ToHexString(keyId);
        // The case-insensitive check makes lowercase hex loaded from a file still count as a
        // duplicate.
        if (!ids.Contains(hex, StringComparer.OrdinalIgnoreCase)) ids.Add(hex);
        Changed();
    }

    public void Replace(string thumbprint, string keyLabel, IEnumerable<byte[]> keyIds)
    {
        var ids = IdsOf(thumbprint, keyLabel);
        ids.Clear();
        ids.AddRange(keyIds.Select(Convert.ToHexString).Distinct(StringComparer.OrdinalIgnoreCase));
        // IdsOf has just created both levels, so these lookups cannot miss; for example,
        // Replace(t, "sig", []) on a thumbprint that holds only "sig" removes t entirely.
        if (ids.Count == 0) _keys[thumbprint].Remove(keyLabel);
        if (_keys[thumbprint].Count == 0) _keys.Remove(thumbprint);
        Changed();
    }

    public void ForgetAll(string thumbprint)
    {
        if (_keys.Remove(thumbprint)) Changed();
    }

    private List<string> IdsOf(string thumbprint, string keyLabel)
    {
        if (!_keys.TryGetValue(thumbprint, out var byLabel))
            _keys[thumbprint] = byLabel = new(StringComparer.Ordinal);
        if (!byLabel.TryGetValue(keyLabel, out var ids))
            byLabel[keyLabel] = ids = [];
        return ids;
    }

    internal Dictionary<string, Dictionary<string, List<string>>> State => _keys;

    /// <summary>
    /// Clearing instead of replacing _keys keeps its case-insensitive comparer, so thumbprints
    /// differing only in case collapse and the later one wins; does not fire OnChanged.
    /// </summary>
    internal void Load(Dictionary<string, Dictionary<string, List<string>>>? stored)
    {
        _keys.Clear();
        foreach (var (thumbprint, byLabel) in stored ?? [])
            _keys[thumbprint] = new(byLabel, StringComparer.Ordinal);
    }

    internal Action? OnChanged { get; set; }
    private void Changed() => OnChanged?.Invoke();
}

/// <summary>The on-disk memory the app uses, kept as JSON (rekey-keys.json).
/// Key ids are not secrets, so they are stored in the clear.</summary>
public sealed class JsonRekeyKeyMemory : IRekeyKeyMemory
{
    private readonly string _path;
    private readonly InMemoryRekeyKeyMemory _memory = new();

    public JsonRekeyKeyMemory(string? path = null)     // null = the shared log directory
    {
        _path = path ?? Path.Combine(AppLog.Directory, "rekey-keys.json");
        try
        {
            if (File.Exists(_path))
                _memory.Load(JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<string>>>>(File.ReadAllText(_path)));
        }
        catch (Exception ex) { AppLog.Error("Reading the rekey key list failed; starting empty", ex); }
        // Wired only after loading, so reading the file never triggers a save.
        _memory.OnChanged = Save;
    }

    public IReadOnlyList<byte[]> KeysFor(string thumbprint, string keyLabel) => _memory.KeysFor(thumbprint, keyLabel);
    public void Remember(string thumbprint, string keyLabel, byte[] keyId) => _memory.Remember(thumbprint, keyLabel, keyId);
    public void Replace(string thumbprint, string keyLabel, IEnumerable<byte[]> keyIds) => _memory.Replace(thumbprint, keyLabel, keyIds);
    public void ForgetAll(string thumbprint) => _memory.ForgetAll(thumbprint);

    private void Save()
    {
        try
        {
            // Save failures are logged and swallowed, so the memory can run ahead of the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_memory.State));
        }
        catch (Exception ex) { AppLog.Error("Saving the rekey key list failed", ex); }
    }
}
