/*
 * Runs one device flash test through a shared runner, streams its output lines into a read-only
 * log box and shows a colored result banner, then packages that log and environment details into a
 * diagnostic ZIP. RunAsync gets the run context from the owning form and subscribes a completion
 * callback for that run only. It awaits the runner and then that callback, writes the log into the
 * run folder and calls DiagnosticsExporter. Append and SetResultBanner marshal onto the UI thread,
 * so the runner may raise its events from any thread. The copy, search, save and open-folder
 * helpers are shared by the buttons, the context menu and the keyboard shortcuts.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;


namespace FlashTool;

// ---------------- Debug Form ----------------

public sealed class DebugForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Supplies the flash context for each run through GetCurrentFlashContextOrThrow; this form
    /// never builds one itself.
    /// </summary>
    private readonly MainForm _owner;
    private readonly System.Windows.Forms.TextBox _txt;
    private readonly System.Windows.Forms.Button _btnRun;
    private readonly System.Windows.Forms.Button _btnClose;
    private readonly System.Windows.Forms.Button _btnCopy;               // Copy log
    private readonly System.Windows.Forms.Button _btnCopySelection;      // Copy current selection
    private readonly System.Windows.Forms.Button _btnOpenLogs;           // Open logs folder
    private readonly System.Windows.Forms.Label _lblResult;              // big PASS/FAIL banner
    private readonly System.Windows.Forms.ContextMenuStrip _ctxMenu;     // context menu for copy/save/clear
    /// <summary>
    /// Set from the context at the start of each run, before the runner starts, so the logs folder
    /// can be opened even after a failed run; null until the first run.
    /// </summary>
    private string _lastRunDir;                                          // last run logs folder
    /// <summary>
    /// One runner for the form's lifetime: OnOutput is subscribed once in the constructor, while
    /// OnComplete is added and removed around each run.
    /// </summary>
    private readonly CmdDloaderRunner _runner = new();

    public DebugForm(MainForm owner)
    {
        _owner = owner;
        Text = "DEBUG MODE — Device Flash Test";
        Width = 1100; Height = 740;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;

        // Banner label at top
        var banner = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 36,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold),
            BackColor = System.Drawing.Color.DimGray,
            ForeColor = System.Drawing.Color.White,
            Text = "En attente…"
        };
        _lblResult = banner;

        _txt = new System.Windows.Forms.TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
            Dock = System.Windows.Forms.DockStyle.Fill,
            Font = new System.Drawing.Font("Consolas", 9),
            BackColor = System.Drawing.Color.Black,
            ForeColor = System.Drawing.Color.LimeGreen
        };

        _ctxMenu = new System.Windows.Forms.ContextMenuStrip();
        // Each menu item calls the same helper as the matching button or shortcut, so a behavior
        // change belongs in the helper, not here.
        var miCopy = new System.Windows.Forms.ToolStripMenuItem("Copier", null, (_, _) => CopySelectionText());
        var miCopyAll = new System.Windows.Forms.ToolStripMenuItem("Copier tout", null, (_, _) => CopyAllText());
        var miSelectAll = new System.Windows.Forms.ToolStripMenuItem("Tout selectionner", null, (_, _) => SelectAllText());
        var miCopyLine = new System.Windows.Forms.ToolStripMenuItem("Copier la ligne courante", null, (_, _) => CopyCurrentLine());
        var miFind = new System.Windows.Forms.ToolStripMenuItem("Rechercher...", null, (_, _) => FindInLog());
        var miClear = new System.Windows.Forms.ToolStripMenuItem("Effacer log", null, (_, _) => ClearLog());
        var miSaveAs = new System.Windows.Forms.ToolStripMenuItem("Sauver sous...", null, (_, _) => SaveLogAs());
        var miOpenRun = new System.Windows.Forms.ToolStripMenuItem("Ouvrir dossier run (logs)", null, (_, _) => OpenLogsFolder());
        _ctxMenu.Items.Add(miCopy);
        _ctxMenu.Items.Add(miCopyAll);
        _ctxMenu.Items.Add(miSelectAll);
        _ctxMenu.Items.Add(miCopyLine);
        _ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _ctxMenu.Items.Add(miFind);
        _ctxMenu.Items.Add(miClear);
        _ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _ctxMenu.Items.Add(miSaveAs);
        _ctxMenu.Items.Add(miOpenRun);
        _txt.ContextMenuStrip = _ctxMenu;

        _btnCopy = new System.Windows.Forms.Button { Text = "Copier tout", Dock = System.Windows.Forms.DockStyle.Top, Height = 34 };
        _btnCopySelection = new System.Windows.Forms.Button { Text = "Copier selection", Dock = System.Windows.Forms.DockStyle.Top, Height = 34 };

        _btnRun = new System.Windows.Forms.Button
        {
            Text = "Run Test Now",
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 40,
            BackColor = System.Drawing.Color.OrangeRed,       // RED = action button
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font(Font.FontFamily, 10, System.Drawing.FontStyle.Bold)
        };
        // Starts disabled and is enabled only once a run reaches its result block; the
        // context-menu entry is not gated and relies on the checks in OpenLogsFolder.
        _btnOpenLogs = new System.Windows.Forms.Button { Text = "Ouvrir logs", Dock = System.Windows.Forms.DockStyle.Top, Height = 34, Enabled = false };
        _btnClose = new System.Windows.Forms.Button { Text = "Close", Dock = System.Windows.Forms.DockStyle.Bottom, Height = 40 };

        // Docking is laid out from the last-added control back to the first: Close takes the
        // bottom edge, then banner, Copy all, Copy selection, Run and Open logs stack down from
        // the top, and the log box added first fills what is left.
        Controls.Add(_txt);
        Controls.Add(_btnOpenLogs);
        Controls.Add(_btnRun);
        Controls.Add(_btnCopySelection);
        Controls.Add(_btnCopy);
        Controls.Add(_lblResult);
        Controls.Add(_btnClose);

        // The button is disabled for the whole run, which keeps two runs from sharing the runner
        // and its completion callback at once.
        _btnRun.Click += async (_, _) => await RunAsync();
        _btnClose.Click += (_, _) => Close();
        _btnCopy.Click += (_, _) => CopyAllText();
        _btnCopySelection.Click += (_, _) => CopySelectionText();
        _btnOpenLogs.Click += (_, _) => OpenLogsFolder();

        // The runner may raise this from a worker thread; Append handles the switch to the UI
        // thread.
        _runner.OnOutput += Append;
    }

    private void Append(string line)
    {
        // BeginInvoke queues the call and returns at once, so the runner's thread is not blocked
        // and queued lines keep their order.
        if (InvokeRequired) { BeginInvoke(() => Append(line)); return; }
        _txt.AppendText(line + Environment.NewLine);
    }

    private async Task RunAsync()
    {
        // Re-enabled in the finally block below, whatever the outcome; the log box is cleared so
        // each saved stdout file holds one run only.
        _btnRun.Enabled = false;
        _btnOpenLogs.Enabled = false;
        _txt.Clear();
        SetResultBanner("En cours…", System.Drawing.Color.SteelBlue);

        try
        {
            // Block-scoped state shared with the completion callback
            bool isSuccess = false;
            // These locals are captured by the onComplete lambda and read only after tcs.Task
            // completes, which is what makes the writes visible here.
            string? resultImei = null;
            string? resultCom = null;
            var tcs = new TaskCompletionSource<bool>();

            // Throws when the owner cannot supply a context; the outer catch then logs the error
            // and shows the failure banner.
            var ctx = _owner.GetCurrentFlashContextOrThrow();
            _lastRunDir = ctx.RunDir;

            Append("╔═══════════════════════════════════════════════════════════╗");
            // Left-aligned padding closes the box, e.g. a 10-character target gets 40 spaces;
            // longer values push the right border out.
            Append($"║ Target: {ctx.TargetId,-50} ║");
            Append($"║ Firmware: {Path.GetFileName(ctx.FirmwarePath),-46} ║");
            Append($"║ CmdDloader: {ctx.CmdDloaderExe,-46} ║");
            Append("╚═══════════════════════════════════════════════════════════╝");
            Append("");

            // Ensure run dir exists — stdout file lives there
            Directory.CreateDirectory(ctx.RunDir);
            // The log is written here only at the end, after the result block, so the file holds
            // the full run summary.
            var stdoutPath = Path.Combine(ctx.RunDir, "stdout_cmdloader.txt");
            Append($"[*] Run directory: {ctx.RunDir}");
            Append($"[*] Waiting for device (press Key 4 and insert USB)…");
            Append("");

            // The summary argument is ignored; only the pass flag, identifier and port are kept
            // for the result block.
            Action<bool, string, string?, string?> onComplete = (success, summary, imei, com) =>
            {
                isSuccess = success;
                resultImei = imei;
                resultCom = com;
                tcs.SetResult(true);
            };

            // Subscribed before the runner starts so a completion raised during RunAsync is not
            // missed.
            _runner.OnComplete += onComplete;
            try
            {
                // Strips the prefix case-insensitively, e.g. "COM7" gives "7" and "com12" gives
                // "12"; with no detected port null is passed on to the runner.
                var comPortNum = ctx.DetectedComPort?.Replace("COM", "", StringComparison.OrdinalIgnoreCase);
                if (ctx.DetectedComPort != null)
                    Append($"[*] Using detected port: {ctx.DetectedComPort}");

                 // The runner is awaited first, then the callback's signal; pass/fail and the
                 // reported values come only from that callback.
                 await _runner.RunAsync(ctx.CmdDloaderExe, ctx.FirmwarePath, comPortNum, timeoutSec: 600);
                await tcs.Task;
            }
            finally
            {
                // Removed in finally so a later run's completion cannot reach this run's lambda
                // and completion source.
                _runner.OnComplete -= onComplete;
            }

            Append("");
            Append("╔═══════════════════════════════════════════════════════════╗");
            Append($"║ RESULT: {(isSuccess ? "✅ PASS" : "❌ FAIL"),-50} ║");
            Append($"║ IMEI: {resultImei ?? "(not detected)",-52} ║");
            Append($"║ COM: {resultCom ?? "(not detected)",-52} ║");
            Append("╚═══════════════════════════════════════════════════════════╝");
            Append("");

            Append($"[*] Stdout saved: {stdoutPath}");

            // Only the normal path enables Open logs; after an exception it stays disabled until a
            // later run.
            _btnOpenLogs.Enabled = true;
            SetResultBanner(isSuccess ? "SUCCESS" : "ECHEC",
                            isSuccess ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed);

            // Saved after the banner and result block but before the diagnostic line, which
            // therefore appears only in the window.
            await File.WriteAllTextAsync(stdoutPath, _txt.Text, Encoding.UTF8);

            // Auto-export diagnostic ZIP to Diagnostics/
            try
            {
                // The exporter is rooted at the application folder, so the ZIP lands under its
                // Diagnostics folder rather than the run folder.
                var exporter = new DiagnosticsExporter(AppPaths.FromRoot(AppContext.BaseDirectory));
                // Falls back to the executable path when the runner reports no command line; an
                // export failure is only logged and leaves the banner unchanged.
                var diagPath = await exporter.ExportAsync(_txt.Text, _runner.LastCommandLine ?? ctx.CmdDloaderExe, ctx.FirmwarePath);
                Append($"[✓] Diagnostic ZIP: {diagPath}");
            }
            catch (Exception ex)
            {
                Append($"[!] Diagnostic export failed: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            // Message and stack trace both go to the log, so they are also in anything copied or
            // saved from it.
            Append($"[ERROR] {ex.Message}");
            Append($"[ERROR] {ex.StackTrace}");
            SetResultBanner("ECHEC", System.Drawing.Color.DarkRed);
        }
        finally
        {
            _btnRun.Enabled = true;
        }
    }

    /// <summary>
    /// Clipboard.SetText rejects an empty string and fails if another process holds the clipboard;
    /// both cases end up as a log line.
    /// </summary>
    private void CopyAllText()
    {
        try { System.Windows.Forms.Clipboard.SetText(_txt.Text); }
        catch (Exception ex) { Append($"[ERROR] Copy failed: {ex.Message}"); }
    }

    private void CopySelectionText()
    {
        try
        {
            // The emptiness check avoids the exception SetText raises on empty text and reports
            // the case as information instead.
            if (!string.IsNullOrEmpty(_txt.SelectedText)) System.Windows.Forms.Clipboard.SetText(_txt.SelectedText);
            else Append("[INFO] Aucun texte selectionne.");
        }
        catch (Exception ex) { Append($"[ERROR] Copy selection failed: {ex.Message}"); }
    }

    private void SelectAllText()
    {
        _txt.SelectAll();
        _txt.Focus();
    }

    private void ClearLog() => _txt.Clear();

    private void CopyCurrentLine()
    {
        try
        {
            var pos = _txt.SelectionStart;
            // Caret offset to line index, e.g. a caret anywhere on the third line gives 2, which
            // indexes the Lines array.
            var lineIdx = _txt.GetLineFromCharIndex(pos);
            var lines = _txt.Lines;
            // On an empty box Lines is empty, so the bounds check sends it to the information
            // message.
            if (lineIdx >= 0 && lineIdx < lines.Length) System.Windows.Forms.Clipboard.SetText(lines[lineIdx]);
            else Append("[INFO] Ligne courante introuvable.");
        }
        catch (Exception ex) { Append($"[ERROR] Copy line failed: {ex.Message}"); }
    }

    private void SaveLogAs()
    {
        using var sfd = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Sauver log",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "debug_log.txt"
        };
        // Cancelling returns before any file is touched.
        if (sfd.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        try { File.WriteAllText(sfd.FileName, _txt.Text, Encoding.UTF8); }
        catch (Exception ex) { Append($"[ERROR] Save failed: {ex.Message}"); }
    }

    private void FindInLog()
    {
        // A small modal prompt built on the spot and disposed when the method returns.
        using var f = new System.Windows.Forms.Form
        {
            Text = "Rechercher",
            Width = 420,
            Height = 140,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var txt = new System.Windows.Forms.TextBox { Left = 12, Top = 12, Width = 380 };
        var ok = new System.Windows.Forms.Button { Text = "OK", Left = 232, Top = 48, Width = 75, DialogResult = System.Windows.Forms.DialogResult.OK };
        var cancel = new System.Windows.Forms.Button { Text = "Annuler", Left = 317, Top = 48, Width = 75, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        f.Controls.Add(txt);
        f.Controls.Add(ok);
        f.Controls.Add(cancel);
        // Enter confirms and Escape cancels through the dialog-result buttons.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        var q = txt.Text;
        if (string.IsNullOrWhiteSpace(q)) return;
        // Finds only the first case-insensitive match from the top, so repeating the same search
        // selects the same spot.
        var idx = _txt.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            Append("[INFO] Texte non trouve.");
            return;
        }
        // Selecting the match, scrolling to it and focusing the box together make it visible and
        // highlighted.
        _txt.SelectionStart = idx;
        _txt.SelectionLength = q.Length;
        _txt.ScrollToCaret();
        _txt.Focus();
    }

    // Handle Ctrl+C explicitly as a safety (covers cases where control context handler is missing)
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // The form sees these keys before the log box, so Ctrl+C copies the selection if any,
        // otherwise the whole log; returning true stops further handling.
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C))
        {
            if (!string.IsNullOrEmpty(_txt.SelectedText)) CopySelectionText();
            else CopyAllText();
            return true;
        }
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A))
        {
            SelectAllText();
            return true;
        }
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F))
        {
            FindInLog();
            return true;
        }
        // All other keys go through normal processing.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void OpenLogsFolder()
    {
        // Covers both the time before any run and a run folder removed since.
        if (string.IsNullOrWhiteSpace(_lastRunDir) || !Directory.Exists(_lastRunDir))
        {
            Append("[WARN] No logs folder available.");
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the folder in its file browser; a directory
            // cannot be started as a process without it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _lastRunDir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Append($"[ERROR] Open logs failed: {ex.Message}");
        }
    }

    private void SetResultBanner(string text, System.Drawing.Color backColor)
    {
        // Same marshaling as Append, so the banner can be set from any thread.
        if (InvokeRequired) { BeginInvoke(() => SetResultBanner(text, backColor)); return; }
        _lblResult.Text = text;
        _lblResult.BackColor = backColor;
    }
}

public sealed partial class DiagnosticsExporter
{
    /// <summary>
    /// Root for both the Diagnostics output folder and the Engine files read back into the ZIP.
    /// </summary>
    private readonly AppPaths _paths;

    public DiagnosticsExporter(AppPaths paths) => _paths = paths;

    /// <summary>
    /// Only the first three arguments are required; when the others are null the app info falls
    /// back to "Unknown" and the optional entries are left out.
    /// </summary>
    public async Task<string> ExportAsync(
        string stdout,
        string cmdline,
        string pacPath,
        string? appVersion = null,
        string? modelId = null,
        string? modelLabel = null,
        string? failureReason = null,
        string? comDiagnosticsJson = null)
    {
        // Local time to the second names the file, while the JSON timestamps below are UTC
        // round-trip strings.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var diagDir = Path.Combine(_paths.Root, "Diagnostics");
        Directory.CreateDirectory(diagDir);
        var zipPath = Path.Combine(diagDir, $"Diagnostic_{timestamp}.zip");

        // The archive is finished when this using ends at return, so the returned path points to a
        // complete ZIP.
        using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);

        var stdoutEntry = zip.CreateEntry("stdout_cmdloader.txt");
        // Each writer is disposed before the next entry is created because a ZIP opened for
        // creation allows only one open entry stream at a time.
        using (var writer = new System.IO.StreamWriter(stdoutEntry.Open()))
            await writer.WriteAsync(stdout);

        var cmdEntry = zip.CreateEntry("cmdline.txt");
        using (var writer = new System.IO.StreamWriter(cmdEntry.Open()))
            await writer.WriteAsync(cmdline);

        // Anonymous-object property names become the JSON keys.
        var env = new
        {
            Timestamp = DateTime.UtcNow.ToString("O"),
            WindowsVersion = GetWindowsVersion(),
            IsAdmin = IsRunningAsAdmin(),
            ComPorts = GetComPorts(),
            UnisocDriversPresent = DriverDetector.AreUnisocDriversPresent(),
            FailureReason = failureReason
        };
        var envEntry = zip.CreateEntry("env.json");
        using (var writer = new System.IO.StreamWriter(envEntry.Open()))
            await writer.WriteAsync(System.Text.Json.JsonSerializer.Serialize(env, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        var appInfo = new
        {
            AppVersion = appVersion ?? "Unknown",
            ModelId = modelId ?? "Unknown",
            ModelLabel = modelLabel ?? "Unknown",
            Timestamp = DateTime.UtcNow.ToString("O")
        };
        var appInfoEntry = zip.CreateEntry("app_info.json");
        using (var writer = new System.IO.StreamWriter(appInfoEntry.Open()))
            await writer.WriteAsync(System.Text.Json.JsonSerializer.Serialize(appInfo, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // Added only when real content is given; blank text adds no entry.
        if (!string.IsNullOrWhiteSpace(comDiagnosticsJson))
        {
            var comEntry = zip.CreateEntry("com_diagnostics.json");
            using (var writer = new System.IO.StreamWriter(comEntry.Open()))
                await writer.WriteAsync(comDiagnosticsJson);
        }

        // Firmware details are added only when the file exists; a failed hash is stored as "error"
        // rather than aborting the export.
        if (File.Exists(pacPath))
        {
            var fileName = Path.GetFileName(pacPath);
            var fileSize = new FileInfo(pacPath).Length;
            var sha256 = await ComputeSha256Async(pacPath);
            var fwInfo = new { FileName = fileName, SizeBytes = fileSize, Sha256 = sha256, FullPath = pacPath };
            var fwEntry = zip.CreateEntry("firmware.json");
            using (var writer = new System.IO.StreamWriter(fwEntry.Open()))
                await writer.WriteAsync(System.Text.Json.JsonSerializer.Serialize(fwInfo, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        var iniPath = Path.Combine(_paths.Root, "Engine", "CmdDloader.ini");
        if (File.Exists(iniPath))
        {
            var iniEntry = zip.CreateEntry("Engine/CmdDloader.ini");
            // These using declarations end with the if block, so both streams close before any
            // later entry is opened.
            using var src = File.OpenRead(iniPath);
            using var dst = iniEntry.Open();
            await src.CopyToAsync(dst);
        }

        var logsRoot = _paths.EngineLogRoot;
        if (Directory.Exists(logsRoot))
        {
            // A subfolder counts if its own last write time is within three days of local now,
            // e.g. one last written four days ago is skipped whole; only its top-level .log files
            // are taken.
            var threeDaysAgo = DateTime.Now.AddDays(-3);
            var subdirs = Directory.GetDirectories(logsRoot);
            foreach (var subdir in subdirs)
            {
                var dirInfo = new DirectoryInfo(subdir);
                if (dirInfo.LastWriteTime >= threeDaysAgo)
                {
                    var files = Directory.GetFiles(subdir, "*.log");
                    foreach (var file in files)
                    {
                        var entryPath = Path.Combine("Logs", Path.GetFileName(subdir), Path.GetFileName(file));
                        var entry = zip.CreateEntry(entryPath);
                        // Disposed at the end of each loop pass, keeping just one entry stream
                        // open at a time.
                        using var src = File.OpenRead(file);
                        using var dst = entry.Open();
                        await src.CopyToAsync(dst);
                    }
                }
            }
        }

        return zipPath;
    }

    private string GetWindowsVersion()
    {
        // Any exception is reported as "Unknown" so the environment block still serializes.
        try { return System.Environment.OSVersion.VersionString ?? ""; }
        catch { return "Unknown"; }
    }

    private bool IsRunningAsAdmin()
    {
        // Any failure to read the current identity is reported as not admin.
        try
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private async Task<string> ComputeSha256Async(string filePath)
    {
        try
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(filePath);
            // Hashing runs on the thread pool; the stream stays open until the await ends because
            // its using scope covers it.
            var hashBytes = await Task.Run(() => sha256.ComputeHash(stream));
            var sb = new StringBuilder();
            // Two lowercase hex digits per byte, so the 32-byte digest becomes 64 characters.
            foreach (var b in hashBytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        catch { return "error"; }
    }
}

public record DriverCheckResult(bool Present, string Reason);
