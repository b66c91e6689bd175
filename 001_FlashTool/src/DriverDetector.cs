/*
 * Reports whether UNISOC flash and ADB drivers are installed on this Windows PC. It first scans
 * the oem*.inf files in the Windows INF folder, then falls back to parsing "pnputil /enum-drivers"
 * output for any category the scan did not find. The combined result is cached in static fields
 * under a single lock, and how long it is kept depends on whether flash drivers were found.
 * Callers choose between the cached path and a forced rescan; both end up storing their result in
 * the same cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FlashTool;

/// <summary>
/// Carries one result for each driver category; the two boolean properties just expose the Present
/// flag of each.
/// </summary>
public record DriverInventoryResult(
    DriverCheckResult FlashDrivers,
    DriverCheckResult AdbDrivers)
{
    public bool FlashDriversPresent => FlashDrivers.Present;
    public bool AdbDriversPresent => AdbDrivers.Present;
}

/// <summary>
/// Vérifie la présence des drivers UNISOC (flash et ADB) installés sur le PC,
/// via les INF oemXX.inf du dossier INF puis pnputil en repli.
/// </summary>
public static class DriverDetector
{
    /// <summary>
    /// Invalide le cache : la prochaine vérification relit l'état réel des drivers.
    /// </summary>
    public static void InvalidateCache()
    {
        // Clearing the value, not only the timestamp, makes the next cached call skip the age test
        // entirely and rescan.
        lock (_cacheLock)
        {
            _cacheUtc = DateTimeOffset.MinValue;
            _cacheValue = null;
        }
    }

    // Échecs : très courte fenêtre pour ne pas marteler les vérifications.
    // Succès : TTL plus confortable pour éviter les vérifications répétées lors d'une même opération.
    private static readonly TimeSpan PositiveCacheTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan NegativeCacheTtl = TimeSpan.FromSeconds(30);
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Holds the moment the cached scan started, not when it ended, because CheckInventoryCached
    /// stamps the time it read before scanning.
    /// </summary>
    private static DateTimeOffset _cacheUtc = DateTimeOffset.MinValue;
    private static DriverInventoryResult? _cacheValue;

    public static DriverInventoryResult CheckInventory()
    {
        return CheckInventoryCached(forceRefresh: false);
    }

    /// <summary>
    /// Vérification stricte réservée à l'installation : elle ignore volontairement le cache.
    /// </summary>
    public static DriverInventoryResult CheckInventoryFresh()
    {
        return CheckInventoryCached(forceRefresh: true);
    }

    public static DriverCheckResult Check()
    {
        // Only the flash half of the inventory is returned; the ADB result is still computed and
        // cached with it.
        return CheckInventory().FlashDrivers;
    }

    public static DriverCheckResult CheckFresh()
    {
        return CheckInventoryFresh().FlashDrivers;
    }

    public static bool AreUnisocDriversPresent()
    {
        // Goes through the cache, so a result up to five minutes old can be returned here.
        return Check().Present;
    }

    private static DriverInventoryResult CheckInventoryCached(bool forceRefresh)
    {
        // Read before the scan so the cache age counts from the start of the check. The lock is
        // not held during the scan, so two callers arriving together can both scan, and the last
        // to finish writes the cache.
        var now = DateTimeOffset.UtcNow;
        lock (_cacheLock)
        {
            if (!forceRefresh && _cacheValue is not null)
            {
                var age = now - _cacheUtc;
                // The TTL depends only on the flash result, even if ADB drivers are missing.
                // Example: a result with flash absent, cached 10 s ago, is returned (10 s < 30 s);
                // at 40 s a new scan runs. With flash present it is reused for up to 5 minutes.
                var ttl = _cacheValue.FlashDriversPresent ? PositiveCacheTtl : NegativeCacheTtl;
                if (age < ttl)
                    return _cacheValue;
            }
        }

        DriverInventoryResult inventory;
        // Any exception from the scan becomes a result with both categories absent and the message
        // included. It is cached like any other result, and since flash is absent it expires after
        // the 30-second negative TTL.
        try { inventory = CheckInstalledDriversStrict(); }
        catch (Exception ex)
        {
            var msg = $"Vérification drivers flash: exception ({ex.Message})";
            var adbMsg = $"Vérification drivers ADB: exception ({ex.Message})";
            inventory = new DriverInventoryResult(FlashDrivers: new DriverCheckResult(false, msg), AdbDrivers: new DriverCheckResult(false, adbMsg));
        }

        // Both fresh and cached calls store their result here, so a forced check also refreshes
        // what later cached calls see.
        lock (_cacheLock)
        {
            _cacheValue = inventory;
            _cacheUtc = now;
        }
        return inventory;
    }

    private static readonly string[] FlashFamilyNames =
    [
        "rdavcom",
        "sprdvcom",
        "sprdvmdm",
    ];

    private static readonly string[] FlashIndicators =
    [
        "SCI USB2Serial",
        "SCI USB",
        "Spreadtrum",
        "Unisoc",
        "SPRD",
    ];

    private static readonly string[] AdbFamilyNames =
    [
        "sprdadb",
    ];

    private static readonly string[] AdbIndicators =
    [
        "Android Debug Bridge",
        "ADB Interface",
        "adb",
        "sprdadb",
    ];

    private static DriverInventoryResult CheckInstalledDriversStrict()
    {
        // 1. INFs oemXX.inf installés dans le dossier INF.
        // 2. pnputil /enum-drivers en repli.
        var infFlash   = CheckInfDrivers(IsFlashMatch, "flash");
        var infAdb     = CheckInfDrivers(IsAdbMatch, "adb");
        // Both INF scans run first. pnputil is started only for a category the INF scan missed, so
        // it can run zero, one or two times per inventory.
        DriverCheckResult flashFromStore;
        if (!infFlash.Present)
        {
            flashFromStore = CheckPnPUtilDrivers(IsFlashMatch, "flash");
        }
        else
        {
            flashFromStore = infFlash;
        }
        var adbFromStore = infAdb.Present ? infAdb : CheckPnPUtilDrivers(IsAdbMatch, "adb");

        return new DriverInventoryResult(
            FlashDrivers: flashFromStore,
            AdbDrivers: adbFromStore);
    }

    private static DriverCheckResult CheckInfDrivers(Func<string, bool> matcher, string category)
    {
        try
        {
            // Resolves to the INF subfolder of the Windows directory, for example C:\Windows\INF.
            var infRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            if (!Directory.Exists(infRoot))
                return new DriverCheckResult(false, $"Dossier INF non trouvé ({category})");

            foreach (var infFile in Directory.GetFiles(infRoot, "oem*.inf", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var fileName = Path.GetFileName(infFile);
                    // The file is read as ASCII, so bytes above 127 turn into '?' and cannot match
                    // an indicator.
                    var content = File.ReadAllText(infFile, Encoding.ASCII);
                    // The file name is prepended, so a name such as "oem12.inf" is tested along
                    // with the text. The first matching file ends the scan. A file that cannot be
                    // read is skipped by the empty catch.
                    if (matcher(fileName + " " + content))
                        return new DriverCheckResult(true, $"Driver {category} trouvé (INF {fileName})");
                }
                catch { }
            }
        }
        catch
        {
        }

        return new DriverCheckResult(false, $"Pas trouvé en INF ({category})");
    }

    private static DriverCheckResult CheckPnPUtilDrivers(Func<string, bool> matcher, string category)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = "/enum-drivers",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            using var proc = Process.Start(psi);
            if (proc is null)
                return new DriverCheckResult(false, $"pnputil: démarrage impossible ({category})");

            var stdout = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            if (string.IsNullOrWhiteSpace(stdout))
                return new DriverCheckResult(false, $"pnputil: sortie vide ({category})");

            // pnputil prints one block per driver package, separated by blank lines. Splitting on
            // both line-ending styles makes each block one entry for the matcher.
            var entries = stdout.Split(["\r\n\r\n", "\n\n"], StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                if (matcher(entry))
                {
                    var publishedName = entry.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(l => l.Contains("Published Name", StringComparison.OrdinalIgnoreCase) ||
                                             l.Contains("Nom publié", StringComparison.OrdinalIgnoreCase));
                    var infName = string.Empty;
                    if (!string.IsNullOrWhiteSpace(publishedName) && publishedName.Contains(':'))
                        infName = publishedName.Split(':', 2)[1].Trim();

                    return new DriverCheckResult(
                        true,
                        string.IsNullOrWhiteSpace(infName)
                            ? $"Driver {category} trouvé (pnputil)"
                            : $"Driver {category} trouvé (pnputil {infName})");
                }
            }
        }
        catch
        {
        }

        return new DriverCheckResult(false, $"Pas trouvé via pnputil ({category})");
    }

    /// <summary>
    /// Example: text containing "sprdvcom" and "sprdadb" is a flash match and also an ADB match.
    /// Text containing only "SPRD" and "ADB Interface" is rejected as flash because the ADB test
    /// runs first.
    /// </summary>
    private static bool IsFlashMatch(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // A flash family INF name is a flash driver, even in a package that also carries ADB.
        if (FlashFamilyNames.Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase)))
            return true;
        // ADB is tested before the broad flash indicators because those, such as "SPRD", would
        // also match ADB INF text.
        if (IsAdbMatch(text))
            return false;

        return FlashIndicators.Any(indicator => text.Contains(indicator, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The lookarounds exclude only letters, so "adb_interface" and "adb2" still match, while
    /// "ADBridge" does not. IgnoreCase also makes [a-z] reject uppercase neighbours. Family names
    /// use a plain substring test with no boundary check.
    /// </summary>
    private static bool IsAdbMatch(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Indicators must stand alone, not inside a longer word: the bare "adb" would otherwise
        // hit any word holding those three letters, such as "broadband".
        return AdbFamilyNames.Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase)) ||
               AdbIndicators.Any(indicator => Regex.IsMatch(text, $"(?<![a-z]){Regex.Escape(indicator)}(?![a-z])", RegexOptions.IgnoreCase));
    }
}
