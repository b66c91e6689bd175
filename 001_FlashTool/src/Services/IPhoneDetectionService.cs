using System;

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
