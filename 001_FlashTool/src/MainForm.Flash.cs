/*
 * Runs a firmware flash session from the main form, along with its stop and recovery paths.
 * DoFlashAsync checks the downloaded firmware, resets progress and UI, then runs CmdDloaderRunner
 * at most twice. A failure that looks like a transient USB/COM loss triggers a light COM purge, a
 * wait for a stable flash port polled every 500 ms, and one full relaunch. Results go through
 * HandleFlashCompletion to the success or failure UI. RequestFlashStop shares _isFlashing,
 * _flashStopRequested, the cancellation source and _activeCmdRunner with the running session, and
 * _lastFlashFailed switches the Done and Detect buttons to Retry and USB-reboot behaviour.
 */
using System;
using static FlashTool.ComPortSource;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stops a running flash by setting _flashStopRequested, cancelling the session token and
        /// disposing the active runner, while the UI switches to a stopping state. The cleanup
        /// itself is left to DoFlashAsync once its run returns or throws.
        /// </summary>
        private void RequestFlashStop()
        {
            // With no flash running there is nothing to cancel, so the request is ignored.
            if (!_isFlashing)
                return;

            // A second request only logs, because the token was already cancelled and the runner
            // already disposed on the first one.
            if (_flashStopRequested)
            {
                AppendLog("⏹️ Arrêt déjà demandé, attente de fermeture du moteur de flash...");
                return;
            }

            // The flag is set before cancelling so that, when the run ends in failure,
            // DoFlashAsync sees it and refuses the automatic recovery relaunch.
            _flashStopRequested = true;
            AppendLog("⏹️ STOP demandé par l'utilisateur.");
            AppendLog("⏹️ Arrêt sécurisé du moteur de flash en cours...");
            _executionLogger?.Warn("[FLASH] STOP demandé par l'utilisateur");

            lblDownloadProgress.Text = "⏹️ Arrêt du flash en cours...";
            lblDownloadProgress.Visible = true;
            SetHero("⏹️ Arrêt en cours",
                "Le moteur de flash est en train d'être arrêté proprement.\n\n" +
                "Patientez quelques secondes.",
                HeroIcon.Warn);
            SetHeroState(HeroState.Error, "Arrêt du flash demandé");

            // Disabled at once so no further stop clicks arrive while the engine shuts down.
            btnStop.Enabled = false;

            // Either object may be null between runs, hence the null-conditional calls. Any
            // exception from cancelling or disposing is swallowed so the click handler does not
            // throw into the UI.
            try
            {
                _flashCancellation?.Cancel();
                _activeCmdRunner?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Done button doubles as Retry. After a failed or stopped flash it relaunches the
        /// flash; otherwise it returns to the selection screen.
        /// </summary>
        private async Task HandleDoneOrRetryAsync()
        {
            if (_lastFlashFailed)
            {
                await RetryFlashAfterFailureAsync();
                return;
            }

            GoToSelectScreen();
        }

        /// <summary>
        /// The Detect button doubles as a USB-reboot helper after a failed or stopped flash;
        /// otherwise it starts normal phone detection.
        /// </summary>
        private async Task HandleDetectPhoneOrUsbRebootAsync()
        {
            if (_lastFlashFailed)
            {
                BeginUsbRebootRecovery();
                return;
            }

            StartPhoneDetection();
            // Completes synchronously; the await only keeps the async Task signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Forgets the chosen COM port and restarts detection. It stops the phone timer, logs the
        /// visible ports, records when and why the purge happened, clears every detection field and
        /// the pending candidate, then starts detection again. During a flash the purge is refused
        /// unless allowWhileFlashing is true, as DoFlashAsync's auto-recovery passes it.
        /// </summary>
        private async Task RequestComPurgeLiteAsync(string reason, bool allowWhileFlashing = false)
        {
            if (_isFlashing && !allowWhileFlashing)
            {
                AppendLog("⚠️ Purge COM refusée pendant le flash en cours.");
                return;
            }

            AppendLog($"🧹 Purge COM légère demandée ({reason}).");
            _executionLogger?.Warn($"[COM-PURGE] Demande: {reason}");

            _phoneTimer?.Stop();

            var portsBefore = GetComPortsWithNames();
            if (portsBefore.Count == 0)
            {
                AppendLog("🧹 Aucun port COM actuellement visible.");
            }
            else
            {
                AppendLog("🧹 Ports COM visibles avant purge :");
                // Ports are logged in case-insensitive name order so successive purges produce
                // comparable lists.
                foreach (var kv in portsBefore.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    AppendLog($"   • {kv.Key}: {kv.Value}");
            }

            // These three fields keep the time, reason and outcome text of the last purge. For
            // example, three visible ports give "3 port(s) observé(s), redétection relancée".
            _lastComPurgeAt = DateTime.Now;
            _lastComPurgeReason = reason;
            _lastComPurgeResult = portsBefore.Count == 0
                ? "Aucun port visible avant réarmement de la détection"
                : $"{portsBefore.Count} port(s) observé(s), redétection relancée";

            // With no detected port, a flash started before redetection passes a null port
            // argument to the engine (logged as AUTO) instead of the forgotten COM.
            _detectedComPort = null;
            _detectedComFriendlyName = null;
            _detectedComConfidenceScore = 0;
            _detectedComConfidenceLabel = null;
            _phoneOk = false;
            _phoneDetail = string.Empty;
            _phoneDetectedImmediately = false;
            _wasWaitingForUnplug = false;
            ResetPendingComCandidate();

            lblDownloadProgress.Visible = false;
            pbDownload.Visible = false;
            RefreshHeroProgressLayout();

            SetHero("🧹 Purge COM légère",
                "Le port COM retenu a été oublié et la détection repart proprement.\n\n" +
                "Rebranchez le téléphone en mode flash si nécessaire.",
                HeroIcon.Wait);
            SetHeroState(HeroState.Waiting, "Purge COM effectuée, redétection en cours");
            lblStatus.Text = "Purge COM légère effectuée";
            lblStatus.ForeColor = Color.DarkOrange;

            StartPhoneDetection();
            UpdateStatusUI();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Clears the failure and completion flags before re-entering the flash click handler. This
        /// makes the Done and Detect buttons leave their Retry and USB-reboot roles, and the status
        /// UI starts clean.
        /// </summary>
        private async Task RetryFlashAfterFailureAsync()
        {
            AppendLog("🔁 Nouvelle tentative demandée sans fermeture de l'outil.");
            _lastFlashFailed = false;
            _flashCompleted = false;
            _phoneDetectedImmediately = false;
            _wasWaitingForUnplug = false;
            UpdateStatusUI();
            await btnFlash_ClickAsync();
        }

        /// <summary>
        /// Guides the user through an unplug, battery reset and replug cycle after a failed flash.
        /// With a known port, it snapshots the current ports as the baseline, marks the phone as
        /// present and waiting for unplug, shows the steps and ensures the 500 ms phone timer runs.
        /// Without a known port, it clears the phone state and restarts detection.
        /// </summary>
        private void BeginUsbRebootRecovery()
        {
            AppendLog("🔄 Reboot USB demandé - préparation d'un nouveau cycle de branchement.");

            _lastFlashFailed = false;
            _flashCompleted = false;
            // Forced off so nothing that checks _isFlashing, such as the COM purge, still treats
            // the tool as flashing.
            _isFlashing = false;

            if (!string.IsNullOrWhiteSpace(_detectedComPort))
            {
                // The snapshot is taken while the phone is still plugged in.
                // WaitForStableFlashPortAsync uses it to tell a reappearing port from a new one
                // when choosing how many stable polls to require.
                _baselinePorts = GetComPortsWithNames();
                _phoneOk = true;
                _phoneDetectedImmediately = true;
                _wasWaitingForUnplug = true;

                UpdateStatusUI();
                SetHero("🔄 Reboot USB demandé",
                    "Débranchez maintenant le câble USB du téléphone.\n" +
                    "Retirez la batterie, attendez 5 secondes, remettez-la sans allumer l'appareil.\n" +
                    $"Maintenez {GetFlashKey()}, puis rebranchez le câble USB au PC en maintenant la touche.\n\n" +
                    "L'outil surveille automatiquement le port et vous permettra de relancer dès la redétection.",
                    HeroIcon.Wait);
                SetHeroState(HeroState.Waiting, "Débranchez, retirez/remettez la batterie, puis rebranchez en mode flash");

                lblDownloadProgress.Visible = false;
                pbDownload.Visible = false;
                RefreshHeroProgressLayout();

                // The timer is created only on first use and reused afterwards.
                _phoneTimer ??= new System.Windows.Forms.Timer { Interval = 500 };
                // Removing before adding keeps exactly one PhoneTimer_Tick subscription even if
                // this runs several times; removing a handler that is not attached does nothing.
                _phoneTimer.Tick -= PhoneTimer_Tick;
                _phoneTimer.Tick += PhoneTimer_Tick;
                _phoneTimer.Start();
            }
            else
            {
                _phoneOk = false;
                _phoneDetail = "";
                _detectedComPort = null;
                _detectedComFriendlyName = null;
                StartPhoneDetection();
                UpdateStatusUI();
            }
        }

        /// <summary>
        /// Runs one flash session. It resets the stop flag, cancellation source, progress counters
        /// and UI, then hands each engine run's result either to automatic recovery or to
        /// HandleFlashCompletion. The finally block clears the running state whatever the outcome.
        /// </summary>
        private async Task DoFlashAsync()
        {
            // Both checks return before any flag or UI change, so missing firmware leaves the
            // previous state intact.
            if (_selectedTarget == null || string.IsNullOrWhiteSpace(_downloadedFirmwarePath))
            {
                MessageBox.Show(this, "Firmware non téléchargé.", "Erreur");
                return;
            }

            if (!File.Exists(_downloadedFirmwarePath))
            {
                MessageBox.Show(this, "Fichier firmware introuvable.", "Erreur");
                return;
            }

            btnFlash.Enabled = false;
            lblStatus.Text = "Flashing en cours…";
            lblStatus.ForeColor = Color.Black;
            // Cleared so a session that ends without reaching HandleFlashCompletion does not keep
            // the previous session's summary.
            _lastFlashSummary = null;

            _lastFlashFailed = false;
            _flashStopRequested = false;
            // A cancellation source stays cancelled once Cancel is called, so the previous one is
            // disposed and replaced; reusing it would cancel the new run immediately.
            _flashCancellation?.Dispose();
            _flashCancellation = new CancellationTokenSource();
            SetUiBusy(true);

            ClearLog();
            AppendLog("=== 🚀 DÉMARRAGE SESSION FLASH ===");
            AppendLog("");

            // Package counters start from zero each session so progress from a previous run is not
            // carried over.
            _totalPackages = 0;
            _firstPackageNumber = 0;
            _currentPackageNumber = 0;
            _currentPackageProgress = 0;
            _lastReportedProgress = 0;

            SetHero("Mise à jour en cours",
                "Installation du firmware sur votre téléphone.\nNe débranchez pas l'appareil.",
                HeroIcon.Flash);
            SetHeroState(HeroState.Flashing);

            pbDownload.Value = 0;
            // The bar starts as an indeterminate marquee; the success and stop paths switch it
            // back to Continuous.
            pbDownload.Style = ProgressBarStyle.Marquee;
            pbDownload.MarqueeAnimationSpeed = 30;
            pbDownload.Visible = true;
            pbDownload.Refresh();

            lblDownloadProgress.Text = "Initialisation...";
            lblDownloadProgress.Font = new Font("Segoe UI", 9.5f);
            lblDownloadProgress.ForeColor = Color.FromArgb(70, 70, 70);
            lblDownloadProgress.BackColor = Color.Transparent;
            lblDownloadProgress.Height = 22;
            lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
            lblDownloadProgress.Visible = true;
            RefreshHeroProgressLayout();

            try
            {
                // Numbered checkpoints (01 to 09, plus CX for cancel and EX for errors) record how
                // far a session got before it ended.
                LogFlashCheckpoint("01", "Entrée DoFlashAsync");
                // Set inside the try so the finally block is guaranteed to clear it.
                _isFlashing = true;
                LogFlashCheckpoint("02", "_isFlashing=true");
                UpdateFlashUxState();
                LogFlashCheckpoint("03", "UpdateFlashUxState terminé");
                PreparePortableEngineConfiguration(_downloadedFirmwarePath, _detectedComPort);
                LogFlashCheckpoint("04", "PreparePortableEngineConfiguration terminé");

                // At most two engine runs per session: the first run (attempt 0) and one full
                // relaunch after an automatic reconnect. The guard on MaxAutomaticRecoveryAttempts
                // below keeps a second recovery from starting, so the loop cannot spin.
                int autoRecoveryAttempt = 0;
                while (autoRecoveryAttempt <= MaxAutomaticRecoveryAttempts)
                {
                    // The using block disposes each runner at the end of its attempt, including on
                    // continue and return.
                    using (var cmdRunner = new CmdDloaderRunner())
                    {
                        // Published so RequestFlashStop can dispose the runner that is currently
                        // running.
                        _activeCmdRunner = cmdRunner;
                        CmdDloaderRunner.ExecutionInfo? execution = null;
                        LogFlashCheckpoint("05", $"CmdDloaderRunner créé — tentative flash {autoRecoveryAttempt + 1}");

                        cmdRunner.OnOutput += (msg) => AppendLog(msg);
                        // The callback stores the runner's own LastExecution when available.
                        // Otherwise it builds an ExecutionInfo from the callback arguments, with
                        // every extra flag set to false.
                        cmdRunner.OnComplete += (success, summary, imei, com) =>
                        {
                            execution = cmdRunner.LastExecution ?? new CmdDloaderRunner.ExecutionInfo(
                                success,
                                summary,
                                imei,
                                com,
                                false,
                                false,
                                false,
                                false,
                                int.MinValue,
                                string.Empty);
                        };

                        // Resolved on every attempt so a relaunch after reconnect uses the port
                        // found by the recovery wait.
                        string? portArg = ResolvePortArgumentBeforeFlash();
                        LogFlashCheckpoint("06",
                            $"Avant RunAsync | Port={portArg ?? "AUTO"} | Firmware={Path.GetFileName(_downloadedFirmwarePath!)} | Engine={_paths.EngineLabel} | Tentative={autoRecoveryAttempt + 1}");
                        // Awaited to the end; cancelling the session token from RequestFlashStop
                        // is what cuts it short. When no cancellation source exists,
                        // CancellationToken.None is passed.
                        await cmdRunner.RunAsync(
                            _paths.CmdDloaderExe,
                            _downloadedFirmwarePath!,
                            portArg,
                            600,
                            1,
                            _flashCancellation?.Token ?? CancellationToken.None);

                        LogFlashCheckpoint("07", $"RunAsync terminé — tentative flash {autoRecoveryAttempt + 1}");
                        // Cleared once the run returns so a later stop click does not dispose a
                        // runner that has already finished.
                        _activeCmdRunner = null;

                        // Result priority is the completion callback's info, then LastExecution,
                        // then a failure entry saying the result is unavailable. A run that never
                        // reported is therefore treated as failed.
                        var executionInfo = execution ?? cmdRunner.LastExecution ?? new CmdDloaderRunner.ExecutionInfo(
                            false,
                            "Résultat CmdDloader indisponible.",
                            null,
                            null,
                            false,
                            false,
                            false,
                            false,
                            int.MinValue,
                            string.Empty);

                        if (executionInfo.Success)
                        {
                            HandleFlashCompletion(executionInfo);
                            return;
                        }

                        // Recovery needs all three: a first attempt, no user stop, and a failure
                        // that ShouldAttemptAutomaticRecovery classifies as a connection loss.
                        if (autoRecoveryAttempt < MaxAutomaticRecoveryAttempts &&
                            !_flashStopRequested &&
                            ShouldAttemptAutomaticRecovery(executionInfo))
                        {
                            // Computed before the purge so the recovery log line and hero text can
                            // name the phase where the link dropped.
                            _lastFlashPhaseLabel = DetermineFlashPhase(executionInfo);
                            // allowWhileFlashing must be true because _isFlashing is still set
                            // during the session; without it the purge would be refused.
                            await RequestComPurgeLiteAsync("Auto-recovery après perte USB/COM", true);
                            AppendLog($"[AUTO-RECOVERY] Coupure détectée {_lastFlashPhaseLabel}.");
                            AppendLog("[AUTO-RECOVERY] Procédure recommandée si la reconnexion ne revient pas seule :");
                            // The instruction text is built with AppendLine, so lines end with CR
                            // LF. Splitting on LF and trimming CR gives clean lines, and blank
                            // ones are skipped.
                            foreach (var line in BuildRecoveryInstructionsText().Split('\n'))
                            {
                                var cleanLine = line.TrimEnd('\r');
                                if (!string.IsNullOrWhiteSpace(cleanLine))
                                    AppendLog($"[AUTO-RECOVERY]   {cleanLine}");
                            }

                            // The attempt number passed is 1, since this branch is only reached
                            // after the first run.
                            var recovered = await TryAutomaticReconnectRecoveryAsync(autoRecoveryAttempt + 1);
                            if (recovered)
                            {
                                // Shown as 2/2 because the relaunch is the second and last run.
                                AppendLog($"🔁 Reprise automatique: relance complète du flash (tentative {autoRecoveryAttempt + 2}/2).");
                                // After the increment, a failing relaunch fails the recovery guard
                                // and goes straight to completion.
                                autoRecoveryAttempt++;
                                continue;
                            }
                        }

                        // Reached for failures that are not recoverable, for a refused or
                        // unsuccessful reconnect, and for any failure of the relaunch.
                        HandleFlashCompletion(executionInfo);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled session token surfaces here. Setting _lastFlashFailed turns Done
                // into Retry and Detect into USB reboot, and both buttons are shown and enabled
                // for that choice.
                LogFlashCheckpoint("CX", "Flash annulé par l'utilisateur");
                AppendLog("⏹️ Flash interrompu par l'utilisateur.");
                _executionLogger?.Warn("[FLASH] Exécution annulée par l'utilisateur");
                _lastFlashFailed = true;
                _flashCompleted = false;
                // After a successful reconnect the flag stays set until the relaunch finishes, so
                // a stop during the relaunch must clear it here.
                _automaticRecoveryInProgress = false;

                lblStatus.Text = "Flash arrêté";
                lblStatus.ForeColor = Color.DarkRed;

                pbDownload.Style = ProgressBarStyle.Continuous;
                pbDownload.Value = 0;
                pbDownload.Visible = false;
                lblDownloadProgress.Text = "⏹️ FLASH ARRÊTÉ";
                lblDownloadProgress.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
                lblDownloadProgress.ForeColor = Color.White;
                lblDownloadProgress.BackColor = Color.FromArgb(180, 60, 60);
                lblDownloadProgress.Height = 36;
                lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
                lblDownloadProgress.Visible = true;

                SetHero("⏹️ Flash arrêté",
                    "Le flash a été interrompu manuellement.\n\nRebranchez le téléphone en mode flash avant de relancer.",
                    HeroIcon.Error);
                SetHeroState(HeroState.Error, "Flash arrêté par l'utilisateur");

                btnDetectPhone.Visible = true;
                btnDetectPhone.Enabled = true;
                btnDone.Visible = true;
                btnDone.Enabled = true;
                btnExit.Visible = true;
            }
            catch (Exception ex)
            {
                // Any other exception from the session is logged with its type, recovery state is
                // cleared, and the message goes to the failure UI.
                LogFlashCheckpoint("EX", $"{ex.GetType().Name}: {ex.Message}");
                lblStatus.Text = "Erreur: " + ex.Message;
                lblStatus.ForeColor = Color.DarkRed;
                AppendLog($"[ERROR] {ex.Message}");
                _automaticRecoveryInProgress = false;
                HandleFlashFailureUi(ex.Message);
            }
            finally
            {
                // Runs after success, failure, cancel and unexpected errors alike, returning the
                // form to an idle state.
                LogFlashCheckpoint("08", "Entrée finally");
                _activeCmdRunner = null;
                // Disposed and nulled so RequestFlashStop cannot cancel a source that belongs to a
                // finished session.
                _flashCancellation?.Dispose();
                _flashCancellation = null;
                _isFlashing = false;
                UpdateFlashUxState();
                // The flash button returns only when the session neither succeeded nor was marked
                // failed. After success it stays as "Mise à jour effectuée"; after a stop,
                // retrying goes through the Done button.
                if (!_flashCompleted && !_lastFlashFailed)
                {
                    btnFlash.Enabled = true;
                }

                SetUiBusy(false);
                LogFlashCheckpoint("09", "Sortie finally");
            }
        }

        /// <summary>
        /// Chooses the port number handed to the engine by re-checking the detected port against
        /// the current port list. If the port vanished, or its current friendly name scores below
        /// MinFlashPortScore, the result is null, which RunAsync receives as the port and the
        /// checkpoint logs as AUTO. Otherwise the fresh friendly name is kept and the COM prefix is
        /// stripped, so "COM7" becomes "7".
        /// </summary>
        private string? ResolvePortArgumentBeforeFlash()
        {
            var portArg = _detectedComPort;
            if (portArg != null)
            {
                if (!GetComPortsWithNames().TryGetValue(portArg, out var currentFriendlyName))
                {
                    AppendLog($"⚠️ Port {_detectedComPort} disparu juste avant le flash. Bascule en auto-détection.");
                    _executionLogger?.Warn($"[COM-DETECT] Port disparu avant flash: {_detectedComPort}");
                    portArg = null;
                }
                else if (GetFlashPortScore(currentFriendlyName) < MinFlashPortScore)
                {
                    AppendLog($"⚠️ Port détecté trop générique juste avant le flash : {currentFriendlyName}");
                    AppendLog("   • Bascule en auto-détection pour éviter un mauvais COM.");
                    _executionLogger?.Warn($"[COM-DETECT] Port jugé non fiable avant flash: {currentFriendlyName}");
                    portArg = null;
                }
                else
                {
                    // Updated so later logs and the result text show the name seen at flash time.
                    _detectedComFriendlyName = currentFriendlyName;
                }
            }

            if (portArg != null)
            {
                if (!string.IsNullOrWhiteSpace(_detectedComFriendlyName))
                    AppendLog($"📱 Port utilisé : {_detectedComFriendlyName}");
                else
                    AppendLog($"📱 Port utilisé : {_detectedComPort}");
                // Only the number is passed. Replace removes every "COM" case-insensitively, so
                // "com12" gives "12".
                portArg = portArg.Replace("COM", "", StringComparison.OrdinalIgnoreCase);
            }

            return portArg;
        }

        /// <summary>
        /// Decides whether a failed run looks like a dropped USB link worth one relaunch. Checks
        /// run in order: the run must be flagged as a transient connection loss, and it must be
        /// retryable or mention "open port fail". "Startup Fail" and summaries about signature,
        /// partition, verify, write fail or bad header are excluded. Finally, insertion or packet
        /// loading must have been seen. So a non-retryable "open port fail" run with a device
        /// insertion qualifies, while the same run mentioning "verify" does not.
        /// </summary>
        private bool ShouldAttemptAutomaticRecovery(CmdDloaderRunner.ExecutionInfo execution)
        {
            if (!execution.IndicatesTransientConnectionLoss)
                return false;

            if (!execution.Retryable && !execution.Summary.Contains("open port fail", StringComparison.OrdinalIgnoreCase))
                return false;

            if (execution.Summary.Contains("Startup Fail", StringComparison.OrdinalIgnoreCase))
                return false;

            if (execution.Summary.Contains("signature", StringComparison.OrdinalIgnoreCase) ||
                execution.Summary.Contains("partition", StringComparison.OrdinalIgnoreCase) ||
                execution.Summary.Contains("verify", StringComparison.OrdinalIgnoreCase) ||
                execution.Summary.Contains("write fail", StringComparison.OrdinalIgnoreCase) ||
                execution.Summary.Contains("bad header", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Requiring insertion or packet loading excludes drops that happen before the engine
            // ever reported the phone.
            return execution.HadDeviceInsertion || execution.HadPacketLoading;
        }

        /// <summary>
        /// Turns the run's progress flags into a French phrase used after "Connexion USB perdue"
        /// and "Coupure détectée". Packet loading takes precedence over insertion. With neither, an
        /// "Insert Device" mention in the summary selects the pre-insertion phrase. For example,
        /// loading without insertion gives "pendant le chargement du packet".
        /// </summary>
        private string DetermineFlashPhase(CmdDloaderRunner.ExecutionInfo execution)
        {
            if (execution.HadPacketLoading)
            {
                return execution.HadDeviceInsertion
                    ? "après détection du téléphone et pendant/juste après le chargement packet"
                    : "pendant le chargement du packet";
            }

            if (execution.HadDeviceInsertion)
                return "après détection du téléphone (handshake initial)";

            if (execution.Summary.Contains("Insert Device", StringComparison.OrdinalIgnoreCase))
                return "avant insertion effective du téléphone";

            return "très tôt avant handshake complet";
        }

        /// <summary>
        /// Builds the eight-line reflashing procedure, with the key from GetFlashKey. It feeds both
        /// the recovery hero text and, line by line, the log. The last line is appended without a
        /// newline so the text has no trailing break.
        /// </summary>
        private string BuildRecoveryInstructionsText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("1️⃣ Débranchez le câble USB.");
            sb.AppendLine("2️⃣ Retirez la batterie.");
            sb.AppendLine("3️⃣ Attendez 5 secondes.");
            sb.AppendLine("4️⃣ Remettez la batterie sans allumer le téléphone.");
            sb.AppendLine($"5️⃣ Maintenez {GetFlashKey()}.");
            sb.AppendLine("6️⃣ Rebranchez le câble USB en gardant la touche appuyée.");
            sb.AppendLine("7️⃣ Relâchez après 2-3 secondes, uniquement après apparition du port flash.");
            sb.Append("💡 Le bon mode flash correspond à un port type SPRD U2S Diag / SCI USB2Serial, pas à un COM générique.");
            return sb.ToString();
        }

        /// <summary>
        /// Runs the single reconnect wait between the first engine run and the relaunch. It marks
        /// recovery in progress, forgets the detected port so no stale COM is reused, shows the
        /// procedure, then waits for a stable flash port. On timeout it clears the in-progress flag
        /// and returns false. On success it records the new port with its score and label, pauses,
        /// switches the UI back to flashing and returns true. The in-progress flag is then left for
        /// HandleFlashCompletion or DoFlashAsync's catch blocks to clear.
        /// </summary>
        private async Task<bool> TryAutomaticReconnectRecoveryAsync(int autoRecoveryAttempt)
        {
            _automaticRecoveryInProgress = true;
            _automaticRecoveryAttempt = autoRecoveryAttempt;

            AppendLog("");
            AppendLog($"[AUTO-RECOVERY] Tentative {autoRecoveryAttempt}/1 — perte de liaison USB/COM détectée.");
            AppendLog("[AUTO-RECOVERY] L'outil attend la redétection stable du téléphone avant de relancer le flash complet.");
            _executionLogger?.Warn($"[AUTO-RECOVERY] Début tentative {autoRecoveryAttempt}/1");

            _detectedComPort = null;
            _detectedComFriendlyName = null;
            _detectedComConfidenceScore = 0;
            _detectedComConfidenceLabel = null;
            _phoneOk = false;
            _phoneDetail = string.Empty;
            ResetPendingComCandidate();
            UpdateStatusUI();

            SetHero($"🔄 Récupération automatique",
                $"Connexion USB perdue {_lastFlashPhaseLabel}.\n\n" +
                $"Récupération automatique {autoRecoveryAttempt}/1 en cours.\n\n" +
                $"Pour remettre le téléphone en mode flash :\n{BuildRecoveryInstructionsText()}",
                HeroIcon.Wait);
            SetHeroState(HeroState.Waiting, $"Récupération automatique {autoRecoveryAttempt}/1 — attente du téléphone");

            lblStatus.Text = $"Récupération automatique {autoRecoveryAttempt}/1 — attente du téléphone…";
            lblStatus.ForeColor = Color.DarkOrange;

            lblDownloadProgress.Text = $"🔄 Récupération automatique {autoRecoveryAttempt}/1 — rebranchez en mode flash";
            lblDownloadProgress.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            lblDownloadProgress.ForeColor = Color.White;
            lblDownloadProgress.BackColor = Color.FromArgb(0, 90, 158);
            lblDownloadProgress.Height = 36;
            lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
            lblDownloadProgress.Visible = true;
            pbDownload.Visible = false;
            RefreshHeroProgressLayout();
            UpdateFlashUxState();

            // The wait does not throw on timeout; it reports failure through the tuple's success
            // and reason fields.
            var reconnectResult = await WaitForStableFlashPortAsync(TimeSpan.FromSeconds(AutomaticRecoveryReconnectTimeoutSeconds));
            if (!reconnectResult.success)
            {
                AppendLog($"[AUTO-RECOVERY] Échec: {reconnectResult.reason}");
                _executionLogger?.Warn($"[AUTO-RECOVERY] Reconnexion non obtenue: {reconnectResult.reason}");
                _automaticRecoveryInProgress = false;
                return false;
            }

            _detectedComPort = reconnectResult.com;
            _detectedComFriendlyName = reconnectResult.friendlyName;
            _detectedComConfidenceScore = GetFlashPortScore(reconnectResult.friendlyName);
            _detectedComConfidenceLabel = GetFlashPortConfidenceLabel(_detectedComConfidenceScore);
            _phoneOk = true;
            // The detail combines the COM name with the confidence label and its numeric score in
            // parentheses.
            _phoneDetail = $"{reconnectResult.com} — {_detectedComConfidenceLabel} ({_detectedComConfidenceScore})";
            AppendLog($"[AUTO-RECOVERY] Téléphone redétecté sur {reconnectResult.friendlyName}. Relance automatique imminente.");
            _executionLogger?.Info($"[AUTO-RECOVERY] Port redétecté: {reconnectResult.com} | {reconnectResult.friendlyName}");
            UpdateStatusUI();

            // The pause happens while the redetection message is still shown, before the UI
            // switches back to flashing.
            await Task.Delay(AutomaticRecoveryPostReconnectDelayMs);

            lblDownloadProgress.Text = $"🔁 Récupération automatique {autoRecoveryAttempt}/1 — relance du flash";
            lblDownloadProgress.BackColor = Color.FromArgb(200, 100, 0);
            RefreshHeroProgressLayout();
            SetHero("Mise à jour en cours",
                "Relance automatique du firmware après reconnexion.\nNe débranchez pas l'appareil.",
                HeroIcon.Flash);
            SetHeroState(HeroState.Flashing, $"Relance automatique {autoRecoveryAttempt}/1 en cours");
            lblStatus.Text = "Reprise automatique du flash…";
            lblStatus.ForeColor = Color.Black;

            return true;
        }

        /// <summary>
        /// Polls the port list every 500 ms until the timeout. It succeeds only when the
        /// best-scoring port (score at least MinFlashPortScore) stays the same, by COM name and
        /// friendly name, for enough consecutive polls. A change of best port restarts the count at
        /// 1, and a poll with no qualifying port resets it to 0.
        /// </summary>
        private async Task<(bool success, string? com, string? friendlyName, string reason)> WaitForStableFlashPortAsync(TimeSpan timeout)
        {
            // The deadline uses UTC so a local clock change during the wait does not stretch or
            // shorten it.
            var deadline = DateTime.UtcNow + timeout;
            string? candidateCom = null;
            string? candidateFriendly = null;
            var stableTicks = 0;

            // The deadline is checked only before each poll, so the wait can end up to one poll
            // plus 500 ms after the timeout.
            while (DateTime.UtcNow < deadline)
            {
                var ports = GetComPortsWithNames();
                if (TryPickBestPort(ports, true, out var com, out var friendly, out var score) && score >= MinFlashPortScore)
                {
                    if (!string.Equals(candidateCom, com, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(candidateFriendly, friendly, StringComparison.OrdinalIgnoreCase))
                    {
                        candidateCom = com;
                        candidateFriendly = friendly;
                        stableTicks = 1;
                    }
                    else
                    {
                        stableTicks++;
                    }

                    // Ports already in the baseline need ExistingPortStableTicksRequired polls,
                    // new ones NewPortStableTicksRequired. If the requirement were 3, a port first
                    // seen at poll n would succeed at poll n+2, about one second later.
                    var requiredTicks = _baselinePorts.ContainsKey(com!) ? ExistingPortStableTicksRequired : NewPortStableTicksRequired;
                    if (stableTicks >= requiredTicks)
                        return (true, com, friendly, "OK");
                }
                else
                {
                    candidateCom = null;
                    candidateFriendly = null;
                    stableTicks = 0;
                }

                await Task.Delay(500);
            }

            // Only timeouts reach here; a stable port returns from inside the loop.
            return (false, null, null, "Téléphone non redétecté en mode flash dans le délai imparti.");
        }

        /// <summary>
        /// Final step for every engine result that DoFlashAsync does not hand to recovery. It
        /// records the phase, rewrites failure summaries through RefineCmdDloaderFailureSummary,
        /// and logs and shows the summary. It then builds _lastFlashSummary from the summary, IMEI
        /// and port, and ends with the success or failure UI, clearing the recovery flag on both
        /// paths.
        /// </summary>
        private void HandleFlashCompletion(CmdDloaderRunner.ExecutionInfo execution)
        {
            try
            {
                _lastFlashPhaseLabel = DetermineFlashPhase(execution);
                var summary = execution.Success
                    ? execution.Summary
                    : RefineCmdDloaderFailureSummary(execution.Summary);

                AppendLog($"\n[RESULT] {summary}");
                // Moves the caret to the end of the log so the result line is in view.
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.SelectionLength = 0;
                txtLog.ScrollToCaret();

                lblStatus.Text = summary;
                lblStatus.ForeColor = execution.Success ? Color.DarkGreen : Color.DarkRed;
                // The detected friendly name is preferred; the engine-reported COM is used only
                // when no name is known.
                var completedPortLabel = !string.IsNullOrWhiteSpace(_detectedComFriendlyName)
                    ? _detectedComFriendlyName
                    : execution.Com;
                _lastFlashSummary = BuildLastResultText(summary, execution.Imei, completedPortLabel);

                if (execution.Success)
                {
                    _automaticRecoveryInProgress = false;
                    HandleFlashSuccessUi();
                    return;
                }

                _automaticRecoveryInProgress = false;

                HandleFlashFailureUi(summary);
            }
            catch (Exception ex)
            {
                // An error during finalisation is logged with its stack trace. The flash button
                // and UI are then released so the user can try again, since the success or failure
                // UI may not have completed.
                AppendLog($"[ERROR] Exception pendant la finalisation flash: {ex.GetType().Name}: {ex.Message}");
                AppendLog($"[ERROR] StackTrace: {ex.StackTrace}");
                lblStatus.Text = "Erreur interne — consultez les logs";
                lblStatus.ForeColor = Color.DarkRed;
                btnFlash.Enabled = true;
                SetUiBusy(false);
            }
        }

        /// <summary>
        /// Puts the form in its final success state. _flashCompleted keeps DoFlashAsync's finally
        /// block from re-enabling the flash button, and clearing _lastFlashFailed makes the Done
        /// button return to the selection screen.
        /// </summary>
        private void HandleFlashSuccessUi()
        {
            _lastFlashFailed = false;
            _phoneOk = true;
            _driversOk = true;
            _firmwareOk = true;
            _flashCompleted = true;
            _phoneDetectedImmediately = false;
            _wasWaitingForUnplug = false;

            // The pulse is stopped and its state reset so it no longer draws attention to a button
            // that is now disabled.
            _flashCtaPulseTimer?.Stop();
            _flashCtaPulseOn = false;
            btnFlash.Text = "✔ Mise à jour effectuée";
            btnFlash.Enabled = false;

            SetBadge(lblBadgeReady, UiBadgeState.Ok, "✅ Installation : 🟢 SUCCÈS");
            SetHero("✅ Mise à jour terminée",
                "Le firmware a été installé avec succès.\n\n" +
                "📌 Vous pouvez maintenant débrancher votre téléphone.\n\n" +
                "💡 Le téléphone va redémarrer automatiquement.",
                HeroIcon.Ok);
            SetHeroState(HeroState.Success, "✓ Installation réussie");

            // Texte FINALE = succès
            pbDownload.Style = ProgressBarStyle.Continuous;
            pbDownload.Value = 100;
            pbDownload.Visible = true;

            lblDownloadProgress.Text = "✅ SUCCÈS — Mise à jour terminée";
            lblDownloadProgress.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblDownloadProgress.ForeColor = Color.White;
            lblDownloadProgress.BackColor = Color.FromArgb(40, 167, 69);
            lblDownloadProgress.Height = 36;
            lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
            lblDownloadProgress.Visible = true;

            RefreshHeroProgressLayout();

            // Driver reinstall, Done and Exit are offered as the next actions once the update has
            // succeeded.
            btnForceReinstallDrivers.Visible = true;
            btnDone.Visible = true;
            btnExit.Visible = true;
        }
    }
}
