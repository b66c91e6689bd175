/*
 * Turns a failed flash run into log diagnostics and an error screen, and also prepares the
 * flashing engine's ini settings and checks the environment before a run. HandleFlashFailureUi
 * takes the failure summary. When the summary mentions "Startup Fail", it runs a driver diagnosis
 * and looks for a newer firmware file in the same folder, and it may offer a driver reinstall; in
 * every case it then shows the error screen and opens the engine log folder.
 * PreparePortableEngineConfiguration passes the firmware path, the ReadFlash paths and the COM
 * port through ReplaceIniKey and RewriteReadFlashPaths, and writes an ini file only when its text
 * changed. ConfirmFlashEnvironmentReadiness uses HasRecentStartupFailOnCurrentMachine and logs
 * environment warnings once, tracked by _flashRiskWarningAcknowledged. The remaining members build
 * the header buttons, the watermark labels, the image cache and the logo.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlashTool;

public partial class MainForm : Form
{
    /// <summary>
    /// Sets _lastFlashFailed and then picks a branch from the summary. The summary is matched by a
    /// case-insensitive substring test, so any text containing "startup fail" in any casing enters
    /// the diagnostic branch.
    /// </summary>
    private void HandleFlashFailureUi(string summary)
    {
        _lastFlashFailed = true;

        if (summary.Contains("Startup Fail", StringComparison.OrdinalIgnoreCase))
        {
            // The call is not awaited, so the diagnosis lines below are logged at once and do not
            // wait for the redistributable offer.
            TryOfferVcRedistAsync();
            
            // DIAGNOSTIC AUTOMATIQUE 🔍
            AppendLog("");
            AppendLog("🔍 Lancement du diagnostic automatique...");
            
            // Analyser le problème
            var diagnostic = AnalyzeDriverProblem(summary, false);
            
            // Ajouter rapport dans les logs
            var reportLines = DriverDiagnostic.GenerateReport(diagnostic).Split('\n');
            // The report is split on '\n' only. TrimEnd removes a leftover '\r' from CRLF text,
            // and blank lines are dropped so the log gets no empty rows.
            foreach (var line in reportLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    AppendLog(line.TrimEnd());
            }
            
            // Analyser le firmware chargé pour détecter un fichier plus récent voisin.
            var betterFirmware = !string.IsNullOrWhiteSpace(_downloadedFirmwarePath)
                ? FirmwareResolver.FindNewerAlternativeFirmware(_downloadedFirmwarePath)
                : null;

            // A newer firmware file found next to the current one takes precedence. The generic
            // root-cause block runs only when no such file exists and certainty is below 70. The
            // popup below depends only on certainty, so a neighbour file and a certainty of 70 or
            // more produce both the log lines and the dialog.
            if (betterFirmware is not null)
            {
                AppendLog("");
                AppendLog("🧭 Analyse firmware locale:");
                // The null-forgiving operator holds here, because betterFirmware can be non-null
                // only when _downloadedFirmwarePath was not blank.
                AppendLog("[ROOT-CAUSE] Le flash utilise actuellement: " + Path.GetFileName(_downloadedFirmwarePath!));
                AppendLog("[ROOT-CAUSE] Un fichier .pac plus récent ou différent est présent dans le même dossier: " + betterFirmware.FileName);
                // For example, a file written at 14:05 on a given day with 1048576 bytes logs its
                // date as yyyy-MM-dd, then "14:05 | 1048576 octets".
                AppendLog(string.Format("[ROOT-CAUSE] Firmware alternatif détecté: {0:yyyy-MM-dd HH:mm} | {1} octets", betterFirmware.LastWriteTime, betterFirmware.SizeBytes));
                AppendLog("[ROOT-CAUSE] Hypothèse forte: crash CmdDloader lié au handshake firmware/appareil, pas au driver flash principal.");
                AppendLog("[ROOT-CAUSE] Action recommandée: tester le .pac le plus récent depuis le dossier Firmware avant nouveau hard clean.");
            }
            else if (diagnostic.CertaintyPercentage < 70)
            {
                AppendLog("");
                AppendLog("[ROOT-CAUSE] Les drivers flash sont à jour et le VC++ n'est pas manquant.");
                AppendLog("[ROOT-CAUSE] Hypothèse forte: problème de mode téléphone, handshake CmdDloader ou incompatibilité firmware/PAC.");
                AppendLog("[ROOT-CAUSE] Vérifier en priorité: touche de flash maintenue, batterie retirée/remise, port COM correct, firmware ciblé.");

                // This extra hint is added only when the diagnosis itself flags a startup failure
                // with healthy drivers. It is never shown on the newer-firmware path.
                if (diagnostic.StartupFailWithHealthyDrivers)
                {
                    AppendLog("[ROOT-CAUSE] Comparer aussi l'environnement Windows local avec un PC de référence qui flashe correctement.");
                    AppendLog("[ROOT-CAUSE] Différence connue à surveiller: UAC désactivé sur REFPC01, alors qu'il peut rester actif sur un PC en échec.");
                }
            }

            // Afficher les actions uniquement si le diagnostic est fort.
            if (diagnostic.CertaintyPercentage >= 70)
            {
                AppendLog("");
                AppendLog($"🔴 DIAGNOSTIC: {diagnostic.CertaintyPercentage}% de certitude que c'est les drivers!");
                AppendLog("   → Mise à jour des drivers FORTEMENT recommandée");
                
                // The dialog is modal and owned by this form. Answering Yes starts the forced
                // driver reinstall; answering No does nothing more, and the failure screen below
                // is still shown.
                var result = MessageBox.Show(
                    this,
                    $"🔍 DIAGNOSTIC AUTOMATIQUE\n\n" +
                    $"Certitude: {diagnostic.CertaintyPercentage}% ({diagnostic.Severity})\n\n" +
                    $"Le problème de flash vient PROBABLEMENT des drivers Konnect obsolètes.\n\n" +
                    $"Voulez-vous mettre à jour les drivers MAINTENANT?\n\n" +
                    $"(Recommandation: Oui)",
                    "🔴 Drivers obsolètes détectés",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                
                if (result == DialogResult.Yes)
                {
                    DoForceReinstallDriversAsync();
                }
            }
        }

        // The retry instructions are built for every failure, whatever the summary says. Only the
        // flash key in step 6 varies, because it comes from GetFlashKey.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("L'installation a échoué.");
        sb.AppendLine();
        sb.AppendLine("📋 Pour réessayer :");
        sb.AppendLine("1️⃣  Débranchez le câble USB");
        sb.AppendLine("2️⃣  Retirez la batterie du téléphone");
        sb.AppendLine("3️⃣  Attendez 5 secondes (vider les condensateurs)");
        sb.AppendLine("4️⃣  Remettez la batterie");
        sb.AppendLine("5️⃣  NE PAS allumer le téléphone");
        sb.AppendLine($"6️⃣  Maintenez {GetFlashKey()}");
        sb.AppendLine("7️⃣  Branchez le câble USB (en maintenant)");
        sb.AppendLine("8️⃣  Relâchez après 2-3 secondes");
        sb.AppendLine("9️⃣  Cliquez sur « 🔄 Reboot USB » si vous voulez repartir proprement");
        sb.AppendLine("🔟  Vérifiez qu'un port type SPRD U2S Diag / SCI USB2Serial apparaît bien");
        sb.Append("1️⃣1️⃣  Cliquez sur « ↻ Recommencer le flash » pour relancer dans la foulée");

        SetHero(
            "❌ Échec de la mise à jour",
            sb.ToString(),
            HeroIcon.Error);

        // Resets the progress bar to block style at zero and hides it. It then restyles the
        // progress label as a red, bold, 36-pixel banner. RefreshHeroProgressLayout runs after the
        // height change so the layout accounts for the taller label.
        SetHeroState(HeroState.Error, "× Échec — Consultez les logs");
        pbDownload.Style = ProgressBarStyle.Blocks;
        pbDownload.Value = 0;
        pbDownload.Visible = false;
        lblDownloadProgress.Text = "❌ ÉCHEC — Vérifiez les logs";
        lblDownloadProgress.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        lblDownloadProgress.ForeColor = Color.White;
        lblDownloadProgress.BackColor = Color.FromArgb(220, 53, 69);
        lblDownloadProgress.Height = 36;
        lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
        lblDownloadProgress.Visible = true;
        RefreshHeroProgressLayout();

        // Re-enables the detect, done and exit buttons so the user can retry or leave after the
        // failure.
        btnDetectPhone.Visible = true;
        btnDetectPhone.Enabled = true;
        btnDone.Visible = true;
        btnDone.Enabled = true;
        btnExit.Visible = true;

        // The engine log folder is opened on every failure. If the folder is missing,
        // OpenEngineLogFolder skips it without any message.
        OpenEngineLogFolder();
    }

    /// <summary>
    /// Stop is enabled only during a busy flash for which no stop has been requested yet. The
    /// driver buttons are enabled only while visible, and the extract and uninstall buttons also
    /// need _driversOk.
    /// </summary>
    private void SetUiBusy(bool isBusy)
    {
        btnFlash.Enabled = !isBusy;
        btnStop.Enabled = isBusy && _isFlashing && !_flashStopRequested;
        btnBackToSelect.Enabled = !isBusy;
        btnExportDiagnostic.Enabled = !isBusy;
        btnDetectPhone.Enabled = !isBusy;
        btnInstallDrivers.Enabled = !isBusy && btnInstallDrivers.Visible;
        btnForceReinstallDrivers.Enabled = !isBusy && btnForceReinstallDrivers.Visible;
        btnExtractDrivers.Enabled = !isBusy && btnExtractDrivers.Visible && _driversOk;
        btnUninstallDrivers.Enabled = !isBusy && btnUninstallDrivers.Visible && _driversOk;
        btnCopyLastResult.Enabled = !isBusy;
    }

    /// <summary>
    /// A blank or whitespace-only summary is reported in the log and never touches the clipboard.
    /// </summary>
    private void CopyLastResult()
    {
        if (string.IsNullOrWhiteSpace(_lastFlashSummary))
        {
            AppendLog("[INFO] Aucun resultat a copier.");
            return;
        }
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, so any failure
            // is logged instead of being raised.
            Clipboard.SetText(_lastFlashSummary!);
        }
        catch (Exception ex)
        {
            AppendLog("[ERROR] Copy failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds IMEI and COM only when they are present. For example, "OK", "", "COM5" gives
    /// "OK | COM: COM5".
    /// </summary>
    private static string BuildLastResultText(string summary, string imei, string com)
    {
        var line = summary;
        // Whitespace-only IMEI and COM values count as absent. When both are present, IMEI always
        // comes before COM, for example "OK | IMEI: 123 | COM: COM5".
        if (!string.IsNullOrWhiteSpace(imei))
        {
            line += " | IMEI: " + imei;
        }
        if (!string.IsNullOrWhiteSpace(com))
        {
            line += " | COM: " + com;
        }
        return line;
    }

    private void OpenEngineLogFolder()
    {
        try
        {
            if (Directory.Exists(_paths.EngineLogRoot))
            {
                // UseShellExecute lets the shell open the directory in a file browser. A missing
                // directory is skipped silently, and any other failure is logged.
                Process.Start(new ProcessStartInfo { FileName = _paths.EngineLogRoot, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            AppendLog("[ERROR] Open logs failed: " + ex.Message);
        }
    }

    private void BrowseFirmwarePac()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Sélectionnez le firmware (.pac)",
            Filter = "Firmware Konnect (*.pac)|*.pac|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = Path.Combine(_paths.Root, "Firmware")
        };

        // Cancelling leaves _downloadedFirmwarePath and the badges as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The path is stored before validation, so a file that fails validation stays as the
        // current path while _firmwareOk is false.
        _downloadedFirmwarePath = dialog.FileName;
        AppendLog("📂 Firmware sélectionné: " + _downloadedFirmwarePath);

        // Validation runs off the UI thread. Every control and flag update is sent back through
        // BeginInvoke.
        _ = Task.Run(async () =>
        {
            try
            {
                // When no model is selected, the exception goes to the catch below, which marks
                // the firmware invalid and re-enables the browse button.
                if (_selectedTarget is null) throw new InvalidOperationException("Aucun modèle sélectionné.");
                BeginInvoke(new Action(() =>
                {
                    SetBadge(lblBadgeFirmware, UiBadgeState.Busy, "📦 Firmware : vérif...");
                    btnBrowseFirmware.Enabled = false;
                }));

                // Checks the chosen file against the selected target's firmware data. Any
                // exception it throws follows the error path.
                await FirmwareResolver.ValidateFirmwareAsync(_downloadedFirmwarePath!, _selectedTarget!.Firmware);

                BeginInvoke(new Action(() =>
                {
                    _firmwareOk = true;
                    _firmwareDetail = Path.GetFileName(_downloadedFirmwarePath);
                    SetBadge(lblBadgeFirmware, UiBadgeState.Ok, "📦 Firmware : OK");
                    SetBadge(lblBadgeReady, UiBadgeState.Ok, "✅ Prêt : OUI");
                    AppendLog("✅ Firmware validé.");
                    btnBrowseFirmware.Enabled = true;
                    UpdateFlashUxState();
                    // Phone detection starts only after a successful validation, once the flash
                    // state has been refreshed.
                    StartPhoneDetection();
                }));
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() =>
                {
                    _firmwareOk = false;
                    SetBadge(lblBadgeFirmware, UiBadgeState.Error, "📦 Firmware : ERREUR");
                    SetBadge(lblBadgeReady, UiBadgeState.Error, "✅ Prêt : NON");
                    AppendLog("❌ Firmware invalide: " + ex.Message);
                    btnBrowseFirmware.Enabled = true;
                    UpdateFlashUxState();
                }));
            }
        });
    }

    /// <summary>
    /// Errors are caught and logged, never rethrown, so the caller carries on with whatever the ini
    /// files already contain.
    /// </summary>
    private void PreparePortableEngineConfiguration(string firmwarePath, string detectedComPort)
    {
        try
        {
            LogFlashCheckpoint("CFG-01", "Préparation moteur " + _paths.EngineLabel);

            // Removes every "COM" in any casing and trims the rest. For example, "COM5" gives "5"
            // and "com 12" gives "12", while an empty or missing port gives "0".
            var effectiveComPort = string.IsNullOrWhiteSpace(detectedComPort)
                ? "0"
                : detectedComPort.Replace("COM", "", StringComparison.OrdinalIgnoreCase).Trim();

            var settingDir = Path.Combine(_paths.EngineRoot, "Bin", "Setting");
            // With no Setting directory, the method returns without logging anything.
            if (!Directory.Exists(settingDir)) return;

            var readFlashDir = Path.Combine(_paths.EngineRoot, "Bin", "ReadFlash");
            var iniFiles = new[]
            {
                Path.Combine(settingDir, "ResearchDownload.ini"),
                Path.Combine(settingDir, "UpgradeDownload.ini"),
            };

            var updatedFiles = new List<string>();
            // Each of the two ini files is optional; a missing one is skipped.
            foreach (var iniPath in iniFiles)
            {
                if (!File.Exists(iniPath)) continue;

                LogFlashCheckpoint("CFG-02", "Lecture " + Path.GetFileName(iniPath));
                var original = File.ReadAllText(iniPath, Encoding.UTF8);
                var updated = original;
                // The three rewrites are chained on the same text: the packet path, then the
                // ReadFlash paths, then the port. Each step works on the output of the previous
                // one.
                updated = ReplaceIniKey(updated, "Download_Packet", "packet", firmwarePath);
                updated = RewriteReadFlashPaths(updated, readFlashDir);
                updated = ReplaceIniKey(updated, "Serial port", "Port", effectiveComPort);

                // The ordinal comparison avoids a write when nothing changed.
                // RewriteReadFlashPaths always rejoins lines with Environment.NewLine, so a file
                // whose line endings differ from it counts as changed and is rewritten.
                if (!string.Equals(original, updated, StringComparison.Ordinal))
                {
                    File.WriteAllText(iniPath, updated, Encoding.UTF8);
                    updatedFiles.Add(_paths.ToPortableDisplayPath(iniPath));
                    LogFlashCheckpoint("CFG-03", "Écriture " + Path.GetFileName(iniPath));
                }
            }

            if (updatedFiles.Count > 0)
            {
                AppendLog("[ENGINE-CONFIG] " + _paths.EngineLabel + " synchronisé pour la release courante.");
                foreach (var updated in updatedFiles)
                {
                    AppendLog("[ENGINE-CONFIG]   • " + updated);
                }
                AppendLog("[ENGINE-CONFIG] Packet actif: " + _paths.ToPortableDisplayPath(firmwarePath) + " | Port série: " + effectiveComPort);
            }
            else
            {
                // This checkpoint is logged when neither file needed a write, or when both were
                // missing.
                LogFlashCheckpoint("CFG-04", "Aucune modification ini nécessaire");
            }
        }
        catch (Exception ex)
        {
            LogFlashCheckpoint("CFG-EX", ex.Message);
            AppendLog("[ENGINE-CONFIG] ⚠️ Synchronisation ini impossible: " + ex.Message);
        }
    }

    /// <summary>
    /// Normalizes line endings, tracks the current section from "[...]" headers and replaces only
    /// the first matching key inside the target section. The key keeps its own spelling from the
    /// file, and the spaces around '=' are dropped. For example, "[Serial port]" then "Port = 3"
    /// with value "5" gives "Port=5". If the key is absent, the original content is returned with
    /// its line endings unchanged.
    /// </summary>
    private static string ReplaceIniKey(string content, string section, string key, string value)
    {
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var targetSection = "[" + section + "]";
        var inSection = false;

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                // Any header resets the flag, so keys under a later section with the same key name
                // are never touched. Section names match case-insensitively.
                inSection = string.Equals(trimmed, targetSection, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inSection) continue;
            var idx = lines[i].IndexOf('=');
            if (idx < 0) continue;
            var currentKey = lines[i].Substring(0, idx).Trim();
            if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase)) continue;

            lines[i] = currentKey + "=" + value;
            // Returning right away means only the first occurrence of a duplicated key is
            // replaced.
            return string.Join(Environment.NewLine, lines);
        }

        return content;
    }

    /// <summary>
    /// In the [ReadFlash] section only, each key starting with "flash" keeps everything up to and
    /// including the last colon of its value that is not a drive letter's. The rest of the value is
    /// replaced by the same file name placed under readFlashDir. The section name is matched
    /// case-insensitively.
    /// </summary>
    private static string RewriteReadFlashPaths(string content, string readFlashDir)
    {
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var inReadFlash = false;

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                inReadFlash = string.Equals(trimmed, "[ReadFlash]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inReadFlash) continue;
            // The test runs on the trimmed line and is case-insensitive, so any key such as
            // "FlashA" or "flash_x" qualifies.
            if (!trimmed.StartsWith("flash", StringComparison.OrdinalIgnoreCase)) continue;

            var idx = lines[i].IndexOf('=');
            if (idx < 0) continue;
            var value = lines[i].Substring(idx + 1);
            // For example, "0x0:D:\old\a.bin" finds the colon after D at index 5. The drive-letter
            // test moves it back to index 3, which gives "0x0:" as the kept part and "a.bin" as
            // the file name.
            var colonIdx = value.LastIndexOf(':');
            // A path written by an earlier rewrite starts with a drive letter ("...:C:\..."),
            // whose colon belongs to the path.
            if (colonIdx >= 2 && value[colonIdx - 2] == ':' && char.IsLetter(value[colonIdx - 1])
                && colonIdx < value.Length - 1 && (value[colonIdx + 1] == '\\' || value[colonIdx + 1] == '/'))
                colonIdx -= 2;
            // A value with no colon, or one that ends with its colon, has no file part and is left
            // as is.
            if (colonIdx < 0 || colonIdx >= value.Length - 1) continue;

            var diskPart = value.Substring(0, colonIdx + 1);
            // Only the file name survives, so any directory in the old value is replaced by
            // readFlashDir.
            var sourceLeaf = Path.GetFileName(value.Substring(colonIdx + 1).Trim());
            if (string.IsNullOrWhiteSpace(sourceLeaf)) continue;

            var rewritten = Path.Combine(readFlashDir, sourceLeaf);
            // The key text and '=' are kept verbatim. Only the value is rebuilt, from the kept
            // part and the new path.
            lines[i] = lines[i].Substring(0, idx + 1) + diskPart + rewritten;
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in a fixed order. PS2257 and UART errors are checked first, and other summaries
    /// without a startup marker come back unchanged. When the driver check calls for an update, the
    /// summary also comes back unchanged. A missing VC++ runtime comes next, and after that the log
    /// markers classify how far the handshake got.
    /// </summary>
    private string RefineCmdDloaderFailureSummary(string summary)
    {
        if (summary.Contains("PS2257", StringComparison.OrdinalIgnoreCase)
            || summary.Contains("Uart send error", StringComparison.OrdinalIgnoreCase))
        {
            return "PS2257 / Uart send error — Handshake initial OK, packet OK, FDL démarré, puis la liaison série s'est interrompue. Vérifier en priorité câble USB, port USB direct, stabilité batterie/alimentation, maintien du mode download et, en test avancé, reproduire en mode sans échec pour écarter un conflit logiciel.";
        }

        if (!summary.Contains("Startup Fail", StringComparison.OrdinalIgnoreCase)
            && !summary.Contains("0xC0000005", StringComparison.OrdinalIgnoreCase))
        {
            return summary;
        }

        var driverCheck = DriverVersionChecker.CheckInstalledDriverVersion();
        var vcInstalled = VcRedistInstaller.IsInstalled();
        // This scans the whole log text box, so markers left by an earlier run still in the box
        // also count.
        var logs = txtLog.Text ?? string.Empty;
        var hasInsertDevice = logs.Contains("Insert Device", StringComparison.OrdinalIgnoreCase);
        var hasPacketStart = logs.Contains("Start loading packet", StringComparison.OrdinalIgnoreCase)
            || logs.Contains("Loading packet progress", StringComparison.OrdinalIgnoreCase);

        // Any pending driver action leaves the summary as it was for the driver diagnosis in
        // HandleFlashFailureUi.
        if (driverCheck.Action != DriverUpdateAction.None)
        {
            return summary;
        }

        if (!vcInstalled)
        {
            return "Startup Fail (0xC0000005) — Visual C++ Redistributable manquant ou incomplet sur ce PC.";
        }

        if (!hasInsertDevice && !hasPacketStart)
        {
            return "Startup Fail (0xC0000005) — Handshake non démarré: crash CmdDloader avant initialisation du framework sur ce PC. Drivers flash OK; suspect CDLFWDriver (driver USB kernel Konnect), environnement Windows local ou handshake USB/COM très précoce. Un test en mode sans échec peut aider à confirmer un conflit logiciel.";
        }

        if (hasInsertDevice && !hasPacketStart)
        {
            return "Startup Fail (0xC0000005) — Handshake partiel: device détecté, mais crash avant chargement réel du packet. Drivers flash OK; suspect handshake device/COM, état téléphone ou conflit d'environnement.";
        }

        if (hasPacketStart)
        {
            return "Startup Fail (0xC0000005) — Handshake avancé: crash après début d'initialisation du packet. Drivers flash OK; vérifier firmware/PAC, stabilité USB et environnement local.";
        }

        return "Startup Fail (0xC0000005) — Crash CmdDloader sur ce PC alors que les drivers flash sont déjà OK. Vérifier en priorité CDLFWDriver (driver USB kernel Konnect), le handshake USB/COM et l'environnement Windows local.";
    }

    /// <summary>
    /// Always returns true; warnings are logged, never shown as a dialog. Once
    /// _flashRiskWarningAcknowledged is set, later calls return at once without checking again.
    /// </summary>
    private bool ConfirmFlashEnvironmentReadiness()
    {
        if (_flashRiskWarningAcknowledged)
        {
            return true;
        }

        var warnings = new List<string>();
        var hints = new List<string>();
        // The UAC state is a nullable flag. Comparing with true makes an unknown state count as
        // not enabled.
        var (uacEnabled, _) = GetUacState();

        // The machine name is compared case-insensitively, so the reference machine never receives
        // the UAC warning.
        if (!string.Equals(Environment.MachineName, "REFPC01", StringComparison.OrdinalIgnoreCase)
            && uacEnabled == true)
        {
            warnings.Add("UAC Windows actif sur ce PC alors que le PC de référence REFPC01 flashe avec UAC désactivé.");
            hints.Add("Si le flash plante avant 'Insert Device', rapprocher temporairement le réglage UAC du PC de référence puis redémarrer.");
        }

        try
        {
            // A failure to resolve the root or read the drive type is swallowed, and this warning
            // is simply skipped.
            var root = Path.GetPathRoot(_paths.Root);
            if (!string.IsNullOrWhiteSpace(root))
            {
                var drive = new DriveInfo(root!);
                if (drive.DriveType == DriveType.Removable)
                {
                    warnings.Add("La release est lancée depuis un lecteur amovible (" + drive.Name + ").");
                    hints.Add("Copier la release sur le disque local du PC avant de retenter le flash.");
                }
            }
        }
        catch
        {
        }

        if (HasRecentStartupFailOnCurrentMachine())
        {
            warnings.Add("Un 'Startup Fail (0xC0000005)' a déjà été observé récemment sur cette machine.");
            hints.Add("Tester d'abord les écarts d'environnement (UAC, disque local, port USB direct, séquence batterie/touche flash).");
        }

        // With no warnings, the flag stays unset, so the next call checks again.
        if (warnings.Count == 0)
        {
            return true;
        }

        AppendLog(string.Empty);
        AppendLog("[PRECHECK] Alerte environnement avant flash:");
        foreach (var warning in warnings)
        {
            AppendLog("[PRECHECK]   • " + warning);
        }

        // Hints are deduplicated case-insensitively before logging. Warnings are logged as they
        // are.
        foreach (var hint in hints.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            AppendLog("[PRECHECK]   → " + hint);
        }

        _flashRiskWarningAcknowledged = true;
        AppendLog("[PRECHECK] Avertissement environnement journalisé sans popup bloquante.");
        return true;
    }

    /// <summary>
    /// Reads up to the five most recently written execution logs for this machine. Any one of them
    /// containing either startup-failure marker gives true. A missing directory or any I/O error
    /// gives false.
    /// </summary>
    private bool HasRecentStartupFailOnCurrentMachine()
    {
        try
        {
            if (!Directory.Exists(_paths.ExecutionLogDir))
            {
                return false;
            }

            // The machine name is part of the file pattern. For example, a machine named "PC7"
            // matches "execution_PC7_*.log" and no other machine's logs.
            var files = Directory.GetFiles(_paths.ExecutionLogDir, "execution_" + Environment.MachineName + "_*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(5)
                .ToArray();

            foreach (var file in files)
            {
                var content = File.ReadAllText(file);
                if (content.Contains("Startup Fail", StringComparison.OrdinalIgnoreCase)
                    || content.Contains("0xC0000005", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Adds two copies of the label. The header copy keeps to the top-right corner as the header
    /// resizes. The footer copy is docked to the top and right-aligned.
    /// </summary>
    private void AddBuildWatermark()
    {
        var text = "PUBLIC";
        var green = Color.ForestGreen;

        // Label discret coin supérieur droit (header) — visibilité secondaire
        var watermark = CreateWatermarkLabel(text, green);
        panelSelectHeader.Controls.Add(watermark);
        PositionWatermark(panelSelectHeader, watermark);

        var watermarkFlash = CreateWatermarkLabel(text, green);
        watermarkFlash.AutoSize = false;
        watermarkFlash.Dock = DockStyle.Top;
        // "PUBLIC" has six characters, so the footer label is 90 pixels wide. Text of three
        // characters or fewer gets 44 pixels.
        watermarkFlash.Width = text.Length <= 3 ? 44 : 90;
        watermarkFlash.TextAlign = ContentAlignment.MiddleRight;
        watermarkFlash.Margin = new Padding(0);
        panelFlashFooter.Controls.Add(watermarkFlash);
    }

    /// <summary>
    /// Calling this again does nothing once the button exists. The button is created hidden and
    /// disabled.
    /// </summary>
    private void InitializeTargetsEditorButton()
    {
        if (_btnEditModels is not null) return;
        _btnEditModels = new Button
        {
            Text = "Éditer modèles",
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            BackColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnEditModels.Enabled = false;
        _btnEditModels.Visible = false;
        new ToolTip().SetToolTip(_btnEditModels, "Disabled in PUBLIC mode");
        panelSelectHeader.Controls.Add(_btnEditModels);
        PositionTargetsEditorButton();

        // Re-runs positioning on each header resize so the button stays right-aligned.
        panelSelectHeader.SizeChanged += (_, _) => PositionTargetsEditorButton();
    }

    private void PositionTargetsEditorButton()
    {
        if (_btnEditModels is null) return;
        // For example, a 400-pixel header with a 100-pixel button gives x = 288. The Math.Max
        // floor keeps the button at least 8 pixels from the left.
        var x = Math.Max(8, panelSelectHeader.ClientSize.Width - _btnEditModels.Width - 12);
        var y = 38;
        _btnEditModels.Location = new Point(x, y);
        _btnEditModels.BringToFront();
    }

    /// <summary>
    /// Calling this again does nothing once the button exists. Its placement depends on the models
    /// button.
    /// </summary>
    private void InitializeSplashEditorButton()
    {
        if (_btnEditSplash is not null) return;
        _btnEditSplash = new Button
        {
            Text = "Splash",
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            BackColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnEditSplash.Enabled = false;
        _btnEditSplash.Visible = false;
        panelSelectHeader.Controls.Add(_btnEditSplash);
        PositionSplashEditorButton();

        panelSelectHeader.SizeChanged += (_, _) => PositionSplashEditorButton();
    }

    private void PositionSplashEditorButton()
    {
        // Positioning needs the models button. If it does not exist yet, this is a no-op until a
        // later resize, so InitializeTargetsEditorButton must run first.
        if (_btnEditSplash is null || _btnEditModels is null) return;
        var x = Math.Max(8, panelSelectHeader.ClientSize.Width - _btnEditSplash.Width - 12);
        // Placed 6 pixels below the models button, at the same right margin.
        var y = _btnEditModels.Bottom + 6;
        _btnEditSplash.Location = new Point(x, y);
        _btnEditSplash.BringToFront();
    }

    /// <summary>
    /// An anchored, auto-sized white-on-colour label placed 10 pixels from the top;
    /// PositionWatermark computes its horizontal position.
    /// </summary>
    private static Label CreateWatermarkLabel(string text, Color backColor)
    {
        return new Label
        {
            AutoSize = true,
            Text = text,
            BackColor = backColor,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Padding = new Padding(6, 3, 6, 3),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(0, 10)
        };
    }

    private static void PositionWatermark(Control container, Label watermark)
    {
        // The handler recomputes x on each resize with an 8-pixel right margin and a minimum of 8.
        // The same calculation runs once right away for the initial layout.
        container.SizeChanged += (_, _) =>
        {
            var x = Math.Max(8, container.ClientSize.Width - watermark.Width - 8);
            watermark.Location = new Point(x, 10);
        };

        // Initial position
        var x = Math.Max(8, container.ClientSize.Width - watermark.Width - 8);
        watermark.Location = new Point(x, 10);
    }

    private void InitializeImageCache()
    {
        // Initialize image cache in user AppData directory for persistence
        var cacheRoot = Path.Combine(GetAppDataDir(), "Images");
        // The cache root is an Images folder under the application data directory returned by
        // GetAppDataDir.
        _imageCache = new ImageCache(cacheRoot);
    }

    /// <summary>
    /// The logo path is built from _root, not from _paths.Root. A missing file logs a warning, and
    /// a load error is caught and logged.
    /// </summary>
    private void LoadProductBranding()
    {
        try
        {
            // Charger le logo Zalvevex depuis le dossier Assets de la release
            var logoPath = Path.Combine(Path.Combine(_root, "Assets"), "zalvevex_black.png");
            if (File.Exists(logoPath))
            {
                // The same Bitmap instance is assigned to both picture boxes. Either box may be
                // null, and a null box is skipped.
                var logoImg = new Bitmap(logoPath);
                if (picLogoZalvevexSelect != null)
                    picLogoZalvevexSelect.Image = logoImg;

                if (picLogoZalvevexFlash != null)
                    picLogoZalvevexFlash.Image = logoImg;

                AppendLog("✅ Logo Zalvevex chargé depuis Assets");
            }
            else
            {
                AppendLog("⚠️ Logo non trouvé : " + logoPath);
            }
        }
        catch (Exception ex)
        {
            AppendLog("❌ Erreur chargement logo : " + ex.Message);
        }
    }
}
