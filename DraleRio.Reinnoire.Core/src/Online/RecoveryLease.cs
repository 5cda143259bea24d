/*
 * Holds the PINs of one prepared card as raw byte arrays and wipes them on disposal, so dispose
 * the lease, for example with a using block, once the PINs are no longer needed.
 */
using System.Security.Cryptography;

namespace DraleRio.Reinnoire.Core.Online;

/// <summary>The prepared card of a PIN recovery: its serial number, the
/// current Admin PIN if known and the pending Admin PIN. Disposing the lease
/// wipes both PINs from memory.</summary>
public sealed class RecoveryLease : IDisposable
{
    public RecoveryLease(string leaseId, string serialNumber, byte[]? currentAdminPin, byte[] pendingAdminPin,
        bool pendingReused)
    {
        LeaseId = leaseId;
        SerialNumber = serialNumber;
        CurrentAdminPin = currentAdminPin;
        PendingAdminPin = pendingAdminPin;
        PendingReused = pendingReused;
    }

    public string LeaseId { get; }

    public string SerialNumber { get; }

    /// <summary>The current Admin PIN of the card; null if unknown.</summary>
    public byte[]? CurrentAdminPin { get; }

    public byte[] PendingAdminPin { get; }

    /// <summary>True if the pending PIN was reused rather than newly generated.</summary>
    public bool PendingReused { get; }

    /// <summary>
    /// Zeroes the arrays that were passed to the constructor, so every other reference to them also
    /// sees zeros; the properties still return those zeroed arrays, and a second call only zeroes
    /// them again.
    /// </summary>
    public void Dispose()
    {
        if (CurrentAdminPin is not null) CryptographicOperations.ZeroMemory(CurrentAdminPin);
        CryptographicOperations.ZeroMemory(PendingAdminPin);
    }
}
