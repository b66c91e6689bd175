using System;
using static FlashTool.ComPortSource;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;

namespace FlashTool.Services
{
    /// <summary>
    /// Detects SPD/Unisoc phone presence via serial port enumeration.
    /// Polling every 500ms in background thread, publishes normalized state.
    /// </summary>
    public sealed partial class PhoneDetectionService : IPhoneDetectionService
    {
        private System.Threading.Timer? _pollingTimer;
        private readonly object _tickLock = new();
        private bool _isRunning;
        private int _stableCount;
        /// <summary>
        /// _lastSeen is the last raw reading; _published is what listeners were last told.
        /// </summary>
        private PhoneDetectState _lastSeen;
        private PhoneDetectState _published;
        /// <summary>
        /// Snapshot taken at Start and on RequestBaselineReset.
        /// </summary>
        private Dictionary<string, string>? _baselinePorts; // For "new port" detection (delta from baseline).

        /// <summary>
        /// Read only when Start creates the timer; changing it while running has no effect until
        /// the next Start.
        /// </summary>
        public int PollingIntervalMs { get; set; } = 500;
        /// <summary>
        /// Readings that repeat _lastSeen raise the count; with 1 a new state must be read on two
        /// consecutive ticks before it is published.
        /// </summary>
        public int StableThreshold { get; set; } = 1;

        /// <summary>
        /// Enable verbose telemetry logging for debugging.
        /// When false (default), logs ONLY fatal/IMPORTANT events.
        /// When true, logs all detection details (COM port enumeration, baseline resets).
        /// Set from MainWindow based on BuildFlags.IsDev.
        /// </summary>
        public bool VerboseTelemetry { get; set; }

        public PhoneDetectState Current => _published;

        public event EventHandler<PhoneDetectState>? StateChanged;
        public event Action<string>? LogMessage;

        // WMI error throttling to avoid log spam
        private DateTimeOffset _lastWmiErrorLog = DateTimeOffset.MinValue;
        private const int WmiErrorThrottleSeconds = 10;

        // Debug log
        private StreamWriter? _debugWriter;

        public PhoneDetectionService()
        {
            _lastSeen = new PhoneDetectState(PhoneDetectStatus.Unknown, null, null, DateTimeOffset.UtcNow);
            _published = new PhoneDetectState(PhoneDetectStatus.Unknown, null, null, DateTimeOffset.UtcNow);

            // VerboseTelemetry is set externally after construction, debug init happens in Start()/OnTick
            // For now: only init if already VerboseTelemetry=true (rare), otherwise lazy init on first DetectOnce()
            if (VerboseTelemetry)
            {
                InitDebugWriter();
            }
        }

        public void Start()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            // Restarting keeps the previous _lastSeen and _published, so a state already published
            // is not raised again.
            _stableCount = 0;

            // Capture baseline COM port snapshot (only turn on for flash if new port appears).
            _baselinePorts = GetComPortsWithNames();
            // Printed from the snapshot for diagnostics.
            LogDebug($"Start: Baseline = {(_baselinePorts != null ? string.Join(", ", _baselinePorts.Keys) : "none")}");

            LogMessage?.Invoke("🔍 Démarrage détection téléphone...");
            // The first tick runs synchronously on the caller's thread before the timer starts.
            // Ticks run one at a time: a slow port enumeration must not overlap the next tick's
            // updates of the stable count, the last reading and the published state.
            lock (_tickLock) OnTick();

            // A timer left by an earlier Start is released before its replacement.
            _pollingTimer?.Dispose();
            _pollingTimer = new System.Threading.Timer(_ =>
            {
                lock (_tickLock) OnTick();
            }, null, TimeSpan.FromMilliseconds(PollingIntervalMs), TimeSpan.FromMilliseconds(PollingIntervalMs));
        }

        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Stops future ticks, but a callback already running can still finish and publish.
            _pollingTimer?.Change(Timeout.Infinite, Timeout.Infinite); // Disable timer without disposing (can restart later).

