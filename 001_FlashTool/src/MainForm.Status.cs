/*
 * Turns the form's readiness and flashing flags into one FlashUxMode, then redraws the status
 * badges, the stepper, the hero panel and the action buttons to match it. ComputeFlashUxMode ranks
 * the flags. UpdateFlashUxState moves to the UI thread, paints the driver, firmware and phone
 * badges, and runs a per-mode switch for button text and hero content. A shared block after the
 * switch then sets which action buttons are visible. Detection instructions come from the selected
 * target's own steps when it has any, or else from a built-in French sequence. Two COM-visible
 * bridge classes pass editor calls on to form methods.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Scans the baseline port snapshot and returns true when any entry's value passes
        /// LooksLikePhoneInNormalMode; an empty snapshot gives false.
        /// </summary>
        private bool HasPhoneInNormalMode()
        {
            return _baselinePorts.Any(kv => LooksLikePhoneInNormalMode(kv.Value));
        }

        private string BuildDetectionInstructionsText()
        {
            // Target steps win only when the list has at least one entry; a null target, a null
            // Detection or an empty Steps list falls through to the built-in sequence below.
            if (_selectedTarget?.Detection != null && _selectedTarget.Detection.Steps.Count > 0)
            {
                var sb = new StringBuilder();
                // The warning header appears only when three things hold together: baseline ports
                // exist, no flash-mode port is confirmed, and one of those ports resembles a
                // normal-mode phone. The fallback branch uses the same test.
                if (_baselinePorts.Count > 0 && !_phoneOk && HasPhoneInNormalMode())
                {
                    sb.AppendLine("⚠\uFE0F Téléphone détecté mais PAS en mode flash.");
                    sb.AppendLine();
                    sb.AppendLine("📋 Pour entrer en mode flash :");
                }
                // Numbering starts at 1, so three configured steps render as "1) ", "2) " and "3)
                // " lines.
                for (int i = 0; i < _selectedTarget.Detection.Steps.Count; i++)
                {
                    sb.AppendLine($"{i + 1}) {_selectedTarget.Detection.Steps[i]}");
                }
                if (!string.IsNullOrWhiteSpace(_selectedTarget.Detection.Note))
                {
                    sb.AppendLine();
                    sb.AppendLine($"💡 {_selectedTarget.Detection.Note}");
                }
                return sb.ToString();
            }

            var steps = new StringBuilder();
            steps.AppendLine("1) Si branché : Débranchez le câble USB du téléphone.");
            steps.AppendLine("2) Retirez la batterie du téléphone.");
            steps.AppendLine("3) Attendez 5 secondes (pour vider les condensateurs).");
            steps.AppendLine("4) Remettez la batterie en place.");
            steps.AppendLine("5) NE PAS allumer le téléphone - il doit rester ÉTEINT.");
            // The key name comes from GetFlashKey, so a target's configured key replaces the
            // default wording in this step.
            steps.AppendLine($"6) Maintenez {GetFlashKey()} enfoncée.");
            steps.AppendLine("7) Tout en maintenant, branchez le câble USB au PC.");
            steps.AppendLine("8) Relâchez après 2-3 secondes.");
            steps.AppendLine("9) Attendez la détection (COM + nom dans les logs).");
            steps.AppendLine();
            // Append rather than AppendLine, so the built-in text has no trailing newline, whether
            // it is returned alone or after the warning.
            steps.Append("💡 Si rien ne se passe : essayez VOLUME HAUT ou changez de câble/port USB.");

            if (_baselinePorts.Count > 0 && !_phoneOk && HasPhoneInNormalMode())
            {
                var warning = new StringBuilder();
                warning.AppendLine("⚠\uFE0F Téléphone détecté mais PAS en mode flash.");
                warning.AppendLine();
                warning.AppendLine("📋 Pour entrer en mode flash :");
                // Appending the same steps builder after the header keeps the warning and plain
                // variants identical below the header.
                warning.Append(steps);
                return warning.ToString();
            }
            return steps.ToString();
        }

        private string GetFlashKey()
        {
            // The default label is used when the target, its Detection or FlashKey is null; an
            // empty FlashKey is returned as is, because ?? only replaces null.
            return _selectedTarget?.Detection?.FlashKey ?? "VOLUME BAS (ou touche 4)";
        }

        /// <summary>
        /// The first matching check wins. Example: _isFlashing and _lastFlashFailed both true
        /// yields Flashing. Missing drivers yield NeedDrivers only while no phone is confirmed;
        /// with _phoneOk true and _driversOk false, evaluation moves on to the firmware check.
        /// PhoneResetRecommended is reached only once firmware and phone are both OK.
        /// </summary>
        private FlashUxMode ComputeFlashUxMode()
        {
            if (_isFlashing)
                return FlashUxMode.Flashing;
            if (_flashCompleted)
                return FlashUxMode.Completed;
            if (_lastFlashFailed)
                return FlashUxMode.Error;
            if (!_driversOk && !_phoneOk)
                return FlashUxMode.NeedDrivers;
            if (!_firmwareOk)
                return FlashUxMode.NeedFirmware;
            if (!_phoneOk)
                return FlashUxMode.NeedPhone;
            if (_phoneDetectedImmediately)
                return FlashUxMode.PhoneResetRecommended;
            return FlashUxMode.Ready;
        }

        private void UpdateFlashUxState()
        {
            // Uses Invoke, which waits, so a worker-thread caller blocks until the redraw
            // finishes; SetStepper uses BeginInvoke instead.
            if (InvokeRequired)
            {
                Invoke(new Action(UpdateFlashUxState));
                return;
            }

            FlashUxMode mode = ComputeFlashUxMode();

            // The drivers badge is ranked OK, then obsolete (warning), then missing (error);
            // _driverVersionObsolete matters only when _driversOk is false.
            SetBadge(lblBadgeDrivers,
                _driversOk ? UiBadgeState.Ok : _driverVersionObsolete ? UiBadgeState.Warn : UiBadgeState.Error,
                _driversOk ? "🧩 Pilotes : 🟢 OK" : _driverVersionObsolete ? "🧩 Pilotes : 🟠 Obsolètes" : "🧩 Pilotes : 🔴 Manquants");

            if (_firmwareOk)
            {
                string firmwareText = !string.IsNullOrWhiteSpace(_firmwareDetail)
                    ? "📦 Fichier : 🟢 OK (" + _firmwareDetail + ")"
                    : "📦 Fichier : 🟢 OK";
                SetBadge(lblBadgeFirmware, UiBadgeState.Ok, firmwareText);
            }
            else
            {
                SetBadge(lblBadgeFirmware, UiBadgeState.Error, "📦 Fichier : 🔴 Introuvable");
            }

            if (_phoneOk)
            {
                // The friendly name is preferred over the raw port. The confidence suffix is added
                // only when a label is set; for example, label X with score 90 gives " — X (90)".
                // With neither a name nor a port, the shorter "Détecté" text is shown.
                string portName = !string.IsNullOrWhiteSpace(_detectedComFriendlyName) ? _detectedComFriendlyName : _detectedComPort;
                string confidence = !string.IsNullOrWhiteSpace(_detectedComConfidenceLabel)
                    ? $" — {_detectedComConfidenceLabel} ({_detectedComConfidenceScore})"
                    : string.Empty;
                string phoneText = !string.IsNullOrWhiteSpace(portName)
                    ? "📱 Téléphone : 🟢 COM vérifié (" + portName + confidence + ")"
                    : "📱 Téléphone : 🟢 Détecté";
                SetBadge(lblBadgePhone, UiBadgeState.Ok, phoneText);
            }
            else
            {
                SetBadge(lblBadgePhone, UiBadgeState.Warn, "📱 Téléphone : 🟡 En attente");
            }

            switch (mode)
            {
                case FlashUxMode.NeedDrivers:
                    // The flash button stays enabled in this mode, and its text names the driver
                    // install or update action instead of flashing.
                    btnFlash.Enabled = true;
                    SetBadge(lblBadgeReady, UiBadgeState.Error, "✅ Prêt : 🔴 NON");
                    SetStepper(1);
                    if (_driverVersionObsolete)
                    {
                        btnFlash.Text = "Mettre à jour les drivers";
                        SetHero("Mise à jour requise", "Les drivers UNISOC installés sont obsolètes.\nMettez-les à jour pour éviter les erreurs de flash.", HeroIcon.Warn);
                    }
                    else
                    {
                        btnFlash.Text = "Installer les pilotes";
                        SetHero("Drivers requis", "Installez les drivers UNISOC pour détecter le téléphone.", HeroIcon.Warn);
                    }
                    HideHeroState();
                    break;

                case FlashUxMode.NeedFirmware:
                    btnFlash.Enabled = true;
                    btnFlash.Text = "Choisir le firmware";
                    SetBadge(lblBadgeReady, UiBadgeState.Error, "✅ Prêt : 🔴 NON");
                    SetStepper(1);
                    SetHero("Firmware manquant", "Sélectionnez un fichier PAC valide pour continuer.", HeroIcon.Warn);
                    HideHeroState();
                    break;

                case FlashUxMode.NeedPhone:
                    // NeedPhone is the one waiting state that disables the flash button; only
                    // detection can move the form out of it.
                    btnFlash.Enabled = false;
                    btnFlash.Text = "Branchez le téléphone";
                    SetBadge(lblBadgeReady, UiBadgeState.Warn, "✅ Prêt : 🟡 En attente");
                    SetStepper(2);
                    if (HasPhoneInNormalMode())
                    {
                        // Replace strips every run of two spaces from the instructions before they
                        // are shown in the hero.
                        SetHero("⚠\uFE0F Mode flash requis", BuildDetectionInstructionsText().Replace("  ", ""), HeroIcon.Warn);
                    }
                    else
                    {
                        SetHero("Connectez votre téléphone", BuildDetectionInstructionsText().Replace("  ", ""), HeroIcon.Wait);
                    }
                    SetHeroState(HeroState.Waiting, null);
                    break;

                case FlashUxMode.PhoneResetRecommended:
                    btnFlash.Enabled = true;
                    btnFlash.Text = "Mettre à jour";
                    SetBadge(lblBadgeReady, UiBadgeState.Warn, "⚠\uFE0F Prêt : 🟡 Cycle reset recommandé");
                    SetStepper(3);
                    // This flag is set on every redraw in this mode, not just the first.
                    _wasWaitingForUnplug = true;
                    var resetText = new StringBuilder();
                    resetText.AppendLine("Le téléphone était déjà en mode flash au démarrage de l'outil.");
                    resetText.AppendLine("Cela peut indiquer un flash précédent interrompu.");
                    resetText.AppendLine();
                    resetText.AppendLine("🔄 Pour repartir proprement (RECOMMANDÉ) :");
                    resetText.AppendLine();
                    resetText.AppendLine("1\uFE0F⃣  Débranchez le câble USB");
                    resetText.AppendLine("2\uFE0F⃣  Retirez la batterie du téléphone");
                    resetText.AppendLine("3\uFE0F⃣  Attendez 5 secondes");
                    resetText.AppendLine("4\uFE0F⃣  Remettez la batterie");
                    resetText.AppendLine($"5\uFE0F⃣  Maintenez {GetFlashKey()}");
                    resetText.AppendLine("6\uFE0F⃣  Rebranchez le câble USB (en maintenant)");
                    resetText.AppendLine("7\uFE0F⃣  Relâchez après 2-3 secondes");
                    resetText.AppendLine("8\uFE0F⃣  L'outil détectera automatiquement le nouveau branchement");
                    resetText.AppendLine();
                    resetText.Append("💡 Ou continuez directement (risque d'état instable).");
                    SetHero("⚠\uFE0F Téléphone déjà en mode flash", resetText.ToString(), HeroIcon.Warn);
                    HideHeroState();
                    break;

                case FlashUxMode.Ready:
                    btnFlash.Enabled = true;
                    btnFlash.Text = "Mettre à jour";
                    SetBadge(lblBadgeReady, UiBadgeState.Ok, "✅ Prêt : 🟢 OUI");
                    SetStepper(3);
                    SetHero("Prêt pour la mise à jour", "Tout est prêt. Cliquez sur « Mettre à jour ».", HeroIcon.Ok);
                    HideHeroState();
                    break;

                case FlashUxMode.Flashing:
                    btnFlash.Enabled = false;
                    btnFlash.Text = "Flash en cours...";
                    btnStop.Visible = true;
                    // Once a stop has been requested, the stop button stays visible but disabled,
                    // so it cannot be pressed again.
                    btnStop.Enabled = !_flashStopRequested;
                    SetBadge(lblBadgeReady, UiBadgeState.Warn, "⚡ Prêt : 🟡 Flash en cours");
                    if (_automaticRecoveryInProgress)
                    {
                        // During automatic recovery this overwrites the phone badge painted above;
                        // the attempt counter is shown out of a fixed 1.
                        SetBadge(lblBadgePhone, UiBadgeState.Busy, $"🔄 Téléphone : récupération {_automaticRecoveryAttempt}/1");
                    }
                    SetStepper(3);
                    break;

                case FlashUxMode.Completed:
                    btnFlash.Enabled = false;
                    btnFlash.Text = "Terminé";
                    btnStop.Visible = false;
                    SetBadge(lblBadgeReady, UiBadgeState.Ok, "✅ Prêt : 🟢 Terminé");
                    SetStepper(3);
                    break;

                // Handles Error, the only FlashUxMode value without its own case.
                default:
                    btnFlash.Enabled = false;
                    btnFlash.Text = "Flash";
                    btnStop.Visible = false;
                    SetBadge(lblBadgeReady, UiBadgeState.Error, "❌ Prêt : 🔴 Erreur");
                    break;
            }

            // This shared block runs after the switch and overrides visibility set inside it; for
            // example, btnStop.Visible is derived again here from the mode alone.
            ApplyFlashButtonVisual(mode);
            btnFlash.Visible = mode != FlashUxMode.Completed && mode != FlashUxMode.Error;
            btnStop.Visible = mode == FlashUxMode.Flashing;
            btnPurgeCom.Visible = mode == FlashUxMode.Error;
            // Purge enablement follows _isFlashing directly, not the computed mode.
            btnPurgeCom.Enabled = !_isFlashing;
            btnInstallDrivers.Visible = mode == FlashUxMode.NeedDrivers;
            btnBrowseFirmware.Visible = mode == FlashUxMode.NeedFirmware;
            btnDetectPhone.Visible = mode == FlashUxMode.NeedPhone || mode == FlashUxMode.Error;
            // The same detect button doubles as a USB reboot and re-detection action in the Error
            // mode.
            btnDetectPhone.Text = mode == FlashUxMode.Error ? "🔄 Reboot USB / redétection" : "Relancer la détection";
            btnDone.Visible = mode == FlashUxMode.Completed || mode == FlashUxMode.Error;
            btnDone.Text = mode == FlashUxMode.Error ? "↻ Recommencer le flash" : "↩\uFE0F Nouveau flash";
            btnExit.Visible = mode == FlashUxMode.Completed || mode == FlashUxMode.Error;

            // The details actions are shown only during or after a flash attempt: Flashing,
            // Completed or Error.
            bool showDetails = mode == FlashUxMode.Flashing || mode == FlashUxMode.Completed || mode == FlashUxMode.Error;
            SetDetailsActionsVisible(showDetails);
            UpdateAssistantUi_TextOnly();
        }

        /// <summary>
        /// Kept as a separate entry point that simply delegates, so callers of either name get the
        /// same full redraw.
        /// </summary>
        private void UpdateStatusUI()
        {
            UpdateFlashUxState();
        }

        /// <summary>
        /// Highlights one of the three step labels; any value other than 1, 2 or 3 leaves all three
        /// grey.
        /// </summary>
        private void SetStepper(int active)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so a worker-thread caller does
                // not wait for the restyle.
                BeginInvoke(new Action(() => SetStepper(active)));
                return;
            }

            void Style(Label l, bool isActive)
            {
                l.ForeColor = isActive ? Color.FromArgb(0, 64, 128) : Color.FromArgb(90, 90, 90);
            }

            Style(lblStep1, active == 1);
            Style(lblStep2, active == 2);
            Style(lblStep3, active == 3);
            // Invalidating the progress panels makes them repaint for the new active step; the
            // null-conditional calls skip panels that are not set.
            panelStep1Progress?.Invalidate();
            panelStep2Progress?.Invalidate();
            panelStep3Progress?.Invalidate();
        }

        /// <summary>
        /// Exposes splash-editor operations through COM automation with a dual interface. Each
        /// method forwards to the owning form and keeps no state beyond that form reference, and
        /// data passes as strings.
        /// </summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class SplashEditorBridge
        {
            private readonly MainForm _form;

            public SplashEditorBridge(MainForm form)
            {
                _form = form;
            }

            public string GetSplashConfig()
            {
                return _form.GetSplashConfigJson();
            }

            public string SaveSplashConfig(string json)
            {
                return _form.SaveSplashConfigJson(json);
            }

            public string GetAvailableLogos()
            {
                return _form.GetAvailableLogosJson();
            }

            public string GetLogoDataUrl(string filename)
            {
                return _form.GetLogoDataUrl(filename);
            }

            public void CloseEditor()
            {
                _form.CloseSplashEditorWindow();
            }
        }

        /// <summary>
        /// Exposes the targets editor's manifest load and save, firmware and image import, and
        /// window close to COM callers, each forwarding directly to the form.
        /// </summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class TargetsEditorBridge
        {
            private readonly MainForm _form;

            public TargetsEditorBridge(MainForm form)
            {
                _form = form;
            }

            public string GetManifestJson()
            {
                return _form.GetManifestJson();
            }

            public string SaveManifestJson(string json)
            {
                return _form.SaveManifestFromJson(json);
            }

            public string ImportFirmware(string targetId)
            {
                return _form.ImportFirmwareFromDialog(targetId);
            }

            public string ImportImage(string targetId)
            {
                return _form.ImportImageFromDialog(targetId);
            }

            public void CloseEditor()
            {
                _form.CloseEditorWindow();
            }
        }

        /// <summary>
        /// Groups a runtime's install state and version label with the availability and file name
        /// of the local, x64 and x86 installers.
        /// </summary>
        private sealed record RuntimeStatus(
            bool Installed,
            string VersionLabel,
            bool LocalInstallerAvailable,
            string LocalInstallerName,
            bool X64InstallerAvailable,
            string X64InstallerName,
            bool X86InstallerAvailable,
            string X86InstallerName);

        /// <summary>
        /// The readiness states ranked by ComputeFlashUxMode; the explicit values fix each member's
        /// number.
        /// </summary>
        private enum FlashUxMode
        {
            NeedDrivers = 0,
            NeedFirmware = 1,
            NeedPhone = 2,
            Ready = 3,
            PhoneResetRecommended = 4,
            Flashing = 5,
            Completed = 6,
            Error = 7,
        }

        /// <summary>
        /// Selects the icon passed to SetHero with the title and body text.
        /// </summary>
        private enum HeroIcon
        {
            Info = 0,
            Wait = 1,
            Ok = 2,
            Warn = 3,
            Error = 4,
            Flash = 5,
        }

        /// <summary>
        /// Selects the progress state passed to SetHeroState; this file only uses Waiting.
        /// </summary>
        private enum HeroState
        {
            Waiting = 0,
            Downloading = 1,
            Flashing = 2,
            Success = 3,
            Error = 4,
        }

        /// <summary>
        /// Selects the color style SetBadge applies to a status badge; Busy is used while automatic
        /// recovery runs.
        /// </summary>
        private enum UiBadgeState
        {
            Neutral = 0,
            Ok = 1,
            Warn = 2,
            Error = 3,
            Busy = 4,
        }
    }
}
