/*
 * Partial MainForm handlers for driver maintenance: a standard install, a forced reinstall that
 * offers a quick or a full path, a full clean through an elevated PowerShell script, and
 * extraction of the drivers installed in Windows into a folder and a ZIP archive. Both
 * installer-based paths share one sequence. They disable buttons, show a progress dialog fed by
 * the installer's OnStatusChanged event, take a snapshot, run the installer, mark the dialog
 * finished, wait for the user to close it, then call ShowDriverInstallResult.
 * _driverInstallInProgress guards the standard install against re-entry. The two DevCon session
 * flags must both be true before the full clean runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Net.WebSockets;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FlashTool
{
    /// <summary>
    /// Partie Drivers du MainForm - Gestion et maintenance des drivers
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Effectue l'installation des drivers avec dialog de progression
        /// </summary>
        private async Task DoInstallDriversAsync()
        {
            // A click that arrives while an install is still awaiting only logs a line and
            // returns, so this method does not start a second installer on top of the first.
            if (_driverInstallInProgress)
            {
                AppendDriverMaintenanceLog("⏳ Installation drivers déjà en cours: clic ignoré.", false);
                return;
            }

            // The flag is set synchronously, before the first await. Clicks processed while the
            // later awaits yield therefore see it and hit the guard above. It is cleared only in
            // the finally block below.
            _driverInstallInProgress = true;
            // The installer is built on _paths.DriversRoot, the same folder that
            // ShowDriverInstallResult re-checks with DriverPackageVerifier on failure.
            var installer = new DriverInstaller(_paths.DriversRoot);
            
            using (var progressForm = new DriverProgressForm())
            {
                // Callback pour les mises à jour de statut
                installer.OnStatusChanged += (status) => 
                {
                    // Each status message is written to the maintenance log (not flagged as an
                    // error) and mirrored in the dialog. The handler is attached before
                    // InstallAsync starts, so no early status is lost.
                    AppendDriverMaintenanceLog(status, false);
                    progressForm.UpdateStatus(status);
                };
                
                // Lancer l'installation
                btnInstallDrivers.Enabled = false;
                // Both buttons stay disabled until the finally block, which runs only after the
                // user has closed the progress dialog.
                btnFlash.Enabled = false;

                // The dialog appears before the snapshot, so the user sees progress during the
                // snapshot step as well as during the install.
                await ShowDriverProgressFormAsync(progressForm, "Preparation du poste et verification des drivers...");
                // success stays false when any exception escapes. The result dialog then reports a
                // failed verification.
                bool success = false;
                // cancelled separates a user cancel from a failure. A cancel suppresses the result
                // message box at the end.
                bool cancelled = false;
                try
                {
                    AppendDriverMaintenanceLog("🖱️ Demande d'installation des drivers reçue.", false);
                    AppendDriverMaintenanceLog("🧾 Preparation de l'installation: snapshot et verification du poste...", false);
                    // The snapshot is labelled "install-before" and taken before anything changes.
                    // If it throws, the generic catch below handles it and InstallAsync never
                    // runs.
                    await CreateDriverSnapshotAsync("install-before");
                    AppendDriverMaintenanceLog("📦 Installation standard des drivers UNISOC...", false);
                    AppendDriverMaintenanceLog("   Vérification A: contrôle du package source avant installation", false);
                    AppendDriverMaintenanceLog("   Vérification B: contrôle de la version active après installation", false);
                    AppendLog("📦 Installation des drivers UNISOC lancée...");
                    AppendLog("   Une demande Windows peut apparaître: cliquez sur 'Oui' pour autoriser l'installation.");
                    SetHero("Installation des drivers", "Mise en place des pilotes UNISOC sur ce PC.\nAcceptez la demande Windows si elle apparaît.", HeroIcon.Warn);
                    SetHeroState(HeroState.Flashing, "Installation des drivers en cours...");
                    // Called without force. The forced variant is used only by
                    // DoSimpleReinstallAsync.
                    success = await installer.InstallAsync();
                }
                catch (OperationCanceledException)
                {
                    // TaskCanceledException derives from OperationCanceledException, so a
                    // cancelled task also lands here rather than in the generic catch.
                    cancelled = true;
                    AppendDriverMaintenanceLog("⚠️ Installation annulée par l'utilisateur.", false);
                    AppendLog("⚠️ Installation des drivers annulée.");
                }
                catch (Exception ex)
                {
                    // Other errors go to both logs, with the error flag set on the maintenance
                    // log. success stays false.
                    AppendDriverMaintenanceLog($"❌ Erreur lors de l'installation: {ex.Message}", true);
                    AppendLog($"❌ Erreur lors de l'installation des drivers: {ex.Message}");
                }
                finally
                {
                    // A cancel always reports incomplete. Example: cancelled=true, success=false
                    // gives MarkComplete(false) then MarkCancelled. cancelled=false, success=true
                    // gives MarkComplete(true) only.
                    progressForm.MarkComplete(cancelled ? false : success);
                    if (cancelled)
                    {
                        progressForm.MarkCancelled();
                    }

                    // Wait until the user explicitly closes the dialog.
                    while (!progressForm.IsDisposed && progressForm.Visible)
                    {
                        // Task.Delay yields back to the UI every 100 ms, so the loop does not
                        // block. It ends as soon as the dialog is hidden or disposed.
                        await Task.Delay(100);
                        // DoEvents processes pending window messages between polls, including the
                        // close of the dialog that ends this loop.
                        System.Windows.Forms.Application.DoEvents();
                    }

                    // The buttons are re-enabled and the guard flag is cleared only after the
                    // dialog is closed. Because this is a finally block, that also happens after
                    // an exception.
                    btnInstallDrivers.Enabled = true;
                    btnFlash.Enabled = true;
                    _driverInstallInProgress = false;
                }
                
                // Afficher le résultat
                if (!cancelled)
                {
                    // The result is shown after the progress dialog has closed but still inside
                    // the using block, so progressForm is disposed only after this message box is
                    // dismissed.
                    ShowDriverInstallResult(success);
                }
            }
        }
        
        /// <summary>
        /// Affiche le resultat de l'installation des drivers
        /// </summary>
        private void ShowDriverInstallResult(bool success)
        {
            // The detector cache is cleared first, so that UpdateDriversUI with forceFresh reads
            // the driver state that was just changed rather than an earlier result.
            DriverDetector.InvalidateCache();
            UpdateDriversUI(forceFresh: true);

            if (success)
            {
                // The installed version is re-read for the message. When InstalledVersion is null,
                // the text shows the fixed version literal instead.
                var versionStatus = DriverVersionChecker.CheckInstalledDriverVersion();
                MessageBox.Show(this, $"✅ Drivers UNISOC installés avec succès !\n\n" +
                    $"Statut : {versionStatus.StatusLabel}\n" +
                    $"Version active : v{versionStatus.InstalledVersion ?? "4.21.39.134"}\n\n" +
                    $"Vous pouvez maintenant connecter votre téléphone en mode flash.",
                    "Installation réussie", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // On failure the source package is checked again. Its Errors are listed only when
                // IsValid is false; otherwise the message contains only the generic explanation.
                var package = DriverPackageVerifier.CheckPackage(_paths.DriversRoot);
                MessageBox.Show(this, "⚠️ Installation terminée mais les drivers n'ont pas pu être vérifiés.\n\n" +
                    (package.IsValid ? "" : string.Join("\n", package.Errors) + "\n\n") +
                    "Le package source ou la version active Windows n'ont pas passé la double vérification.\n\n" +
                    "Si le problème persiste, lancez d'abord un audit drivers, puis redémarrez l'ordinateur et réessayez.",
                    "Vérification incomplète", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Interface pour choisir entre méthode rapide (force réinstallation) et méthode complète (nettoyage + redémarrage)
        /// </summary>
        private async Task DoForceReinstallDriversAsync()
        {
            // Étape 1: Afficher les deux options avec choix
            var confirmResult = System.Windows.Forms.MessageBox.Show(
                this,
                "Comment voulez-vous mettre à jour les drivers ?\n\n" +
                "🔵 RAPIDE (recommandé en premier)\n" +
                "    • Installe directement les nouveaux drivers\n" +
                "    • Durée: ~2 minutes\n" +
                "    • Pas de redémarrage\n\n" +
                "🔴 COMPLET (si la méthode rapide échoue)\n" +
                "    • Enlève complètement les anciens drivers\n" +
                "    • Installe les nouveaux\n" +
                "    • Redémarre juste les services USB (pas l'ordinateur!)\n" +
                "    • Durée: ~3 minutes\n\n" +
                "Cliquez:\n" +
                "  YES = Méthode RAPIDE ⚡\n" +
                "  NO = Méthode COMPLÈTE 🔄\n" +
                "  CANCEL = Annuler",
                "Mise à jour des drivers", 
                System.Windows.Forms.MessageBoxButtons.YesNoCancel, 
                System.Windows.Forms.MessageBoxIcon.Question);
            
            // Annulation
            if (confirmResult == System.Windows.Forms.DialogResult.Cancel)
            {
                // In a YesNoCancel box, closing the window with the title-bar button also returns
                // Cancel, so that aborts as well.
                return;
            }
            
            // Méthode complète choisie
            if (confirmResult == System.Windows.Forms.DialogResult.No)
            {
                // Confirmation supplémentaire pour la méthode complète
                var deepConfirm = System.Windows.Forms.MessageBox.Show(
                    this,
                    "⚠️  MÉTHODE COMPLÈTE - Confirmation\n\n" +
                    "Cette opération va:\n" +
                    "  ✅ Enlever complètement les anciens drivers\n" +
                    "  ✅ Installer les nouveaux drivers\n" +
                    "  ✅ Redémarrer les services USB\n\n" +
                    "⏱️ Durée: ~3 minutes\n\n" +
                    "📋 Avant de continuer:\n" +
                    "  • Débranchez le téléphone si connecté\n\n" +
                    "Après la mise à jour:\n" +
                    "  1. Vous devrez fermer et relancer l'application\n" +
                    "  2. Rebrancher le téléphone\n" +
                    "  3. Les nouveaux drivers seront actifs\n\n" +
                    "Lancer la mise à jour complète ?",
                    "⚠️  Confirmation - Redémarrage requis",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                
                // Any answer other than Yes, including closing the box, aborts before anything is
                // changed.
                if (deepConfirm != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }
                
                // Lancer la méthode complète
                await DoHardCleanReinstallAsync();
                // This return keeps the full path from falling through to the quick path. Only a
                // Yes in the first dialog reaches DoSimpleReinstallAsync, which asks for its own
                // confirmation again.
                return;
            }
            
            // Méthode rapide par défaut
            await DoSimpleReinstallAsync();
        }
        
        /// <summary>
        /// Méthode rapide - Installation directe sans suppression
        /// </summary>
        private async Task DoSimpleReinstallAsync()
        {
            // Reached after the Yes in the method choice, so the user confirms twice before the
            // forced install starts.
            var confirmResult = System.Windows.Forms.MessageBox.Show(
                this,
                "Forcer la réinstallation des drivers UNISOC ?\n\n" +
                "⚠️ Cela réinstallera tous les drivers de zéro.\n" +
                "La détection du téléphone peut être affectée pendant l'opération.\n\n" +
                "Continuer ?",
                "Réinstallation forcée des drivers",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning);
            
            // Anything but Yes returns before the dialog is created or a button is disabled, so
            // there is nothing to restore.
            if (confirmResult != System.Windows.Forms.DialogResult.Yes) return;
            
            using (var progressForm = new DriverProgressForm())
            {
                // Built inside the using block, so the status handler below can capture
                // progressForm while it is still alive.
                var installer = new DriverInstaller(_paths.DriversRoot);
                
                installer.OnStatusChanged += (status) => 
                {
                    // Status handling matches DoInstallDriversAsync: the maintenance log and the
                    // dialog receive the same text.
                    AppendDriverMaintenanceLog(status, false);
                    progressForm.UpdateStatus(status);
                };
                
                // Only this button is disabled. It is re-enabled at the very end, after the result
                // message box has been dismissed.
                btnForceReinstallDrivers.Enabled = false;
                await ShowDriverProgressFormAsync(progressForm, "Preparation du poste avant reinstallation...");
                bool success = false;
                bool cancelled = false;
                
                try
                {
                    AppendDriverMaintenanceLog("🧾 Preparation de la reinstallation: snapshot et verification du poste...", false);
                    // The distinct snapshot label "simple-reinstall-before" tells this snapshot
                    // apart from those taken by the standard install and the full clean.
                    await CreateDriverSnapshotAsync("simple-reinstall-before");
                    AppendDriverMaintenanceLog("📦 Réinstallation rapide des drivers UNISOC...", false);
                    AppendDriverMaintenanceLog("   Étape 1/3: snapshot avant modification", false);
                    AppendDriverMaintenanceLog("   Étape 2/3: réinstallation des INF", false);
                    AppendDriverMaintenanceLog("   Étape 3/3: revalidation automatique", false);
                    // force: true makes the installer reinstall even when drivers are
                    // already present.
                    success = await installer.InstallAsync(force: true);
                }
                catch (OperationCanceledException)
                {
                    // A cancel is written to the maintenance log only. The standard install also
                    // writes it to the main log.
                    cancelled = true;
                    AppendDriverMaintenanceLog("⚠️ Installation annulée par l'utilisateur.", false);
                }
                catch (Exception ex)
                {
                    // The exception leaves success false, so ShowDriverInstallResult below shows
                    // the warning with any package errors.
                    AppendDriverMaintenanceLog($"❌ Erreur lors de la réinstallation : {ex.Message}", true);
                }
                finally
                {
                    // Same mapping as the standard install: a cancel marks the dialog incomplete,
                    // then cancelled.
                    progressForm.MarkComplete(cancelled ? false : success);
                    if (cancelled)
                    {
                        progressForm.MarkCancelled();
                    }
                    
                    // The same 100 ms poll with DoEvents keeps the UI responsive until the user
                    // closes the dialog.
                    while (!progressForm.IsDisposed && progressForm.Visible)
                    {
                        await Task.Delay(100);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                
                // A cancel skips the result dialog entirely, including the driver cache reset and
                // the UI refresh.
                if (!cancelled)
                {
                    ShowDriverInstallResult(success);
                }
                // This re-enable sits outside the finally block. It therefore runs only once the
                // result message box, if any, has been dismissed.
                btnForceReinstallDrivers.Enabled = true;
            }
        }

        /// <summary>
        /// Maintenance drivers complète: contrôle DevCon, snapshot, puis nettoyage et réinstallation
        /// via le script PowerShell élevé Force-Clean-Drivers.ps1
        /// </summary>
        private async Task DoHardCleanReinstallAsync()
        {
            // The button is disabled at once. Each early return below re-enables it before
            // leaving, and the finally block covers the script run.
            btnForceReinstallDrivers.Enabled = false;
            
            // An empty entry gives a blank separator line in the maintenance log ahead of the
            // banner.
            AppendDriverMaintenanceLog("", false);
            AppendDriverMaintenanceLog("═══════════════════════════════════════════════════════════════", false);
            AppendDriverMaintenanceLog("🔴 DÉMARRAGE DU NETTOYAGE COMPLET DES DRIVERS", false);
            AppendDriverMaintenanceLog("═══════════════════════════════════════════════════════════════", false);
            AppendDriverMaintenanceLog("📋 Étapes documentées:", false);
            AppendDriverMaintenanceLog("  1. Snapshot applicatif avant modification", false);
            AppendDriverMaintenanceLog("  2. Audit/sauvegarde registre côté script", false);
            AppendDriverMaintenanceLog("  3. Suppression des devices/pilotes existants", false);
            AppendDriverMaintenanceLog("  4. Fallback DevCon si pnputil échoue", false);
            AppendDriverMaintenanceLog("  5. Réinstallation des nouveaux drivers", false);
            AppendDriverMaintenanceLog("  6. Rapport final avant redémarrage conseillé", false);
            AppendDriverMaintenanceLog("⚠️ Une fenêtre PowerShell élevée va s'ouvrir. Laissez-la aller jusqu'au bout.", false);

            // Le contrôle DevCon est obligatoire avant un nettoyage complet
            if (!_devConCheckPerformedThisSession)
            {
                // Two gates are checked in order: first that a DevCon check has been performed in
                // this session, then that it found DevCon. Either failing blocks the clean before
                // a snapshot or the script runs.
                AppendDriverMaintenanceLog("⛔ Contrôle obligatoire: la vérification DevCon n'a pas encore été faite dans cette session.", false);
                MessageBox.Show(this,
                    "Pour l'instant, le test DevCon est obligatoire avant un nettoyage complet.\n\n" +
                    "Lancez d'abord \"Vérifier DevCon\", puis relancez le nettoyage complet.",
                    "Check DevCon requis",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                btnForceReinstallDrivers.Enabled = true;
                return;
            }

            if (!_devConAvailableThisSession)
            {
                AppendDriverMaintenanceLog("⛔ Contrôle obligatoire: DevCon n'est pas disponible sur ce poste.", false);
                MessageBox.Show(this,
                    "Le contrôle DevCon a été fait, mais DevCon n'est pas disponible.\n\n" +
                    "Pour l'instant, le nettoyage complet est bloqué tant que tools\\devcon.exe n'est pas intégré.",
                    "DevCon requis",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                btnForceReinstallDrivers.Enabled = true;
                return;
            }

            // The snapshot is taken only after both DevCon gates pass, and before the script is
            // located.
            await CreateDriverSnapshotAsync("hard-clean-before");

            // A null, empty or whitespace-only path is treated as "not found", and the method
            // returns before anything is launched.
            string scriptPath = DriverMaintenance.FindForceCleanScript();

            if (string.IsNullOrWhiteSpace(scriptPath))
            {
                MessageBox.Show(this,
                    "Le fichier Force-Clean-Drivers.ps1 est introuvable.\n\n" +
                    "Le nettoyage complet ne peut pas démarrer.",
                    "Script manquant",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendDriverMaintenanceLog("❌ Script Force-Clean-Drivers.ps1 introuvable.", true);
                btnForceReinstallDrivers.Enabled = true;
                return;
            }

            try
            {
                AppendDriverMaintenanceLog("🚀 Lancement du script PowerShell élevé...", false);
                // ToPortableDisplayPath is used only for the logged text. The script arguments
                // below receive the raw DriversRoot.
                AppendDriverMaintenanceLog($"   Script: {_paths.ToPortableDisplayPath(scriptPath)}", false);
                AppendDriverMaintenanceLog($"   Drivers source: {_paths.ToPortableDisplayPath(_paths.DriversRoot)}", false);

                // Arguments are built as switches plus a quoted folder. Example: DriversRoot
                // C:\Tool\Drivers gives -Reinstall -NoPrompt -DriversRoot "C:\Tool\Drivers". The
                // quotes keep a path with spaces as one value.
                var result = await DriverMaintenance.RunElevatedScriptAsync(
                    scriptPath, "-Reinstall -NoPrompt -DriversRoot \"" + _paths.DriversRoot + "\"");

                AppendDriverMaintenanceLog("", false);
                AppendDriverMaintenanceLog("═══════════════════════════════════════════════════════════════", false);
                // The script reports are logged before the exit code is judged, so they appear on
                // success and on failure alike.
                LogDriverScriptReports(result);

                // Only exit code 0 counts as success. Any other value, negative ones included,
                // takes the warning branch.
                if (result.ExitCode == 0)
                {
                    AppendDriverMaintenanceLog("✅ Nettoyage complet effectué avec succès.", false);
                    AppendDriverMaintenanceLog("   Les nouveaux drivers sont installés.", false);
                    AppendDriverMaintenanceLog("   Un redémarrage Windows reste recommandé pour valider qu'aucune trace ne réapparaît.", false);

                    MessageBox.Show(this,
                        "✅ Mise à jour complète terminée.\n\n" +
                        "Les nouveaux drivers sont installés.\n\n" +
                        "Étapes recommandées:\n" +
                        "  1. Fermez l'application\n" +
                        "  2. Débranchez le téléphone\n" +
                        "  3. Redémarrez Windows\n" +
                        "  4. Relancez l'application\n" +
                        "  5. Faites un audit drivers si vous voulez confirmer l'état clean",
                        "Maintenance drivers réussie",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    AppendDriverMaintenanceLog($"❌ Le script de nettoyage a échoué (code {result.ExitCode}).", true);

                    MessageBox.Show(this,
                        "⚠️ La maintenance drivers n'a pas pu se terminer proprement.\n\n" +
                        "Consultez le rapport généré, puis redémarrez Windows avant de réessayer.",
                        "Maintenance drivers incomplète",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog($"❌ Erreur: {ex.Message}", true);
                // The null-conditional call skips the structured log when no _executionLogger is
                // set. The maintenance log and the message box still report the error.
                _executionLogger?.Error($"[DRIVERS] Hard clean exception: {ex.Message}", ex);
                MessageBox.Show(this, $"❌ Erreur lors du nettoyage:\n{ex.Message}",
                    "❌ Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enables the button after success, failure or exception in the script phase.
                btnForceReinstallDrivers.Enabled = true;
            }
        }

        /// <summary>
        /// Extraire les drivers directement de Windows vers Drivers_Extracted/ via C#
        /// </summary>
        private async Task DoExtractDriversAsync()
        {
            // The manifest path is used when present, with a default folder name otherwise. A
            // relative value is joined to _paths.Root. Example: "Drivers_Extracted" with Root
            // C:\Tool gives C:\Tool\Drivers_Extracted, while an absolute D:\Out is kept unchanged.
            var extractionPath = _currentManifest?.DriversExtractionPath ?? "Drivers_Extracted";
            var outputDir = Path.IsPathRooted(extractionPath) ? extractionPath : Path.Combine(_paths.Root, extractionPath);

            var confirmResult = System.Windows.Forms.MessageBox.Show(
                this,
                $"Cette fonction va extraire les drivers UNISOC/SPRD depuis Windows\net les sauvegarder dans:\n{outputDir}\n\n" +
                "⚠️  Le dossier existant sera sauvegardé automatiquement.\n\n" +
                "Continuer ?",
                "Extraction des Drivers (DEV)",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            // Returning here happens before any button is disabled, so nothing needs restoring.
            if (confirmResult != System.Windows.Forms.DialogResult.Yes) return;

            // Extractor status goes to the main log only, not to the driver maintenance log.
            var extractor = new DriverExtractor(outputDir);

            extractor.OnStatusChanged += (status) =>
            {
                AppendLog(status);
            };

            // Extraction, install and flash are all blocked while the extraction runs. The finally
            // block restores all three.
            btnExtractDrivers.Enabled = false;
            btnInstallDrivers.Enabled = false;
            btnFlash.Enabled = false;

            try
            {
                AppendLog("\n╔═══════════════════════════════════════════════════════════════════╗");
                // PadRight only pads and never truncates. A folder name long enough to exceed 68
                // characters pushes the closing border further right.
                AppendLog(("║  EXTRACTION DRIVERS WINDOWS → " + Path.GetFileName(outputDir) + "/").PadRight(68) + "║");
                AppendLog("╚═══════════════════════════════════════════════════════════════════╝\n");

                // A false result means no driver was extracted or an error was reported; no
                // archive is attempted in that case.
                var success = await extractor.ExtractAsync();

                if (success)
                {
                    AppendLog("\n✅ Extraction réussie !");

                    // Créer aussi une archive ZIP des drivers extraits
                    try
                    {
                        // The archive folder follows the same rule as the extraction folder:
                        // manifest value or default, with a relative path joined to _paths.Root.
                        // It is created if missing.
                        var archiveSubpath = _currentManifest?.DriversArchivePath ?? "DriverArchives";
                        var archiveOutDir = Path.IsPathRooted(archiveSubpath) ? archiveSubpath : Path.Combine(_paths.Root, archiveSubpath);
                        Directory.CreateDirectory(archiveOutDir);

                        var archiveName = BuildDriversArchiveName();
                        var archivePath = Path.Combine(archiveOutDir, archiveName);

                        // ZipFile.CreateFromDirectory throws when the destination file already
                        // exists, so an archive with the same name is deleted first.
                        if (File.Exists(archivePath)) File.Delete(archivePath);
                        // includeBaseDirectory is false, so the extracted files sit at the root of
                        // the ZIP rather than under the folder name.
                        System.IO.Compression.ZipFile.CreateFromDirectory(outputDir, archivePath, System.IO.Compression.CompressionLevel.Optimal, false);

                        AppendLog($"📦 Archive drivers créée: {archivePath}");

                        System.Windows.Forms.MessageBox.Show(
                            this,
                            $"Drivers extraits avec succès dans\n{outputDir}\n\n" +
                            $"Archive créée:\n{archivePath}\n\n" +
                            $"Prochaines étapes:\n" +
                            $"1) Vérifiez les fichiers extraits\n" +
                            $"2) Recompilez le projet pour copier les drivers dans bin/\n" +
                            $"3) Testez l'installation avec « Installer les pilotes »",
                            "Extraction Réussie",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                    }
                    catch (Exception zex)
                    {
                        // A ZIP failure is caught separately. The extraction is still reported as
                        // done, with a warning about the missing archive, instead of falling into
                        // the outer error path.
                        AppendLog($"⚠️ Impossible de créer l'archive ZIP: {zex.Message}");
                        System.Windows.Forms.MessageBox.Show(
                            this,
                            $"Extraction OK, mais création d'archive ZIP impossible.\n\nErreur: {zex.Message}",
                            "Extraction OK (ZIP non créé)",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // On failure, no archive folder is created and no existing archive is touched.
                    System.Windows.Forms.MessageBox.Show(
                        this,
                        "Aucun driver UNISOC trouvé ou erreur lors de l'extraction.\n\nVérifiez que les drivers sont installés dans Windows.",
                        "Extraction Échouée",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the extraction itself land here. Exceptions from archive
                // creation are handled by the inner catch.
                AppendLog($"❌ Erreur: {ex.Message}");
                System.Windows.Forms.MessageBox.Show(
                    this,
                    $"Erreur: {ex.Message}",
                    "Erreur",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // All three buttons are re-enabled on every exit from the try block, including
                // after an exception.
                btnExtractDrivers.Enabled = true;
                btnInstallDrivers.Enabled = true;
                btnFlash.Enabled = true;
            }
        }

    }
}
