/*
 * Decides which serial port is the phone's flash port, hosts a splash-screen editor in a WebView2
 * window, and moves the user from model selection to the flash screen. Port detection runs as a
 * debounce: UpdatePendingComCandidate has to see the same port and name on enough calls before
 * ConfirmDetectedPort stores it, sets _phoneOk and stops _phoneTimer. The selection screen loads
 * targets.json with its SHA256 check and adds one model card per timer tick. Choosing a card runs
 * the driver check, resolves the firmware and validates it, and starts phone detection only after
 * that succeeds. Methods that change the _phoneOk, _firmwareOk or _driversOk flags then call
 * UpdateStatusUI.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;


#nullable enable

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the ports that fall below the flash threshold, with their score and reason text,
        /// highest score first and then by port name ignoring case. Keys are port names and values
        /// are friendly names, so the score and reason are both computed from the friendly name. An
        /// empty dictionary gives an empty list.
        /// </summary>
        private List<(string Com, string Friendly, int Score, string Reason)> BuildRejectedPortEntries(Dictionary<string, string> ports)
        {
            return ports
                .Select(kv =>
                {
                    int score = GetFlashPortScore(kv.Value);
                    // A score exactly equal to MinFlashPortScore counts as a candidate, so that
                    // port is left out of the rejected list.
                    bool isFlashCandidate = score >= MinFlashPortScore;
                    return (Name: kv.Key, Friendly: kv.Value, Score: score, IsFlashCandidate: isFlashCandidate, Reason: GetFlashPortDecisionReason(kv.Value));
                })
                .Where(x => !x.IsFlashCandidate)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => (x.Name, x.Friendly, x.Score, x.Reason))
                .ToList();
        }

        /// <summary>
        /// Debounces port detection across repeated calls. It returns true only after the same port
        /// and friendly name have been seen on enough consecutive calls. For example, with a
        /// required count of 3, the first call stores the pair with count 1 and returns false, the
        /// second raises it to 2, and the third returns true.
        /// </summary>
        private bool UpdatePendingComCandidate(string com, string friendly, int score)
        {
            // The port name and the friendly name must both match. So the same COM number
            // reappearing under a different device name restarts the count.
            bool isSameCandidate = string.Equals(_pendingComCandidate, com, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(_pendingComFriendlyName, friendly, StringComparison.OrdinalIgnoreCase);

            if (!isSameCandidate)
            {
                _pendingComCandidate = com;
                _pendingComFriendlyName = friendly;
                _pendingComCandidateScore = score;
                // The count starts at 1 because this call is the first sighting. This branch
                // always returns false, so even a required count of 1 needs a second call.
                _pendingComCandidateStableTicks = 1;
                _executionLogger?.Info($"[COM-DETECT] Candidat COM: {com} | score={score} | {friendly}");
                return false;
            }

            _pendingComCandidateStableTicks++;
            // Keeps the best score seen while the candidate stays stable.
            _pendingComCandidateScore = Math.Max(_pendingComCandidateScore, score);

            // Ports missing from the _baselinePorts snapshot are treated as newly plugged in and
            // use NewPortStableTicksRequired. Ports that were already present use
            // ExistingPortStableTicksRequired.
            bool isNewPort = !_baselinePorts.ContainsKey(com);
            int requiredTicks = isNewPort ? NewPortStableTicksRequired : ExistingPortStableTicksRequired;

            // The count is never reset here, so later calls with the same pair keep returning true
            // until ResetPendingComCandidate clears it.
            return _pendingComCandidateStableTicks >= requiredTicks;
        }

        /// <summary>
        /// Clears the debounce state so the next UpdatePendingComCandidate call starts a fresh
        /// count from 1.
        /// </summary>
        private void ResetPendingComCandidate()
        {
            _pendingComCandidate = null;
            _pendingComFriendlyName = null;
            _pendingComCandidateScore = 0;
            _pendingComCandidateStableTicks = 0;
        }

        /// <summary>
        /// Records the confirmed port, marks the phone as present and clears the pending candidate.
        /// It logs one of three messages, refreshes the status display and stops the phone polling
        /// timer, so detection ends here.
        /// </summary>
        private void ConfirmDetectedPort(string com, string friendly, bool isNewPort)
        {
            // The score is recomputed from the friendly name alone. The highest pending score kept
            // by UpdatePendingComCandidate is not used.
            int score = GetFlashPortScore(friendly);
            _detectedComPort = com;
            _detectedComFriendlyName = friendly;
            _detectedComConfidenceScore = score;
            _detectedComConfidenceLabel = GetFlashPortConfidenceLabel(score);

            _phoneOk = true;
            _phoneDetail = $"{com} — {_detectedComConfidenceLabel} ({score})";
            ResetPendingComCandidate();

            // The reconnect-after-reset message takes priority over the new-port message. The flag
            // is cleared so that message appears only once per reset.
            if (_wasWaitingForUnplug)
            {
                AppendLog($"🎉 Téléphone rebranché avec succès après reset !");
                AppendLog($"✅ COM vérifié : {friendly} — {_detectedComConfidenceLabel} ({score})");
                _wasWaitingForUnplug = false;
            }
            else if (isNewPort)
            {
                AppendLog($"✅ Nouveau COM vérifié : {friendly} — {_detectedComConfidenceLabel} ({score})");
            }
            else
            {
                AppendLog($"✅ COM flash confirmé : {friendly} — {_detectedComConfidenceLabel} ({score})");
            }

            _executionLogger?.Info($"[COM-DETECT] COM vérifié: {com} | score={score} | confiance={_detectedComConfidenceLabel} | {friendly}");
            UpdateStatusUI();
            // The status display is refreshed before polling stops, so the UI already shows the
            // phone as detected.
            _phoneTimer?.Stop();
        }

        // ======== SPLASH SCREEN EDITOR ========

        private string GetSplashConfigJson()
        {
            // The config lives under the application base directory. If the file is missing, a
            // built-in default JSON with the title, subtitle and two logo file names is returned
            // instead of an error.
            string configPath = Path.Combine(AppContext.BaseDirectory, "Config", "splash.json");
            if (!File.Exists(configPath))
                return "{\"title\":\"Zalvevex MAJ\",\"subtitle\":\"Mise à jour du firmware Konnect\",\"logoFile\":\"zalvevex_black.png\",\"logoFileDark\":\"zalvevex_blue.png\"}";
            return File.ReadAllText(configPath, Encoding.UTF8);
        }

        /// <summary>
        /// Reports the result as a status string, "OK" or "ERROR: " plus the message, instead of
        /// throwing.
        /// </summary>
        private string SaveSplashConfigJson(string json)
        {
            try
            {
                // Validate it's proper JSON
                using JsonDocument doc = JsonDocument.Parse(json);
                // The JSON is parsed before writing and the parsed document is thrown away, so
                // text that fails to parse never replaces the existing file. A missing Config
                // directory makes the write throw, which produces the error string.
                string configPath = Path.Combine(AppContext.BaseDirectory, "Config", "splash.json");
                File.WriteAllText(configPath, json, Encoding.UTF8);
                return "OK";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns a JSON array of the .png file names followed by the .jpg file names in Assets,
        /// sorted with the default string comparer. A missing directory or any other exception
        /// gives "[]".
        /// </summary>
        private string GetAvailableLogosJson()
        {
            try
            {
                string assetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
                var logos = Directory.GetFiles(assetsDir, "*.png")
                    .Concat(Directory.GetFiles(assetsDir, "*.jpg"))
                    .Select(Path.GetFileName)
                    .Where(f => f != null)
                    .Select(f => f!)
                    .OrderBy(f => f)
                    .ToArray();
                return JsonSerializer.Serialize(logos);
            }
            catch { return "[]"; }
        }

        /// <summary>
        /// Returns the image as a base64 data URL, or an empty string if the name is blank, the
        /// file does not exist or reading fails.
        /// </summary>
        public string GetLogoDataUrl(string filename)
        {
            try
            {
                // GetFileName drops any directory part of the name, so only files directly inside
                // Assets are looked up.
                filename = Path.GetFileName(filename);
                if (string.IsNullOrWhiteSpace(filename)) return "";

                string path = Path.Combine(AppContext.BaseDirectory, "Assets", filename);
                if (!File.Exists(path)) return "";

                byte[] bytes = File.ReadAllBytes(path);
                string ext = Path.GetExtension(filename).TrimStart('.').ToLowerInvariant();
                // The MIME type comes from the lower-cased extension. For example, "logo.JPG"
                // gives "jpg" and therefore image/jpeg. Every other extension is labelled
                // image/png.
                string mime = (ext == "jpg" || ext == "jpeg") ? "image/jpeg" : "image/png";
                return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Opens the splash editor at most once: if the window already exists, it is only brought
        /// to the front. The field is set before the first await, so a second call made while
        /// WebView2 is still starting reuses the same unshown window.
        /// </summary>
        private async Task OpenSplashEditorAsync()
        {
            if (_splashEditorWindow != null) { _splashEditorWindow.BringToFront(); return; }

            if (!CheckWebView2Runtime(out string wvError))
            {
                MessageBox.Show(this, wvError, "WebView2 requis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _splashEditorWindow = new Form
            {
                Text = "Splash Screen — Personnalisation",
                Icon = Icon,
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1000, 680),
                MinimumSize = new Size(800, 500),
                FormBorderStyle = FormBorderStyle.Sizable,
            };

            _splashEditorWebView = new WebView2 { Dock = DockStyle.Fill };
            _splashEditorWindow.Controls.Add(_splashEditorWebView);

            await _splashEditorWebView.EnsureCoreWebView2Async();
            // CoreWebView2 only exists after EnsureCoreWebView2Async finishes, so the host object
            // can only be added now. Page script can then reach this form through the name
            // "bridge".
            _splashEditorWebView.CoreWebView2.AddHostObjectToScript("bridge", new SplashEditorBridge(this));

            string splashHtml = Path.Combine(AppContext.BaseDirectory, "Assets", "dashboard", "splash-editor.html");
            // If the editor page is missing, the window is disposed and both fields are cleared,
            // so a later call starts from scratch.
            if (!File.Exists(splashHtml))
            {
                MessageBox.Show(this, "splash-editor.html introuvable dans Assets/dashboard/.", "Éditeur splash", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _splashEditorWindow.Dispose();
                _splashEditorWindow = null;
                _splashEditorWebView = null;
                return;
            }

            // A Uri built from the absolute local path points the WebView at the file directly.
            _splashEditorWebView.Source = new Uri(splashHtml);

            // Clearing the fields when the window closes is what lets the next
            // OpenSplashEditorAsync call create a new window.
            _splashEditorWindow.FormClosed += (_, _) =>
            {
                _splashEditorWindow = null;
                _splashEditorWebView = null;
            };

            _splashEditorWindow.Show(this);
        }

        /// <summary>
        /// Closing the form also fires the FormClosed handler, which clears the same fields.
        /// Clearing them here as well leaves the state empty as soon as this call returns.
        /// </summary>
        private void CloseSplashEditorWindow()
        {
            if (_splashEditorWindow != null)
            {
                _splashEditorWindow.Close();
                _splashEditorWindow = null;
                _splashEditorWebView = null;
            }
        }

        /// <summary>
        /// Loads the manifest with its SHA256 verification and keeps it in _currentManifest even
        /// when verification fails; a failure only raises the integrity warning. It then updates
        /// the subtitle and the signature label and renders the cards. The stopwatch is passed on
        /// so the card log can report the total time since loading began.
        /// </summary>
        private void LoadAndRenderTargets()
        {
            var sw = Stopwatch.StartNew();

            var manifestResult = TargetsLoader.LoadManifestWithSha256(Path.Combine(_root, "Config", "targets.json"));
            TargetsManifest manifest = manifestResult.Manifest;
            bool integrityVerified = manifestResult.IsVerified;
            string verificationMessage = manifestResult.VerificationMessage;
            _currentManifest = manifest;

            _executionLogger?.Info($"[STARTUP] Manifest chargé: {sw.ElapsedMilliseconds} ms");

            // The subtitle is set before the empty check, so an empty manifest still shows the "no
            // model loaded" text.
            UpdateSelectSubtitle(_currentManifest.Targets);

            Color integrityColor;
            Color integrityBackColor;
            if (integrityVerified)
            {
                integrityColor = Color.DarkGreen;
                integrityBackColor = Color.Transparent;
            }
            else
            {
                ShowIntegrityWarning($"⚠️ {verificationMessage} — Téléchargez la dernière version de l'application.");
                integrityColor = Color.Orange;
                integrityBackColor = Color.Transparent;
            }

            // The signature label is created only once, and hidden, inside the header panel. Later
            // loads just update its text and colour.
            if (_lblSignatureStatus == null)
            {
                _lblSignatureStatus = new Label
                {
                    Text = verificationMessage,
                    ForeColor = integrityColor,
                    BackColor = integrityBackColor,
                    Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular),
                    Padding = new Padding(8, 3, 8, 3),
                    AutoSize = true,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    TextAlign = ContentAlignment.MiddleRight,
                    Visible = false,
                };
                panelSelectHeader.Controls.Add(_lblSignatureStatus);
            }
            else
            {
                _lblSignatureStatus.Text = verificationMessage;
                _lblSignatureStatus.ForeColor = integrityColor;
                _lblSignatureStatus.BackColor = integrityBackColor;
            }

            // With no targets, the method returns before RenderTargetsIncremental runs, so cards
            // already in flowModels are not cleared.
            if (_currentManifest.Targets.Count == 0)
            {
                MessageBox.Show(this, "Aucun modèle trouvé dans targets.json", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Render progressif: évite un freeze UI lors du premier affichage des cartes.
            RenderTargetsIncremental(_currentManifest.Targets, sw);
        }

        /// <summary>
        /// Builds the subtitle from the target count and the non-blank labels. For example, two
        /// targets labelled "A" and "" give "2 modèles chargés: A.", because the count includes
        /// targets with blank labels.
        /// </summary>
        private void UpdateSelectSubtitle(IReadOnlyList<TargetInfo> targets)
        {
            if (lblSubtitleSelect == null)
                return;

            if (targets.Count == 0)
            {
                lblSubtitleSelect.Text = "Choisissez le modèle exact de votre téléphone pour installer la mise à jour. Aucun modèle chargé.";
                return;
            }

            string labels = string.Join(", ", targets
                .Select(t => t.Label)
                .Where(label => !string.IsNullOrWhiteSpace(label)));

            string modelsText = targets.Count == 1
                ? "1 modèle chargé"
                : $"{targets.Count} modèles chargés";

            lblSubtitleSelect.Text = string.IsNullOrWhiteSpace(labels)
                ? $"Choisissez le modèle exact de votre téléphone pour installer la mise à jour. {modelsText}."
                : $"Choisissez le modèle exact de votre téléphone pour installer la mise à jour. {modelsText}: {labels}.";
        }

        /// <summary>
        /// Adds one card now and then one more on each 15 ms timer tick, so the UI thread is never
        /// held for the whole list. Any earlier render timer is stopped and disposed first so two
        /// renders cannot add cards into the same panel.
        /// </summary>
        private void RenderTargetsIncremental(IReadOnlyList<TargetInfo> targets, Stopwatch targetsSw)
        {
            _targetsRenderTimer?.Stop();
            _targetsRenderTimer?.Dispose();
            _targetsRenderTimer = null;

            flowModels.SuspendLayout();
            flowModels.Controls.Clear();
            flowModels.ResumeLayout();

            int index = 0;

            // The local function captures index, and the timer's Tick handler advances the same
            // variable. For 3 targets, card 1 is added now, cards 2 and 3 on the first two ticks,
            // and the third tick stops the timer and logs the total.
            void AddNextCard()
            {
                if (index >= targets.Count)
                {
                    _targetsRenderTimer?.Stop();
                    _executionLogger?.Info($"[STARTUP] Cards créées: {targets.Count} en {targetsSw.ElapsedMilliseconds} ms");
                    return;
                }

                var target = targets[index];
                var card = new ModelCard(target, async (t) => await GoToFlashScreenAsync(t))
                {
                    MarginRight = 16,
                    MarginBottom = 16,
                };

                flowModels.Controls.Add(card);
                index++;
                // The layout is reapplied after each card so the panel accounts for the one just
                // added.
                ApplySelectLayout();

                string imageUrl = Path.Combine("Assets", target.ImageUrl);
                // The image load runs in the background without being awaited, so each card
                // appears before its picture does.
                _ = LoadCardImageAsync(card, imageUrl);
            }

            AddNextCard();

            if (index < targets.Count)
            {
                _targetsRenderTimer = new System.Windows.Forms.Timer { Interval = 15 };
                // The tick after the last card stops the timer and logs the total.
                _targetsRenderTimer.Tick += (_, __) => AddNextCard();
                _targetsRenderTimer.Start();
            }
        }

        /// <summary>
        /// Only logs image paths missing under the base directory; the targets themselves are not
        /// changed. A file that exists under different letter case is not reported.
        /// </summary>
        private void ValidateMissingImages()
        {
            foreach (var t in _currentManifest.Targets)
            {
                var relativePath = Path.Combine("Assets", t.ImageUrl);
                var fullPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativePath));
                if (!File.Exists(fullPath) && !TryFindCaseInsensitiveFile(fullPath))
                {
                    AppendLog($"⚠️ Missing image: {relativePath}");
                }
            }
        }

        /// <summary>
        /// Scans the file's directory for a name equal to the wanted one when case is ignored. A
        /// missing directory or any exception returns false.
        /// </summary>
        private bool TryFindCaseInsensitiveFile(string fullPath)
        {
            try
            {
                string? dir = Path.GetDirectoryName(fullPath);
                string fileName = Path.GetFileName(fullPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return false;

                return Directory.EnumerateFiles(dir).Any(f =>
                    string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Fetches the image from the shared cache, skips cards disposed while waiting, and hands
        /// SetImage to the card's UI thread with BeginInvoke, because the await may resume on
        /// another thread.
        /// </summary>
        private async Task LoadCardImageAsync(ModelCard card, string url)
        {
            var img = await _imageCache!.GetAsync(url);
            if (card.IsDisposed)
                return;

            card.BeginInvoke(new Action(() =>
            {
                card.SetImage(img);
            }));
        }

        /// <summary>
        /// Switches to the flash screen and resets its badges and any previously detected port. It
        /// then runs a forced driver check and resolves and validates the firmware. Phone detection
        /// starts only after the firmware check passes; any exception from either step sets
        /// _firmwareOk to false, and phone detection is not started.
        /// </summary>
        private async Task GoToFlashScreenAsync(TargetInfo target)
        {
            _selectedTarget = target;
            panelSelect.Visible = false;
            panelFlash.Visible = true;

            // Show selected model
            lblSelectedModel.Text = $"{target.Label} — {target.Project} — {target.Firmware.Version}";
            pbDownload.Value = 0;
            lblDownloadProgress.Text = "Vérification du firmware…";

            lblStatus.Text = "";
            SetBadge(lblBadgePhone, UiBadgeState.Error, "📱 Téléphone : NON");
            SetBadge(lblBadgeDrivers, UiBadgeState.Busy, "🧩 Pilotes : scan…");
            SetBadge(lblBadgeFirmware, UiBadgeState.Busy, "📦 Firmware : vérif…");
            SetBadge(lblBadgeReady, UiBadgeState.Neutral, "✅ Prêt : --");

            _phoneTimer?.Stop();
            _detectedComPort = null;
            // The forced check uses the inventory path without its cache, so drivers installed
            // since the last look are seen.
            UpdateDriversUI(forceFresh: true);
            _ = CheckAndOfferVcRedistEarlyAsync();

            pbDownload.Visible = false;
            // The flash button stays disabled for the rest of this method. GoToSelectScreen sets
            // it back to enabled.
            btnFlash.Enabled = false;

            try
            {
                _downloadedFirmwarePath = FirmwareResolver.ResolveFirmwarePathOrThrow(target);
                AppendLog("📦 Firmware trouvé: " + _downloadedFirmwarePath);

                // SHA256 check on firmware
                SetBadge(lblBadgeFirmware, UiBadgeState.Busy, "📦 Firmware : SHA256…");
                // The firmware detail and _firmwareOk are set only after this validation completes
                // without throwing.
                await FirmwareResolver.ValidateFirmwareAsync(_downloadedFirmwarePath, target.Firmware);
                _firmwareOk = true;
                _firmwareDetail = target.Firmware.Version;
                AppendLog("✅ Firmware validé et prêt.");

                // Firmware OK → démarrer détection téléphone
                StartPhoneDetection();

                UpdateStatusUI();
            }
            catch (Exception ex)
            {
                _firmwareOk = false;
                _firmwareDetail = "";
                AppendLog("❌ Erreur firmware: " + ex.Message);
                UpdateStatusUI();
            }
        }

        /// <summary>
        /// Resets the flash-session flags, buttons and progress display before showing the
        /// selection panel again. The detected port is cleared later, by the next
        /// GoToFlashScreenAsync.
        /// </summary>
        private void GoToSelectScreen()
        {
            // Reset état
            _phoneTimer?.Stop();

            panelFlash.Visible = false;
            panelSelect.Visible = true;

            _flashCompleted = false;
            _lastFlashFailed = false;
            _phoneOk = false;
            _driversOk = false;
            _driverVersionObsolete = false;
            _firmwareOk = false;
            _phoneDetectedImmediately = false;
            _wasWaitingForUnplug = false;

            btnFlash.Visible = true;
            btnFlash.Enabled = true;
            btnFlash.Text = "Démarrer la mise à jour";

            btnDetectPhone.Visible = true;
            btnDetectPhone.Text = "Relancer la détection";

            btnForceReinstallDrivers.Visible = false;
            btnDone.Visible = false;
            btnDone.Text = "↩️ Nouveau flash";
            btnExit.Visible = false;

            // The progress bar goes back to marquee style while hidden, so its next use starts as
            // an indeterminate indicator.
            pbDownload.Style = ProgressBarStyle.Marquee;
            pbDownload.Value = 0;
            pbDownload.Visible = false;

            lblDownloadProgress.Visible = false;
            lblDownloadProgress.Text = "";

            HideHeroState();
        }

        /// <summary>
        /// Combines two sources. The driver inventory reports whether drivers are present, and
        /// DriverVersionChecker decides whether the version is usable. None and UpdateRequired
        /// count as installed, InstallRequired as missing, and any other action falls back to
        /// inventory presence. For example, UpdateRequired gives installed and obsolete, so
        /// _driversOk is false, the badge shows Warn "OBSOLÈTES", the bar turns orange, and the
        /// install button reads as an update.
        /// </summary>
        private void UpdateDriversUI(bool forceFresh = false)
        {
            if (forceFresh)
            {
                AppendLog("🔄 Vérification drivers FORCÉE (sans cache)...");
            }

            DriverInventoryResult inventory = forceFresh
                ? DriverDetector.CheckInventoryFresh()
                : DriverDetector.CheckInventory();

            DriverCheckResult result = inventory.FlashDrivers;

            string mode = forceFresh ? "FORCÉE" : "STANDARD";
            string reason = string.IsNullOrWhiteSpace(result.Reason) ? "(raison non fournie)" : result.Reason;
            AppendLog($"🧪 Détection drivers flash [{mode}] : {(result.Present ? "PRÉSENTS" : "ABSENTS")} — {reason}");
            AppendLog($"🧪 Détection drivers ADB   [{mode}] : {(inventory.AdbDriversPresent ? "PRÉSENTS" : "ABSENTS")} — {inventory.AdbDrivers.Reason}");
            _executionLogger?.Info($"[DRIVER-CHECK] Flash={result.Present} ({reason}) | ADB={inventory.AdbDriversPresent} ({inventory.AdbDrivers.Reason})");

            bool driversInstalled = false;
            bool versionObsolete = false;
            DriverVersionCheckResult vcheck;

            try
            {
                // If the version check throws, the catch builds a VersionUnknown result, so the
                // later tooltip code still has a vcheck to read.
                vcheck = DriverVersionChecker.CheckInstalledDriverVersion();
                switch (vcheck.Action)
                {
                    case DriverUpdateAction.None:
                        driversInstalled = true;
                        break;
                    case DriverUpdateAction.UpdateRequired:
                        driversInstalled = true;
                        versionObsolete = true;
                        break;
                    case DriverUpdateAction.InstallRequired:
                        driversInstalled = false;
                        break;
                    default:
                        driversInstalled = result.Present;
                        break;
                }

                if (driversInstalled)
                {
                    // Extra driver details go only to the execution logger. Any exception here is
                    // swallowed so it cannot end the version check.
                    try
                    {
                        string? infInfo = GetInstalledDriverInfo();
                        if (infInfo != null)
                            _executionLogger?.Info("[DRIVER-INFO] " + infInfo);
                    }
                    catch { }
                }

                if (versionObsolete)
                {
                    AppendLog("⚠️  Driver OBSOLÈTE détecté !");
                    AppendLog($"   Version installée: v{vcheck.InstalledVersion} ({vcheck.InstalledDate})");
                    AppendLog("   Version minimale requise: v4.21.39.134");
                    AppendLog("   Fichier INF: " + vcheck.InfFile);
                    AppendLog("   Raison: Cette version peut causer \"Startup Fail\" (0xC0000005)");
                    AppendLog($"   💡 Action recommandée: Cliquez sur 'Mettre à jour drivers' pour installer la bonne version");
                    _executionLogger?.Warn("[DRIVER-VERSION] Obsolete version detected: " + vcheck.InstalledVersion + " (required: >= 4.21.39.134)");
                }
                else if (vcheck.Action == DriverUpdateAction.None)
                {
                    AppendLog("✅ Driver version OK: v" + vcheck.InstalledVersion);
                    _executionLogger?.Info("[DRIVER-VERSION] Version OK: " + vcheck.InstalledVersion);
                }
                else if (vcheck.Action == DriverUpdateAction.InstallRequired)
                {
                    AppendLog("❌ Aucun driver flash UNISOC valide n'a été détecté sur ce PC.");
                    AppendLog("   💡 Action recommandée: cliquez sur 'Installer drivers' pour installer les bons pilotes v4.21.39.134.");
                    _executionLogger?.Warn("[DRIVER-VERSION] No valid UNISOC flash driver detected. Installation required.");
                }
                else
                {
                    AppendLog("⚠️ Vérification de version incomplète: " + vcheck.Reason);
                    _executionLogger?.Warn("[DRIVER-VERSION] Unknown state: " + vcheck.Reason);
                }
            }
            catch (Exception ex)
            {
                vcheck = new DriverVersionCheckResult
                {
                    Action = DriverUpdateAction.VersionUnknown,
                    Reason = "Erreur de vérification des drivers: " + ex.Message,
                    StatusLabel = "Vérification impossible"
                };
                driversInstalled = result.Present;
                AppendLog($"⚠️ Vérification de version des drivers impossible: {ex.Message}");
                _executionLogger?.Warn($"[DRIVER-VERSION] Verification failed: {ex.Message}");
            }

            // Drivers count as OK only when they are installed and not obsolete. An outdated
            // install therefore still blocks the ready state.
            _driversOk = driversInstalled && !versionObsolete;
            _driverVersionObsolete = versionObsolete;

            var driverBadge = driversInstalled
                ? (versionObsolete ? UiBadgeState.Warn : UiBadgeState.Ok)
                : UiBadgeState.Error;
            string driverText = driversInstalled
                ? (versionObsolete ? "🧩 Pilotes : OBSOLÈTES" : "🧩 Pilotes : OK")
                : "🧩 Pilotes : MANQ";
            SetBadge(lblBadgeDrivers, driverBadge, driverText);

            panelDriversStatusBar.BackColor = driversInstalled
                ? (versionObsolete ? Color.FromArgb(255, 140, 0) : Color.FromArgb(0, 150, 80))
                : Color.FromArgb(192, 0, 0);

            // The install button is shown when drivers are missing or obsolete, and its text and
            // colour follow the same two cases.
            btnInstallDrivers.Visible = !driversInstalled || versionObsolete;
            if (versionObsolete)
            {
                btnInstallDrivers.Text = "⬆️  Mettre à jour drivers";
                btnInstallDrivers.BackColor = Color.FromArgb(255, 120, 0);
                btnInstallDrivers.ForeColor = Color.White;
            }
            else if (!driversInstalled)
            {
                btnInstallDrivers.Text = "Installer drivers";
                btnInstallDrivers.BackColor = Color.FromArgb(192, 0, 0);
                btnInstallDrivers.ForeColor = Color.White;
            }
            else
            {
                btnInstallDrivers.BackColor = SystemColors.Control;
                btnInstallDrivers.ForeColor = SystemColors.ControlText;
                btnInstallDrivers.Text = "Installer drivers";
            }

            btnForceReinstallDrivers.Visible = false;
            // The audit and DevCon buttons use the same visibility as the maintenance button,
            // which was just hidden.
            if (_btnAuditDrivers != null) _btnAuditDrivers.Visible = btnForceReinstallDrivers.Visible;
            if (_btnCheckDevCon != null) _btnCheckDevCon.Visible = btnForceReinstallDrivers.Visible;
            if (btnForceReinstallDrivers.Visible && versionObsolete)
            {
                btnForceReinstallDrivers.BackColor = Color.FromArgb(255, 69, 0);
                btnForceReinstallDrivers.ForeColor = Color.White;
                btnForceReinstallDrivers.Text = "⚠️ Maintenance drivers";
            }
            else if (btnForceReinstallDrivers.Visible)
            {
                btnForceReinstallDrivers.BackColor = SystemColors.Control;
                btnForceReinstallDrivers.ForeColor = SystemColors.ControlText;
                btnForceReinstallDrivers.Text = "🧰 Maintenance drivers";
            }

            btnExtractDrivers.Visible = false;
            btnUninstallDrivers.Visible = false;

            if (btnExtractDrivers.Visible && !driversInstalled)
            {
                btnExtractDrivers.BackColor = Color.FromArgb(255, 140, 0);
                btnExtractDrivers.ForeColor = Color.White;
            }
            else if (btnExtractDrivers.Visible)
            {
                btnExtractDrivers.BackColor = SystemColors.Control;
                btnExtractDrivers.ForeColor = SystemColors.ControlText;
            }

            // The install button's tooltip follows the same three states as the badge. The ADB
            // drivers are only mentioned and do not change the state.
            if (driversInstalled && !versionObsolete)
            {
                SetTip(
                    btnInstallDrivers,
                    inventory.AdbDriversPresent
                        ? "Pilotes flash UNISOC déjà installés ✅. Drivers ADB auxiliaires également détectés."
                        : "Pilotes flash UNISOC déjà installés ✅. Les drivers ADB auxiliaires restent optionnels.");
            }
            else if (versionObsolete)
            {
                SetTip(
                    btnInstallDrivers,
                    $"Version installée: v{vcheck?.InstalledVersion} ({vcheck?.InstalledDate})\n" +
                    $"Version minimale requise: v4.21.39.134\n\n" +
                    $"Cette version obsolète cause des erreurs \"Startup Fail\" (0xC0000005).\n" +
                    $"Cliquez ici pour installer la version corrigée v4.21.");

                SetTip(
                    btnForceReinstallDrivers,
                    "Ouvre les outils de maintenance drivers : audit complet, vérification DevCon, réinstallation rapide et nettoyage complet.");
            }
            else
            {
                SetTip(
                    btnInstallDrivers,
                    "Pilotes UNISOC manquants ❌ : cliquez ici pour les installer (requis pour détecter le téléphone).");

                SetTip(
                    btnForceReinstallDrivers,
                    "Ouvre les outils de maintenance drivers : audit complet, vérification DevCon, réinstallation rapide et nettoyage complet.");
            }

            // Runs after _driversOk is updated so the overall ready state uses the new driver
            // result.
            UpdateStatusUI();
        }
    }
}
