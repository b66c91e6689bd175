namespace FlashTool;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public sealed class FlashOrchestrator
{
    private readonly AppPaths _paths;

    public FlashOrchestrator(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<FlashResult> RunAsync(string pacPath, FlashOptions opts, IProgress<string> progress)
    {
        // Both executables are required even though only ResearchDownload is launched here.
        if (!File.Exists(_paths.ResearchDownloadExe) || !File.Exists(_paths.CmdDloaderExe))
            return new FlashResult(false, "Engine files missing.", null, null);

        // Pre-flight: check installed UNISOC driver version
        var driverCheck = DriverVersionChecker.CheckInstalledDriverVersion();
        if (driverCheck.Action == DriverUpdateAction.InstallRequired)
        {
            return new FlashResult(false,
                "Drivers UNISOC non détectés. Installez les drivers via le bouton 'Installer drivers'.",
                null, null);
        }
        if (driverCheck.Action == DriverUpdateAction.UpdateRequired)
        {
            return new FlashResult(false,
                $"Drivers UNISOC obsolètes (v{driverCheck.InstalledVersion} installée, v4.21.39.134 requise).\n" +
                "Cette version cause des erreurs \"Startup Fail\" (0xC0000005).\n" +
                "Mettez à jour les drivers via le bouton 'Installer drivers' puis relancez le flash.",
                null, null);
        }

        // Kill stale engine windows if any
        foreach (var p in Process.GetProcessesByName("ResearchDownload"))
        {
            try { p.Kill(entireProcessTree: true); p.WaitForExit(2000); }
            catch { } finally { p.Dispose(); }
        }

        progress.Report("Launching ResearchDownload...");

        // Captured before launch so that logs written during engine startup still count as
        // belonging to this run.
        var runStartUtc = DateTime.UtcNow;

        using var engine = new EngineController();
        engine.Start(_paths.ResearchDownloadExe, opts.ShowEngineWindow);

        progress.Report("Loading PAC...");
        var okLoad = await UiAutomationResearchDownload.TryLoadPacAsync(engine.Process, pacPath);
        if (!okLoad)
        {
            if (!opts.ShowEngineWindow)
            {
                // The window is shown before returning so the operator can see where automation
                // stopped.
                engine.Show();
                return new FlashResult(false,
                    "Automation failed. Switch to Expert and enable 'Show Engine' then retry.",
                    null, null);
            }
            return new FlashResult(false, "Automation failed (Load PAC).", null, null);
        }

        progress.Report("Starting download...");
        var okStart = await UiAutomationResearchDownload.TryStartAsync(engine.Process);
        if (!okStart)
        {
            if (!opts.ShowEngineWindow)
            {
                engine.Show();
                return new FlashResult(false,
                    "Automation failed. Switch to Expert and enable 'Show Engine' then retry.",
                    null, null);
            }
            return new FlashResult(false, "Automation failed (Start).", null, null);
        }

        // The window is hidden only after automation succeeds, because the UI steps need a usable
        // window.
        if (!opts.ShowEngineWindow) engine.Hide();

        progress.Report("Hold key 4, plug phone (powered off). Waiting for device...");

        // Watch the Log-Day folder for the PASS / FAIL zip.
        // Any log activity since the engine started cancels the "device not detected"
        // timeout and lets the flash proceed.
        var logDayPath = LogPath.GetLogDayPath(_paths.EngineLogRoot, runStartUtc);
        Directory.CreateDirectory(logDayPath);

        using var watcher = new LogWatcher(logDayPath, runStartUtc);
        // Three timers and the watcher all race to complete this result. TrySetResult makes the
        // first one win and silently drops the rest. Continuations run asynchronously so watcher
        // and timer threads are not blocked by the caller's code.
        var tcs = new TaskCompletionSource<FlashResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var detectCts = new CancellationTokenSource();
        using var flashCts = new CancellationTokenSource();

        watcher.OnPass += (imei, com) => tcs.TrySetResult(new FlashResult(true, $"SUCCESS — IMEI {imei} — {com}", imei, com));
        watcher.OnFail += (file) =>
        {
            var human = FailClassifier.HumanizeFail(Path.GetFileName(file), logDayPath, runStartUtc);
            tcs.TrySetResult(new FlashResult(false, human, null, null));
        };
        watcher.OnActivity += () =>
        {
            // Engine is clearly running — stop the "device not detected" countdown.
            if (!detectCts.IsCancellationRequested) detectCts.Cancel();
        };

        watcher.OnProgress += msg => progress.Report(msg);
        watcher.Start();

        // Detect-timeout = device not found *until* the first sign of life in the logs.
        _ = Task.Run(async () =>
        {
            try
            {
                // If opts.DetectTimeoutSec is negative, Task.Delay throws
                // ArgumentOutOfRangeException. That exception is not caught, so the timer silently
                // never fires.
                await Task.Delay(TimeSpan.FromSeconds(opts.DetectTimeoutSec), detectCts.Token);
                tcs.TrySetResult(new FlashResult(false,
                    "Device not detected. Hold key 4 and plug the powered-off phone.", null, null));
            }
            catch (TaskCanceledException) { /* device seen, log activity started */ }
        });

        // Overall flash timeout.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(opts.FlashTimeoutSec), flashCts.Token);
                tcs.TrySetResult(new FlashResult(false, $"Timeout ({opts.FlashTimeoutSec}s).", null, null));
            }
            catch (TaskCanceledException) { }
        });

        // Watch for engine crash (process exits unexpectedly, even with exit code 0).
        // We check Process.HasExited every 500ms. If the engine crashed or was closed
        // without writing a FAIL/PASS zip, return an engine-failure result immediately
        // so the user is not left confused waiting for timeouts.
        _ = Task.Run(async () =>
        {
            try
            {
                var proc = engine.Process;
                if (proc is null) return;

                while (!tcs.Task.IsCompleted)
                {
                    // Shares flashCts with the flash timer so that both stop once a result is
                    // returned.
                    await Task.Delay(500, flashCts.Token);
                    // Any exit counts as a crash, even with exit code 0, because a normal run ends
                    // with a PASS or FAIL zip rather than an exit.
                    if (proc.HasExited)
                    {
                        // If flash already completed with PASS/FAIL, let that result win
                        var synthetic = FailClassifier.HumanizeFail($"FAIL(crash-exit{proc.ExitCode})", logDayPath, runStartUtc);
                        tcs.TrySetResult(new FlashResult(false,
                            $"Engine ResearchDownload a quitté de façon inattendue (code {proc.ExitCode}). " + synthetic,
                            null, null));
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        });

        progress.Report("Flashing...");
        var result = await tcs.Task;
        // Cancelling both tokens ends the remaining background tasks, which would otherwise keep
        // polling a disposed engine and watcher.
        detectCts.Cancel();
        flashCts.Cancel();
        return result;
    }
}
