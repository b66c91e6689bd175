using System;
using System.Text;
using System.Data;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using FlashTool.Services;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        // Export du diagnostic puis affichage du chemin de l'archive créée.
        private async Task DoExportDiagnosticAsync()
        {
            try
            {
                var exporter = new DiagnosticsExporter(_paths);
                var logContent = txtLog.Text;
                // When no firmware has been downloaded yet, a placeholder file name is passed
                // instead of null. The same value is passed for both firmware arguments.
                var firmwarePath = _downloadedFirmwarePath ?? "firmware.pac";
                var appVersion = Application.ProductVersion;
                var targetId = _selectedTarget?.Id ?? "UNKNOWN";
                var targetLabel = _selectedTarget?.Label ?? "UnknownModel";

                // The COM diagnostics JSON is built before the export starts, so it captures the
                // state at the moment the button was clicked.
                var comJson = BuildComDiagnosticsExportJson();
                var zipPath = await exporter.ExportAsync(
                    logContent,
                    firmwarePath,
                    firmwarePath,
                    appVersion,
                    targetId,
                    targetLabel,
                    null,
                    comJson);

                MessageBox.Show(this, $"Diagnostic exporté:\n{zipPath}", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Erreur export: {ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Affiche le dialogue de mot de passe pour activer le mode SAV.
        /// </summary>
        private void ShowSavModePassword()
        {
            var form = new Form
            {
                Text = "Mode SAV",
                Width = 300,
                Height = 150,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // Size is set after the initializer and overrides the 300×150 given there. The Cancel
            // button's right edge, at 315, needs the wider form.
            form.ControlBox = true;
            form.Owner = this;
            form.Size = new Size(320, 160);

            var lbl = new Label
            {
                Text = "Mot de passe SAV:",
                Left = 20,
                Top = 20,
                Width = 260
            };

            var txtPassword = new TextBox
            {
                Left = 20,
                Top = 50,
                Width = 260,
                PasswordChar = '*'
            };

            var btnOk = new Button
            {
                Text = "OK",
                Left = 150,
                Top = 90,
                Width = 80
            };

            var btnCancel = new Button
            {
                Text = "Annuler",
                Left = 235,
                Top = 90,
                Width = 80
            };

            btnOk.Click += (_, _) =>
            {
                // The dialog closes before the confirmation box is shown, so the message appears
                // over the main form. A wrong password leaves the dialog open for another try.
                if (CheckSavPassword(txtPassword.Text))
                {
                    form.Close();
                    MessageBox.Show(this, "Mode SAV activé. Fonctionnalités avancées disponibles.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "Mot de passe incorrect.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            btnCancel.Click += (_, _) => form.Close();

            // Permettre Enter pour valider
            txtPassword.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Handled stops the key from going on to the AcceptButton, so OK is not
                    // clicked twice.
                    e.Handled = true;
                    btnOk.PerformClick();
                }
            };

            form.Controls.Add(lbl);
            form.Controls.Add(txtPassword);
            form.Controls.Add(btnOk);
            form.Controls.Add(btnCancel);

            form.AcceptButton = btnOk;
            form.CancelButton = btnCancel;

            // ShowDialog is called with no owner argument. The parent is taken from Owner, which
            // was set above.
            form.ShowDialog();
        }

        // Vérifie le mot de passe SAV via son empreinte SHA256
        private static bool CheckSavPassword(string input)
        {
            const string SavPasswordHash = "900b194846ae523210db4ab7b0ed9b092bb3e8360b000a962f92248b7adb73df";
            using var sha = SHA256.Create();
            // A null input is hashed as an empty string, so the check never throws. The comparison
            // is lowercase hex against lowercase hex.
            var bytes = System.Text.Encoding.UTF8.GetBytes(input ?? "");
            var hash = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
            return hash == SavPasswordHash;
        }


        // Initialise le LogView normalisé une fois le RichTextBox palpable
        private void InitLog()
        {
            if (_log != null) return;
            if (txtLog == null || txtLog.IsDisposed) return;
            _log = new LogView(txtLog) { AutoScroll = true, AutoCollapseOnSuccess = true };

            // Crée une structure stable par défaut (évite l'impression "brute" et facilite le diagnostic).
            // Idempotent : BeginSection ne recrée pas une section déjà existante.
            SeedDefaultLogSections();
        }

        private void SeedDefaultLogSections()
        {
            if (_log == null) return;
            // Both this seeding and EnsureSection rely on BeginSection not duplicating a section
            // that already exists.
            _log.BeginSection("drivers", "DRIVERS — Vérification / Install", collapsible: false);
            _log.BeginSection("firmware", "FIRMWARE — Validation", collapsible: false);
            _log.BeginSection("com", "PORTS COM — Détection", collapsible: false);
            _log.BeginSection("flash", "FLASH — Exécution", collapsible: false);
        }

        // Nettoie les emojis de tête ajoutés par le code d'origine pour laisser
        // au LogView le soin d'appliquer ses propres icônes/couleurs (anti-doublon).
        private static string CleanLogMessageForRenderer(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;
            string cleaned = message.TrimStart();

            // Markers are compared by ordinal prefix, so "⚠️" must come before "⚠" and "ℹ️" before
            // "ℹ". Otherwise the shorter one would match and leave the variation selector behind.
            // The do/while loop strips stacked prefixes such as "✅ - text" until none remain.
            string[] markers = { "✅", "❌", "⚠️", "⚠", "⛔", "🧪", "ℹ️", "ℹ", "📦", "📱", "🔄", "🔍", "💡", "•", "-" };
            bool changed;
            do
            {
                changed = false;
                foreach (var marker in markers)
                {
                    if (cleaned.StartsWith(marker, StringComparison.Ordinal))
                    {
                        cleaned = cleaned.Substring(marker.Length).TrimStart();
                        changed = true;
                    }
                }
            } while (changed);

            return cleaned;
        }

        // UI methods
        private void ClearLog()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ClearLog));
                return;
            }
            if (_log != null)
            {
                _log.Clear();
                // Re-crée les 4 sections canoniques après clear() (sinon LogToSection
                // retomberait sur un RichTextBox vidé sans structure → effet "log brut").
                SeedDefaultLogSections();
                return;
            }
            // Fallback défensif si LogView indisponible.
            txtLog.Clear();
        }

        private void EnsureSection(string sectionId)
        {
            if (_log == null) return;
            if (_log.HasSection(sectionId)) return;
            // Crée la section à la volée si elle n'existe pas encore
            switch (sectionId)
            {
                case "drivers": _log.BeginSection("drivers", "DRIVERS — Vérification / Install", collapsible: false); break;
                case "firmware": _log.BeginSection("firmware", "FIRMWARE — Validation", collapsible: false); break;
                case "com": _log.BeginSection("com", "PORTS COM — Détection", collapsible: false); break;
                case "flash": _log.BeginSection("flash", "FLASH — Exécution", collapsible: false); break;
            }
        }

        // Devine la section cible d'un message via son contenu (logs historiques sans tag explicite).
        private static string? InferSectionId(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return null;
            string m = message.ToLowerInvariant();

            // Checks run in order and the first match wins. The substrings are broad: "inf" also
            // matches "information", and "com" matches "complete". Any reordering changes which
            // section a message lands in.
            if (m.Contains("driver") || m.Contains("uniso") || m.Contains("sprd") || m.Contains("inf")) return "drivers";
            if (m.Contains("firmware") || m.Contains(".pac") || m.Contains("valid")) return "firmware";
            if (m.Contains("port") || m.Contains("com") || m.Contains("usb") || m.Contains("téléphone")
                || m.Contains("telephone") || m.Contains("phone")) return "com";
            if (m.Contains("flash") || m.Contains("download") || m.Contains("install") || m.Contains("packet")) return "flash";
            return null;
        }

        private static bool IsTerminalSuccessMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            string m = message.ToLowerInvariant();
            return m.Contains("validé et prêt")
                || m.Contains("download successfully")
                || m.Contains("downloading finished")
                || m.Contains("flash terminé")
                || m.Contains("succès")
                || m.Contains("présents");
        }

        // Devine le niveau de log via des signaux dans le texte (emoji + mots-clés).
        private static LogView.Level InferLogLevel(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return LogView.Level.Info;

            string m = message.ToLowerInvariant();
            // Error is tested before Ok, so a line containing both "failed" and "success" is
            // logged as an error.
            if (m.Contains("⛔") || m.Contains("❌") || m.Contains("error") || m.Contains("erreur")
                || m.Contains("échec") || m.Contains("failed")) return LogView.Level.Error;
            if (m.Contains("⚠") || m.Contains("warn") || m.Contains("warning") || m.Contains("attention")) return LogView.Level.Warn;
            if (m.Contains("🧪") || m.Contains("debug") || m.Contains("détection drivers") || m.Contains("detection drivers")) return LogView.Level.Debug;
            // " ok" with a leading space, or "ok" at the start, avoids counting words like "token"
            // or "look" as success.
            if (m.Contains("✅") || m.Contains(" ok") || m.StartsWith("ok") || m.Contains("succès")
                || m.Contains("success") || m.Contains("validé") || m.Contains("prêt") || m.Contains("terminé"))
                return LogView.Level.Ok;
            return LogView.Level.Info;
        }

        // UI methods
        private void AppendLog(string message)
        {
            // Toujours vérifier InvokeRequired avant de toucher l'UI
            if (InvokeRequired)
            {
                // BeginInvoke queues the call without waiting. Messages from worker threads
                // therefore keep their order on the UI thread but may be shown after the caller
                // has moved on.
                BeginInvoke(new Action(() => AppendLog(message)));
                return;
            }

            try
            {
                // Écrire AUSSI dans le log unifié
                WriteToExecutionLog(message);

                // InitLog runs on every append but returns at once once _log exists. It stays null
                // only while txtLog is missing or disposed, and in that case the raw fallback
                // below is used.
                InitLog();

                // === Logs utilisateur normalisés ===
                // On n'ajoute plus le timestamp ici (le LogView en met un propre en début
                // de ligne, anti-doublon). On nettoie les emojis de tête que les callers
                // peuvent ajouter pour laisser LogView gérer ses propres icônes.
                string sanitizedMessage = CleanLogMessageForRenderer(message);

                if (_log != null)
                {
                    var level = InferLogLevel(sanitizedMessage);
                    string? sectionId = InferSectionId(sanitizedMessage);

                    // Garantie d'existence de la section avant écriture.
                    if (!string.IsNullOrWhiteSpace(sectionId)) EnsureSection(sectionId);

                    // sectionId may be null here. That happens when no keyword matched.
                    _log.LogToSection(sectionId, level, sanitizedMessage);

                    if (!string.IsNullOrWhiteSpace(sectionId))
                    {
                        // Error and Warn set the section status on any message. Ok is set only for
                        // the terminal phrases in IsTerminalSuccessMessage, so a routine "ok" line
                        // does not mark the section green.
                        if (level == LogView.Level.Error) _log.SetSectionStatus(sectionId, LogView.Level.Error);
                        else if (level == LogView.Level.Warn) _log.SetSectionStatus(sectionId, LogView.Level.Warn);
                        else if (level == LogView.Level.Ok && IsTerminalSuccessMessage(sanitizedMessage))
                        {
                            _log.SetSectionStatus(sectionId, LogView.Level.Ok);
                        }
                    }
                }
                else
                {
                    // Fallback défensif (LogView indisponible) : AppendText brut.
                    txtLog.AppendText(message + Environment.NewLine);
                }

                // Mettre à jour la barre de progression depuis CmdDloader
                // Patterns supportés: "No.1 Progress: 12%", "当前 No.1, progress is 12%"
                var progressMatch = Regex.Match(message, @"No\.(\d+).*?Progress:\s*(\d+)%", RegexOptions.IgnoreCase);
                if (progressMatch.Success &&
                    int.TryParse(progressMatch.Groups[1].Value, out var pkgNum) &&
                    int.TryParse(progressMatch.Groups[2].Value, out var percent))
                {
                    // Passer en mode déterminé dès qu'on a un pourcentage réel
                    if (pbDownload.Style == ProgressBarStyle.Marquee)
                        pbDownload.Style = ProgressBarStyle.Continuous;

                    if (pkgNum > 0)
                    {
                        if (_firstPackageNumber <= 0)
                            _firstPackageNumber = pkgNum;
                        // Package numbers are made relative to the first one seen. If the engine
                        // starts at No.3, then No.3 becomes package 1 and No.5 becomes package 3.
                        // The Max(1, ...) keeps a lower number than the first from producing zero
                        // or a negative index.
                        var newCurrentPkg = Math.Max(1, pkgNum - _firstPackageNumber + 1);
                        if (newCurrentPkg != _currentPackageNumber)
                            _lastReportedProgress = 0; // nouveau paquet : recommence à 0 localement
                        _currentPackageNumber = newCurrentPkg;
                        // The total is only ever raised to the highest package seen. It is never
                        // reset here, so it stays a lower bound until a later reset elsewhere.
                        _totalPackages = Math.Max(_totalPackages, newCurrentPkg);
                    }
                    // Reported percentages are capped at 95. Only a "Downloading Finished" or
                    // "Download Successfully" line moves the bar to 100, so a package reporting
                    // 100% never shows completion early.
                    _currentPackageProgress = Math.Clamp(percent, 0, 95);

                    // Monotone croissant : ne jamais reculer même si le log rapporte 0%.
                    // 95 = plafond applicatif jusqu'au vrai "downloading finished" du CDL.
                    _lastReportedProgress = Math.Max(_lastReportedProgress, _currentPackageProgress);
                    int nextPercent = _lastReportedProgress;

                    if (nextPercent < 100)
                    {
                        // Setting Value one above the target first and then back forces the bar to
                        // repaint at once instead of animating toward the new value. This only
                        // works below 100, because Value cannot exceed Maximum.
                        pbDownload.Value = nextPercent + 1;
                        pbDownload.Value = nextPercent;
                    }
                    else
                    {
                        pbDownload.Value = nextPercent;
                    }
                    lblDownloadProgress.Text = _currentPackageNumber > 0
                        ? $"📦 Installation... {nextPercent}% (Paquet {_currentPackageNumber})"
                        : $"📦 Installation... {nextPercent}%";
                    lblDownloadProgress.ForeColor = Color.FromArgb(200, 100, 0);
                }
                else if (message.Contains("progress is", StringComparison.OrdinalIgnoreCase))
                {
                    // These single-package lines match only when no "No.x ... Progress:" pattern
                    // matched first. Lines carrying both patterns go to the branch above.
                    var pm = Regex.Match(message, @"progress\s+is\s+(\d+)%", RegexOptions.IgnoreCase);
                    if (pm.Success && int.TryParse(pm.Groups[1].Value, out var singlePct))
                    {
                        if (pbDownload.Style == ProgressBarStyle.Marquee)
                            pbDownload.Style = ProgressBarStyle.Continuous;

                        _currentPackageProgress = Math.Clamp(singlePct, 0, 95);

                        // Nouveau paquet CDL : grand saut BAS brut → reset. Petit ✓ CDL → ignoré.
                        if (_currentPackageProgress + 15 < _lastReportedProgress)
                            _lastReportedProgress = 0;

                        int finalPct = Math.Max(_currentPackageProgress, _lastReportedProgress);
                        _lastReportedProgress = finalPct;

                        if (finalPct < 100)
                        {
                            pbDownload.Value = finalPct + 1;
                            pbDownload.Value = finalPct;
                        }
                        else
                        {
                            pbDownload.Value = finalPct;
                        }
                        lblDownloadProgress.Text = _currentPackageNumber > 0
                            ? $"📦 Installation... {finalPct}% (Paquet {_currentPackageNumber})"
                            : $"📦 Installation... {finalPct}%";
                        lblDownloadProgress.ForeColor = Color.FromArgb(200, 100, 0);
                    }
                }
                else if (message.Contains("Start Downloading", StringComparison.OrdinalIgnoreCase))
                {
                    // CDL a passé PreDownload — les paquets vont démarrer
                    lblDownloadProgress.Text = "⬇️ Téléchargement des paquets...";
                    lblDownloadProgress.ForeColor = Color.FromArgb(0, 90, 158);
                }
                else if (message.Contains("Downloading Finished", StringComparison.OrdinalIgnoreCase)
                      || message.Contains("Download Successfully", StringComparison.OrdinalIgnoreCase))
                {
                    // CDL a confirmé la fin — barre à 100%
                    if (pbDownload.Style == ProgressBarStyle.Marquee)
                        pbDownload.Style = ProgressBarStyle.Continuous;
                    pbDownload.Value = 100;
                    lblDownloadProgress.Text = "✓ Téléchargement terminé — 100%";
                    lblDownloadProgress.ForeColor = Color.FromArgb(0, 130, 60);
                }
            }
            catch (Exception ex)
            {
                // Ultime filet : ne jamais crasher l'UI sur un log
                try { txtLog.AppendText($"[LOG ERROR: {ex.GetType().Name}] {message}{Environment.NewLine}"); } catch { }
            }
        }

        // Écriture dans le log unifié
        private void WriteToExecutionLog(string message)
        {
            if (_executionLogger == null) return; // Logger pas encore démarré
            try
            {
                // Détecter le niveau par emoji/mot-clé
                if (message.Contains("⛔") || message.Contains("❌") || message.ToLowerInvariant().Contains("error") || message.ToLowerInvariant().Contains("erreur"))
                {
                    _executionLogger.Error(message);
                }
                else if (message.Contains("⚠") || message.ToLowerInvariant().Contains("warn") || message.ToLowerInvariant().Contains("attention"))
                {
                    _executionLogger.Warn(message);
                }
                else if (message.Contains("🧪") || message.ToLowerInvariant().Contains("debug"))
                {
                    _executionLogger.Debug(message);
                }
                else
                {
                    _executionLogger.Info(message);
                }
            }
            catch { /* ne pas propager */ }
        }

        // Retourne le dossier de données applicatives (créé si besoin) pour les fichiers temporaires
        private static string GetAppDataDir()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvevexFlashTool");
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Nom de fichier sain : caractères interdits sur NTFS remplacés par _
        private static string SafeFileName(string s)
        {
            // Only invalid file-name characters are replaced. Separators are included in that set,
            // so the result is always a single name and never a path.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        // Construit un nom d'archive lisible pour les drivers extraits (modèle + firmware dans le nom)
        private string BuildDriversArchiveName()
        {
            var modelId = _selectedTarget?.Id ?? "UNKNOWN";
            var modelLabel = _selectedTarget?.Label ?? "UnknownModel";
            var fwVersion = _selectedTarget?.Firmware?.Version ?? "NoFwVersion";
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The whole name is sanitized, including the date stamp and the .zip extension. Spaces
            // or slashes in labels or versions therefore become underscores or stay as spaces.
            return SafeFileName($"DriversExtract_{modelId}_{modelLabel}_{fwVersion}_{stamp}.zip");
        }

        // Supprime un fichier sans jamais propager d'exception (utilisé dans les finally)
        private static void TryDelete(string p)
        {
            try { File.Delete(p); } catch { }
        }

        // Calcule l'empreinte SHA256 (hexadécimal minuscule) d'un fichier
        private static string ComputeSha256Hex(string filePath)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            var hashBytes = sha.ComputeHash(fs);
            var sb = new StringBuilder(hashBytes.Length * 2);
            foreach (var b in hashBytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        // Crée un FlashContext valide à partir de l'état courant du formulaire, ou lève une exception explicite
        public FlashContext GetCurrentFlashContextOrThrow()
        {
            if (_selectedTarget == null)
                throw new InvalidOperationException("No target selected.");
            // The firmware file must both be set and exist on disk. A path to a deleted file fails
            // here rather than in the engine.
            if (string.IsNullOrWhiteSpace(_downloadedFirmwarePath) || !File.Exists(_downloadedFirmwarePath))
                throw new InvalidOperationException("Firmware not ready or not downloaded.");

            var cdl = _paths.CmdDloaderExe;
            if (!File.Exists(cdl))
                throw new FileNotFoundException("CmdDloader.exe not found.", cdl);

            // The run folder is named to the second. Two contexts built within the same second get
            // the same RunDir. The folder is only named here and not created.
            var runDir = Path.Combine(GetAppDataDir(), "Runs", $"run_{DateTime.Now:yyyyMMdd_HHmmss}");
            var ctx = new FlashContext
            {
                TargetId = _selectedTarget.Id,
                FirmwarePath = _downloadedFirmwarePath,
                CmdDloaderExe = cdl,
                EngineLogRoot = _paths.EngineLogRoot,
                RunDir = runDir,
                DetectedComPort = _detectedComPort
            };
            return ctx;
        }

        /// <summary>
        /// Affiche les options d'assistance.
        /// </summary>
        private async void ShowHelpDialog()
        {
            try
            {
                var buttonExport = new TaskDialogButton("Exporter rapport", enabled: true, allowCloseDialog: true);
                var buttonOk = TaskDialogButton.OK;
                
                var result = TaskDialog.ShowDialog(
                    owner: this,
                    page: new TaskDialogPage
                    {
                        Caption = "Assistance",
                        Heading = "Besoin d'aide ?",
                        Text = "Contactez votre revendeur Zalvevex ou le support Zalvevex.\n\nSite : zalvevex.com/support",
                        Buttons = { buttonExport, buttonOk },
                        Icon = TaskDialogIcon.Information
                    },
                    startupLocation: TaskDialogStartupLocation.CenterOwner);

                // Only the export button triggers the export. The OK button and closing the dialog
                // do nothing more.
                if (result == buttonExport)
                    await DoExportDiagnosticAsync();
            }
            catch
            {
                MessageBox.Show("Besoin d'aide ?\n\nContactez votre revendeur Zalvevex.\nSite : zalvevex.com/support",
                    "Assistance", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Nettoie un nom d'entrée d'archive (évite les chemins invalides ZIP→Explorer sous Windows)
        private static string SanitizeFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        // Calcule le chemin de toPath relatif au dossier fromPath
        private static string MakeRelativePath(string fromPath, string toPath)
        {
            if (string.IsNullOrEmpty(fromPath)) return toPath;
            if (string.IsNullOrEmpty(toPath)) return string.Empty;

            // The separator is added only to paths without an extension. A folder whose name
            // contains a dot is treated as a file, and the result is then relative to its parent.
            var fromUri = new Uri(AppendDirectorySeparatorChar(fromPath));
            var toUri = new Uri(toPath);
            // Paths with different schemes or hosts, such as a local path and a UNC path, cannot
            // be made relative. The absolute path is returned unchanged.
            if (fromUri.Scheme != toUri.Scheme || fromUri.Host != toUri.Host) return toPath;

            // Uri escapes characters such as spaces as %20. Unescaping gives back the real names,
            // but the result uses forward slashes.
            return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
        }

        // Ajoute le séparateur de dossier final à un chemin de dossier (sans extension)
        private static string AppendDirectorySeparatorChar(string path)
        {
            if (!Path.HasExtension(path) && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                return path + Path.DirectorySeparatorChar;
            return path;
        }

        /// <summary>
        /// Retourne l'information sur les drivers installés.
        /// </summary>
        private string? GetInstalledDriverInfo()
        {
            try
            {
                // Dossier INF standard de Windows pour les pilotes installés
                var driversPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                
                if (!Directory.Exists(driversPath))
                    return null;

                // Parcourir les fichiers .inf OEM
                var infFiles = Directory.GetFiles(driversPath, "oem*.inf", SearchOption.TopDirectoryOnly);
                
                // Only the first OEM INF that mentions Unisoc, Spreadtrum or SPRD is returned. An
                // unreadable INF is skipped and the search continues.
                foreach (var infFile in infFiles)
                {
                    try
                    {
                        var content = File.ReadAllText(infFile);
                        // Chercher les fichiers liés à Unisoc/SPRD
                        if (!content.Contains("Unisoc", StringComparison.OrdinalIgnoreCase) && 
                            !content.Contains("Spreadtrum", StringComparison.OrdinalIgnoreCase) && 
                            !content.Contains("SPRD", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var filename = Path.GetFileName(infFile);
                        var fileInfo = new FileInfo(infFile);
                        // Date du fichier sur le système = proxy de l'ancienneté (pas une date codée en dur de jadis)
                        var systemDate = fileInfo.LastWriteTime.ToString("yyyy-MM-dd");
                        
                        // Chercher DriverVer= dans le contenu (version réelle du pilote)
                        var driverVerMatch = Regex.Match(content, @"DriverVer\s*=\s*([^\r\n]+)", RegexOptions.IgnoreCase);
                        var driverVer = driverVerMatch.Success ? driverVerMatch.Groups[1].Value.Trim() : "version inconnue";

                        return $"{filename} (DriverVer: {driverVer}, Date système: {systemDate})";
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Effectue l'analyse diagnostique du problème de driver.
        /// </summary>
        private DriverDiagnostic.DiagnosticResult AnalyzeDriverProblem(string? lastErrorMessage = null, bool showDialog = false)
        {
            // Obtenir l'information du driver installé
            var driverInfo = DriverVersionChecker.CheckInstalledDriverVersion();
            
            var installedDate = driverInfo.InstalledDate;
            var installedVersion = driverInfo.InstalledVersion;
            
            // Convertir la date en DateTime? si possible
            System.DateTime? installedDateTime = null;
            // TryParse uses the current culture, so the same date string may parse differently, or
            // fail, depending on the machine's locale. A failure leaves the date null.
            if (!string.IsNullOrEmpty(installedDate) && System.DateTime.TryParse(installedDate, out System.DateTime dt))
            {
                installedDateTime = dt;
            }
            
            // Vérifier si le téléphone est présent et son port COM détecté
            var detected = DriverDetector.Check();
            // The phone counts as present only if the detector sees it and a COM port has been
            // recorded. Either one on its own is not enough.
            bool phonePresentWithComPort = detected.Present && !string.IsNullOrEmpty(_detectedComPort);

            // --- Triangulation modèle de CONFIANCE (fiabilité des alertes driver) ---
            var uac = GetUacState();
            bool lastFlashSucceeded = false;
            try
            {
                var runsDir = Path.Combine(_paths.Root, "execution");
                if (Directory.Exists(runsDir))
                {
                    // Derniers logs d'exécution : un flash antérieur réussi prouve que le pilote fonctionne.
                    var recentRuns = Directory.GetFiles(runsDir, "execution_*.log")
                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                        .Take(10);
                    foreach (var run in recentRuns)
                    {
                        // Each log is read in full into memory. Any I/O error stops the whole scan
                        // and leaves lastFlashSucceeded false.
                        if (File.ReadAllText(run).Contains("[RESULT] SUCCESS", StringComparison.OrdinalIgnoreCase))
                        {
                            lastFlashSucceeded = true;
                            break;
                        }
                    }
                }
            }
            catch { /* vérification best-effort, ne bloque jamais le diagnostic */ }

            var result = DriverDiagnostic.AnalyzeDriverIssue(
                installedVersion, installedDateTime, lastErrorMessage,
                lastFlashSucceeded, phonePresentWithComPort, uac.Enabled,
                BuildComparativeEnvironmentHint(uac.Enabled));
            var report = DriverDiagnostic.GenerateReport(result);
            
            _executionLogger?.Info($"[DIAGNOSTIC] Driver analysis: {result.CertaintyPercentage}% certainty, severity: {result.Severity}");
            
            if (showDialog)
            {
                // Afficher le rapport de diagnostic
                using var diagnosticForm = new Form
                {
                    Text = "Diagnostic: Drivers Obsolètes",
                    Width = 700,
                    Height = 600,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.Sizable,
                    MaximizeBox = true,
                    MinimizeBox = true,
                    Owner = this,
                    Icon = this.Icon  // Utilise l'icône de l'application
                };

                var txtReport = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Font = new Font("Consolas", 10),
                    Text = report,
                    BackColor = Color.White
                };

                var pnlButtons = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Width = diagnosticForm.ClientSize.Width,
                    Height = 50
                };

                var btnFermer = new Button
                {
                    Text = "Fermer",
                    Width = 100,
                    Height = 35,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                };
                // The Close button is placed using the form's client width at creation time, which
                // the panel already has. Its right anchor then keeps it in the corner when the form
                // is resized.
                btnFermer.Location = new System.Drawing.Point(
                    diagnosticForm.ClientSize.Width - btnFermer.Width - 20, 7);
                btnFermer.Click += (_, _) => diagnosticForm.Close();

                var btnUpdateDrivers = new Button
                {
                    Text = "⚠️ Mettre à jour drivers",
                    Width = 200,
                    Height = 35,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                    BackColor = result.Severity >= DriverDiagnostic.DiagnosticSeverity.High ? Color.OrangeRed : Color.Orange,
                    ForeColor = Color.White,
                    Enabled = result.IsObsoleteDriverSuspected
                };
                btnUpdateDrivers.Location = new System.Drawing.Point(20, 7);
                btnUpdateDrivers.Click += (_, _) => 
                {
                    diagnosticForm.Close();
                    // The form closes before reinstallation starts. The returned task is not
                    // awaited, so AnalyzeDriverProblem returns without waiting for it.
                    DoForceReinstallDriversAsync();
                };

                pnlButtons.Controls.Add(btnFermer);
                pnlButtons.Controls.Add(btnUpdateDrivers);
                // The report is added before the bottom panel, so the docked panel keeps its 50
                // pixels and the Fill text box takes the rest.
                diagnosticForm.Controls.Add(txtReport);
                diagnosticForm.Controls.Add(pnlButtons);
                diagnosticForm.ShowDialog(this);
                txtReport.Font.Dispose();
            }
            
            return result;
        }

        // État UAC : (EnableLUA, ConsentPromptBehaviorAdmin). Lecture registre seule, best-effort —
        // ne lève jamais d'exception. Sert à la triangulation du modèle de confiance du diagnostic.
        private static (bool? Enabled, int? ConsentBehavior) GetUacState()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
                // A missing policy key gives (null, null), the same as an exception. Callers
                // cannot tell "not set" from "unreadable".
                if (key == null) return (null, null);
                // EnableLUA counts as enabled for any non-zero DWORD. A missing value, or one of
                // another type, gives null rather than false.
                bool? enabled = (key.GetValue("EnableLUA") as int?) is int e ? e != 0 : null;
                int? consent = key.GetValue("ConsentPromptBehaviorAdmin") as int?;
                return (enabled, consent);
            }
            catch { return (null, null); }
        }
    }
}
