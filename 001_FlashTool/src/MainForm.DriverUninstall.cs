/*
 * Handles driver removal, the Visual C++ runtime check and firmware download for the main window.
 * Uninstall asks for confirmation and an optional ZIP backup. It then scans the Windows INF folder
 * for oem*.inf files whose text mentions UNISOC, Spreadtrum or SPRD, removes each one through
 * pnputil, deletes any INF file left behind, rescans to report leftovers and resets the driver
 * badge and buttons. The runtime helpers ask VcRedistInstaller for state, run its bundled
 * installers when there are any and otherwise warn, while keeping the drivers badge and status bar
 * colour in step. The flash button handler checks drivers, firmware, phone and environment
 * readiness in that order, and the download helper reuses a cached .pac only when its SHA-256
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs the whole uninstall flow on the UI thread. It returns without touching any button
        /// when the process is not elevated or when the dialog is closed without choosing an
        /// action. Once past the dialog, the three action buttons stay disabled, and the finally
        /// block of the try re-enables them on every path through it, including the early return
        /// when nothing is found.
        /// </summary>
        private async System.Threading.Tasks.Task DoUninstallDriversAsync()
        {
            // Vérifier les droits administrateur
            if (!DriverExtractor.IsAdminMode())
            {
                // Elevation is checked first because pnputil driver removal and deleting files
                // under the Windows folder both need administrator rights.
                MessageBox.Show(this, "Cette opération nécessite les droits administrateur.\n\nVeuillez relancer l'application en tant qu'administrateur.",
                               "Droits insuffisants", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Boîte de dialogue pour sauvegarde
            using var backupForm = new Form();
            // The confirmation dialog is built in code and disposed when the method ends, through
            // the using declaration. Its buttons only set the two local flags and close it.
            backupForm.Text = "Désinstallation des drivers UNISOC";
            backupForm.Width = 420;
            backupForm.Height = 240;
            backupForm.StartPosition = FormStartPosition.CenterParent;
            backupForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            backupForm.MaximizeBox = false;
            backupForm.MinimizeBox = false;
            backupForm.ControlBox = true;
            // Setting Owner gives CenterParent a window to centre on and keeps the dialog above
            // the main form.
            backupForm.Owner = this;

            var lblMsg = new Label();
            lblMsg.Text = "⚠️  Êtes-vous sûr de vouloir désinstaller les drivers UNISOC ?\n\nVoulez-vous créer une sauvegarde avant ?";
            lblMsg.Left = 15; lblMsg.Top = 15; lblMsg.Width = 385; lblMsg.Height = 80;
            lblMsg.AutoSize = false;

            var btnBackupAndUninstall = new Button();
            btnBackupAndUninstall.Text = "✓ Sauvegarder & Désinstaller";
            btnBackupAndUninstall.Left = 15; btnBackupAndUninstall.Top = 100; btnBackupAndUninstall.Width = 180;
            var btnNoBackup = new Button();
            btnNoBackup.Text = "✕ Désinstaller sans sauvegarde";
            btnNoBackup.Left = 215; btnNoBackup.Top = 100; btnNoBackup.Width = 180;
            var btnCancel = new Button();
            btnCancel.Text = "Annuler";
            btnCancel.Left = 310; btnCancel.Top = 145; btnCancel.Width = 90;

            // Both flags are captured by the click lambdas and read after ShowDialog returns.
            // doBackup only matters once proceed is true.
            bool doBackup = true;
            bool proceed = false;
            btnBackupAndUninstall.Click += (_, _) => { doBackup = true; proceed = true; backupForm.Close(); };
            btnNoBackup.Click += (_, _) => { doBackup = false; proceed = true; backupForm.Close(); };
            // Cancel only closes the dialog, so proceed stays false. Closing with the title bar
            // button or with Escape ends the same way.
            btnCancel.Click += (_, _) => backupForm.Close();

            backupForm.Controls.Add(lblMsg);
            backupForm.Controls.Add(btnBackupAndUninstall);
            backupForm.Controls.Add(btnNoBackup);
            backupForm.Controls.Add(btnCancel);
            // CancelButton maps the Escape key to the Cancel button.
            backupForm.CancelButton = btnCancel;

            // ShowDialog blocks here until the dialog closes, so the flags hold their final values
            // when they are read next.
            backupForm.ShowDialog();

            if (!proceed)
                return; // Annuler cliqué

            // Disables every entry point that could start a competing install, uninstall or flash,
            // because the awaits below let the message loop run and clicks would otherwise be
            // handled.
            btnUninstallDrivers.Enabled = false;
            btnInstallDrivers.Enabled = false;
            btnFlash.Enabled = false;

            // 🔒 Créer un snapshot AVANT désinstallation (traçabilité)
            await CreateDriverSnapshotAsync("uninstall-before");

            // Any exception escaping the steps below is logged, triggers a driver re-check,
            // refreshes the flash state and is shown to the user. It does not propagate to the
            // caller.
            try
            {
                // The banner and step list go to the driver maintenance log, while the scan and
                // pnputil helpers write their details to the general log through AppendLog.
                AppendDriverMaintenanceLog("\n╔═══════════════════════════════════════════════════════════════════╗");
                AppendDriverMaintenanceLog("║  DÉSINSTALLATION DRIVERS UNISOC                                    ║");
                AppendDriverMaintenanceLog("╚═══════════════════════════════════════════════════════════════════╝\n");

                AppendDriverMaintenanceLog("📋 Étapes documentées:");
                AppendDriverMaintenanceLog("  1. Snapshot avant modification");
                AppendDriverMaintenanceLog("  2. Sauvegarde optionnelle des drivers extraits");
                AppendDriverMaintenanceLog("  3. Recherche des oem*.inf UNISOC");
                AppendDriverMaintenanceLog("  4. Désinstallation via pnputil");
                AppendDriverMaintenanceLog("  5. Vérification post-désinstallation");

                // 💾 ÉTAPE 1: Sauvegarder avant de supprimer (optionnel)
                if (doBackup)
                {
                    AppendDriverMaintenanceLog("📦 Création d'une sauvegarde des drivers...");
                    try
                    {
                        // The extraction folder comes from the loaded manifest, or from the
                        // relative default when there is none. A relative value is resolved
                        // against the application root, so "Drivers_Extracted" becomes
                        // Root\Drivers_Extracted; an absolute value is used unchanged.
                        var driversRaw = _currentManifest?.DriversExtractionPath ?? "Drivers_Extracted";
                        var driversPath = Path.IsPathRooted(driversRaw) ? driversRaw : Path.Combine(_paths.Root, driversRaw);
                        if (Directory.Exists(driversPath))
                        {
                            // The archive folder is resolved the same way and created if missing.
                            // CreateDirectory does nothing when the folder already exists.
                            var backupDirRaw = _currentManifest?.DriversArchivePath ?? "DriverArchives";
                            var backupDir = Path.IsPathRooted(backupDirRaw) ? backupDirRaw : Path.Combine(_paths.Root, backupDirRaw);
                            Directory.CreateDirectory(backupDir);
                            // An existing archive with the same name is deleted first, because
                            // ZipFile.CreateFromDirectory throws IOException when the destination
                            // file already exists.
                            var backupName = BuildDriversArchiveName();
                            var backupPath = Path.Combine(backupDir, backupName);

                            // Supprimer l'ancienne sauvegarde si elle existe
                            if (File.Exists(backupPath))
                                File.Delete(backupPath);

                            // Passing false leaves out the folder name itself, so the entries in
                            // the archive are paths relative to the extraction folder.
                            ZipFile.CreateFromDirectory(driversPath, backupPath, CompressionLevel.Optimal, false);

                            AppendDriverMaintenanceLog("✅ Sauvegarde créée: " + backupPath);
                        }
                        else
                        {
                            // With no extraction folder the backup is skipped, and the uninstall
                            // goes on.
                            AppendDriverMaintenanceLog("ℹ️  Aucun dossier Drivers_Extracted trouvé, sauvegarde ignorée.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed backup is only logged; the uninstall still goes ahead.
                        AppendDriverMaintenanceLog("⚠️  Erreur lors de la sauvegarde: " + ex.Message);
                    }
                }

                // 🔍 ÉTAPE 2: Lister d'abord les drivers UNISOC à supprimer
                AppendDriverMaintenanceLog("🔍 Recherche des drivers UNISOC/SPRD...");
                // Returns bare file names such as oem12.inf, one per matching file. They are used
                // both for the count and directly as pnputil arguments.
                var driversToUninstall = await FindUnisocDriversToUninstallAsync();

                // An empty list also results when the INF folder is missing or the scan fails,
                // because the finder returns an empty list in those cases. Either way the UI is
                // set to the drivers-missing state.
                if (driversToUninstall.Count == 0)
                {
                    AppendDriverMaintenanceLog("ℹ️  Aucun driver UNISOC trouvé à désinstaller.");

                    // 🔄 AUTO-RECHECK: Mettre à jour l'état des drivers dans l'UI
                    DriverDetector.InvalidateCache();
                    // Forces the missing state: the detector cache is cleared so the next
                    // detection looks again, the flag drops to false, and the badge and status bar
                    // turn red.
                    _driversOk = false;
                    SetBadge(lblBadgeDrivers, UiBadgeState.Error, "🧩 Pilotes : MANQ");
                    panelDriversStatusBar.BackColor = Color.FromArgb(192, 0, 0);

                    // Afficher le bouton d'installation pour permettre la réinstallation
                    btnInstallDrivers.Visible = true;
                    // After this only the install button stays visible, so the user can reinstall.
                    btnExtractDrivers.Visible = false; // Garder caché, pas d'extraction locale
                    btnUninstallDrivers.Visible = false;  // Masquer: rien à supprimer

                    // Réinitialiser l'interface: drivers supprimés, bouton "Installer les pilotes" maintenant visible.
                    UpdateFlashUxState();

                    MessageBox.Show(this, "Aucun driver UNISOC détecté.\n\nLes drivers sont peut-être déjà désinstallés.",
                                   "Aucun driver trouvé", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // This return still passes through the finally block, which re-enables the
                    // three buttons.
                    return;
                }

                AppendDriverMaintenanceLog($"📋 {driversToUninstall.Count} driver(s) trouvé(s) à désinstaller:");
                foreach (var drv in driversToUninstall)
                {
                    AppendDriverMaintenanceLog("   • " + drv);
                }
                AppendDriverMaintenanceLog("");

                // 🗑️ ÉTAPE 3: Utiliser pnputil.exe /delete-driver /uninstall /force
                AppendDriverMaintenanceLog("🗑️  Désinstallation des drivers...");

                // Stays true only if every pnputil call reports exit code 0. One failure or
                // exception turns it false and selects the partial-failure branch, but every
                // remaining driver is still tried.
                bool allSuccess = true;

                foreach (var oemInf in driversToUninstall)
                {
                    try
                    {
                        AppendDriverMaintenanceLog("   ⏳ Désinstallation de " + oemInf + "...");
                        // The calls run one after another, each waiting for its pnputil process.
                        // success reflects only pnputil's exit code; the follow-up deletion of a
                        // leftover INF file never changes it.
                        var (success, error) = await RunPnpUtilDeleteAsync(oemInf);

                        if (success)
                        {
                            AppendDriverMaintenanceLog("   ✅ " + oemInf + " désinstallé (fichier INF supprimé).");
                        }
                        else
                        {
                            AppendDriverMaintenanceLog("   ⚠️  Erreur: " + error);
                            allSuccess = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendDriverMaintenanceLog("   ❌ Exception: " + ex.Message);
                        allSuccess = false;
                    }
                }

                // 🔄 ÉTAPE 4: Vérifier si la désinstallation a réussi
                AppendDriverMaintenanceLog("");
                // On full success the UI is reset exactly as in the nothing-found case, then the
                // message is shown and the folder is rescanned.
                if (allSuccess)
                {
                    AppendDriverMaintenanceLog("✅ Désinstallation réussie!");

                    // 🔄 AUTO-RECHECK: Mettre à jour l'état des drivers dans l'UI
                    DriverDetector.InvalidateCache();
                    _driversOk = false;
                    SetBadge(lblBadgeDrivers, UiBadgeState.Error, "🧩 Pilotes : MANQ");
                    panelDriversStatusBar.BackColor = Color.FromArgb(192, 0, 0);

                    // Afficher le bouton d'installation pour permettre la réinstallation
                    btnInstallDrivers.Visible = true;
                    btnExtractDrivers.Visible = false; // Garder caché
                    btnUninstallDrivers.Visible = false;  // Masquer: drivers supprimés

                    // Mettre à jour l'état global → les autres boutons reflètent l'état "pas de drivers".
                    UpdateFlashUxState();

                    // The backup sentence follows the choice made in the dialog, not whether an
                    // archive was actually written.
                    MessageBox.Show(this, "Drivers UNISOC désinstallés avec succès.\n\n" +
                        "ℹ️  Vous pouvez maintenant :\n" +
                        "1) Reliancer l'application\n" +
                        "2) Cliquer sur « Installer les pilotes » pour les réinstaller\n" +
                        "3) Recommencer le flux de test complet\n\n" +
                        "💾 Une sauvegarde" + (doBackup ? " a été créée et peut être restaurée manuellement." : " n'a pas été créée."),
                        "Désinstallation réussie", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Vérifier que les fichiers ont bien été supprimés du dossier INF
                    AppendDriverMaintenanceLog("\n📊 VÉRIFICATION POST-DÉSINSTALLATION:");
                    // The rescan runs after the user dismisses the message box. It only writes to
                    // the log and leaves the UI state as set above.
                    await VerifyUnisocDriversAreGoneAsync();
                }
                else
                {
                    // On partial failure the missing state is not forced. The detector cache is
                    // cleared and UpdateDriversUI is left to reflect what is really still
                    // installed.
                    AppendDriverMaintenanceLog("⚠️  Certains drivers n'ont pas pu être désinstallés.");
                    AppendDriverMaintenanceLog("    Vous pouvez réessayer ou recourir à la Gestion des périphériques de Windows.");

                    // 🔄 AUTO-RECHECK: Même en cas d'échec, recheckez l'état des drivers (peut-être qu'ils sont partiellement supprimés)
                    DriverDetector.InvalidateCache();
                    // The cache is cleared first so that UpdateDriversUI works from a fresh
                    // detection and not from stale results.
                    UpdateDriversUI(true);

                    // Mettre à jour l'état global même en cas d'échec partiel.
                    UpdateFlashUxState();

                    // Vérifier aussi après l'échec
                    AppendDriverMaintenanceLog("\n📊 VÉRIFICATION POST-DÉSINSTALLATION (PARTIELLE):");
                    await VerifyUnisocDriversAreGoneAsync();

                    MessageBox.Show(this, "Désinstallation partielle.\n\nCertains drivers n'ont pas pu être désinstallés.\nVérifiez les logs pour plus de détails.",
                                   "Avertissement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // The same re-check as the partial branch follows, so the badge matches whatever
                // the failed run left installed.
                AppendDriverMaintenanceLog("❌ Erreur: " + ex.Message, true);

                // 🔄 AUTO-RECHECK: Même en cas d'erreur, vérifier l'état réel des drivers
                DriverDetector.InvalidateCache();
                UpdateDriversUI(true);

                // Mettre à jour l'état global même en cas d'erreur.
                UpdateFlashUxState();

                MessageBox.Show(this, "Erreur: " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, on failure and on the early returns inside the try, so the
                // buttons cannot stay locked after a run.
                btnUninstallDrivers.Enabled = true;
                btnInstallDrivers.Enabled = true;
                btnFlash.Enabled = true;
            }
        }

        /// <summary>
        /// Drivers are chosen by the text inside the file and not by its name, because Windows
        /// numbers published INF files oem0.inf, oem1.inf and so on. A file qualifies if any of the
        /// three terms appears anywhere in it, ignoring case. Errors never escape; they are logged
        /// and the list built so far is returned.
        /// </summary>
        private async System.Threading.Tasks.Task<List<string>> FindUnisocDriversToUninstallAsync()
        {
            // ANALYSE RÉELLE DU CONTENU DES FICHIERS INF
            // Les fichiers OEMxx.inf peuvent avoir des noms génériques sans "UNISOC" dans le nom !
            // Il faut LIRE LE CONTENU pour trouver les drivers UNISOC/Spreadtrum

            var drivers = new List<string>();

            try
            {
                // Resolved from the Windows special folder, for example C:\Windows\INF on a
                // default install.
                string infPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                if (!Directory.Exists(infPath))
                {
                    AppendLog("⚠️  Dossier INF introuvable: " + infPath);
                    // The empty result makes the caller behave as if no driver was found.
                    return drivers;
                }

                // Récupérer TOUS les fichiers oem*.inf
                var oemInfs = Directory.GetFiles(infPath, "oem*.inf", SearchOption.TopDirectoryOnly);
                // Only the top level of the INF folder is searched.
                AppendLog($"📋 {oemInfs.Length} fichier(s) OEM trouvé(s), analyse détaillée...");

                // Reading every OEM INF file runs on a thread-pool thread so the window stays
                // responsive. The await resumes on the UI thread before the summary lines are
                // written.
                await Task.Run(() =>
                {
                    foreach (var fileFull in oemInfs)
                    {
                        try
                        {
                            // LIRE LE CONTENU RÉEL EN UTF-8
                            string fileContent = File.ReadAllText(fileFull, Encoding.UTF8);
                            string fileName = Path.GetFileName(fileFull);

                            // ANALYSE 1: Recherche Unisoc / Spreadtrum / SPRD dans le contenu
                            if (fileContent.Contains("UNISOC", StringComparison.OrdinalIgnoreCase) ||
                                fileContent.Contains("Spreadtrum", StringComparison.OrdinalIgnoreCase) ||
                                fileContent.Contains("SPRD", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the file name is kept, since pnputil takes the published
                                // name and not a full path.
                                drivers.Add(fileName);
                                AppendLog("  ✅ " + fileName + " - Contient UNISOC/Spreadtrum → À DÉSINSTALLER");
                            }
                            else
                            {
                                AppendLog("  ℹ️ " + fileName + " - Pas de UNISOC trouvé");
                            }
                        }
                        catch (Exception readEx)
                        {
                            // A file that cannot be read is logged and skipped, so it is never
                            // passed to pnputil.
                            AppendLog("  ⚠️ " + Path.GetFileName(fileFull) + " - Erreur lecture: " + readEx.Message);
                        }
                    }
                });

                AppendLog($"🎯 Résultat final: {drivers.Count} pilote(s) UNISOC à désinstaller");
                AppendLog($"✅ {drivers.Count} driver(s) UNISOC trouvé(s).");
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-file loop, such as GetFiles throwing. The list
                // is returned as it stands.
                AppendLog("⚠️  Erreur lors de la recherche: " + ex.Message);
            }

            return drivers;
        }

        /// <summary>
        /// Repeats the same three-term content scan after removal, and only writes the outcome to
        /// the log. Read errors are swallowed, so an unreadable file counts as not matching.
        /// </summary>
        private async System.Threading.Tasks.Task VerifyUnisocDriversAreGoneAsync()
        {
            // VERIFICATION DIRECTE: Lire les fichiers INF et chercher UNISOC/Spreadtrum
            // C'est plus fiable que la vérification COM pour détecter les drivers supprimés

            try
            {
                // Uses the literal C:\Windows\INF path, which the success log line below also
                // names.
                string infPath = @"C:\Windows\INF";
                if (!Directory.Exists(infPath))
                {
                    AppendLog("  ⚠️  Dossier INF introuvable: " + infPath);
                    return;
                }

                // Chercher tous les fichiers oem*.inf
                var oemInfs = Directory.GetFiles(infPath, "oem*.inf", SearchOption.TopDirectoryOnly);
                // Filled on the thread-pool thread and read only after the await has completed.
                var unisocFound = new List<string>();

                await Task.Run(() =>
                {
                    foreach (var fileFull in oemInfs)
                    {
                        try
                        {
                            // Lire le contenu en UTF-8
                            string fileContent = File.ReadAllText(fileFull, Encoding.UTF8);

                            // Chercher UNISOC dans le contenu
                            if (fileContent.Contains("UNISOC", StringComparison.OrdinalIgnoreCase) ||
                                fileContent.Contains("Spreadtrum", StringComparison.OrdinalIgnoreCase) ||
                                fileContent.Contains("SPRD", StringComparison.OrdinalIgnoreCase))
                            {
                                unisocFound.Add(Path.GetFileName(fileFull));
                            }
                        }
                        catch { }
                    }
                });

                // No match counts as success, and the log reports how many files were scanned, for
                // example 40 oem*.inf files with none matching.
                if (unisocFound.Count == 0)
                {
                    AppendLog("  ✅ SUCCÈS: Aucun fichier UNISOC restant dans C:\\Windows\\INF");
                    AppendLog($"     (Parmi {oemInfs.Length} fichiers oem*.inf scannés)");
                }
                else
                {
                    AppendLog($"  ⚠️  ATTENTION: {unisocFound.Count} fichier(s) UNISOC encore présent(s):");
                    foreach (var inf in unisocFound)
                    {
                        AppendLog("       • " + inf);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("  ⚠️  Erreur lors de la vérification: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes one published INF through pnputil and returns success when the exit code is 0,
        /// together with pnputil's error output. After a zero exit it also makes sure the file is
        /// gone from the INF folder, first by direct deletion, then after takeown. Failure to start
        /// the process becomes (false, message).
        /// </summary>
        private async Task<(bool success, string error)> RunPnpUtilDeleteAsync(string oemInf)
        {
            try
            {
                // Utiliser pnputil avec les flags corrects : /force ET /uninstall
                AppendLog($"   🔧 Exécution: pnputil.exe /delete-driver {oemInf} /uninstall /force");
                // UseShellExecute must be false for standard output and error to be redirected.
                // The INF name is quoted in the argument string.
                var psi = new ProcessStartInfo
                {
                    FileName = "pnputil.exe",
                    Arguments = $"/delete-driver \"{oemInf}\" /uninstall /force",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The process object is disposed when this block ends, after both streams have
                // been read.
                using (var process = new Process { StartInfo = psi })
                {
                    process.Start();

                    AppendLog($"   ⏱️  Attente de pnputil...");
                    // Both redirected streams are drained while pnputil runs, so a full pipe
                    // buffer never blocks it; after 10 seconds it is killed and its exit code
                    // counts as a failure.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // The waits run on a thread-pool thread so the UI thread is not blocked. After
                    // Kill, the second WaitForExit waits for real termination, because reading
                    // ExitCode from a process that has not exited throws
                    // InvalidOperationException.
                    var exitCode = await Task.Run(() =>
                    {
                        if (!process.WaitForExit(10000)) process.Kill();  // Timeout 10 secondes
                        process.WaitForExit();
                        return process.ExitCode;
                    });

                    // The read tasks finish once the process has closed its pipes, so awaiting
                    // them after exit returns the complete text.
                    var output = await outputTask;
                    var error = await errorTask;

                    AppendLog($"   📊 Exit Code: {exitCode}");
                    if (!string.IsNullOrEmpty(output))
                        AppendLog("   📤 Output: " + output.Trim());
                    if (!string.IsNullOrEmpty(error))
                        AppendLog("   📥 Error: " + error.Trim());

                    // Vérifier le résultat
                    if (exitCode == 0)
                    {
                        AppendLog($"   ✅ pnputil a réussi pour {oemInf}");
                    }
                    else
                    {
                        AppendLog($"   ❌ pnputil a échoué (code {exitCode})");
                    }

                    // CRITIQUE: Vérifier que le fichier INF a bien été supprimé
                    // pnputil peut retourner 0 even si le fichier n'est pas supprimé de Windows\INF
                    if (exitCode == 0)
                    {
                        // The leftover-file check runs only after pnputil reported success; a
                        // failed call is returned as is.
                        try
                        {
                            // Chemin complet vers le fichier INF
                            string infPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                            // oemInf is a bare name, so oem12.inf becomes C:\Windows\INF\oem12.inf
                            // on a default install.
                            string fileFull = Path.Combine(infPath, oemInf);

                            AppendLog($"   🔍 Vérification du fichier INF: {fileFull}");

                            if (File.Exists(fileFull))
                            {
                                AppendLog($"   📄 Fichier trouvé, tentative de suppression forcée...");

                                // TENTATIVE 0: Suppression directe du fichier (peut fonctionner si pnputil a déjà tout fait)
                                try
                                {
                                    // When the direct delete works, the method returns early with
                                    // the same tuple it would return at the end.
                                    File.Delete(fileFull);
                                    AppendLog($"   ✅ Fichier {oemInf} supprimé normalement");
                                    return (exitCode == 0, error);
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // TENTATIVE 1: Prendre possession du fichier avec takeown puis supprimer
                                    AppendLog($"   ⚠️  Suppression normale échouée, tentative avec takeown...");

                                    // takeown with /A gives ownership of the file to the
                                    // Administrators group. The delete is then tried once more,
                                    // with no further attempt.
                                    var takeownPsi = new ProcessStartInfo
                                    {
                                        FileName = "takeown.exe",
                                        Arguments = $"/F \"{fileFull}\" /A",
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true,
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    };

                                    using (var takeownProcess = new Process { StartInfo = takeownPsi })
                                    {
                                        takeownProcess.Start();
                                        // The result of the 5-second wait is not checked. If
                                        // takeown is still running, reading ExitCode throws, and
                                        // the outer catch logs that exception.
                                        takeownProcess.WaitForExit(5000);

                                        // A non-zero exit code means ownership was not taken, so
                                        // no second delete is tried.
                                        if (takeownProcess.ExitCode == 0)
                                        {
                                            AppendLog($"   ✅ Propriété prise, suppression en cours...");

                                            // TENTATIVE 2: Supprimer après avoir pris possession
                                            try
                                            {
                                                File.Delete(fileFull);
                                                AppendLog($"   ✅ Fichier {oemInf} supprimé après takeown");
                                            }
                                            catch (Exception deleteEx)
                                            {
                                                AppendLog($"   ❌ Impossible de supprimer même après takeown: {deleteEx.Message}");
                                                AppendLog($"      Le fichier reste verrouillé par Windows");
                                            }
                                        }
                                        else
                                        {
                                            AppendLog($"   ❌ takeown a échoué (code: {takeownProcess.ExitCode})");
                                        }
                                    }
                                }
                                catch (IOException)
                                {
                                    // Fichier verrouillé - normal pour certains drivers
                                    AppendLog($"   ⚠️  Fichier verrouillé par Windows: {oemInf}");
                                    // An IOException here means the file is in use. It is only
                                    // logged, and the result still follows the exit code.
                                    AppendLog($"      Essayez de relancer l'application");
                                }
                            }
                            else
                            {
                                // A missing file means pnputil already removed it from the INF
                                // folder.
                                AppendLog($"   ✓ Fichier déjà supprimé: {oemInf}");
                            }
                        }
                        catch (Exception deleteEx)
                        {
                            // Any other failure during the check is logged without changing the
                            // returned result.
                            AppendLog($"   ❌ Erreur lors de la suppression du fichier: {deleteEx.Message}");
                        }
                    }

                    // The result depends only on pnputil's exit code, whatever happened to the
                    // leftover file.
                    return (exitCode == 0, error);
                }
            }
            catch (Exception ex)
            {
                // Reached, for example, when pnputil.exe cannot be started.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Logs the runtime state and, only while _driversOk is true, changes the drivers badge and
        /// status bar. A red missing-drivers badge is therefore never overwritten here. The bar
        /// turns green (0,150,80) when runtimes are present and orange (200,120,0) when they are
        /// missing.
        /// </summary>
        private void UpdateVcRedistUI(bool installed)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread and returns at once, so a caller on
                // another thread continues before the UI changes.
                BeginInvoke(new Action(() => UpdateVcRedistUI(installed)));
                return;
            }

            AppendLog("");
            // The missing list is always queried, but it is only logged when the runtimes are
            // reported absent and the list is not empty.
            var missingRuntimes = VcRedistInstaller.GetMissingRequiredRuntimes();
            AppendLog(installed
                ? "[VCREDIST] Runtime packs Visual C++ requis : PRESENTS"
                : "[VCREDIST] Runtime packs Visual C++ requis : MANQUANTS");
            if (!installed)
            {
                AppendLog("[VCREDIST]   Risque : CmdDloader.exe peut crasher (exit 0xC0000005 / Startup Fail).");
                AppendLog($"[VCREDIST]   Requis : {VcRedistInstaller.RequiredRuntimeSummary}.");
                if (missingRuntimes.Count > 0)
                    AppendLog($"[VCREDIST]   Manquants : {string.Join(", ", missingRuntimes)}.");
            }
            AppendLog("");

            // When drivers are not OK, neither branch runs and the badge keeps its current state.
            if (!installed && _driversOk)
            {
                SetBadge(lblBadgeDrivers, UiBadgeState.Warn, "🧩 Pilotes : OK  |  ⚠ VC++");
            }
            else if (installed && _driversOk)
            {
                SetBadge(lblBadgeDrivers, UiBadgeState.Ok, "🧩 Pilotes : OK");
            }

            // The null check lets this run even if the status panel has not been created.
            if (panelDriversStatusBar != null && _driversOk)
            {
                panelDriversStatusBar.BackColor = installed
                    ? Color.FromArgb(0, 150, 80)
                    : Color.FromArgb(200, 120, 0);
            }
        }

        /// <summary>
        /// Startup check. If the runtimes are installed it only updates the UI. Otherwise it runs
        /// bundled installers when any are found, or shows a manual-install warning when there are
        /// none.
        /// </summary>
        private async Task CheckAndOfferVcRedistEarlyAsync()
        {
            var installed = VcRedistInstaller.IsInstalled();
            UpdateVcRedistUI(installed);

            if (installed)
                return;

            var hasBundled = VcRedistInstaller.FindBundledPackagePaths().Count > 0;
            // Waits 800 ms before either starting the install or showing the warning.
            await Task.Delay(800);

            if (hasBundled)
            {
                AppendLog("[VCREDIST] Installers bundlés détectés dans vcredist/ — installation automatique.");
                SetUiBusy(true);
                try
                {
                    // Each progress report is both logged and passed to the dependency progress
                    // display.
                    var ok = await VcRedistInstaller.InstallAsync(progress =>
                    {
                        AppendLog("[VCREDIST] " + progress.Message);
                        UpdateDependencyProgress(progress);
                    });
                    if (ok)
                    {
                        UpdateVcRedistUI(true);
                        AppendLog("[VCREDIST] Installation automatique terminée.");
                    }
                    else
                    {
                        AppendLog("[VCREDIST] Installation automatique échouée ou interrompue. Le flash risque d'échouer.");
                        MessageBox.Show(this,
                            "L'installation automatique des packs Visual C++ n'a pas abouti.\n\n" +
                            "Consultez les détails techniques, puis relancez l'installation manuellement si besoin.",
                            "Installation VC++ incomplète",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    // Runs even if InstallAsync throws, so the progress display is hidden and the
                    // busy state cleared. The exception still reaches the caller.
                    HideDependencyProgress();
                    UpdateStatusUI();
                    SetUiBusy(false);
                }
            }
            else
            {
                // With no bundled installer the method only warns, and the UI keeps the
                // missing-runtime state set above.
                AppendLog("[VCREDIST] Aucun installer bundlé trouvé dans vcredist/.");
                MessageBox.Show(this,
                    "Visual C++ Redistributable 2015-2022 n'est pas installé sur ce PC.\n\n" +
                    "Sans cela, le flash échouera avec \"Startup Fail\" (erreur 0xC0000005).\n\n" +
                    $"Installez au minimum les packs suivants :\n  • {VcRedistInstaller.RequiredRuntimeSummary}\n\n" +
                    "Relancez ensuite l'application.",
                    "Prérequis manquant — Visual C++ Redistributable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Called after a Startup Fail. If the runtimes are present, it only logs that the cause
        /// lies elsewhere. With no bundled installer it warns the user; otherwise it installs the
        /// runtimes and confirms on success.
        /// </summary>
        private async Task TryOfferVcRedistAsync()
        {
            // Checked first, so nothing is installed or shown when the runtimes are already
            // present.
            if (VcRedistInstaller.IsInstalled())
            {
                AppendLog("[INFO] Visual C++ Redistributable déjà installé — cause du Startup Fail non liée au VC++.");
                return;
            }

            // No bundled package means the user has to install the runtimes by hand, so the method
            // only explains what is needed.
            if (VcRedistInstaller.FindBundledPackagePaths().Count == 0)
            {
                MessageBox.Show(this,
                    "Le flash a échoué avec \"Startup Fail\".\n\n" +
                    "Cause probable : les packs Visual C++ requis ne sont pas installés sur ce PC.\n\n" +
                    $"Installez au minimum {VcRedistInstaller.RequiredRuntimeSummary}, puis relancez le flash.",
                    "Visual C++ Redistributable requis",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            AppendLog("\n--- Installation automatique Visual C++ Redistributable ---");
            SetUiBusy(true);
            try
            {
                var ok = await VcRedistInstaller.InstallAsync(progress =>
                {
                    AppendLog("[VCREDIST] " + progress.Message);
                    UpdateDependencyProgress(progress);
                });
                // A failed or cancelled install is only logged here; no message box is shown.
                if (ok)
                {
                    UpdateVcRedistUI(true);
                    AppendLog("Visual C++ Redistributable installé automatiquement. Vous pouvez relancer le flash.");
                    MessageBox.Show(this,
                        "Les packs Visual C++ requis ont été installés.\n\n" +
                        "Vous pouvez maintenant relancer le flash.",
                        "VC++ installé",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    AppendLog("L'installation a échoué ou a été annulée. Consultez les logs.");
                }
            }
            finally
            {
                HideDependencyProgress();
                SetUiBusy(false);
            }
        }

        /// <summary>
        /// Writes one checkpoint line to the on-screen log and, when an execution logger exists, to
        /// that logger as well.
        /// </summary>
        private void LogFlashCheckpoint(string step, string? detail = null)
        {
            // The detail is appended after a dash only when it has visible text. Step "Connect"
            // with detail "COM3" gives "[FLASH-CHECKPOINT] Connect — COM3"; with detail "  " it
            // gives "[FLASH-CHECKPOINT] Connect".
            var message = string.IsNullOrWhiteSpace(detail)
                ? $"[FLASH-CHECKPOINT] {step}"
                : $"[FLASH-CHECKPOINT] {step} — {detail}";
            AppendLog(message);
            // The null-conditional call skips file logging when no execution logger has been set.
            _executionLogger?.Info(message);
        }

        /// <summary>
        /// Télécharge le firmware PAC dans le cache local.
        /// </summary>
        private async Task<string?> DownloadFirmwareAsync(TargetInfo target, IProgress<int> progress)
        {
            // One cache folder per target ID under the app data folder. Target "x1" with version
            // "2.0" maps to Cache\x1\x1_2.0.pac, so each version gets its own file name.
            var cache = Path.Combine(GetAppDataDir(), "Cache", target.Id);
            Directory.CreateDirectory(cache);
            var fileName = $"{target.Id}_{target.Firmware.Version}.pac";
            var filePath = Path.Combine(cache, fileName);

            // Cache valide → retour immédiat
            if (File.Exists(filePath))
            {
                // A cached file is reused only when it passes the hash check, or when no hash is
                // configured. Otherwise it is deleted and downloaded again.
                if (await IsFirmwareValidAsync(filePath, target.Firmware))
                {
                    progress.Report(100);
                    return filePath;
                }
                TryDelete(filePath);
            }

            // Téléchargement HTTP avec vérification SHA256 à la fin
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in chunks and progress can be reported while it downloads.
            using var resp = await http.GetAsync(target.Firmware.Url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here before any file is created, and the exception is
            // left to the caller.
            resp.EnsureSuccessStatusCode();

            // -1 stands for an unknown length. In that case no progress is reported during the
            // loop, only 100 at the end.
            var total = resp.Content.Headers.ContentLength ?? -1L;
            using var input = await resp.Content.ReadAsStreamAsync();
            // File.Create overwrites any existing file with the same name.
            using var output = File.Create(filePath);

            // 131,072 bytes is 128 KiB per read.
            var buf = new byte[131_072];
            long readTotal = 0;
            int read;
            while ((read = await input.ReadAsync(buf)) > 0)
            {
                await output.WriteAsync(buf.AsMemory(0, read));
                readTotal += read;
                if (total > 0)
                {
                    // Multiplying in long before dividing avoids overflow on large files. For
                    // example, 50,000,000 of 200,000,000 bytes gives 25. The clamp keeps the value
                    // within 0 to 100 if more bytes arrive than Content-Length announced.
                    var pct = (int)(readTotal * 100L / total);
                    progress.Report(Math.Clamp(pct, 0, 100));
                }
            }

            // The output stream is closed before the file is hashed: it was opened without
            // sharing, and its last bytes are only written when it closes.
            output.Dispose();
            // A mismatch deletes the new file and throws, so an invalid download is never left
            // under the name that the cache check reuses.
            if (!await IsFirmwareValidAsync(filePath, target.Firmware))
            {
                TryDelete(filePath);
                throw new Exception("Vérification intégrité firmware échouée (SHA256).");
            }

            progress.Report(100);
            return filePath;
        }

        /// <summary>
        /// An empty or blank expected hash accepts any file. Convert.ToHexString produces
        /// uppercase, so both sides are lowercased and the expected value is trimmed before
        /// comparing.
        /// </summary>
        private static async Task<bool> IsFirmwareValidAsync(string filePath, FirmwareInfo fw)
        {
            // Without a configured hash there is nothing to compare, so the file counts as valid.
            if (string.IsNullOrWhiteSpace(fw.Sha256))
                return true;

            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            var hash = Convert.ToHexString(await sha.ComputeHashAsync(fs)).ToLowerInvariant();
            // The comparison is ordinal on lowercase hex, so "AB12…" and "ab12…" match.
            return hash == fw.Sha256.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The flash button works as a next-step button: each click does at most one thing. In
        /// order, it installs missing drivers, asks for a missing firmware file, beeps when no
        /// phone is ready, stops if the readiness check fails, and flashes only when every check
        /// passes.
        /// </summary>
        private async Task btnFlash_ClickAsync()
        {
            if (!_driversOk)
            {
                await DoInstallDriversAsync();
                // The driver version is read again after installing. _driversOk becomes true only
                // for action None, and the obsolete flag is set only for UpdateRequired; any other
                // action leaves both false.
                var postInstallDriverState = DriverVersionChecker.CheckInstalledDriverVersion();
                _driversOk = postInstallDriverState.Action == DriverUpdateAction.None;
                _driverVersionObsolete = postInstallDriverState.Action == DriverUpdateAction.UpdateRequired;
                UpdateStatusUI();
                // Even a successful install returns without flashing, so the user has to click
                // again.
                return;
            }

            if (!_firmwareOk)
            {
                BrowseFirmwarePac();
                UpdateStatusUI();
                return;
            }

            if (!_phoneOk)
            {
                // A missing phone only gets a system beep, with no message.
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            // When the readiness check fails, the status is refreshed and nothing is flashed.
            if (!ConfirmFlashEnvironmentReadiness())
            {
                UpdateStatusUI();
                return;
            }

            // Reached only with drivers, firmware and phone all OK and readiness confirmed.
            await DoFlashAsync();
        }
    }
}
