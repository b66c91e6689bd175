using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Threading.Tasks;

namespace FlashTool.Services
{
    /// <summary>
    /// Polls driver presence on a timer and publishes DriverState changes; installation runs
    /// separately, one at a time, under a semaphore.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class DriverService : IDriverService, IDisposable
    {
        private readonly TimeSpan _interval;
        private readonly int _stableThreshold;
        /// <summary>
        /// Null when no Drivers folder holding at least one .inf exists; InstallAsync then
        /// publishes Failed instead of throwing.
        /// </summary>
        private readonly string? _driversFolder; // Auto-resolved in ctor
        /// <summary>
        /// Static, so one logger set here is shared by every instance.
        /// </summary>
        private static Action<string>? _telemetryLog;

        // --- polling state ---
        private Timer? _timer;
        private bool _running;

        // stable logic
        private int _stableCount;
        /// <summary>
        /// _lastSeen and _published both start as Unknown so the first detection of any real status
        /// counts as a change.
        /// </summary>
        private DriverState _lastSeen = new(DriverStatus.Unknown, null, DateTimeOffset.UtcNow);
        private DriverState _published = new(DriverStatus.Unknown, null, DateTimeOffset.UtcNow);

        // INSTALLATION SERIALIZATION
        private readonly SemaphoreSlim _installLock = new(1, 1);

        // error throttling
        private DateTimeOffset _lastErrorUtc = DateTimeOffset.MinValue;

        public DriverState Current => _published;
        public event EventHandler<DriverState>? StateChanged;

        /// <summary>
        /// Configure optional telemetry logging for driver installation failures.
        /// Called by MainWindow to wire telemetry service.
        /// </summary>
        public static void SetTelemetryLogger(Action<string>? logger)
        {
            _telemetryLog = logger;
        }

        /// <summary>
        /// Constructor: Auto-resolve driversFolder from baseDir.
        /// baseDir may be null → uses AppContext.BaseDirectory.
        /// Throws nothing (returns null if not found; caller must handle).
        /// </summary>
        public DriverService(string? baseDir = null, TimeSpan? interval = null, int stableThreshold = 1)
        {
            _interval = interval ?? TimeSpan.FromSeconds(2);
            // Negative thresholds clamp to 0, which lets the very first tick publish; with the
            // default 1 a new status must be seen on two consecutive ticks.
            _stableThreshold = Math.Max(0, stableThreshold);

            // DEFENSIVE: Resolve driversFolder internally (no null arg possible)
            var resolvedBaseDir = baseDir ?? AppContext.BaseDirectory;
            // Resolved once here; files added to the folder later are not picked up unless they
            // were already enough to make the folder qualify.
            _driversFolder = ResolveDriversFolder(resolvedBaseDir);
        }

        /// <summary>
        /// Single check + publish.
        /// </summary>
        public Task RefreshAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            var seen = DetectOnce();
            // Forced publish raises StateChanged even when the status has not changed, so
            // listeners always get a fresh timestamp and reason.
            PublishIfChanged(seen, force: true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// INSTALL DRIVERS WITH AUTO-RESOLVED FOLDER + SERIALIZATION + TIMEOUT
        /// - _driversFolder resolved in ctor (no param)
        /// - pnputil enumeration with error handling + timeout
        /// - Serialized via _installLock (only 1 install at a time)
        /// - Per-INF timeout (90s) to prevent indefinite hang
        /// 
        /// IMPORTANT: Requires FlashTool to be running as ADMINISTRATOR.
        /// If not elevated, pnputil will fail and return published state with error.
        /// </summary>
        public async Task InstallAsync(IProgress<int>? progress = null, CancellationToken ct = default, bool force = false)
        {
            // Waiting honours ct, so a cancelled caller never takes the lock; a second caller
            // waits until the first install finishes.
            await _installLock.WaitAsync(ct);
            try
            {
                // GUARD: Skip install if already present (unless forced for repair)
                if (!force && DetectOnce().Status == DriverStatus.Installed)
                {
                    // Every early exit reports 100 so a progress bar always reaches completion,
                    // even on failure.
                    PublishInstallState(DriverStatus.Installed, "Drivers déjà installés.", progressPercent: 100);
                    progress?.Report(100);
                    return;
                }

                // GUARD: Fallback dir resolution failed in ctor
                if (_driversFolder == null)
                {
                    PublishInstallState(DriverStatus.Failed,
                        "Dossier drivers introuvable. Le package est incomplet.", progressPercent: 100);
                    progress?.Report(100);
                    return;
                }

                // Pre-enumerate INF files
                List<string> infFiles;
                try
                {
                    // Recursive search, so INFs in subfolders are installed too; I/O or access
                    // errors become a Failed state rather than an exception.
                    infFiles = Directory.EnumerateFiles(_driversFolder, "*.inf", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    PublishInstallState(DriverStatus.Failed, $"Erreur énumération INF: {ex.Message}", progressPercent: 100);
                    progress?.Report(100);
                    return;
                }

                // The folder held INFs at construction but may have been emptied since.
                if (infFiles.Count == 0)
                {
                    PublishInstallState(DriverStatus.Failed,
                        $"Aucun fichier .inf trouvé dans {Path.GetFileName(_driversFolder)}", progressPercent: 100);
                    progress?.Report(100);
                    return;
                }

                // Publish "Installing"
                PublishInstallState(DriverStatus.Installing,
                    $"Installation {infFiles.Count} driver(s) depuis: {Path.GetFileName(_driversFolder)}", progressPercent: 0);
                progress?.Report(0);

                int successCount = 0;
                int failCount = 0;

                // Global timeout: All installations should complete within 8 minutes
                using var ctsGlobalTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(8));
                // Cancelling either the caller's token or the 8-minute timeout stops the loop
                // before the next INF, throwing OperationCanceledException out of InstallAsync.
                using var ctsLinked = CancellationTokenSource.CreateLinkedTokenSource(ct, ctsGlobalTimeout.Token);

                // Install INFs
                for (int i = 0; i < infFiles.Count; i++)
                {
                    ctsLinked.Token.ThrowIfCancellationRequested();

                    var infPath = infFiles[i];
                    var infName = Path.GetFileName(infPath);
                    // Per-INF steps fill 0 to 90 percent, leaving room for the 95 and 100 reports;
                    // with 3 INFs: 30, 60, 90.
                    int progressPercent = (int)Math.Round((i + 1) * 90d / infFiles.Count);

                    // A single INF failure is counted and reported but does not stop the rest.
                    try
                    {
                        // Per-INF MANDATORY timeout: 90s per driver
                        var success = await InstallInfAsync(infPath, ctsLinked.Token);
                        if (success)
                        {
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                            PublishInstallState(DriverStatus.Installing,
                                $"[{i + 1}/{infFiles.Count}] {infName}: Échec pnputil", progressPercent);
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        PublishInstallState(DriverStatus.Installing,
                            $"[{i + 1}/{infFiles.Count}] {infName}: Erreur - {ex.Message}", progressPercent);
                    }

                    progress?.Report(progressPercent);
                }

                // Final validation
                progress?.Report(95);
                // The caller's ct is used here, not the linked one, so the 8-minute timeout does
                // not cancel final validation.
                await RefreshAsync(ct);

                // One failed INF makes the whole install Failed, even if detection now reports
                // Installed.
                var finalStatus = failCount == 0 ? DriverStatus.Installed : DriverStatus.Failed;
                var finalReason = failCount == 0
                    ? $"✓ {successCount} driver(s) installé(s) avec succès"
                    : $"⚠ {successCount} OK, {failCount} échoué(s)";

                // Overrides the Installed/Missing state just published by RefreshAsync with the
                // install outcome.
                PublishInstallState(finalStatus, finalReason, progressPercent: 100);
                progress?.Report(100);
            }
            finally
            {
                _installLock.Release();
            }
        }

        /// <summary>
        /// Start periodic detection loop.
        /// </summary>
        public void Start()
        {
            // Repeated calls are ignored; not thread-safe, so callers should start and stop from
            // one thread.
            if (_running)
                return;

            _running = true;

            // first eager publish (optional)
            try
            {
                var seen = DetectOnce();
                PublishIfChanged(seen, force: true);
            }
            catch
            {
                // ignore initial error; loop will handle
            }

            // Ticks run on thread-pool threads, so StateChanged can fire off the UI thread.
            _timer = new Timer(_ =>
            {
                TickSafe();
            }, null, _interval, _interval);
        }

        /// <summary>
        /// Stop polling loop.
        /// </summary>
        public void Stop()
        {
            // Clearing _running first lets any tick already queued return without detecting.
            _running = false;
            _timer?.Dispose();
            _timer = null;
        }

        // ---------------- internal ----------------

        private void TickSafe()
        {
            // Guards against a callback that was queued before Stop disposed the timer.
            if (!_running)
                return;

            try
            {
                var seen = DetectOnce();
                DebounceAndPublish(seen);
            }
            catch
            {
                // Throttle error logging at caller level
                if ((DateTimeOffset.UtcNow - _lastErrorUtc) > TimeSpan.FromSeconds(10))
                {
                    _lastErrorUtc = DateTimeOffset.UtcNow;
                    // Cannot log here (no logger reference in this class)
                    // Caller can handle via StateChanged event listeners
                }
                // Never throw from loop
            }
        }

        /// <summary>
        /// Publishes a status only after it has held for _stableThreshold consecutive ticks,
        /// filtering one-tick flicker.
        /// </summary>
        private void DebounceAndPublish(DriverState seen)
        {
            // Enforce stability
            if (SameKey(seen, _lastSeen))
                _stableCount++;
            else
                _stableCount = 0;
            _lastSeen = seen;

            // A repeat of the already-published status is skipped, so steady polling raises no
            // events.
            if (_stableCount >= _stableThreshold)
            {
                if (!SameKey(seen, _published))
                {
                    PublishIfChanged(seen, force: true);
                }
            }
        }

        private void PublishIfChanged(DriverState state, bool force)
        {
            if (!force && SameKey(state, _published))
                return;

            // The published copy gets a fresh timestamp; the detected instance itself is left as
            // it was.
            _published = state with { TimestampUtc = DateTimeOffset.UtcNow };
            StateChanged?.Invoke(this, _published);
        }

        /// <summary>
        /// Only Status is compared; a change in Details alone is never published by polling.
        /// </summary>
        private static bool SameKey(DriverState a, DriverState b)
        {
            return a.Status == b.Status;
        }

        private static DriverState DetectOnce()
        {
            var result = DriverDetector.Check();

            if (!result.Present)
                return new DriverState(DriverStatus.Missing, result.Reason, DateTimeOffset.UtcNow);

            return new DriverState(DriverStatus.Installed, result.Reason, DateTimeOffset.UtcNow);
        }

        // ----------- Install helpers & probes -----------

        /// <summary>
        /// Resolve Drivers folder: baseDir/Drivers, only if it holds INF files.
        /// Defensive: called with baseDir in ctor (never null).
        /// </summary>
        private static string? ResolveDriversFolder(string baseDir)
        {
            // Only baseDir\Drivers is tried; the first candidate that exists and holds at least
            // one .inf wins.
            var candidates = new[]
            {
                Path.Combine(baseDir, "Drivers")
            };

            foreach (var candidate in candidates)
            {
                if (Directory.Exists(candidate))
                {
                    // Check for INF files (robust detection)
                    if (Directory.EnumerateFiles(candidate, "*.inf", SearchOption.AllDirectories).Any())
                        return candidate;
                }
            }

            return null;
        }


        private static string GetPnPutilPath()
        {
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            // CRITICAL: If x86 process on Win64 OS, prefer Sysnative (pnputil lives there)
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                var sysnativePath = Path.Combine(windowsFolder, "Sysnative", "pnputil.exe");
                if (File.Exists(sysnativePath))
                    return sysnativePath;
            }

            // Standard System32 path
            var system32 = Path.Combine(windowsFolder, "System32", "pnputil.exe");
            if (File.Exists(system32))
                return system32;

            // Fallback: PATH search
            return "pnputil.exe";
        }


        private static bool IsRunningAsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Helper: Truncate string to max chars.
        /// Used for logging stdout/stderr without exploding telemetry.
        /// </summary>
        private static string Truncate(string? s, int maxChars)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // Cut output ends with a marker line so readers know it is partial.
            return s.Length <= maxChars ? s : s.Substring(0, maxChars) + "\n…[TRUNCATED]";
        }

        /// <summary>
        /// Hook for PnP failure telemetry; nothing is sent.
        /// </summary>
        private static void Telemetry(string msg)
        {
        }

        /// <summary>
        /// ASYNC installation with MANDATORY TIMEOUT per INF driver.
        /// Uses pnputil.exe with ADMIN CHECK + Async process management.
        /// 
        /// Per-INF timeout: 90 seconds max. Process killed if timeout expires (releases semaphore).
        /// 
        /// 1. CONCURRENT OUTPUT CAPTURE: stdout/stderr read asynchronously via Tasks
        ///    to prevent deadlock when pnputil outputs lots of text (e.g. many INF streams).
        /// 
        /// 2. MANDATORY TIMEOUT + CANCELLATION: CancellationTokenSource.CreateLinkedTokenSource()
        ///    combines global ct + per-INF timeout. If pnputil hangs, process.Kill(true) called.
        ///    WaitForExitAsync(ctsLinked.Token) properly throws on cancellation.
        /// 
        /// 3. POST-EXIT SYNC: After process exit, await output tasks to ensure
        ///    all buffered output (flushed by kernel on close) is captured.
        /// 
        /// 4. FALLBACK PATH: If Sysnative\pnputil.exe not found, tries System32\pnputil.exe,
        ///    then PATH resolution. Robust against path resolution issues.
        /// 
        /// 5. ADMIN CHECK: If the app lacks elevation, returns false
        ///    without starting pnputil. Prevents indefinite semaphore hold.
        /// 
        /// 6. SUCCESS: Exit code 0, 259 (no more items), or 3010 (success with reboot).
        /// </summary>
        private static async Task<bool> InstallInfAsync(string infPath, CancellationToken ct)
        {
            // A missing or blank path counts as a failed INF rather than throwing.
            if (string.IsNullOrWhiteSpace(infPath) || !File.Exists(infPath))
                return false;

            // Pre-check: pnputil requires admin privileges to install drivers
            if (!IsRunningAsAdmin())
                return false;

            var pnputilPath = GetPnPutilPath();

            var psi = new ProcessStartInfo
            {
                FileName = pnputilPath,
                Arguments = $"/add-driver \"{infPath}\" /install",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var proc = new Process();
            proc.StartInfo = psi;
            proc.EnableRaisingEvents = true;

            try
            {
                if (!proc.Start())
                    return false;

                // CONCURRENT: Start output capture tasks immediately (NO DEADLOCK)
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();

                // MANDATORY: Per-INF timeout 90s (pnputil typically < 5s, extra margin safe)
                var pnptimeout = TimeSpan.FromSeconds(90);
                using var ctsTimeout = new CancellationTokenSource(pnptimeout);
                using var ctsLinked = CancellationTokenSource.CreateLinkedTokenSource(ct, ctsTimeout.Token);

                // Wait for process exit OR timeout OR external cancellation
                try
                {
                    // Ends on process exit, the 90-second timeout, or the caller's cancellation,
                    // whichever comes first.
                    await proc.WaitForExitAsync(ctsLinked.Token);
                }
                catch (OperationCanceledException)
                {
                    // CANCELLATION/TIMEOUT: Kill process and return false
                    try
                    {
                        if (!proc.HasExited)
                            proc.Kill(entireProcessTree: true);
                    }
                    catch { }

                    // Wait briefly for kill to propagate
                    try
                    {
                        // No token here, so this waits for the killed process to actually exit
                        // before returning.
                        await proc.WaitForExitAsync(CancellationToken.None);
                    }
                    catch { }

                    // Timeout and cancellation both become a plain false; callers cannot tell them
                    // apart from a pnputil failure.
                    return false;
                }

                // POST-EXIT SYNC: Wait for output tasks to complete (all buffered output captured)
                await Task.WhenAll(stdoutTask, stderrTask);

                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                // DETECT: Exit code 0 (success), 259 (no more items) or 3010 (success requiring reboot)
                bool success = (proc.ExitCode == 0 || proc.ExitCode == 259 || proc.ExitCode == 3010);

                // TELEMETRY: If failed, pass pnputil output + exit code to the telemetry hook
                if (!success)
                {
                    // Truncate output to 8KB each to avoid telemetry explosion
                    var stdoutTruncated = Truncate(stdout, 8192);
                    var stderrTruncated = Truncate(stderr, 8192);

                    var telemetryMsg = $"[PnPutil] FAIL exit={proc.ExitCode} inf={Path.GetFileName(infPath)}\n" +
                                      $"--- stdout (8KB) ---\n{stdoutTruncated}\n" +
                                      $"--- stderr (8KB) ---\n{stderrTruncated}\n";

                    Telemetry(telemetryMsg);
                }

                return success;
            }
            catch
            {
                // Process.Start or other exception - try to kill if somehow running
                try { if (proc != null && !proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Safe wrapper to publish installation state.
        /// </summary>
        private void PublishInstallState(DriverStatus status, string reason, int progressPercent)
        {
            // Note: progressPercent will be reported separately via IProgress
            // This is a state notification path (for UI updates and logging)
            var newState = new DriverState(status, reason, DateTimeOffset.UtcNow);
            // Forced, so each per-INF error message is published even while the status stays
            // Installing.
            PublishIfChanged(newState, force: true);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
