using System;

/// <summary>
/// Declared outside the namespace, so it lives in the global namespace.
/// </summary>
public enum PhoneDetectStatus
{
    Unknown,
    NotDetected,
    Detected,
    /// <summary>
    /// Recovery and Fastboot are never produced by the detection code shown; only Detected and
    /// NotDetected are.
    /// </summary>
    Recovery,
    Fastboot
}

namespace FlashTool.Services
{
    /// <summary>
    /// Normalized state for phone detection (Unisoc/SPD).
    /// Minimal contract: no detection logic, only notification + state query.
    /// </summary>
    public sealed record PhoneDetectState(
        PhoneDetectStatus Status,
        string? DeviceId,
        string? FriendlyName,
        DateTimeOffset TimestampUtc,
        string? RawHint = null);

    /// <summary>
    /// Detects SPD/Unisoc phone presence via serial port enumeration.
    /// Polling every 500ms in background thread.
    /// Publishes normalized state: detected, not detected, recovery, fastboot.
    /// </summary>
    public interface IPhoneDetectionService : IDisposable
    {
        PhoneDetectState Current { get; }
        void Start();
        void Stop();
        /// <summary>
        /// Re-snapshots the COM ports now present.
        /// </summary>
        void RequestBaselineReset(string reason);
        event EventHandler<PhoneDetectState>? StateChanged;
    }
}
