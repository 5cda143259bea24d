/*
 * Pairs a certificate-recovery stage with an optional note for progress reports.
 */
namespace DraleRio.Reinnoire.Core.Online;

public enum RecoveryStage { Creating, Keying, Checking, Waiting, Downloading, Installing, Done,
    Idle, EnteringCode, ChoosingPin, Desk, Finished, Stopped }

/// Message is an optional note; null for an ordinary step.
public sealed record RecoveryProgress(RecoveryStage Stage, string? Message = null);
