/*
 * Wires the main form's buttons and links to their handlers, restyles Designer-built controls at
 * runtime, and watches serial (COM) ports for a phone in flash mode. Detection first records the
 * current ports as a baseline and adopts one of them only if its name scores high enough.
 * Otherwise a 500 ms WinForms timer re-reads the ports, notices when the adopted port disappears,
 * and picks the best new candidate. Each port is scored from its Windows friendly name: points are
 * added for UNISOC/SPRD signatures and subtracted for Bluetooth, modem and common USB-serial
 * adapter names. Badge labels show the resulting state, and SetBadge marshals itself onto the UI
 * thread when needed.
 */
using System;
using static FlashTool.ComPortSource;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        // ================= EVENTS =================
        private void InitializeEventHandlers()
        {
            // Each call of this method adds another subscription to every event below, so it must
            // run once per form instance or every click would run its handler twice.
            btnBackToSelect.Click += (_, _) => GoToSelectScreen();

            // These async lambdas are async void handlers: the click returns to the message loop
            // at the first await, and an exception thrown inside surfaces on the UI
            // synchronization context rather than at the button.
            btnFlash.Click += async (_, _) => await btnFlash_ClickAsync();
            btnStop.Click += (_, _) => RequestFlashStop();
            btnPurgeCom.Click += async (_, _) => await RequestComPurgeLiteAsync("Bouton Purge COM", false);


btnExportDiagnostic.Click += async (_, _) => await DoExportDiagnosticAsync();

            // Drivers (AUCUNE suppression COM)
            btnInstallDrivers.Click += async (_, _) => await DoInstallDriversAsync();
            // The button whose name mentions forced reinstall opens the maintenance window
            // instead; InitializeDriverMaintenanceUi also relabels it to match.
            btnForceReinstallDrivers.Click += async (_, _) => await ShowDriverMaintenanceCenterAsync();
            btnExtractDrivers.Click += async (_, _) => await DoExtractDriversAsync();
            btnUninstallDrivers.Click += async (_, _) => await DoUninstallDriversAsync();

            // Firmware
            btnBrowseFirmware.Click += (_, _) => BrowseFirmwarePac();
            
            // Where to find model link
            linkWhereFindModel.LinkClicked += (_, e) => {
                // Both help links set their visited flag and open the same help dialog.
                e.Link.Visited = true;
                ShowHelpDialog();
            };
            
            // Help flash link
            linkHelpFlash.LinkClicked += (_, e) => {
                e.Link.Visited = true;
                ShowHelpDialog();
            };

            // Action buttons
            btnDetectPhone.Click += async (_, _) => await HandleDetectPhoneOrUsbRebootAsync();
            btnCopyLastResult.Click += (_, _) => CopyLastResult();

            // Result buttons
            btnDone.Click += async (_, _) => await HandleDoneOrRetryAsync();
            // Application.Exit asks every open form to close and ends the message loops; no
            // confirmation is requested here.
            btnExit.Click += (_, _) => Application.Exit();

            // Discrete details toggle
            linkToggleDetails.LinkClicked += (_, e) => { e.Link.Visited = true; ToggleDetailsPanel(); };
        }


        // =============== MODERN UI TWEAKS (SANS MODIFIER LE DESIGNER) ===============
        private void InitializeModernUi()
        {
            // Base font modernes
            Font = new Font("Segoe UI", 9.5f);

            // ToolTips
            _toolTip = new ToolTip
            {
                AutoPopDelay = 12000,
                InitialDelay = 300,
                ReshowDelay = 200,
                ShowAlways = true
            };

            // Boutons en style léger (sans toucher au Designer)
            MakeButtonModern(btnFlash);
            MakeButtonModern(btnInstallDrivers);
            MakeButtonModern(btnDetectPhone);
            MakeButtonModern(btnExportDiagnostic);
            MakeButtonModern(btnForceReinstallDrivers);
            MakeButtonModern(btnDone);
            MakeButtonModern(btnExit);
            MakeButtonModern(btnBackToSelect);
            MakeButtonModern(btnCopyLastResult);

            // _toolTip must already exist before these calls, because SetTip uses a
            // null-conditional call and silently drops any tip set before the ToolTip is created.
            SetTip(btnDetectPhone, "Recherche un téléphone connecté (port COM/USB). Branchez le câble puis cliquez ici.");
            SetTip(btnFlash, "Lance le flash du téléphone. Ne débranchez pas le câble pendant l'opération.");
            SetTip(btnDone, "Retour à la sélection du modèle pour flasher un autre téléphone.");
            SetTip(btnExit, "Fermer l'application complètement.");
            SetTip(btnExportDiagnostic, "Exporte un diagnostic (journal + logs) dans un fichier ZIP pour support SAV.");
            SetTip(btnCopyLastResult, "Copie le dernier résultat (succès/erreur, IMEI, COM) dans le presse-papiers.");
            SetTip(btnForceReinstallDrivers, "Ouvre les actions de maintenance drivers: audit, vérification DevCon, réinstallation rapide ou nettoyage complet.");
            SetTip(btnBackToSelect, "Retour à la sélection du modèle.");
            // This runs after the ToolTip is created so the two runtime buttons get their tips as
            // well.
            InitializeDriverMaintenanceUi();
            
            SetTip(lblBadgePhone, "Indique si un téléphone UNISOC est détecté sur un port COM. Si non détecté : essayez un autre port USB/câble ou vérifiez le mode flash.");
            SetTip(lblBadgeDrivers, "Vérifie les pilotes de flash UNISOC installés dans Windows. Les drivers ADB sont suivis séparément dans les logs et restent non bloquants pour le flash.");
            SetTip(lblBadgeFirmware, "Vérifie l'intégrité du fichier firmware (.pac) via SHA256 avant le flash.");
            SetTip(lblBadgeReady, "Indique si tous les prérequis sont remplis pour lancer le flash en toute sécurité.");

            // "Chips" badges
            MakeLabelBadge(lblBadgePhone);
            MakeLabelBadge(lblBadgeDrivers);
            MakeLabelBadge(lblBadgeFirmware);
            MakeLabelBadge(lblBadgeReady);

            // The chips sit two per row in the right column of the flash header.
            var badges = new FlowLayoutPanel { Size = new Size(2 * 274, 2 * 30), Margin = new Padding(0), WrapContents = true };
            // Worked sizes: each badge is 270 wide plus a 4-pixel left margin, 274 per chip, so
            // the 548-pixel panel fits exactly two per row. At the 26-pixel minimum height plus
            // 2+2 vertical margins each row is 30, and two rows fill the 60-pixel height.
            foreach (var badge in new[] { lblBadgePhone, lblBadgeDrivers, lblBadgeFirmware, lblBadgeReady })
            {
                badge.Width = 270;
                badge.Margin = new Padding(4, 2, 0, 2);
                badge.AutoEllipsis = true;
                // Adding a label to the new panel moves it out of its Designer parent, since a
                // WinForms control has only one parent.
                badges.Controls.Add(badge);
            }
            panelFlashHeaderRight.Controls.Add(badges);

            // Cacher les labels techniques anciens (utilisateur non-tech)
            lblPhoneStatus.Visible = false;
            lblDrivers.Visible = false;
            lblDownloadProgress.Visible = false;
            lblStatus.Visible = false;  // Remplacé par le hero card

            // Badges initiaux (clair même avant le scan)
            SetBadge(lblBadgePhone, UiBadgeState.Error, "📱 Téléphone : NON");
            SetBadge(lblBadgeDrivers, UiBadgeState.Neutral, "🧩 Pilotes : vérif…");
            SetBadge(lblBadgeFirmware, UiBadgeState.Neutral, "📦 Firmware : attente");
            SetBadge(lblBadgeReady, UiBadgeState.Neutral, "✅ Prêt : --");

            // Double-buffering anti-scintillement sur les zones “live”
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, panelFlash, new object[] { true });

            // DoubleBuffered is a protected Control property, so it is set through reflection with
            // NonPublic and Instance flags. This reduces flicker on these panels, which are
            // redrawn often while status changes, and the call is repeated once per panel.
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, panelHeroCard, new object[] { true });

            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, panelHeroStatus, new object[] { true });

            // Hero card plus engageante par défaut
            SetHero(
                "Préparation",
                "Chargement de la configuration…",
                HeroIcon.Info
            );

            // Barre de progression d'installation des prérequis
            EnsureDependencyProgressBar();
        }

        private void InitializeDriverMaintenanceUi()
        {
            // The null checks below keep a repeated call from adding duplicate buttons or
            // duplicate click handlers, while the text and width of the existing button are simply
            // set again.
            btnForceReinstallDrivers.Text = "🧰 Maintenance drivers";
            btnForceReinstallDrivers.Width = 190;

            if (_btnAuditDrivers == null)
            {
                _btnAuditDrivers = new Button
                {
                    Name = "btnAuditDrivers",
                    AutoSize = true,
                    Text = "Audit drivers",
                    Visible = true
                };
                MakeButtonModern(_btnAuditDrivers);
                SetTip(_btnAuditDrivers, "Lance un audit complet: drivers flash UNISOC, drivers ADB auxiliaires, DevCon et snapshot avant toute modification.");
                _btnAuditDrivers.Click += async (_, _) => await DoDriverAuditAsync();
                // Runtime buttons are appended at the end of panelFlashActions.Controls, after the
                // controls the Designer placed there.
                panelFlashActions.Controls.Add(_btnAuditDrivers);
            }

            if (_btnCheckDevCon == null)
            {
                _btnCheckDevCon = new Button
                {
                    Name = "btnCheckDevCon",
                    AutoSize = true,
                    Text = "Check DevCon",
                    Visible = true
                };
                MakeButtonModern(_btnCheckDevCon);
                SetTip(_btnCheckDevCon, "Vérifie si DevCon est présent et utilisable comme second essai en cas d'échec pnputil.");
                _btnCheckDevCon.Click += async (_, _) => await DoCheckDevConAsync();
                panelFlashActions.Controls.Add(_btnCheckDevCon);
            }
        }

        private async Task ShowDriverMaintenanceCenterAsync()
        {
            // One window is kept and reused; a new one is built only on first use or after the
            // previous one was closed and disposed. The constructor receives this form's driver
            // operations as delegates, so every action in the window calls back into MainForm.
            if (_driverMaintenanceForm == null || _driverMaintenanceForm.IsDisposed)
            {
                _driverMaintenanceForm = new DriverMaintenanceForm(
                    () => BuildDriverMaintenanceViewModelAsync(),
                    () => DoDriverAuditAsync(),
                    () => DoCheckDevConAsync(),
                    () => DoSimpleReinstallAsync(),
                    () => DoHardCleanReinstallAsync(),
                    () => OpenDriverMaintenanceFolder(),
                    resource => OpenDriverMaintenanceResource(resource));
            }

            // Task.Yield posts the rest of the method back to the UI message loop, so the click
            // handler returns before the window is shown.
            await Task.Yield();
            // Show(this) makes the window modeless and owned by MainForm; when the window is
            // already open, BringToFront and Focus bring it forward again.
            _driverMaintenanceForm.Show(this);
            _driverMaintenanceForm.BringToFront();
            _driverMaintenanceForm.Focus();
        }

        private void SetWindowIconFromExe()
        {
            Icon? icon = null;

            var preferredAssetName = "zalvevex_mark_blue.ico";
            var preferredAssetPath = Path.Combine(AppContext.BaseDirectory, "Assets", preferredAssetName);

            // The icon is looked up in an Assets folder next to the executable, with a second file
            // name as fallback when the preferred one is absent.
            if (!File.Exists(preferredAssetPath))
            {
                preferredAssetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "zalvevex.ico");
            }

            if (File.Exists(preferredAssetPath))
            {
                // A file that exists but cannot be loaded as an icon is ignored, and the code
                // falls through to the executable's own icon.
                try { icon = new Icon(preferredAssetPath); } catch { }
            }

            if (icon != null)
            {
                Icon = icon;
                return;
            }

            try
            {
                // ExtractAssociatedIcon reads the icon of the running executable; any failure
                // leaves the form's current icon unchanged.
                var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exeIcon != null) Icon = exeIcon;
            }
            catch { }
        }

        private void SetTip(Control c, string text) => _toolTip?.SetToolTip(c, text);

        private static void MakeButtonModern(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Padding = new Padding(10, 6, 10, 6);
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            // Math.Max only raises shorter buttons: a Designer height of 23 becomes 34, while 40
            // stays 40.
            b.Height = Math.Max(b.Height, 34);
        }

        private static void MakeLabelBadge(Label l)
        {
            // AutoSize is turned off so that a Width set by the caller and the minimum height of
            // 26 take effect. MiddleLeft alignment with 10-pixel side padding keeps the text inset
            // inside the coloured chip.
            l.AutoSize = false;
            l.Height = Math.Max(l.Height, 26);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Padding = new Padding(10, 0, 10, 0);
            l.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            l.BorderStyle = BorderStyle.None;
        }

        private void SetBadge(Label label, UiBadgeState state, string text)
        {
            // When called from a thread other than the one that owns the form, the method re-posts
            // itself with BeginInvoke and returns at once. The caller does not wait, and the label
            // changes later on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetBadge(label, state, text)));
                return;
            }

            label.Text = text;

            // Each state maps to a fixed background/foreground pair: pale green for Ok, pale
            // yellow for Warn, pale red for Error, pale blue for Busy, and grey for Neutral or any
            // other value.
            switch (state)
            {
                case UiBadgeState.Ok:
                    label.BackColor = Color.FromArgb(220, 245, 225);
                    label.ForeColor = Color.FromArgb(18, 97, 41);
                    break;
                case UiBadgeState.Warn:
                    label.BackColor = Color.FromArgb(255, 243, 205);
                    label.ForeColor = Color.FromArgb(133, 100, 4);
                    break;
                case UiBadgeState.Error:
                    label.BackColor = Color.FromArgb(248, 215, 218);
                    label.ForeColor = Color.FromArgb(114, 28, 36);
                    break;
                case UiBadgeState.Busy:
                    label.BackColor = Color.FromArgb(222, 237, 255);
                    label.ForeColor = Color.FromArgb(0, 64, 128);
                    break;
                default:
                    label.BackColor = Color.FromArgb(235, 235, 235);
                    label.ForeColor = Color.FromArgb(55, 55, 55);
                    break;
            }
        }



        // ================= BRANDING FLASHTOOL =================
        private void ApplyBuildBranding()
        {
            var versionTag = "PUBLIC";
            // The title combines the assembly's product version with a fixed tag string.
            Text = $"FlashTool v{Application.ProductVersion} — {versionTag}";
        }

        /// <summary>
        /// Applique l'UI premium : masquer les notes techniques
        /// </summary>
        private void ApplyClientPremiumUi()
        {
            // Masquer panelStatusBar (version + build info = non-tech)
            panelStatusBar.Visible = false;

            // Textes clients simples (premium)
            lblAssistantTitle.Text = "Mise à jour du téléphone";
            lblNextAction.Text = "Suivez les étapes ci-dessus puis cliquez sur «\u00A0Mettre à jour\u00A0».";
            
            // Bouton flash client simple
            btnFlash.Text = "Mettre à jour";
        }

        // ================== DÉTECTION DU TÉLÉPHONE (MODE FLASH ONLY) ==================
        private void StartPhoneDetection()
        {
            // The ports present now become the baseline, and TryPickBestPort treats any port
            // outside it as new, so this assignment must come before the picks below.
            _baselinePorts = GetComPortsWithNames();
            ResetPendingComCandidate();
            // Clearing the snapshot forces the rejected-port list to be logged again for this
            // detection run, even if it has not changed.
            _lastRejectedComSnapshot = null;
            LogRejectedPortsIfNeeded(_baselinePorts);

            // The baseline was just set to these same ports, so no candidate is new and the pick
            // depends on score alone. Only a score at or above StrongFlashPortScore is accepted
            // without a replug. _phoneDetectedImmediately then lets the timer treat the next
            // disappearance of this port as a reset cycle.
            if (TryPickBestPort(_baselinePorts, preferNewPorts: false, out var immediateFlashCom, out var immediateFlashName, out var immediateFlashScore) && immediateFlashScore >= StrongFlashPortScore)
            {
                _phoneOk = true;
                _phoneDetail = immediateFlashCom;
                _detectedComPort = immediateFlashCom;             // Port DÉTECTÉ pour le flash
                _detectedComFriendlyName = immediateFlashName;
                _phoneDetectedImmediately = true;                // Marquer pour reset logic
                
                AppendLog($"✅ Téléphone détecté IMMÉDIATEMENT en mode flash : {immediateFlashName}");

                // Diagnostic USB détaillé (VID/PID/Serial + BootMode)
                try
                {
                    // USB details are optional: any exception while reading them is swallowed so
                    // it cannot interrupt detection.
                    var usbInfo = GetUsbDeviceInfo(immediateFlashName);
                    if (!string.IsNullOrEmpty(usbInfo))
                    {
                        _executionLogger?.Info($"[USB-INFO] {usbInfo}");
                    }
                }
                catch { }

                AppendLog("");
                AppendLog("⚠️  Si vous avez interrompu un flash précédent :");
                AppendLog("   • Le téléphone peut être dans un état instable");
                AppendLog("   • Recommandation : Débranchez puis rebranchez le téléphone");
                AppendLog("   • Cela réinitialisera l'état du port COM");
                AppendLog("");

                // Returning here also skips starting the polling timer in this call.
                UpdateStatusUI();
                return;
            }

            // This repeats the same pick with identical arguments, so the branch is reached only
            // when the best score is below StrongFlashPortScore but at least MinFlashPortScore.
            // Such a port is logged but not adopted, and the user is asked to replug so that it
            // appears as a new port.
            if (TryPickBestPort(_baselinePorts, preferNewPorts: false, out var existingFlashCom, out var existingFlashName, out var existingFlashScore) && existingFlashScore >= MinFlashPortScore)
            {
                AppendLog($"ℹ️ Port déjà présent au démarrage, non retenu automatiquement : {existingFlashName}");
                AppendLog("   • Rebranchez le téléphone en mode flash pour confirmer le bon port COM.");
                _executionLogger?.Info($"[COM-DETECT] Port baseline non auto-validé: {existingFlashCom} | score={existingFlashScore} | {existingFlashName}");
            }
            
            // Détecter si un téléphone normal (Android) est déjà branché
            if (_baselinePorts.Count > 0)
            {
                // A baseline port counts as a normal-mode phone only if its name matches the
                // ADB/MTP/vendor patterns and does not score as a flash port.
                var hasAndroid = _baselinePorts.Values.Any(v =>
                    LooksLikePhoneInNormalMode(v));

                if (hasAndroid)
                {
                    AppendLog("⚠️ Téléphone Android détecté mais PAS en mode flash/download.");
                    AppendLog("");
                    AppendLog("📋 Pour entrer en mode flash :");
                    AppendLog("   1️⃣  Débranchez le câble USB");
                    AppendLog($"   2️⃣  Maintenez {GetFlashKey()}");
                    AppendLog("   3️⃣  Rebranchez le câble USB (en maintenant la touche)");
                    AppendLog("   4️⃣  Relâchez après 2-3 secondes");
                    AppendLog("");
                    SetBadge(lblBadgePhone, UiBadgeState.Warn, "⚠️ Téléphone : mode flash requis");
                }
            }

            // The phone is treated as absent before polling begins, and the confidence fields are
            // cleared so the status UI shows no score left over from an earlier detection.
            _phoneOk = false;
            _phoneDetail = "";
            _detectedComConfidenceScore = 0;
            _detectedComConfidenceLabel = null;
            SetBadge(lblBadgePhone, UiBadgeState.Busy, "🔎 Téléphone : recherche en cours…");

            AppendLog("🔍 Surveillance des ports COM... (branchez en mode flash)");
            AppendLog($"ℹ️  {_baselinePorts.Count} port(s) ignoré(s) comme baseline.");

            // The timer is created once and reused. Removing the handler before adding it keeps
            // repeated StartPhoneDetection calls from subscribing PhoneTimer_Tick twice, which
            // would run every check twice per 500 ms tick.
            if (_phoneTimer == null)
                _phoneTimer = new System.Windows.Forms.Timer { Interval = 500 };

            _phoneTimer.Tick -= PhoneTimer_Tick;
            _phoneTimer.Tick += PhoneTimer_Tick;
            _phoneTimer.Start();
        }

        /// <summary>
        /// A WinForms timer drives this handler on the UI thread, so it can update fields and
        /// controls directly. Each tick first checks whether the adopted port vanished, then looks
        /// for a new candidate if no port is adopted. Both steps can happen in the same tick, in
        /// that order.
        /// </summary>
        private void PhoneTimer_Tick(object? sender, EventArgs e)
        {
            var current = GetComPortsWithNames();

            // Logging is de-duplicated by a snapshot inside LogRejectedPortsIfNeeded, so calling
            // it on every tick only writes when the rejected set changes.
            LogRejectedPortsIfNeeded(current);

            // 1. DÉTECTER LA DÉCONNEXION (port disparu)
            if (!string.IsNullOrWhiteSpace(_detectedComPort) && 
                !current.ContainsKey(_detectedComPort))
            {
                // The reset-cycle message is used only when the port was adopted at startup and
                // _wasWaitingForUnplug is also set; otherwise the removal is reported as an
                // ordinary disconnect.
                var wasDetectedImmediately = _phoneDetectedImmediately && _wasWaitingForUnplug;
                var releasedPort = _detectedComPort;
                var releasedFriendlyName = _detectedComFriendlyName;

                _lastReleasedComPort = releasedPort;
                _lastReleasedComFriendlyName = releasedFriendlyName;
                _lastReleasedComAt = DateTime.Now;
                // The release is tagged as happening during a flash when either a flash or an
                // automatic recovery is running, and the reason text is chosen from that flag.
                _lastReleasedComDuringFlash = _isFlashing || _automaticRecoveryInProgress;
                _lastReleasedComReason = _lastReleasedComDuringFlash
                    ? "Port COM relâché pendant le flash ou la récupération"
                    : "Port COM relâché (téléphone hors mode flash / câble débranché)";

                // Clearing _detectedComPort lets the connection step below run in this same tick.
                // The vanished port cannot be picked there because it is absent from current.
                _detectedComPort = null;                          // Reset COM détecté
                _detectedComFriendlyName = null;
                _detectedComConfidenceScore = 0;
                _detectedComConfidenceLabel = null;
                ResetPendingComCandidate();
                _phoneOk = false;
                _phoneDetail = "";
                
                if (wasDetectedImmediately)
                {
                    _phoneDetectedImmediately = false;
                    _wasWaitingForUnplug = false;
                    AppendLog($"✅ Téléphone débranché - Cycle de reset détecté");
                    AppendLog($"🔄 Attendez 5 secondes, remettez la batterie, puis rebranchez en mode flash...");
                    SetHero(
                        "🔄 Reset en cours",
                        "Téléphone débranché correctement.\n\n" +
                        "Suivez les étapes :\n" +
                        "• Attendez 5 secondes\n" +
                        "• Remettez la batterie\n" +
                        "• Maintenez la touche de flash\n" +
                        "• Rebranchez le câble USB\n\n" +
                        "L'outil détectera automatiquement le nouveau branchement.",
                        HeroIcon.Wait);
                    SetBadge(lblBadgePhone, UiBadgeState.Busy, "🔄 Téléphone : En attente du rebranchement");
                    SetBadge(lblBadgeReady, UiBadgeState.Busy, "🔄 Reset : En attente");
                }
                else
                {
                    AppendLog($"⚠️ Téléphone déconnecté (port COM disparu: {releasedFriendlyName ?? releasedPort ?? "inconnu"})");
                    _executionLogger?.Warn($"[COM-DETECT] Port relâché: {releasedFriendlyName ?? releasedPort ?? "inconnu"}");
                    UpdateStatusUI();
                }
            }

            // 2. DÉTECTER LA CONNEXION (nouveau port ou touche enfoncée)
            if (string.IsNullOrWhiteSpace(_detectedComPort))
            {
                // With preferNewPorts, ports outside the baseline get 15 extra points and sort
                // first, so a freshly plugged flash port wins over an old one even when its raw
                // score is lower.
                if (TryPickBestPort(current, preferNewPorts: true, out var candidateCom, out var candidateName, out var candidateScore))
                {
                    // UpdatePendingComCandidate decides when a candidate is confirmed, and the
                    // port is adopted only when it returns true. isNew records whether the port
                    // was absent from the startup baseline.
                    if (UpdatePendingComCandidate(candidateCom, candidateName, candidateScore))
                    {
                        var isNew = !_baselinePorts.ContainsKey(candidateCom);
                        ConfirmDetectedPort(candidateCom, candidateName, isNew);
                        return;
                    }
                }
                else
                {
                    ResetPendingComCandidate();
                }
            }
        }


        private void SetPhoneStatus(string text, string state)
        {
            // The comparison is exact, so any state other than "ok" or "warn" maps to Error,
            // including null and other casings such as "OK".
            var badgeState = state switch
            {
                "ok" => UiBadgeState.Ok,
                "warn" => UiBadgeState.Warn,
                _ => UiBadgeState.Error
            };

            SetBadge(lblBadgePhone, badgeState, text);
        }

        // Détecte un téléphone branché en mode normal (ADB / MTP / OEM).
        // Un port reconnu comme port flash n'est jamais considéré comme « téléphone normal ».
        private static bool LooksLikePhoneInNormalMode(string friendlyName)
        {
            // The name is lower-cased once so that every pattern below can be matched with a plain
            // Contains.
            var lower = friendlyName.ToLowerInvariant();
            // Flash-port names are checked first, so a name that scores as a flash port is never
            // reported as a normal-mode phone, whatever else it contains.
            if (LooksLikeFlashPort(friendlyName))
            return false;
            
            // The regex matches "adb" only when no letter touches it on either side, and the match
            // is discarded when the name also contains "diag". For example, "Android ADB device"
            // matches through the regex, while a name containing only "adbx" does not.
            return lower.Contains("android composite") ||
                   lower.Contains("android phone") ||
                   lower.Contains("adb interface") ||
                   (System.Text.RegularExpressions.Regex.IsMatch(lower, "(?<![a-z])adb(?![a-z])") && !lower.Contains("diag")) ||
                   lower.Contains("mtp usb") ||
                   lower.Contains("mtp device") ||
                   lower.Contains("google nexus") ||
                   lower.Contains("pixel phone") ||
                   lower.Contains("samsung mobile") ||
                   lower.Contains("huawei mobile") ||
                   lower.Contains("xiaomi") ||
                   lower.Contains("oppo") ||
                   lower.Contains("oneplus") ||
                   lower.Contains("mediatek preloader");
        }
        
        private static bool LooksLikeFlashPort(string friendlyName)
        {
            // Every flash/non-flash decision based on a name uses this score and the same
            // MinFlashPortScore threshold that TryPickBestPort applies.
            return GetFlashPortScore(friendlyName) >= MinFlashPortScore;
        }

        private bool TryPickBestPort(Dictionary<string, string> ports, bool preferNewPorts, out string com, out string friendly, out int score)
        {
            var candidates = new List<(string com, string friendly, int score, bool isNew)>();

            foreach (var kvp in ports)
            {
                var candidateScore = GetFlashPortScore(kvp.Value);
                // isNew is measured against _baselinePorts rather than the ports argument, so
                // passing the baseline itself yields no new ports.
                var isNew = !_baselinePorts.ContainsKey(kvp.Key);
                // The +15 only counts toward the threshold when new ports are preferred. A
                // baseline port with score 30 stays below MinFlashPortScore (40), but a new port with
                // score 30 reaches 45.
                if (preferNewPorts && isNew)
                    candidateScore += 15;

                // The threshold is checked after the bonus is added, and the bonused score is the
                // one returned through the out parameter.
                if (candidateScore >= MinFlashPortScore)
                    candidates.Add((kvp.Key, kvp.Value, candidateScore, isNew));
            }

            // Ports are ordered new-first only when preferNewPorts is set, then by higher score,
            // then by COM name compared as text ignoring case. Tie example: COM10 and COM3 with
            // equal scores give COM10, because '1' sorts before '3'.
            var ordered = candidates
                .OrderByDescending(c => preferNewPorts && c.isNew)
                .ThenByDescending(c => c.score)
                .ThenBy(c => c.com, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (ordered.Count > 0)
            {
                var best = ordered[0];
                com = best.com;
                friendly = best.friendly;
                score = best.score;
                return true;
            }

            // On failure the out values are empty strings and zero rather than null, so callers
            // can use them without null checks.
            com = "";
            friendly = "";
            score = 0;
            return false;
        }

        private static string GetFlashPortDecisionReason(string friendlyName)
        {
            // The first matching rule wins, so the order of the checks decides the reason. The
            // reason is chosen from the text alone without consulting the score, so a name
            // containing both "sprd" and "bluetooth" gets the UNISOC reason even though
            // GetFlashPortScore subtracts 120 for "bluetooth".
            var lower = (friendlyName ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(lower))
                return "Nom COM vide ou indisponible";
            if (lower.Contains("sprd u2s diag"))
                return "Port diagnostic UNISOC/SPRD tres caracteristique";
            if (lower.Contains("sci usb2serial"))
                return "Port SCI USB2Serial UNISOC tres caracteristique";
            if (lower.Contains("spreadtrum") || lower.Contains("unisoc") || lower.Contains("sprd"))
                return "Signature constructeur UNISOC/SPRD detectee";
            if (lower.Contains("u2s") || lower.Contains("diag") || lower.Contains("usb2serial"))
                return "Signature flash probable detectee";
            if (lower.StartsWith("port de communication (com", StringComparison.OrdinalIgnoreCase) ||
                lower.StartsWith("communications port (com", StringComparison.OrdinalIgnoreCase))
                return "Port COM generique Windows, trop ambigu";
            if (lower.Contains("bluetooth"))
                return "Port Bluetooth rejete";
            if (lower.Contains("ch340") || lower.Contains("cp210") || lower.Contains("ftdi"))
                return "Adaptateur serie USB tiers rejete";
            if (lower.Contains("arduino"))
                return "Peripherique Arduino rejete";
            if (lower.Contains("modem"))
                return "Port modem rejete";
            if (lower.Contains("usb serial device"))
                return "Port serie USB generique, confiance trop faible";
            return "Aucune signature flash UNISOC/SPRD suffisante";
        }

        private static int GetFlashPortScore(string friendlyName)
        {
            // Null or blank names score 0. Points stack for every matching substring, so
            // overlapping patterns add up: "SPRD U2S Diag (COM5)" gets 120+85+70+55 = 330, "SCI
            // USB2Serial (COM7)" gets 110+55+45 = 210, and "USB Serial Device (COM4)" gets only
            // 10.
            var lower = (friendlyName ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(lower))
                return 0;

            var score = 0;

            if (lower.Contains("sprd u2s diag")) score += 120;
            if (lower.Contains("sci usb2serial")) score += 110;
            if (lower.Contains("spreadtrum")) score += 90;
            if (lower.Contains("unisoc")) score += 90;
            if (lower.Contains("sprd")) score += 85;
            if (lower.Contains("u2s")) score += 70;
            if (lower.Contains("diag")) score += 55;
            if (lower.Contains("usb2serial")) score += 55;
            if (lower.Contains("sci usb")) score += 45;
            if (lower.Contains("usb serial device")) score += 10;

            // Ces libelles Windows generiques sont tres utilises par les ports Bluetooth/modems.
            // On les garde comme hint faible seulement.
            if (lower.StartsWith("port de communication (com", StringComparison.OrdinalIgnoreCase) ||
                lower.StartsWith("communications port (com", StringComparison.OrdinalIgnoreCase))
                score -= 90;

            // Each rejected word subtracts 120 on its own, so "Standard Serial over Bluetooth link
            // (COM3)" matches both "bluetooth" and the longer phrase and ends at -240. The generic
            // Windows name "Communications Port (COM1)" ends at -90 from the prefix rule above.
            foreach (var rejected in new[] { "bluetooth", "ch340", "arduino", "cp210", "ftdi", "standard serial over bluetooth", "modem", "printer", "lpt" })
            {
                if (lower.Contains(rejected))
                    score -= 120;
            }

            return score;
        }

        private static string GetFlashPortConfidenceLabel(int score)
        {
            // Worked bands: scores of 330 or 210 read "Très fiable", 90 reads "Fiable", 70 reads
            // "Probable", and anything below 60, including negative scores, reads "Faible".
            if (score >= 110) return "Très fiable";
            if (score >= 85) return "Fiable";
            if (score >= 60) return "Probable";
            return "Faible";
        }

        private void LogRejectedPortsIfNeeded(Dictionary<string, string> ports)
        {
            // An empty port list returns before any entries are built, so the snapshot and the
            // stored JSON report keep their previous values.
            if (ports.Count == 0) return;

            var rejectedEntries = BuildRejectedPortEntries(ports);

            if (rejectedEntries.Count == 0) return;

            // The snapshot joins the COM name, score and friendly name of every rejected entry. If
            // it equals the previous snapshot (ignoring case), nothing is logged, so an unchanged
            // set stays silent on each tick; any change to the set, a score or a name logs the
            // whole list again.
            var snapshot = string.Join("|", rejectedEntries.Select(x => $"{x.Com}:{x.Score}:{x.Friendly}"));
            if (string.Equals(_lastRejectedComSnapshot, snapshot, StringComparison.OrdinalIgnoreCase))
                return;

            _lastRejectedComSnapshot = snapshot;
            // _lastRejectedComReportJson is rebuilt only when the snapshot changes, so it holds
            // the most recent distinct rejected set as indented JSON, with the reason for each
            // port.
            _lastRejectedComReportJson = JsonSerializer.Serialize(
                rejectedEntries.Select(item => new
                {
                    Com = item.Com,
                    Friendly = item.Friendly,
                    Score = item.Score,
                    Reason = item.Reason
                }),
                new JsonSerializerOptions { WriteIndented = true });

            AppendLog("ℹ️ Ports COM rejetés :");
            foreach (var item in rejectedEntries)
            {
                // Each entry goes both to the user log and, when an execution logger exists, to
                // that log with the same fields.
                AppendLog($"   • {item.Com}: {item.Friendly} — rejeté ({item.Reason}, score {item.Score})");
                _executionLogger?.Info($"[COM-DETECT] COM rejeté: {item.Com} | score={item.Score} | raison={item.Reason} | {item.Friendly}");
            }
        }
    }
}
