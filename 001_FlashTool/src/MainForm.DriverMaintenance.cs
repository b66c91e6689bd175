/*
 * Gathers the state of the flash and ADB drivers, the local driver package, the online version
 * feed, DevCon, snapshots and reports, and turns it into a maintenance view model of cards,
 * suggestions and a three-step guide. It also opens folders and download links and runs the audit
 * and DevCon check scripts. Slow local checks run on a worker thread. Every message passes through
 * AppendDriverMaintenanceLog, which writes to both the UI log and the execution logger. Script
 * actions take a driver snapshot first. DoCheckDevConAsync sets two session flags that the guide
 * builder reads, so hard clean is offered only after a passing DevCon check in the same session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Packs the detected COM port fields and the last rejected-candidates report into one
        /// indented JSON document. The report text is parsed again so that it nests as a JSON
        /// structure instead of an escaped string. When it is null or whitespace,
        /// rejectedCandidates is written as JSON null.
        /// </summary>
        private string BuildComDiagnosticsExportJson()
        {
            object rejectedCandidatesParsed = null;
            if (!string.IsNullOrWhiteSpace(_lastRejectedComReportJson))
            {
                try
                {
                    // Deserialize<object> returns a JsonElement, and Serialize writes it back out
                    // as the same object or array, not as text.
                    rejectedCandidatesParsed = System.Text.Json.JsonSerializer.Deserialize<object>(_lastRejectedComReportJson);
                }
                catch
                {
                    // If the stored text is not valid JSON, it is embedded as a plain string so
                    // the export still succeeds.
                    rejectedCandidatesParsed = _lastRejectedComReportJson;
                }
            }

            // No naming policy is set, so these camelCase member names become the JSON keys
            // exactly as written.
            var payload = new
            {
                detectedPort = _detectedComPort,
                detectedFriendlyName = _detectedComFriendlyName,
                confidenceScore = _detectedComConfidenceScore,
                confidenceLabel = _detectedComConfidenceLabel,
                baselinePorts = _baselinePorts,
                rejectedCandidates = rejectedCandidatesParsed
            };

            return System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Returns a French hint that compares this machine with a fixed reference machine name;
        /// the name match ignores case. On the reference machine, only false gives the "UAC
        /// disabled" text, while true and null give the general success text. On any other machine,
        /// only true gives the UAC-difference text, while false and null give the generic
        /// comparison advice.
        /// </summary>
        private static string BuildComparativeEnvironmentHint(bool? isUacEnabled)
        {
            if (string.Equals(Environment.MachineName, "POSTE-REF01", StringComparison.OrdinalIgnoreCase))
            {
                return isUacEnabled == false
                    ? "PC de référence POSTE-REF01: flash OK observé avec UAC désactivé."
                    : "PC de référence POSTE-REF01: flash OK observé sur cette machine.";
            }

            return isUacEnabled == true
                ? "Comparatif connu: POSTE-REF01 flashe correctement; différence notable observée: UAC désactivé sur POSTE-REF01 alors qu'il est actif ici."
                : "Comparer avec POSTE-REF01 pour les autres écarts d'environnement (USB, UAC, sécurité).";
        }

        /// <summary>
        /// Created on first access with ??= and then reused from the backing field. It is built
        /// from the same _paths as the online service.
        /// </summary>
        private DriverMaintenanceService DriverMaintenance => _driverMaintenance ??= new DriverMaintenanceService(_paths);

        /// <summary>
        /// Lazily created the same way. Its CheckAsync is awaited in
        /// BuildDriverMaintenanceViewModelAsync with the locally detected version.
        /// </summary>
        private DriverOnlineUpdateService DriverOnlineUpdate => _driverOnlineUpdate ??= new DriverOnlineUpdateService(_paths);

        /// <summary>
        /// Builds the whole maintenance screen model. It clears the detector cache and runs the
        /// blocking checks on a worker thread, then awaits the online check. Cards are added in a
        /// fixed order: machine, flash, adb, package, online, devcon, snapshot, report, root.
        /// Suggestions and guide steps are chosen with the same precedence: flash drivers missing
        /// first, then a required version action, then leftover obsolete packages, then a clean
        /// state.
        /// </summary>
        private async Task<DriverMaintenanceViewModel> BuildDriverMaintenanceViewModelAsync()
        {
            // Clears the detector cache first so the inventory below reflects the current device
            // state and not an earlier cached result.
            DriverDetector.InvalidateCache();

            // The inventory, version, package, DevCon and file lookups all block, so they run off
            // the UI thread. The results come back as one anonymous object.
            var local = await Task.Run(() =>
            {
                var inventory = DriverDetector.CheckInventoryFresh();
                var version = DriverVersionChecker.CheckInstalledDriverVersion();
                var package = DriverPackageVerifier.CheckPackage(_paths.DriversRoot);
                var devConPath = DriverMaintenance.FindDevConPath();
                var snapshotDir = DriverMaintenance.SnapshotRoot;
                // Newest top-level .json file by last write time. The value is null when the
                // folder does not exist or holds no snapshot.
                string latestSnapshot = Directory.Exists(snapshotDir)
                    ? Directory.GetFiles(snapshotDir, "*.json", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault()
                    : null;
                var reportDir = DriverMaintenance.DefaultReportRoot;
                // Takes the newest file among both .txt and .json reports, so a JSON report
                // written after the text one is the one picked. The value is null when the folder
                // is missing or empty.
                string latestReport = Directory.Exists(reportDir)
                    ? Directory.GetFiles(reportDir, "*.*", SearchOption.TopDirectoryOnly)
                        .Where(path => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault()
                    : null;

                return new
                {
                    inventory,
                    version,
                    package,
                    devConPath,
                    latestSnapshot,
                    reportDir,
                    latestReport
                };
            });

            // Runs after the local block because the online comparison needs the installed version
            // found there.
            var online = await DriverOnlineUpdate.CheckAsync(local.version);
            var cards = new List<DriverMaintenanceCardViewModel>();
            var suggestions = new List<DriverMaintenanceSuggestionViewModel>();

            // Danger when no flash driver is present. Otherwise Success only when Action is None
            // and no obsolete package remains. Any other Action value gives Warning, and so does
            // None with leftovers. For example, drivers present with Action None and one obsolete
            // package gives Warning.
            DriverMaintenanceTone flashTone = !local.inventory.FlashDriversPresent
                ? DriverMaintenanceTone.Danger
                : local.version.Action switch
                {
                    DriverUpdateAction.None => local.version.HasObsoletePackagesPresent ? DriverMaintenanceTone.Warning : DriverMaintenanceTone.Success,
                    _ => DriverMaintenanceTone.Warning
                };

            // When the version is unknown it shows "inconnue". When drivers are absent, the
            // detector's reason text is used instead.
            string flashDetail = local.inventory.FlashDriversPresent
                ? "Version active: v" + (local.version.InstalledVersion ?? "inconnue") + " | Statut: " + local.version.StatusLabel
                : local.inventory.FlashDrivers.Reason;

            // The list of old packages is appended whenever it is non-empty, even when no flash
            // driver was detected.
            if (local.version.ObsoletePackages.Count > 0)
            {
                flashDetail += Environment.NewLine + "Traces anciennes détectées: " + string.Join(", ", local.version.ObsoletePackages);
            }

            // Obsolete ADB is inferred from the general obsolete-packages flag of the version
            // check combined with ADB being present, not from a separate ADB version.
            bool adbObsolete = local.inventory.AdbDriversPresent && local.version.HasObsoletePackagesPresent;
            string adbStatus = local.inventory.AdbDriversPresent
                ? adbObsolete ? "ADB ancien detecte" : "ADB present (optionnel)"
                : "ADB absent (optionnel)";

            cards.Add(new DriverMaintenanceCardViewModel(
                "machine",
                "Machine courante",
                Environment.MachineName,
                "Identifiant du poste qui ecrit les logs et snapshots.",
                $"Les prochains fichiers seront prefixes avec {Environment.MachineName}.{Environment.NewLine}Permet de differencier facilement PC dev et PC test sur la meme cle.",
                DriverMaintenanceTone.Info
            ));

            // Checked in order: obsolete ADB, then any leftover packages, then the checker's own
            // label. Both special texts need Action None. Example: Action None, ADB present and
            // leftovers present gives "Flash OK / ADB ancien".
            string flashPrimaryStatus = local.version.Action == DriverUpdateAction.None && adbObsolete
                ? "Flash OK / ADB ancien"
                : local.version.Action == DriverUpdateAction.None && local.version.HasObsoletePackagesPresent
                    ? "Flash OK / traces anciennes a nettoyer"
                    : local.version.StatusLabel;

            cards.Add(new DriverMaintenanceCardViewModel(
                "flash",
                "Drivers flash UNISOC",
                flashPrimaryStatus,
                "État bloquant pour le flash du téléphone.",
                flashDetail,
                flashTone,
                "Reinstaller",
                "fast-reinstall",
                true
            ));

            // At most one of these three corrective suggestions is added, following the same
            // precedence as the flash tone and the guide.
            if (!local.inventory.FlashDriversPresent)
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-install",
                    "Installer les drivers critiques",
                    "Aucun driver flash UNISOC n'est detecte. Lancez une reinstallation rapide pour remettre le bon package en place.",
                    DriverMaintenanceTone.Danger,
                    "Reinstallation rapide",
                    "fast-reinstall",
                    true));
            }
            else if (local.version.Action != DriverUpdateAction.None)
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-obsolete",
                    "Remplacer le driver obsolete",
                    $"Le driver actif est plus ancien que v{DriverVersionChecker.MinimumRequiredVersion}. Reinstallez le package corrige avant de flasher.",
                    DriverMaintenanceTone.Warning,
                    "Reinstallation rapide",
                    "fast-reinstall",
                    true));
            }
            else if (local.version.HasObsoletePackagesPresent)
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-clean",
                    "Nettoyer les traces anciennes",
                    "Le bon driver est actif, mais des anciens packages restent presents. Un audit puis un nettoyage complet rendront l'environnement plus propre.",
                    DriverMaintenanceTone.Warning,
                    "Audit + snapshot",
                    "audit",
                    true));
            }

            cards.Add(new DriverMaintenanceCardViewModel(
                "adb",
                "Drivers ADB",
                adbStatus,
                "ADB reste auxiliaire et ne bloque pas le flash.",
                local.inventory.AdbDrivers.Reason,
                adbObsolete ? DriverMaintenanceTone.Warning : local.inventory.AdbDriversPresent ? DriverMaintenanceTone.Info : DriverMaintenanceTone.Neutral));

            // Errors replace the normal details completely. Warnings are then appended after
            // whatever text remains, and blank text is dropped. Example: details [a], errors [e],
            // warnings [w] gives "e" and "w" on two lines, with "a" hidden.
            var packageDetails = string.Join(Environment.NewLine, local.package.Details);
            if (local.package.Errors.Count > 0)
            {
                packageDetails = string.Join(Environment.NewLine, local.package.Errors);
            }
            if (local.package.Warnings.Count > 0)
            {
                packageDetails = string.Join(
                    Environment.NewLine,
                    new[] { packageDetails }
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Concat(local.package.Warnings));
            }

            // An invalid package is Danger whatever its warnings. A valid one is Warning if it has
            // any warning, otherwise Success.
            cards.Add(new DriverMaintenanceCardViewModel(
                "package",
                "Package local",
                local.package.StatusLabel,
                "Vérifie le bundle livré avec la release avant installation.",
                string.IsNullOrWhiteSpace(packageDetails) ? "Aucun détail package disponible." : packageDetails,
                local.package.IsValid
                    ? (local.package.Warnings.Count > 0 ? DriverMaintenanceTone.Warning : DriverMaintenanceTone.Success)
                    : DriverMaintenanceTone.Danger,
                "Ouvrir logs",
                "open-maintenance",
                true));

            // The action label and its enabled state need both an available update and a non-blank
            // URL. The URL is still passed as the target when the action is disabled. Tone:
            // Warning for an available update, Info when a feed is configured, otherwise Neutral.
            cards.Add(new DriverMaintenanceCardViewModel(
                "online",
                "Veille version Internet",
                online.StatusLabel,
                "Compare la version locale avec un flux drivers optionnel.",
                online.Detail,
                online.UpdateAvailable ? DriverMaintenanceTone.Warning : online.FeedConfigured ? DriverMaintenanceTone.Info : DriverMaintenanceTone.Neutral,
                online.UpdateAvailable && !string.IsNullOrWhiteSpace(online.DownloadUrl) ? online.DownloadLabel ?? "Télécharger" : null,
                online.DownloadUrl,
                online.UpdateAvailable && !string.IsNullOrWhiteSpace(online.DownloadUrl)));

            // The download URL becomes the action target. OpenDriverMaintenanceResource recognises
            // http and https targets and routes them to the download opener.
            if (online.UpdateAvailable && !string.IsNullOrWhiteSpace(online.DownloadUrl))
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-online",
                    "Une version plus recente existe",
                    "Le flux drivers annonce v" + online.LatestVersion + ". Vous pouvez ouvrir le lien de telechargement puis remplacer le package local.",
                    DriverMaintenanceTone.Info,
                    online.DownloadLabel ?? "Telecharger",
                    online.DownloadUrl));
            }

            // The status depends only on whether FindDevConPath returned a non-blank path. The
            // session check flags are not used here.
            cards.Add(new DriverMaintenanceCardViewModel(
                "devcon",
                "Fallback DevCon",
                string.IsNullOrWhiteSpace(local.devConPath) ? "Absent" : "Disponible",
                "Second essai automatique si pnputil échoue.",
                string.IsNullOrWhiteSpace(local.devConPath)
                    ? "DevCon n'est pas embarqué. Le nettoyage utilisera pnputil uniquement, avec fallback inactif."
                    : _paths.ToPortableDisplayPath(local.devConPath),
                string.IsNullOrWhiteSpace(local.devConPath) ? DriverMaintenanceTone.Neutral : DriverMaintenanceTone.Info,
                "Verifier",
                "check-devcon",
                true));

            // This Danger suggestion is added whenever DevCon is not found, on top of any flash
            // suggestion above.
            if (string.IsNullOrWhiteSpace(local.devConPath))
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-devcon",
                    "DevCon requis avant hard clean",
                    "Le nettoyage complet est temporairement bloque tant que tools\\devcon.exe n'est pas disponible et verifie sur ce poste.",
                    DriverMaintenanceTone.Danger,
                    "Verifier DevCon",
                    "check-devcon",
                    true));
            }

            // With no snapshot yet, the action opens the snapshot folder instead of a file.
            // OpenPathInExplorer then opens it as a folder and not with /select.
            cards.Add(new DriverMaintenanceCardViewModel(
                "snapshot",
                "Snapshots",
                local.latestSnapshot == null ? "Aucun snapshot" : "Snapshot disponible",
                "Chaque action sensible crée un état avant modification.",
                local.latestSnapshot == null
                    ? "Le prochain snapshot sera stocké dans " + _paths.ToPortableDisplayPath(DriverMaintenance.SnapshotRoot) + "."
                    : _paths.ToPortableDisplayPath(local.latestSnapshot),
                local.latestSnapshot == null ? DriverMaintenanceTone.Neutral : DriverMaintenanceTone.Info,
                local.latestSnapshot == null ? "Ouvrir dossier" : "Ouvrir snapshot",
                local.latestSnapshot ?? DriverMaintenance.SnapshotRoot,
                true));

            // Same pattern for reports: the newest report file if one exists, otherwise the
            // expected report folder.
            cards.Add(new DriverMaintenanceCardViewModel(
                "report",
                "Rapports audit/nettoyage",
                local.latestReport == null ? "Aucun rapport" : "Rapport disponible",
                "Le script élevé écrit les audits et nettoyages dans un dossier portable.",
                local.latestReport == null
                    ? "Chemin attendu: " + _paths.ToPortableDisplayPath(local.reportDir)
                    : _paths.ToPortableDisplayPath(local.latestReport),
                local.latestReport == null ? DriverMaintenanceTone.Neutral : DriverMaintenanceTone.Info,
                local.latestReport == null ? "Ouvrir dossier" : "Ouvrir rapport",
                local.latestReport ?? local.reportDir,
                true));

            cards.Add(new DriverMaintenanceCardViewModel(
                "root",
                "Release portable",
                "Chemins dynamiques actifs",
                "L'application s'aligne sur la lettre de lecteur réelle du poste courant.",
                $"Racine résolue: {_paths.ToPortableDisplayPath(_paths.Root)}{Environment.NewLine}BaseDirectory: {_paths.ToPortableDisplayPath(AppContext.BaseDirectory)}",
                DriverMaintenanceTone.Info,
                "Ouvrir dossier",
                _paths.Root,
                true));

            // The overall tone reuses the flash tone. The summary text, by contrast, looks only at
            // the version action and the leftover flag, not at whether flash drivers are present.
            var guideTone = flashTone;
            string guideSummary = local.version.Action == DriverUpdateAction.None
                ? local.version.HasObsoletePackagesPresent
                    ? "Flash OK / ADB ancien ou traces anciennes detectees. Le flash critique est bon, mais le nettoyage reste recommande."
                    : "Le bon driver UNISOC est actif. Vous pouvez flasher sans réinstaller."
                : "Les drivers ne sont pas dans un état propre pour flasher. Une maintenance est recommandée.";

            // A Success suggestion is added only when nothing else was. Since a missing DevCon or
            // an online update also adds suggestions, either one is enough to suppress this.
            if (suggestions.Count == 0)
            {
                suggestions.Add(new DriverMaintenanceSuggestionViewModel(
                    "suggest-refresh",
                    "Etat stable",
                    "Aucune action corrective immediate n'est requise. Vous pouvez lancer un audit ponctuel si vous voulez archiver un etat propre.",
                    DriverMaintenanceTone.Success,
                    "Audit + snapshot",
                    "audit"));
            }

            string guideTitle;
            string guideDetail;
            DriverMaintenanceTone guideStateTone;
            List<DriverMaintenanceGuideStepViewModel> guideSteps;

            // Exactly one of four guide states is chosen: drivers missing puts step 1 as current,
            // an outdated driver or leftovers puts step 2 as current, and a clean state puts step
            // 3 as current.
            if (!local.inventory.FlashDriversPresent)
            {
                guideTitle = "Assistant guide - etape 1 sur 3";
                guideDetail = "Diagnostiquer l'absence des drivers flash, puis remettre le package local et verifier a nouveau.";
                guideStateTone = DriverMaintenanceTone.Danger;
                guideSteps = new List<DriverMaintenanceGuideStepViewModel>
                {
                    new(1, "Etape 1 - Diagnostiquer", "Cliquer pour lancer l'audit et confirmer l'absence des drivers flash.", IsCurrent: true, IsComplete: false, ActionLabel: "Lancer l'audit", ActionTarget: "audit", ActionEnabled: true),
                    new(2, "Etape 2 - Corriger", "Cliquer pour reinstaller le package local recommande.", IsCurrent: false, IsComplete: false, ActionLabel: "Reinstaller", ActionTarget: "fast-reinstall", ActionEnabled: true),
                    new(3, "Etape 3 - Verifier", "Cliquer pour refaire un audit apres correction.", IsCurrent: false, IsComplete: false, ActionLabel: "Verifier apres action", ActionTarget: "audit", ActionEnabled: true)
                };
            }
            else if (local.version.Action != DriverUpdateAction.None)
            {
                guideTitle = "Assistant guide - etape 2 sur 3";
                guideDetail = "Le diagnostic est fait. Remplacez le driver obsolete, puis confirmez que la bonne version reste active.";
                guideStateTone = DriverMaintenanceTone.Warning;
                guideSteps = new List<DriverMaintenanceGuideStepViewModel>
                {
                    new(1, "Etape 1 - Diagnostiquer", "L'audit a deja confirme un driver flash obsolete.", IsCurrent: false, IsComplete: true, ActionLabel: "Relancer l'audit", ActionTarget: "audit", ActionEnabled: true),
                    new(2, "Etape 2 - Corriger", $"Cliquer pour passer a v{DriverVersionChecker.MinimumRequiredVersion} ou plus recent.", IsCurrent: true, IsComplete: false, ActionLabel: "Corriger maintenant", ActionTarget: "fast-reinstall", ActionEnabled: true),
                    new(3, "Etape 3 - Verifier", "Cliquer pour verifier que la bonne version reste active.", IsCurrent: false, IsComplete: false, ActionLabel: "Verifier apres action", ActionTarget: "audit", ActionEnabled: true)
                };
            }
            else if (local.version.HasObsoletePackagesPresent)
            {
                // Hard clean is offered only when the DevCon check ran in this session and exited
                // with code 0. Otherwise step 2 points at check-devcon. The flags change only in
                // DoCheckDevConAsync, so the model must be rebuilt afterwards for the guide to
                // show the new action.
                string cleanLabel = !_devConCheckPerformedThisSession || !_devConAvailableThisSession ? "Verifier DevCon" : "Nettoyage complet";
                string cleanTarget = !_devConCheckPerformedThisSession || !_devConAvailableThisSession ? "check-devcon" : "hard-clean";
                string cleanDetail = (!_devConCheckPerformedThisSession || !_devConAvailableThisSession)
                    ? "Cliquer d'abord pour verifier DevCon. Le hard clean sera propose juste apres."
                    : "Cliquer pour lancer le nettoyage complet des anciennes traces.";

                guideTitle = "Assistant guide - etape 2 sur 3";
                guideDetail = "Le bon driver est actif. Nettoyez les anciennes traces, puis relancez un audit pour confirmer un etat propre.";
                guideStateTone = DriverMaintenanceTone.Warning;
                guideSteps = new List<DriverMaintenanceGuideStepViewModel>
                {
                    new(1, "Etape 1 - Diagnostiquer", "Le flash est deja valide, mais d'anciennes traces ADB ou packages restent detectees.", IsCurrent: false, IsComplete: true, ActionLabel: "Relancer l'audit", ActionTarget: "audit", ActionEnabled: true),
                    new(2, "Etape 2 - Corriger", cleanDetail, IsCurrent: true, IsComplete: false, ActionLabel: cleanLabel, ActionTarget: cleanTarget, ActionEnabled: true),
                    new(3, "Etape 3 - Verifier", "Cliquer pour verifier qu'il ne reste plus de traces anciennes.", IsCurrent: false, IsComplete: false, ActionLabel: "Verifier apres action", ActionTarget: "audit", ActionEnabled: true)
                };
            }
            else
            {
                guideTitle = "Assistant guide - etape 3 sur 3";
                guideDetail = "L'environnement drivers est propre. Vous pouvez archiver un audit propre ou passer directement au flash.";
                guideStateTone = DriverMaintenanceTone.Success;
                guideSteps = new List<DriverMaintenanceGuideStepViewModel>
                {
                    new(1, "Etape 1 - Diagnostiquer", "Etat drivers analyse.", IsCurrent: false, IsComplete: true, ActionLabel: "Relancer l'audit", ActionTarget: "audit", ActionEnabled: true),
                    new(2, "Etape 2 - Corriger", "Aucune correction requise.", IsCurrent: false, IsComplete: true, ActionLabel: "Ouvrir les logs", ActionTarget: "open-maintenance", ActionEnabled: true),
                    new(3, "Etape 3 - Verifier", "Le bon driver flash est confirme. Cliquer pour archiver un audit propre si souhaite.", IsCurrent: true, IsComplete: false, ActionLabel: "Verifier une derniere fois", ActionTarget: "audit", ActionEnabled: true)
                };
            }

            // Positional arguments: machine name, summary, the footer with the minimum version and
            // release root, overall tone, guide title, detail and tone, then the steps,
            // suggestions and cards.
            return new DriverMaintenanceViewModel(
                Environment.MachineName,
                guideSummary,
                $"Version minimale requise: v{DriverVersionChecker.MinimumRequiredVersion}. Dossier release courant: {_paths.ToPortableDisplayPath(_paths.Root)}",
                guideTone,
                guideTitle,
                guideDetail,
                guideStateTone,
                guideSteps,
                suggestions,
                cards);
        }

        /// <summary>
        /// Creates both folders first so Explorer always has an existing path to open, then opens
        /// one window for each. A failure is only logged, without the error flag.
        /// </summary>
        private void OpenDriverMaintenanceFolder()
        {
            var maintenanceRoot = DriverMaintenance.MaintenanceRoot;
            Directory.CreateDirectory(maintenanceRoot);

            var reportRoot = DriverMaintenance.DefaultReportRoot;
            Directory.CreateDirectory(reportRoot);

            AppendDriverMaintenanceLog("📂 Ouverture des dossiers de maintenance: " + _paths.ToPortableDisplayPath(maintenanceRoot) + " | " + _paths.ToPortableDisplayPath(reportRoot));

            try
            {
                OpenPathInExplorer(maintenanceRoot);
                OpenPathInExplorer(reportRoot);
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog("⚠️ Impossible d'ouvrir le dossier de maintenance: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank target is ignored. An absolute http or https URL goes to the download opener,
        /// and anything else is treated as a file-system path. Exceptions from either path are
        /// logged as errors and not rethrown.
        /// </summary>
        private void OpenDriverMaintenanceResource(string target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            try
            {
                if (Uri.TryCreate(target, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    AppendDriverMaintenanceLog("🌐 Ouverture du lien drivers: " + target);
                    DriverOnlineUpdateService.OpenDownloadUrl(target);
                    return;
                }

                AppendDriverMaintenanceLog("📂 Ouverture: " + _paths.ToPortableDisplayPath(target));
                OpenPathInExplorer(target);
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog("⚠️ Impossible d'ouvrir la ressource demandée: " + ex.Message, error: true);
            }
        }

        /// <summary>
        /// An existing file is opened with /select, so Explorer shows its folder with the file
        /// highlighted. Any other path is passed as a folder to open. GetFullPath resolves relative
        /// paths against the current directory and throws on malformed input, and the callers catch
        /// that.
        /// </summary>
        private static void OpenPathInExplorer(string path)
        {
            var fullPath = Path.GetFullPath(path);
            var arguments = File.Exists(fullPath) ? $"/select,\"{fullPath}\"" : $"\"{fullPath}\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = arguments,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Each message goes to the form's log. When the execution logger exists, it also receives
        /// the message with a [DRIVERS] prefix, at Error level when error is true and Info level
        /// otherwise.
        /// </summary>
        private void AppendDriverMaintenanceLog(string message, bool error = false)
        {
            AppendLog(message);
            if (error)
            {
                _executionLogger?.Error("[DRIVERS] " + message);
            }
            else
            {
                _executionLogger?.Info("[DRIVERS] " + message);
            }
        }

        /// <summary>
        /// The snapshot is written on a worker thread and then summarised in three log lines. On
        /// failure it logs the error and returns null. The callers here ignore the result, so an
        /// action continues even without a snapshot.
        /// </summary>
        private async Task<DriverSnapshotResult> CreateDriverSnapshotAsync(string operation)
        {
            try
            {
                var snapshot = await Task.Run(() => DriverMaintenance.CreateSnapshot(operation));
                AppendDriverMaintenanceLog("🧾 Snapshot drivers créé: " + _paths.ToPortableDisplayPath(snapshot.FilePath));
                AppendDriverMaintenanceLog($"   Drivers flash: {(snapshot.Snapshot.DriversDetected ? "présents" : "absents")} | ADB: {(snapshot.Snapshot.AdbDriversDetected ? "présents" : "absents")} | Version: {snapshot.Snapshot.InstalledVersion ?? "inconnue"} | DevCon: {(snapshot.Snapshot.DevConAvailable ? "disponible" : "absent")}");
                AppendDriverMaintenanceLog("   Release courante: " + _paths.ToPortableDisplayPath(snapshot.Snapshot.ResolvedRoot) + " | BaseDirectory: " + _paths.ToPortableDisplayPath(snapshot.Snapshot.BaseDirectory));
                return snapshot;
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog("❌ Impossible de créer le snapshot drivers: " + ex.Message, error: true);
                return null;
            }
        }

        /// <summary>
        /// Shows the progress window modeless with this form as owner, then forces it to paint
        /// before the caller starts long work. Task.Yield resumes through the UI context and
        /// DoEvents drains pending paint messages.
        /// </summary>
        private async Task ShowDriverProgressFormAsync(DriverProgressForm progressForm, string initialStatus)
        {
            progressForm.UpdateStatus(initialStatus);
            progressForm.Show(this);
            progressForm.BringToFront();
            progressForm.Activate();
            progressForm.Refresh();
            await Task.Yield();
            Application.DoEvents();
        }

        /// <summary>
        /// Logs a banner, takes a snapshot, then runs the cleanup script elevated in audit-only,
        /// no-prompt mode. The snapshot is taken even when the script turns out to be missing.
        /// </summary>
        private async Task DoDriverAuditAsync()
        {
            AppendDriverMaintenanceLog(string.Empty);
            AppendDriverMaintenanceLog("═══════════════════════════════════════════════════════════════");
            AppendDriverMaintenanceLog("🩺 AUDIT DRIVERS UNISOC");
            AppendDriverMaintenanceLog("═══════════════════════════════════════════════════════════════");

            await CreateDriverSnapshotAsync("ui-audit");

            var script = DriverMaintenance.FindForceCleanScript();
            if (string.IsNullOrWhiteSpace(script))
            {
                MessageBox.Show(this, "Le script Force-Clean-Drivers.ps1 est introuvable.\n\nImpossible de lancer l'audit complet.", "Audit drivers indisponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                AppendDriverMaintenanceLog("🚀 Lancement de l'audit élevé des drivers...");
                // Any non-zero exit code is reported as leftover or obsolete traces, not as a
                // failure. Only exceptions reach the error branch below.
                var result = await DriverMaintenance.RunElevatedScriptAsync(script, "-AuditOnly -NoPrompt");
                LogDriverScriptReports(result);

                var message = result.ExitCode == 0
                    ? "Audit terminé: aucune trace bloquante détectée."
                    : "Audit terminé: le bon driver peut être actif, mais des traces résiduelles ou obsolètes ont été détectées. Consultez le rapport.";

                AppendDriverMaintenanceLog(result.ExitCode == 0 ? "✅ " + message : "⚠️ " + message);
                MessageBox.Show(
                    this,
                    message + "\n\nRapport texte:\n" + _paths.ToPortableDisplayPath(result.LatestTextReportPath),
                    "Audit drivers",
                    MessageBoxButtons.OK,
                    result.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog("❌ Audit drivers impossible: " + ex.Message, error: true);
                MessageBox.Show(this, "Audit drivers impossible:\n" + ex.Message, "Erreur audit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the DevCon check script with output captured and records the outcome for the guide.
        /// The snapshot comes first, as in the audit.
        /// </summary>
        private async Task DoCheckDevConAsync()
        {
            AppendDriverMaintenanceLog(string.Empty);
            AppendDriverMaintenanceLog("🔎 Vérification DevCon...");
            await CreateDriverSnapshotAsync("check-devcon");

            var script = DriverMaintenance.FindCheckDevConScript();
            if (string.IsNullOrWhiteSpace(script))
            {
                MessageBox.Show(this, "Le script Check-DevCon.ps1 est introuvable.", "Check DevCon indisponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The session flags are set only after the script returns. If it throws, the flags
                // keep their earlier values.
                var (exitCode, output) = await DriverMaintenance.RunCapturedScriptAsync(script, string.Empty);
                _devConCheckPerformedThisSession = true;
                _devConAvailableThisSession = exitCode == 0;
                // Handles both CRLF and LF output and drops empty lines, so each remaining line is
                // logged indented.
                foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    AppendDriverMaintenanceLog("   " + line);
                }

                MessageBox.Show(
                    this,
                    string.IsNullOrWhiteSpace(output) ? "Aucune sortie DevCon." : output,
                    "Check DevCon",
                    MessageBoxButtons.OK,
                    exitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                AppendDriverMaintenanceLog("❌ Check DevCon impossible: " + ex.Message, error: true);
                MessageBox.Show(this, "Check DevCon impossible:\n" + ex.Message, "Erreur DevCon", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Logs the script path, exit code and report folder, and the text and JSON report paths
        /// when present. When no report files are listed, it warns with the default report folder
        /// rather than the result's own folder.
        /// </summary>
        private void LogDriverScriptReports(DriverScriptRunResult result)
        {
            AppendDriverMaintenanceLog("📄 Script utilisé: " + result.ScriptPath);
            AppendDriverMaintenanceLog($"📊 Code retour: {result.ExitCode}");
            AppendDriverMaintenanceLog("📁 Dossier rapports: " + _paths.ToPortableDisplayPath(result.ReportRoot));
            if (!string.IsNullOrWhiteSpace(result.LatestTextReportPath))
            {
                AppendDriverMaintenanceLog("📝 Rapport texte: " + _paths.ToPortableDisplayPath(result.LatestTextReportPath));
            }
            if (!string.IsNullOrWhiteSpace(result.LatestJsonReportPath))
            {
                AppendDriverMaintenanceLog("🧠 Rapport JSON: " + _paths.ToPortableDisplayPath(result.LatestJsonReportPath));
            }
            if (result.ReportFiles.Count == 0)
            {
                AppendDriverMaintenanceLog("⚠️ Aucun rapport récent trouvé. Dossier attendu: " + _paths.ToPortableDisplayPath(DriverMaintenance.DefaultReportRoot));
            }
        }
    }
}
