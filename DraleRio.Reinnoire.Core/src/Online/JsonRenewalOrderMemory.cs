/*
 * Keeps two thumbprint-to-timestamp maps, for placed orders and for confirmed billing, each loaded
 * from its own JSON file at construction and saved to that file after a change. An entry counts
 * only while it is younger than 90 days by the injected clock, and stale entries stay in the file
 * until Forget removes them. Keys match case-insensitively, and read or write failures are logged,
 * not thrown.
 */
using System.Text.Json;

namespace DraleRio.Reinnoire.Core.Online;

/// Remembers orders per certificate thumbprint. Nothing secret stored.
public sealed class JsonRenewalOrderMemory : IRenewalOrderMemory
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);
    private readonly string _path, _billingPath;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, DateTimeOffset> _orders, _billing;

    public JsonRenewalOrderMemory(string? path = null, Func<DateTimeOffset>? now = null)
    {
        _path = path ?? Path.Combine(AppLog.Directory, "orders.json");
        // For orders.json this gives orders.billing.json beside it.
        _billingPath = Path.ChangeExtension(_path, ".billing.json");
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _orders = Load(_path);
        _billing = Load(_billingPath);
    }

    public bool HasOrder(string thumbprint) => Fresh(_orders, thumbprint);
    public void Remember(string thumbprint) { _orders[thumbprint] = _now(); Save(_path, _orders); }
    /// <summary>
    /// Clears both maps but saves a file only if its entry existed.
    /// </summary>
    public void Forget(string thumbprint)
    {
        if (_orders.Remove(thumbprint)) Save(_path, _orders);
        if (_billing.Remove(thumbprint)) Save(_billingPath, _billing);
    }

    public bool BillingConfirmed(string thumbprint) => Fresh(_billing, thumbprint);
    public void ConfirmBilling(string thumbprint) { _billing[thumbprint] = _now(); Save(_billingPath, _billing); }
    /// <summary>
    /// Example: an entry from 89 days ago counts; at exactly 90 days it no longer does, since the
    /// test is strict.
    /// </summary>
    bool Fresh(Dictionary<string, DateTimeOffset> list, string thumbprint)
        => list.TryGetValue(thumbprint, out var t) && _now() - t < MaxAge;

    static Dictionary<string, DateTimeOffset> Load(string path)
    {
        try
        {
            // A file holding JSON null yields an empty map; loaded keys are rehashed
            // case-insensitively.
            return File.Exists(path)
                ? new(JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(path)) ?? new(), StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) { AppLog.Error($"Reading {Path.GetFileName(path)} failed; starting empty", ex); return new(StringComparer.OrdinalIgnoreCase); }
    }

    static void Save(string path, Dictionary<string, DateTimeOffset> list)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(list)); }
        catch (Exception ex) { AppLog.Error($"Saving {Path.GetFileName(path)} failed", ex); }
    }
}
