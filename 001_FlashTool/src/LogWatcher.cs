using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FlashTool;

/// <summary>
/// Surveille <log>\yyyy_MM_dd\ pendant une passe de flash : chaque fichier créé APRÈS le début
/// du run = un port sorti (résultat). PASS_IMEI{imei}...COM{n}...zip → réussite ;
/// FAIL(...).zip → échec. Événement dès le premier fichier du run
/// (= le flasheur a démarré) → passage de l'état "Préparation" à "En cours".
/// </summary>
public sealed class LogWatcher : IDisposable
{
    private readonly string _logDayPath;
    private readonly DateTime _runStartUtc;
    private readonly HashSet<string> _seen = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private bool _activityRaised;
    private string? _dlLogFile;
    private long _dlLogPos;
    private string? _lastProgressMsg;

    public LogWatcher(string logDayPath, DateTime runStartUtc)
    {
        _logDayPath = logDayPath;
        _runStartUtc = runStartUtc;
    }

    /// <summary>
    /// Starts the scan loop; called once the handlers are attached, so no event is raised before.
    /// </summary>
    public void Start() => _ = Task.Run(LoopAsync);

    public event System.Action<string, string>? OnPass;   // imei, "COMn"
    public event System.Action<string>? OnFail;                 // nom du fichier FAIL
    public event System.Action? OnActivity;                     // premier fichier du run (le flasheur a démarré)
    public event System.Action<string>? OnProgress;             // message de progression

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A failed scan is skipped without reporting, and the next attempt comes 400 ms later.
            try { ScanOnce(); } catch { /* journal illisible / en cours d'écriture : réessai au tick suivant */ }
            try { await Task.Delay(400, _cts.Token); } catch (TaskCanceledException) { break; }
        }
    }

    private void ScanOnce()
    {
        if (!Directory.Exists(_logDayPath)) return;
        foreach (var path in Directory.GetFiles(_logDayPath))
        {
            // A file is handled once per watcher, even if it is rewritten later; the set only
            // grows while the run lasts.
            if (_seen.Contains(path)) continue;                 // déjà traité
            var fi = new FileInfo(path);
            // Files older than the run start belong to an earlier pass in the same day folder and
            // are never marked seen, so they are checked again on every tick.
            if (fi.LastWriteTimeUtc < _runStartUtc) continue;   // pas de ce run
            _seen.Add(path);
            // Raised at most once, on the first file of this run of any kind, even one that is
            // neither PASS nor FAIL.
            if (!_activityRaised) { _activityRaised = true; OnActivity?.Invoke(); }
            var name = fi.Name;
            var pm = PassRegex.Match(name);
            if (pm.Success)
            {
                var imei = pm.Groups["imei"].Value;
                var port = "COM" + pm.Groups["com"].Value;
                OnPass?.Invoke(imei, port);
            }
            else if (FailRegex.IsMatch(name))
            {
                OnFail?.Invoke(name);
            }
        }
        PollDlFrameworkLog();
    }

    private void PollDlFrameworkLog()
    {
        try
        {
            // The newest DLFramework log written since the run start is picked again only when
            // none is tracked or the tracked one is gone; reading then restarts at offset zero.
            if (_dlLogFile is null || !File.Exists(_dlLogFile))
            {
                var logs = Directory.GetFiles(_logDayPath, "DLFramework_*.log")
                    .Where(f => File.GetLastWriteTimeUtc(f) >= _runStartUtc).ToArray();
                if (logs.Length == 0) return;
                _dlLogFile = logs.OrderByDescending(File.GetLastWriteTimeUtc).First();
                _dlLogPos = 0;
                _lastProgressMsg = null;
            }
            // ReadWrite sharing lets the flasher keep writing while the log is read.
            using var fs = new FileStream(_dlLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fs.Seek(_dlLogPos, SeekOrigin.Begin);
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Position is saved after each line, so the next tick resumes after the last line
                // read; the StreamReader buffer can move the stream past this line, so the saved
                // offset may lie ahead of what was actually classified.
                _dlLogPos = fs.Position;
                var msg = ClassifyLogLine(line);
                // Consecutive identical messages are dropped, so a repeated step is reported only
                // once.
                if (msg is not null && msg != _lastProgressMsg)
                {
                    _lastProgressMsg = msg;
                    OnProgress?.Invoke(msg);
                }
            }
        }
        catch { }
    }

    private string? ClassifyLogLine(string line)
    {
        var low = line.ToLowerInvariant();
        if (low.Contains("start download"))
            return "Démarrage du flash...";
        // Erase lines that also mention an error or failure are not reported as progress.
        if (low.Contains("erase") && !low.Contains("error") && !low.Contains("fail"))
            return "Effacement mémoire...";
        if (low.Contains("check nv") || low.Contains("check data"))
            return "Vérification données...";
        if (low.Contains("write nv"))
            return "Écriture NV (calibration)...";
        if (low.Contains("download finish") || low.Contains("dl finish"))
            return "Téléchargement terminé ✓";
        // Checked after the "finish" patterns so a finished line is not reported as a percentage;
        // a download line with no percentage gives no message.
        if (low.Contains("download") || low.Contains("downloading"))
        {
            var pm = PercentRegex.Match(line);
            if (pm.Success) return $"Flash en cours... {pm.Groups[1].Value}%";
        }
        return null;
    }

    // Regex compilées UNE FOIS (static) : ScanOnce tourne toutes les 400 ms.
    private static readonly Regex PassRegex = new(@"PASS_IMEI(?<imei>\d+).*COM(?<com>\d+).*\.zip$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FailRegex = new(@"^FAIL\(.*\.zip$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PercentRegex = new(@"\b(\d{1,3})\s*%",
        RegexOptions.Compiled);

    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }
}