            LogMessage?.Invoke("⏸️ Détection téléphone arrêtée.");
        }

        public void RequestBaselineReset(string reason)
        {
            LogDebug($"RequestBaselineReset: {reason}");
            LogMessage?.Invoke($"🔄 Reset baseline: {reason}");
            _baselinePorts = GetComPortsWithNames();
            _stableCount = 0;
        }

        // --------- internal ---------

        private void OnTick()
        {


            try
            {
                var seen = DetectOnce();
                LogDebug($"OnTick: seen={seen.Status}/{seen.DeviceId}, lastSeen={_lastSeen.Status}/{_lastSeen.DeviceId}, stable={_stableCount}");

                // The key is Status plus DeviceId, so moving to another COM port counts as a
                // change and restarts stability counting.
                if (EqualsStateKey(_lastSeen, seen))
                    _stableCount++;
                else
                {
                    LogDebug($"State change detected: {_lastSeen.Status}/{_lastSeen.DeviceId} -> {seen.Status}/{seen.DeviceId}, resetting stable count");
                    _stableCount = 0;
                }

                _lastSeen = seen;

                if (_stableCount >= StableThreshold)
                {
                    // Published only when the stable reading differs from what listeners already
                    // have.
                    if (!EqualsStateKey(_published, seen))
                    {
                        _published = seen;
                        string logMsg = seen.Status switch
                        {
                            PhoneDetectStatus.Detected => $"✅ Téléphone détecté: {seen.FriendlyName ?? seen.DeviceId}",
                            PhoneDetectStatus.NotDetected => "❌ Téléphone non détecté",
                            PhoneDetectStatus.Recovery => $"🔧 Mode Recovery: {seen.DeviceId}",
                            PhoneDetectStatus.Fastboot => $"⚡ Mode Fastboot: {seen.DeviceId}",
                            _ => "❓ État inconnu"
                        };

                        LogMessage?.Invoke(logMsg);
                        // Raised on whichever thread ran the tick: the caller's for the first, the
                        // thread pool for later ones.
                        StateChanged?.Invoke(this, seen);
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"OnTick exception: {ex}");
                // Throttle exception logging: only log every 10s to avoid spam.
                var now = DateTimeOffset.UtcNow;
                // At most one user-visible error every 10 seconds; each exception still goes to
                // the debug log.
                if ((now - _lastWmiErrorLog).TotalSeconds >= WmiErrorThrottleSeconds)
                {
                    LogMessage?.Invoke($"⚠️ Erreur détection: {ex.Message}");
                    _lastWmiErrorLog = now;
                }
            }
        }

        private PhoneDetectState DetectOnce()
        {
            var now = DateTimeOffset.UtcNow;

            // The baseline is not consulted here: any qualifying port counts, including ones
            // present before Start.
            foreach (var port in GetComPortsWithNames())
            {
                var portName = port.Key;
                var friendlyName = port.Value;

                // First COM port that looks like a Unisoc/SPD device wins
                if (IsLikelyUnisocPort(portName))
                {
                    // DeviceId is the port name, e.g. COM5; FriendlyName is the value from
                    // GetComPortsWithNames.
                    return new PhoneDetectState(
                        PhoneDetectStatus.Detected,
                        portName,
                        friendlyName,
                        now,
                        "WMI: " + friendlyName);
                }
            }

            return new PhoneDetectState(PhoneDetectStatus.NotDetected, null, null, now);
        }

        private static bool EqualsStateKey(PhoneDetectState a, PhoneDetectState b) =>
            a.Status == b.Status && a.DeviceId == b.DeviceId;

        private static bool IsLikelyUnisocPort(string port)
        {
            // Names not starting with COM, e.g. a Bluetooth or custom name, are never treated as
            // the phone.
            if (!port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                return false;

            // COM4 and above qualify; COM1 to COM3 and non-numeric suffixes such as COMx do not.
            if (int.TryParse(port.Substring(3), out var portNum))
            {
                // Most Unisoc/SPD devices use COM4+, COM1-COM3 are typically legacy/virtual.
                return portNum >= 4;
            }

            return false;
        }

        // --------- Debug telemetry ---------

        /// <summary>
        /// Initialize debug log file writer.
        /// Only called when VerboseTelemetry=true (detailed debug logging).
        /// </summary>
        private void InitDebugWriter()
        {
            try
            {
                var debugPath = Path.Combine(
                    AppContext.BaseDirectory,
                    "logs",
                    "phone_detection_debug.log");
                // Creates logs under the app folder; a failure leaves _debugWriter null and is
                // retried on every later log call.
                Directory.CreateDirectory(Path.GetDirectoryName(debugPath)!);
                // Appends, so the file grows across runs; AutoFlush keeps lines on disk if the app
                // exits abruptly.
                _debugWriter = new StreamWriter(debugPath, append: true) { AutoFlush = true };
                _debugWriter.WriteLine($"\n=== PhoneDetectionService Started: {DateTimeOffset.Now} ===");
            }
            catch { /* Silent fail */ }
        }

        /// <summary>
        /// Log a debug message to log file.
        /// Only logs if VerboseTelemetry=true.
        /// Releases (false): NO logging on primary flow.
        /// WorkshopBuild (true): Full debug logging for field diagnostics.
        /// </summary>
        private void LogDebug(string message)
        {
            // Checked on every call, so turning VerboseTelemetry on later starts logging straight
            // away.
            if (!VerboseTelemetry)
                return; // Skip debug logging if not verbose mode

            try
            {
                if (_debugWriter == null)
                    InitDebugWriter();

                _debugWriter?.WriteLine($"[{DateTimeOffset.Now:HH:mm:ss.fff}] {message}");
            }
            catch { /* Silent fail on debug writer errors */ }
        }

        public void Dispose()
        {
            if (_isRunning)
                Stop();
            // Stop only pauses the timer; disposing it here is what releases it.
            _pollingTimer?.Dispose();
            _pollingTimer = null;
            
            if (_debugWriter != null)
            {
                try
                {
                    _debugWriter.WriteLine($"=== PhoneDetectionService Disposed: {DateTimeOffset.Now} ===");
                    _debugWriter.Dispose();
                }
                catch { /* Silent fail */ }
                _debugWriter = null;
            }
        }
    }
}
