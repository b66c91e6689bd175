/*
 * Validates a local driver package folder against a fixed list of INF files. It searches the
 * folder tree for each file and reads the version from its DriverVer line. Each problem becomes an
 * error for a required file or a warning for an optional one, and versions are compared with
 * DriverVersionChecker.MinimumRequiredVersion. The result is valid only when there are no errors.
 * It also reports the highest parsed version as the recommendation and names the required files
 * that were absent.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FlashTool;

public sealed record DriverPackageCheckResult(
    bool IsValid,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Details,
    string StatusLabel,
    string? RecommendedVersion,
    IReadOnlyList<string> MissingCriticalPackages);

public static class DriverPackageVerifier
{
    /// <summary>
    /// Each pattern is used as a file-name search pattern, and Required decides whether every kind
    /// of failure for it is an error or a warning.
    /// </summary>
    private static readonly (string Pattern, bool Required)[] ExpectedPackages =
    {
        ("rdavcom.inf", true),
        ("sprdvcom.inf", true),
        ("sprdvmdm.inf", true),
        ("sprdadb.inf", false)
    };

    public static DriverPackageCheckResult CheckPackage(string? driversRoot)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var details = new List<string>();

        // A null, blank or missing folder returns a single error and an empty missing-package
        // list.
        if (string.IsNullOrWhiteSpace(driversRoot) || !Directory.Exists(driversRoot))
        {
            errors.Add("Dossier drivers introuvable: " + driversRoot);
            return new DriverPackageCheckResult(false, errors, warnings, details, "Package introuvable", null, Array.Empty<string>());
        }

        var versions = new List<Version>();
        var missingCriticalPackages = new List<string>();
        foreach (var (pattern, required) in ExpectedPackages)
        {
            // The first match anywhere below the root is used, so when duplicate copies exist,
            // which one is checked follows the file system's enumeration order. Only the reading
            // and parsing below are inside the try, not this search.
            var infPath = Directory.EnumerateFiles(driversRoot, pattern, SearchOption.AllDirectories).FirstOrDefault();
            if (infPath is null)
            {
                if (required)
                {
                    errors.Add("Pilote flash requis manquant: " + pattern);
                    missingCriticalPackages.Add(pattern);
                }
                else
                {
                    warnings.Add("Pilote optionnel manquant: " + pattern);
                }
                continue;
            }

            try
            {
                var text = File.ReadAllText(infPath, Encoding.ASCII);
                var driverVerMatch = Regex.Match(text, @"DriverVer\s*=\s*(\d{2}/\d{2}/\d{4})\s*,\s*([\d\.]+)", RegexOptions.IgnoreCase);
                if (!driverVerMatch.Success)
                {
                    if (required)
                    {
                        errors.Add("Version introuvable dans " + pattern);
                    }
                    else
                    {
                        warnings.Add("Version introuvable dans " + pattern);
                    }
                    continue;
                }

                var versionText = driverVerMatch.Groups[2].Value;
                // The detail line is added before parsing, so an unparsable value such as "1..2"
                // still appears in the details.
                details.Add($"{pattern} -> v{versionText}");
                if (!Version.TryParse(versionText, out var version))
                {
                    if (required)
                    {
                        errors.Add($"Version invalide dans {pattern}: {versionText}");
                    }
                    else
                    {
                        warnings.Add($"Version invalide dans {pattern}: {versionText}");
                    }
                    continue;
                }

                versions.Add(version);
                // An outdated required file is an error but its version still counts toward the
                // recommended version.
                if (required && version < DriverVersionChecker.MinimumRequiredVersion)
                {
                    errors.Add($"Pilote flash obsolète dans le package: {pattern} v{versionText}");
                }
                else if (!required && version < DriverVersionChecker.MinimumRequiredVersion)
                {
                    warnings.Add($"Pilote auxiliaire plus ancien détecté: {pattern} v{versionText}");
                }
            }
            catch (Exception ex)
            {
                if (required)
                {
                    errors.Add($"Lecture impossible de {pattern}: {ex.Message}");
                }
                else
                {
                    warnings.Add($"Lecture impossible de {pattern}: {ex.Message}");
                }
            }
        }

        string? recommendedVersion = versions.Count == 0 ? null : versions.OrderByDescending(version => version).First().ToString();
        // Any error outranks warnings when choosing the label.
        var statusLabel = errors.Count > 0
            ? "Package bloqué"
            : warnings.Count > 0
                ? "Package valide avec avertissements"
                : "Package local validé";

        return new DriverPackageCheckResult(
            errors.Count == 0,
            errors,
            warnings,
            details,
            statusLabel,
            recommendedVersion,
            missingCriticalPackages);
    }
}
