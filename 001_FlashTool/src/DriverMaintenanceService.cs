/*
 * Gathers diagnostics about the device drivers installed on this machine and runs the maintenance
 * PowerShell scripts. CreateSnapshot builds a snapshot from the detector, the version checker,
 * matching OEM INF files, driver store folders and the located scripts and tools, then writes it
 * as indented JSON under the execution log folder. RunElevatedScriptAsync launches a script with
 * elevation, so its output cannot be captured. Results are instead recovered afterwards by
 * scanning the candidate report folders for .txt and .json files written since launch.
 * RunCapturedScriptAsync runs a script without elevation and returns its combined output.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FlashTool;

public sealed record DriverScriptRunResult(
    int ExitCode,
    string ScriptPath,
    string ReportRoot,
    IReadOnlyList<string> ReportFiles,
    string? LatestTextReportPath,
    string? LatestJsonReportPath);

public sealed class DriverMaintenanceService
{
    private readonly AppPaths _paths;

    public DriverMaintenanceService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Snapshots live under the execution log directory, so they sit beside the other run logs.
    /// </summary>
    public string MaintenanceRoot => Path.Combine(_paths.ExecutionLogDir, "driver-maintenance");
    public string SnapshotRoot => Path.Combine(MaintenanceRoot, "snapshots");
    public string DefaultReportRoot => Path.Combine(_paths.Root, "build", "reports");

    /// <summary>
    /// The file name combines the machine tag, the local-time stamp and the sanitized operation.
    /// For example, operation "force clean!" becomes "force-clean". An empty operation leaves the
    /// name ending in "_.json".
    /// </summary>
    public DriverSnapshotResult CreateSnapshot(string operation)
    {
        Directory.CreateDirectory(SnapshotRoot);
        var snapshot = BuildSnapshot(operation);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var safeOperation = new string(operation.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        var machineTag = BuildMachineTag();
        var path = Path.Combine(SnapshotRoot, $"driver_snapshot_{machineTag}_{stamp}_{safeOperation}.json");
        var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
        return new DriverSnapshotResult(snapshot, path);
    }

    /// <summary>
    /// Root is searched before the application base directory. The first existing file wins, and
    /// null is returned if neither exists.
    /// </summary>
    public string? FindForceCleanScript()
    {
        var candidates = new[]
        {
            Path.Combine(_paths.Root, "build", "Force-Clean-Drivers.ps1"),
            Path.Combine(AppContext.BaseDirectory, "build", "Force-Clean-Drivers.ps1")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    public string? FindCheckDevConScript()
    {
        var candidates = new[]
        {
            Path.Combine(_paths.Root, "tools", "Check-DevCon.ps1"),
            Path.Combine(AppContext.BaseDirectory, "tools", "Check-DevCon.ps1")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Fixed locations under build and tools are listed before any PATH hit, so a bundled copy
    /// takes precedence. Any failure while probing PATH is ignored, and only the fixed locations
    /// are then used.
    /// </summary>
    public string? FindDevConPath()
    {
        var candidates = new List<string>
        {
            Path.Combine(_paths.Root, "build", "devcon.exe"),
            Path.Combine(_paths.Root, "tools", "devcon.exe"),
            Path.Combine(AppContext.BaseDirectory, "build", "devcon.exe"),
            Path.Combine(AppContext.BaseDirectory, "tools", "devcon.exe")
        };

        try
        {
            var pathValue = Environment.GetEnvironmentVariable("PATH");
            if (pathValue is not null)
            {
                var pathCandidate = pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Select(path => Path.Combine(path.Trim(), "devcon.exe"))
                    .FirstOrDefault(File.Exists);
                // Only the first PATH directory containing the executable is appended, and it is
                // appended last.
                if (!string.IsNullOrWhiteSpace(pathCandidate))
                    candidates.Add(pathCandidate);
            }
        }
        catch
        {
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The first candidate report directory is passed to the script as -ReportRoot, and every
    /// candidate is scanned afterwards. ExitCode reflects the elevated PowerShell process. The
    /// latest text and JSON paths are the newest files of each kind, because GetRecentReports sorts
    /// by write time ascending.
    /// </summary>
    public async Task<DriverScriptRunResult> RunElevatedScriptAsync(string scriptPath, string arguments)
    {
        var reportDirs = GetCandidateReportDirectories(scriptPath);
        var preferredReportRoot = reportDirs.FirstOrDefault() ?? DefaultReportRoot;
        var startedUtc = DateTime.UtcNow;

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" -ReportRoot \"{preferredReportRoot}\" {arguments}",
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = false
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Impossible de démarrer le script PowerShell.");
        // WaitForExit blocks, so it is moved onto a pool thread to keep the caller responsive.
        await Task.Run(() => process.WaitForExit());

        var reportFiles = GetRecentReports(reportDirs, startedUtc);

        return new DriverScriptRunResult(
            process.ExitCode,
            scriptPath,
            preferredReportRoot,
            reportFiles,
            reportFiles.LastOrDefault(path => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)),
            reportFiles.LastOrDefault(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<(int ExitCode, string Output)> RunCapturedScriptAsync(string scriptPath, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" {arguments}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Impossible de démarrer le script PowerShell.");
        // Both streams are read concurrently before waiting for exit. If only one were drained, a
        // full pipe buffer on the other could stall the script and hang the wait.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        await process.WaitForExitAsync();
        // Stdout comes first, then stderr; blank streams are dropped so no empty lines are joined
        // in.
        var output = string.Join(
            Environment.NewLine,
            new[] { stdout, stderr }.Where(text => !string.IsNullOrWhiteSpace(text)));
        return (process.ExitCode, output.Trim());
    }

    private DriverMaintenanceSnapshot BuildSnapshot(string operation)
    {
        // The cache is invalidated before the fresh inventory call so the snapshot reflects the
        // current state.
        DriverDetector.InvalidateCache();
        var inventory = DriverDetector.CheckInventoryFresh();
        var updateInfo = DriverVersionChecker.CheckInstalledDriverVersion();
        var matchingInfs = GetMatchingInfFiles();
        var driverStore = GetDriverStoreDirectories();
        var forceCleanScript = FindForceCleanScript();
        var devConScript = FindCheckDevConScript();
        var devConPath = FindDevConPath();

        return new DriverMaintenanceSnapshot(
            operation,
            DateTime.UtcNow,
            _paths.Root,
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            _paths.DriversRoot,
            Directory.Exists(_paths.DriversRoot),
            inventory.FlashDrivers.Reason,
            inventory.FlashDrivers.Present,
            inventory.AdbDrivers.Reason,
            inventory.AdbDrivers.Present,
            updateInfo.InstalledVersion,
            updateInfo.InstalledDate,
            updateInfo.InfFile,
            updateInfo.Action.ToString(),
            forceCleanScript,
            !string.IsNullOrWhiteSpace(forceCleanScript),
            devConScript,
            !string.IsNullOrWhiteSpace(devConScript),
            devConPath,
            !string.IsNullOrWhiteSpace(devConPath),
            matchingInfs.Count,
            matchingInfs,
            driverStore.Count,
            driverStore,
            GetCandidateReportDirectories(forceCleanScript));
    }

    /// <summary>
    /// Only top-level oem*.inf files in the Windows INF folder are checked. Unreadable files are
    /// silently skipped. File names, not full paths, are returned, sorted case-insensitively.
    /// </summary>
    private static List<string> GetMatchingInfFiles()
    {
        var infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        if (!Directory.Exists(infDir))
            return new List<string>();

        var matches = new List<string>();
        foreach (var path in Directory.GetFiles(infDir, "oem*.inf", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var content = File.ReadAllText(path, Encoding.ASCII);
                if (ContainsKeyword(content))
                    matches.Add(Path.GetFileName(path));
            }
            catch
            {
            }
        }

        return matches.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static string DriverStoreRepository =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "DriverStore", "FileRepository");

    /// <summary>
    /// A folder counts when its name matches, or when any of its top-level INF files contains a
    /// keyword. Scanning stops at the first match, so each folder is added at most once. A folder
    /// that throws, for example on access denial, is skipped entirely.
    /// </summary>
    internal static List<string> GetDriverStoreDirectories()
    {
        var repository = DriverStoreRepository;
        if (!Directory.Exists(repository))
            return new List<string>();

        var matches = new List<string>();
        foreach (var directory in Directory.GetDirectories(repository))
        {
            try
            {
                var folderName = Path.GetFileName(directory);
                if (ContainsKeyword(folderName))
                {
                    matches.Add(folderName);
                    continue;
                }

                foreach (var infPath in Directory.GetFiles(directory, "*.inf", SearchOption.TopDirectoryOnly))
                {
                    var content = File.ReadAllText(infPath, Encoding.ASCII);
                    if (ContainsKeyword(content))
                    {
                        matches.Add(folderName);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        return matches.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static readonly string[] Keywords =
    {
        "unisoc",
        "spreadtrum",
        "sprd",
        "sci usb",
        "rdav"
    };

    /// <summary>
    /// Matching is a case-insensitive substring test against every keyword. Null, empty or
    /// whitespace text never matches.
    /// </summary>
    private static bool ContainsKeyword(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return Keywords.Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order matters: the script's sibling reports folder comes first, then Root/build/reports,
    /// then the base directory's build/reports. Paths are normalized with GetFullPath and
    /// deduplicated case-insensitively. For example, script C:\app\build\x.ps1 with Root C:\app
    /// yields C:\app\build\reports twice, which collapses to one entry. A null script drops the
    /// first entry.
    /// </summary>
    private IReadOnlyList<string> GetCandidateReportDirectories(string? scriptPath)
    {
        return new[]
            {
                scriptPath is null ? null : Path.Combine(Path.GetDirectoryName(scriptPath) ?? _paths.Root, "reports"),
                DefaultReportRoot,
                Path.Combine(AppContext.BaseDirectory, "build", "reports")
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Missing directories are skipped. Files are returned oldest first, so callers take the last
    /// element as the newest.
    /// </summary>
    private static IReadOnlyList<string> GetRecentReports(IReadOnlyList<string> reportDirs, DateTime startedUtc)
    {
        var files = new List<string>();
        foreach (var directory in reportDirs)
        {
            if (!Directory.Exists(directory))
                continue;

            files.AddRange(
                Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(path =>
                    {
                        var ext = Path.GetExtension(path);
                        return ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
                               ext.Equals(".json", StringComparison.OrdinalIgnoreCase);
                    })
                    .Where(path => File.GetLastWriteTimeUtc(path) >= startedUtc.AddSeconds(-4)));
        }

        return files
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => File.GetLastWriteTimeUtc(path))
            .ToArray();
    }

    /// <summary>
    /// Non-alphanumeric characters become dashes, edges are trimmed, and the result is upper-cased.
    /// For example, "my pc" becomes "MY-PC". A name made only of punctuation falls back to
    /// "UNKNOWN-PC".
    /// </summary>
    private static string BuildMachineTag()
    {
        var raw = !string.IsNullOrWhiteSpace(Environment.MachineName)
            ? Environment.MachineName.Trim()
            : "UNKNOWN-PC";
        var safe = new string(raw.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(safe) ? "UNKNOWN-PC" : safe.ToUpperInvariant();
    }
}
