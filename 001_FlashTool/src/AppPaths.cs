/*
 * Finds the release folder that holds the tool's engine, driver and firmware trees, and builds a
 * record of absolute paths into it. FromRoot walks up from a start folder to the release root,
 * probes the two known engine folders on disk to pick a preferred engine and an optional second
 * one, then derives each path by combining folder and file names. ToPortableDisplayPath later uses
 * the resolved Root to show paths relative to it.
 */
using System;
using System.IO;

namespace FlashTool;

public sealed record AppPaths(
    string Root,
    string EngineRoot,
    string EngineLabel,
    string ResearchDownloadExe,
    string CmdDloaderExe,
    string EngineLogRoot,
    string? AlternateEngineRoot,
    string? AlternateEngineLabel,
    string? AlternateCmdDloaderExe,
    string? AlternateEngineLogRoot,
    string DriversRoot,
    string FirmwareK42Dir,
    string ExecutionLogDir)
{
    /// <summary>
    /// Disk probing happens only during this call, and the returned paths are not rechecked later.
    /// If no engine is found on disk, the paths still point into the Download_R27.24.2301 folder.
    /// </summary>
    public static AppPaths FromRoot(string root)
    {
        string resolvedRoot = ResolvePortableRoot(root);
        EngineDescriptor preferredEngine = ResolvePreferredEngine(resolvedRoot);
        EngineDescriptor? alternateEngine = ResolveAlternateEngine(resolvedRoot, preferredEngine.EngineRoot);

        string engineRoot = preferredEngine.EngineRoot;
        string engineBin = Path.Combine(engineRoot, "Bin");
        string driversRoot = Path.Combine(resolvedRoot, "Drivers");
        // The launcher is looked up only in the preferred engine; the alternate engine gets just
        // its CmdDloader and log paths.
        string launcherExe = ResolveEngineLauncherExe(engineBin);

        return new AppPaths(
            Root: resolvedRoot,
            EngineRoot: engineRoot,
            EngineLabel: preferredEngine.Label,
            ResearchDownloadExe: launcherExe,
            CmdDloaderExe: Path.Combine(engineBin, "CmdDloader.exe"),
            EngineLogRoot: Path.Combine(engineBin, "Log"),
            AlternateEngineRoot: alternateEngine?.EngineRoot,
            AlternateEngineLabel: alternateEngine?.Label,
            AlternateCmdDloaderExe: alternateEngine is null ? null : Path.Combine(alternateEngine.EngineRoot, "Bin", "CmdDloader.exe"),
            AlternateEngineLogRoot: alternateEngine is null ? null : Path.Combine(alternateEngine.EngineRoot, "Bin", "Log"),
            DriversRoot: driversRoot,
            FirmwareK42Dir: Path.Combine(resolvedRoot, "Firmware", "K42"),
            ExecutionLogDir: Path.Combine(resolvedRoot, "execution"));
    }

    /// <summary>
    /// Turns a path under Root into a %ROOT%\ form for display. For example, Root C:\Tool and
    /// C:\Tool\Drivers\x.inf give %ROOT%\Drivers\x.inf. Blank input gives a placeholder, and any
    /// other path comes back unchanged.
    /// </summary>
    public string ToPortableDisplayPath(string absolutePath)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
        {
            return "(indisponible)";
        }

        try
        {
            string normalized = Path.GetFullPath(absolutePath);
            // Prefix match is case-insensitive; a sibling folder whose name extends Root's climbs
            // out with "..", and is given back as it was.
            if (normalized.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
            {
                string relative = Path.GetRelativePath(Root, normalized);
                if (relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    return "%ROOT%\\" + relative;
            }
        }
        catch
        {
            // Keep absolute path when normalization fails.
        }

        return absolutePath;
    }

    private static string ResolvePortableRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            // A blank root is passed back untouched because GetFullPath rejects empty or
            // whitespace input.
            return root;
        }

        // Checks the start folder itself first, then each parent up to the drive root; the nearest
        // folder that passes LooksLikeReleaseRoot wins.
        var startDir = new DirectoryInfo(Path.GetFullPath(root));
        for (DirectoryInfo? current = startDir; current is not null; current = current.Parent)
        {
            if (LooksLikeReleaseRoot(current.FullName))
            {
                // Trailing separators are trimmed so Root has a fixed form for the StartsWith
                // prefix test in ToPortableDisplayPath.
                return current.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        // If no ancestor matches, the start folder itself becomes the root, trimmed the same way.
        return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// All four tests must pass: a Config folder, a build folder, at least one engine folder, and
    /// at least one of Drivers, Drivers_Extracted or Firmware.
    /// </summary>
    private static bool LooksLikeReleaseRoot(string path)
    {
        bool hasConfig = Directory.Exists(Path.Combine(path, "Config"));
        bool hasBuild = Directory.Exists(Path.Combine(path, "build"));
        bool hasEngine = Directory.Exists(Path.Combine(path, "Download_R27.24.2301")) ||
                         Directory.Exists(Path.Combine(path, "Download_R27.23.0101"));
        bool hasAssets = Directory.Exists(Path.Combine(path, "Drivers")) ||
                         Directory.Exists(Path.Combine(path, "Drivers_Extracted")) ||
                         Directory.Exists(Path.Combine(path, "Firmware"));

        return hasConfig && hasBuild && hasEngine && hasAssets;
    }

    /// <summary>
    /// Makes two passes over the same candidate order: first it looks for an engine with both a
    /// launcher and CmdDloader, then for one with CmdDloader alone. For example, if R27.24.2301 has
    /// only CmdDloader and R27.23.0101 has both, R27.23.0101 is chosen.
    /// </summary>
    private static EngineDescriptor ResolvePreferredEngine(string root)
    {
        foreach (EngineDescriptor candidate in EnumerateEngineCandidates(root))
        {
            if (candidate.IsLauncherAvailable && candidate.IsCmdDloaderAvailable)
            {
                return candidate;
            }
        }

        foreach (EngineDescriptor candidate in EnumerateEngineCandidates(root))
        {
            if (candidate.IsCmdDloaderAvailable)
            {
                return candidate;
            }
        }

        // When neither engine has CmdDloader, a descriptor for the first folder is returned with
        // both flags false, so callers still receive paths.
        return new EngineDescriptor(
            Path.Combine(root, "Download_R27.24.2301"),
            "R27.24.2301",
            IsLauncherAvailable: false,
            IsCmdDloaderAvailable: false);
    }

    /// <summary>
    /// The alternate engine needs only CmdDloader. The folder already chosen as primary is skipped
    /// by a case-insensitive path match, so with two candidates the result is either the other
    /// folder or null.
    /// </summary>
    private static EngineDescriptor? ResolveAlternateEngine(string root, string primaryEngineRoot)
    {
        foreach (EngineDescriptor candidate in EnumerateEngineCandidates(root))
        {
            if (string.Equals(candidate.EngineRoot, primaryEngineRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (candidate.IsCmdDloaderAvailable)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Order matters: R27.24.2301 is listed first, so it wins ties in both resolve methods. Each
    /// call probes the disk again.
    /// </summary>
    private static EngineDescriptor[] EnumerateEngineCandidates(string root)
    {
        return
        [
            BuildEngineDescriptor(root, "Download_R27.24.2301", "R27.24.2301"),
            BuildEngineDescriptor(root, "Download_R27.23.0101", "R27.23.0101")
        ];
    }

    private static EngineDescriptor BuildEngineDescriptor(string root, string folderName, string label)
    {
        string engineRoot = Path.Combine(root, folderName);
        string engineBin = Path.Combine(engineRoot, "Bin");
        string researchExe = Path.Combine(engineBin, "ResearchDownload.exe");
        string upgradeExe = Path.Combine(engineBin, "UpgradeDownload.exe");
        string cmdDloaderExe = Path.Combine(engineBin, "CmdDloader.exe");
        // Either executable counts as a launcher.
        bool isLauncherAvailable = File.Exists(researchExe) || File.Exists(upgradeExe);
        bool isCmdDloaderAvailable = File.Exists(cmdDloaderExe);
        return new EngineDescriptor(engineRoot, label, isLauncherAvailable, isCmdDloaderAvailable);
    }

    /// <summary>
    /// ResearchDownload.exe is preferred over UpgradeDownload.exe. If neither exists, the
    /// ResearchDownload path is still returned, so callers must check that it exists before
    /// launching it.
    /// </summary>
    private static string ResolveEngineLauncherExe(string engineBin)
    {
        string researchExe = Path.Combine(engineBin, "ResearchDownload.exe");
        if (File.Exists(researchExe))
        {
            return researchExe;
        }

        string upgradeExe = Path.Combine(engineBin, "UpgradeDownload.exe");
        if (File.Exists(upgradeExe))
        {
            return upgradeExe;
        }

        // Keep default as fallback path.
        return researchExe;
    }

    private sealed record EngineDescriptor(string EngineRoot, string Label, bool IsLauncherAvailable, bool IsCmdDloaderAvailable);
}
