/*
 * Checks whether installed driver packages that match a keyword list meet a fixed minimum version,
 * and turns the outcome into a status result and a user message. CheckInstalledDriverVersion first
 * runs pnputil /enum-drivers and parses its text output. If that returns null, it reads DriverVer
 * lines straight from the oem*.inf files in the Windows INF folder instead. Both parsers collect
 * (inf name, version, date, raw label) tuples and pass them to BuildResult, which takes the
 * highest parsed version as the active one and compares it to MinimumRequiredVersion.
 * GetActionMessage then maps the result's Action to display text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FlashTool
{
    public static class DriverVersionChecker
    {
        // Version minimale requise des drivers UNISOC/Spreadtrum
        public static readonly Version MinimumRequiredVersion = new Version(4, 21, 39, 134);

        // Mots-clés identifiant les devices UNISOC/Spreadtrum
        private static readonly string[] UnisocKeywords = {
            "Unisoc",
            "Spreadtrum",
            "SCI USB2Serial",
            "SCI USB",
            "SPRD"
        };

        /// <summary>
        /// Vérifie la version des drivers UNISOC actuellement installés.
        /// Utilise pnputil en priorité (rapide), fallback INF direct si nécessaire.
        /// </summary>
        public static DriverVersionCheckResult CheckInstalledDriverVersion()
        {
            try
            {
                // Méthode 1 : pnputil /enum-drivers (natif Windows, fiable)
                var pnpResult = CheckViaPnpUtil();
                // Null means pnputil could not be run or printed nothing. Any non-null result,
                // including the InstallRequired one for "no matching driver", is returned as is,
                // so the INF fallback only runs in the null case.
                if (pnpResult != null) return pnpResult;

                // Méthode 2 : Lecture directe des fichiers INF (fallback)
                return CheckViaInfFiles();
            }
            catch (Exception ex)
            {
                // Exceptions from CheckViaPnpUtil never reach this point because it catches
                // everything itself, so this covers failures in the INF path such as
                // Directory.GetFiles throwing.
                return new DriverVersionCheckResult
                {
                    IsVersionValid = false,
                    Action = DriverUpdateAction.VersionUnknown,
                    Reason = $"Erreur lors de la vérification: {ex.Message}",
                    StatusLabel = "Vérification impossible"
                };
            }
        }

        /// <summary>
        /// Returns null instead of throwing when pnputil cannot be started, throws, or prints only
        /// whitespace; the caller reads that null as the signal to fall back to INF files.
        /// </summary>
        private static DriverVersionCheckResult CheckViaPnpUtil()
        {
            try
            {
                // Redirecting the output lets it be read as text, and redirection requires
                // UseShellExecute = false.
                var psi = new ProcessStartInfo
                {
                    FileName = "pnputil.exe",
                    Arguments = "/enum-drivers",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };

                using var proc = Process.Start(psi);
                if (proc == null) return null;

                // The whole output is read before waiting, so the child cannot block on a full
                // output pipe; WaitForExit then waits at most five seconds.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(5000);

                if (string.IsNullOrWhiteSpace(output)) return null;

                return ParsePnpUtilOutput(output);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the output on blank lines, treating each chunk as one driver package. A chunk is
        /// kept only if it contains a keyword and a date followed by a four-part version.
        /// </summary>
        private static DriverVersionCheckResult ParsePnpUtilOutput(string output)
        {
            // Séparer par blocs de drivers (chaque bloc = Published Name, Driver Version, etc.)
            var blocks = output.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Collecter TOUTES les versions UNISOC détectées
            var detectedDrivers = new List<(string InfName, Version DriverVersion, DateTime? DriverDate, string VersionLabel)>();

            foreach (var block in blocks)
            {
                bool isUnisoc = UnisocKeywords.Any(k => block.Contains(k, StringComparison.OrdinalIgnoreCase));
                if (!isUnisoc) continue;

                // "Published Name: oem123.inf"
                var infMatch = Regex.Match(block, @"\boem\d+\.inf\b", RegexOptions.IgnoreCase);
                // A chunk without an oemN.inf match is still kept, under the placeholder name
                // "inconnu.inf".
                string infName = infMatch.Success ? infMatch.Value : null;

                // "Driver version    : 10/25/2025 21.39.39.134  (English locale)"
                var versionMatch = Regex.Match(block, @"(\d{2}/\d{2}/\d{4})\s+(\d+\.\d+\.\d+\.\d+)", RegexOptions.Multiline);
                if (!versionMatch.Success) continue;

                string driverDateStr = versionMatch.Groups[1].Value;
                string versionStr = versionMatch.Groups[2].Value;

                DateTime? date = null;
                // A date that fits the digit pattern but not a real month/day leaves the date null
                // without dropping the driver.
                if (DateTime.TryParseExact(driverDateStr, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                    date = parsedDate;

                // If the text does not parse, for instance a component too large for Int32, the
                // version stays null but the entry is still added, so BuildResult can report it as
                // unknown.
                Version.TryParse(versionStr, out Version version);
                detectedDrivers.Add((infName ?? "inconnu.inf", version, date, versionStr));
            }

            return BuildResult(detectedDrivers, "pnputil");
        }

        /// <summary>
        /// Reads each oem*.inf in the Windows INF folder as ASCII text and takes the first
        /// DriverVer date and version it contains; a file that cannot be read is skipped by the
        /// per-file catch.
        /// </summary>
        private static DriverVersionCheckResult CheckViaInfFiles()
        {
            var driversPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            // A missing INF folder is reported as InstallRequired, not as VersionUnknown.
            if (!Directory.Exists(driversPath))
            {
                return new DriverVersionCheckResult
                {
                    IsVersionValid = false,
                    Action = DriverUpdateAction.InstallRequired,
                    Reason = "Dossier INF non trouvé",
                    StatusLabel = "Drivers introuvables"
                };
            }

            var infFiles = Directory.GetFiles(driversPath, "oem*.inf");
            var detectedDrivers = new List<(string InfName, Version DriverVersion, DateTime? DriverDate, string VersionLabel)>();

            foreach (var infFile in infFiles)
            {
                try
                {
                    string content = File.ReadAllText(infFile, System.Text.Encoding.ASCII);
                    if (!UnisocKeywords.Any(k => content.Contains(k, StringComparison.OrdinalIgnoreCase))) continue;

                    // Matches "DriverVer = MM/DD/YYYY, x.y.z.w" with any spacing. The version
                    // group accepts any run of digits and dots, so text like "1..2" gets through
                    // here and then fails Version.TryParse, leaving the version null.
                    var driverVerMatch = Regex.Match(content, @"DriverVer\s*=\s*(\d{2}/\d{2}/\d{4})\s*,\s*([\d\.]+)", RegexOptions.IgnoreCase);
                    if (!driverVerMatch.Success) continue;

                    DateTime? date = null;
                    if (DateTime.TryParseExact(driverVerMatch.Groups[1].Value, "MM/dd/yyyy",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
                        date = d;

                    Version.TryParse(driverVerMatch.Groups[2].Value, out Version ver);
                    // Only the file name is stored, not the full path, matching the name form the
                    // pnputil path produces.
                    detectedDrivers.Add((Path.GetFileName(infFile), ver, date, driverVerMatch.Groups[2].Value));
                }
                catch { }
            }

            return BuildResult(detectedDrivers, "INF");
        }

        /// <summary>
        /// Construit le résultat final à partir de la liste des drivers détectés.
        ///
        /// Stratégie "version active = max installé" : on considère que le driver effectivement utilisé
        /// par les flasheurs (SPD Research Download, SPD USB Drivers) est le package portant la plus
        /// HAUTE version UNISOC dans le store.
        /// </summary>
        private static DriverVersionCheckResult BuildResult(
            List<(string InfName, Version DriverVersion, DateTime? DriverDate, string VersionLabel)> drivers,
            string source)
        {
            // An empty list means no keyword-matching package had a recognizable version line,
            // from either source.
            if (drivers.Count == 0)
            {
                return new DriverVersionCheckResult
                {
                    IsVersionValid = false,
                    Action = DriverUpdateAction.InstallRequired,
                    Reason = "Aucun driver UNISOC détecté",
                    StatusLabel = "Drivers absents"
                };
            }

            // Liste pour le log : tous les packages UNISOC détectés dans le store.
            string allPkgs = string.Join(", ", drivers.Select(d => $"{d.InfName} v{d.VersionLabel}"));

            // Filtrer ceux avec version valide
            var driversWithVersion = drivers.Where(d => d.DriverVersion != null).ToList();

            // Every entry had a version label that Version.TryParse rejected. The first entry's
            // INF name is reported so the message can still point at a file.
            if (driversWithVersion.Count == 0)
            {
                return new DriverVersionCheckResult
                {
                    IsVersionValid = false,
                    InfFile = drivers[0].InfName,
                    Action = DriverUpdateAction.VersionUnknown,
                    Reason = "Impossible d'extraire la version du driver",
                    StatusLabel = "Version inconnue",
                    AllDetectedPackages = drivers.Select(d => $"{d.InfName} v{d.VersionLabel}").ToArray()
                };
            }

            // Sélection de la version ACTIVE = la plus haute (cf. commentaire méthode).
            var active = driversWithVersion.OrderByDescending(d => d.DriverVersion).First();

            bool isValid = active.DriverVersion >= MinimumRequiredVersion;

            // Packages installés MAIS représentant un driver inférieur au minimum requis.
            // Ils ne sont pas la source de truth, mais leur existence prouve un parc
            // partiellement à jour et peut éclairer le diagnostic terrain.
            var stalePackages = driversWithVersion
                .Where(d => d.DriverVersion < MinimumRequiredVersion)
                .Select(d => $"{d.InfName} v{d.VersionLabel}")
                .ToArray();
            // The stale suffix goes only into the success reason, since on failure the active
            // package is itself below the minimum.
            string staleSuffix = stalePackages.Length > 0
                ? $" [obsolète présent: {string.Join(", ", stalePackages)}]"
                : string.Empty;
            // This count uses the full list, including entries whose version did not parse. It can
            // therefore exceed the length of AllDetectedPackages, which holds only parsed entries.
            string multiSuffix = drivers.Count > 1
                ? $" [{drivers.Count} drivers: {allPkgs}]"
                : string.Empty;

            // StatusLabel separates three cases: valid with no stale packages, valid with stale
            // ones still present, and invalid.
            return new DriverVersionCheckResult
            {
                IsVersionValid = isValid,
                InstalledVersion = active.VersionLabel,
                InstalledDate = active.DriverDate?.ToString("MM/dd/yyyy"),
                InfFile = active.InfName,
                Action = isValid ? DriverUpdateAction.None : DriverUpdateAction.UpdateRequired,
                StatusLabel = isValid ? (stalePackages.Length > 0 ? "Bon driver actif, traces obsolètes restantes" : "Bon driver actif") : "Driver obsolète actif",
                HasObsoletePackagesPresent = stalePackages.Length > 0,
                AllDetectedPackages = driversWithVersion.Select(d => $"{d.InfName} v{d.VersionLabel}").ToArray(),
                ObsoletePackages = stalePackages,
                Reason = isValid
                    ? $"Version active {active.VersionLabel} OK (>= {MinimumRequiredVersion}){staleSuffix}{multiSuffix}"
                    : $"Version active {active.VersionLabel} obsolète (requis: >= {MinimumRequiredVersion}){multiSuffix}"
            };
        }

        /// <summary>
        /// Extrait la valeur d'un champ dans un bloc pnputil.
        /// </summary>
        private static string ExtractFieldValue(string block, params string[] fieldNames)
        {
            // Returns the text after the first colon on the first line that contains any given
            // field name (case-insensitive) and a colon, or null if no line does. For example,
            // "Published Name:  oem12.inf" with field "Published Name" gives "oem12.inf".
            var lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                foreach (var fieldName in fieldNames)
                {
                    if (line.Contains(fieldName, StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
                    {
                        return line.Split(new[] { ':' }, 2)[1].Trim();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Génère un message utilisateur basé sur l'état de version des drivers.
        /// </summary>
        public static string GetActionMessage(DriverVersionCheckResult result)
        {
            // A null InstalledDate, from a date that did not parse, prints as empty inside the
            // parentheses. A null InfFile shows "N/A", as happens on the exception path.
            return result.Action switch
            {
                DriverUpdateAction.None =>
                    $"✅ Drivers UNISOC OK (v{result.InstalledVersion})",
                
                DriverUpdateAction.UpdateRequired => 
                    $"⚠️  Drivers UNISOC obsolètes détectés\n" +
                    $"Version installée: v{result.InstalledVersion} ({result.InstalledDate})\n" +
                    $"Version minimale requise: v{MinimumRequiredVersion}\n\n" +
                    $"Cette version obsolète peut causer des erreurs \"Startup Fail\" (0xC0000005).\n" +
                    $"Mise à jour FORTEMENT RECOMMANDÉE.",
                
                DriverUpdateAction.InstallRequired => 
                    $"❌ Drivers UNISOC non détectés\n" +
                    $"Installation requise pour flasher les appareils.",
                
                DriverUpdateAction.VersionUnknown => 
                    $"⚠️  Impossible de déterminer la version des drivers\n" +
                    $"Fichier INF: {result.InfFile ?? "N/A"}\n" +
                    $"Recommandation: Réinstaller les drivers.",
                
                _ => "État inconnu"
            };
        }
    }
}
