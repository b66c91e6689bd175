/*
 * Checks whether the 32-bit VC++ 2010 and 2015-2022 runtimes are registered under HKLM in the
 * 32-bit registry view, and installs the missing ones from packages in a vcredist folder beside
 * the application. IsInstalled, GetMissingRequiredRuntimes and GetInstallersForMissingRuntimes all
 * go through CheckKey and re-read the registry on every call, so a check made after InstallAsync
 * sees the new state. GetInstallersForMissingRuntimes maps each missing runtime family to one
 * bundled file. InstallAsync then runs those files one after another with elevation and reports
 * each step through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FlashTool;

public static class VcRedistInstaller
{
    // Progress status reported to the caller during installation
    public readonly record struct InstallProgress(int CurrentStep, int TotalSteps, string Message);

    public static string RequiredRuntimeSummary => "VC++ 2010 et VC++ 2015-2022 (x86)";

    private enum RuntimeFamily
    {
        Vc2010X86,
        Vc2015To2022X86
    }

    /// <summary>
    /// MinMajor and MinMinor form an inclusive lower bound on the registered Version; an entry with
    /// Required set to false is skipped by every check.
    /// </summary>
    private sealed record RuntimeRequirement(
        string Label,
        RuntimeFamily Family,
        string Path,
        RegistryView View,
        int MinMajor,
        int MinMinor,
        bool Required = true);

    /// <summary>
    /// Among existing files, a lower Priority is picked first. An entry with a null Family is never
    /// selected, because missing families are never null. IncludeOnCurrentOs set to false removes
    /// the entry from selection.
    /// </summary>
    private sealed record BundledInstaller(
        string FileName,
        string Label,
        RuntimeFamily? Family,
        string Arguments,
        bool IncludeOnCurrentOs = true,
        int Priority = 0)
    {
        /// <summary>
        /// Empty in the static table; a with-expression fills it once the folder is known.
        /// </summary>
        public string FullPath { get; init; } = string.Empty;
    }

    // Registry keys for the required Microsoft Visual C++ runtimes
    private static readonly RuntimeRequirement[] RequiredRuntimes =
    [
        new("VC++ 2010 x86", RuntimeFamily.Vc2010X86,
            @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86", RegistryView.Registry32,
            10, 0),
        new("VC++ 2015-2022 x86", RuntimeFamily.Vc2015To2022X86,
            @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X86", RegistryView.Registry32,
            14, 20)
    ];

    public static bool IsInstalled()
    {
        return GetMissingRequiredRuntimes().Count == 0;
    }

    public static IReadOnlyList<string> GetMissingRequiredRuntimes()
    {
        // Returns an empty list when every required entry passes, which is exactly what
        // IsInstalled tests.
        return RequiredRuntimes
            .Where(requirement => requirement.Required && !CheckKey(requirement))
            .Select(requirement => requirement.Label)
            .ToArray();
    }

    /// <summary>
    /// A runtime counts as present only if its key exists, Installed is the integer 1 and Version
    /// meets the minimum; any exception counts as missing.
    /// </summary>
    private static bool CheckKey(RuntimeRequirement requirement)
    {
        try
        {
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, requirement.View);
            using var subKey = hk.OpenSubKey(requirement.Path);
            if (subKey == null) return false;
            
            var installed = subKey.GetValue("Installed");
            // A REG_DWORD comes back boxed as int, so an Installed value stored as the string "1"
            // fails this test.
            if (installed is not int value || value != 1)
                return false;

            var versionValue = subKey.GetValue("Version")?.ToString() ?? "";
            // Example: "v14.38.33130.00" becomes "14.38.33130.00", giving Major 14 equal to 14 and
            // Minor 38 at least 20, so it passes; "v14.16" fails on Minor.
            if (versionValue.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                versionValue = versionValue[1..];

            // TryParse needs at least major.minor, so a bare "14" or an empty value skips this
            // check and falls through to true.
            if (Version.TryParse(versionValue, out var installedVersion))
            {
                return installedVersion.Major > requirement.MinMajor ||
                    (installedVersion.Major == requirement.MinMajor && installedVersion.Minor >= requirement.MinMinor);
            }

            // A valid installed marker with an unusual version string is still safer
            // than repeatedly installing the package on every launch.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Check for both x86 and x64 bundled installers
    public static (string x64Path, string x86Path) FindBundledInstallers()
    {
        // Works on its own, with no registry check and no use of KnownInstallers; a component is
        // null when that file is absent.
        var dir = Path.Combine(AppContext.BaseDirectory, "vcredist");
        var x64 = Path.Combine(dir, "vc_redist.x64.exe");
        var x86 = Path.Combine(dir, "vc_redist.x86.exe");
        return (File.Exists(x64) ? x64 : null, File.Exists(x86) ? x86 : null);
    }

    public static IReadOnlyList<string> FindBundledPackagePaths()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "vcredist");
        // Without the folder, the result is empty and the registry is not read.
        if (!Directory.Exists(dir))
            return Array.Empty<string>();

        return GetInstallersForMissingRuntimes(dir)
            .Select(installer => installer.FullPath)
            .ToArray();
    }

    private static readonly BundledInstaller[] KnownInstallers =
    [
        new("vcredist2010_x86.exe", "VC++ 2010 x86", RuntimeFamily.Vc2010X86, "/passive /norestart"),
        new("vcredist2015_2017_2019_2022_x86.exe", "VC++ 2015-2022 x86", RuntimeFamily.Vc2015To2022X86, "/passive /norestart"),
        new("vc_redist.x86.exe", "VC++ 2015-2022 x86 (Microsoft)", RuntimeFamily.Vc2015To2022X86, "/install /quiet /norestart", Priority: 1),
        new("vcredist2005_x86.exe", "VC++ 2005 x86", null, "/q"),
        new("vcredist2005_x64.exe", "VC++ 2005 x64", null, "/q", Environment.Is64BitOperatingSystem),
        new("vcredist2008_x86.exe", "VC++ 2008 x86", null, "/qb"),
        new("vcredist2008_x64.exe", "VC++ 2008 x64", null, "/qb", Environment.Is64BitOperatingSystem),
        new("vcredist2010_x64.exe", "VC++ 2010 x64", null, "/passive /norestart", Environment.Is64BitOperatingSystem),
        new("vcredist2012_x86.exe", "VC++ 2012 x86", null, "/passive /norestart"),
        new("vcredist2012_x64.exe", "VC++ 2012 x64", null, "/passive /norestart", Environment.Is64BitOperatingSystem),
        new("vcredist2013_x86.exe", "VC++ 2013 x86", null, "/passive /norestart"),
        new("vcredist2013_x64.exe", "VC++ 2013 x64", null, "/passive /norestart", Environment.Is64BitOperatingSystem),
        new("vcredist2015_2017_2019_2022_x64.exe", "VC++ 2015-2022 x64", null, "/passive /norestart", Environment.Is64BitOperatingSystem),
        new("vc_redist.x64.exe", "VC++ 2015-2022 x64 (Microsoft)", null, "/install /quiet /norestart", Environment.Is64BitOperatingSystem)
    ];

    private static BundledInstaller[] GetInstallersForMissingRuntimes(string dir)
    {
        var missingFamilies = RequiredRuntimes
            .Where(requirement => requirement.Required && !CheckKey(requirement))
            .Select(requirement => requirement.Family)
            .Distinct()
            .ToArray();

        if (missingFamilies.Length == 0)
            return Array.Empty<BundledInstaller>();

        // Example: both families are missing and the folder holds only vcredist2010_x86.exe and
        // vc_redist.x86.exe. The 2010 family takes the first file. For 2015-2022, the Priority 0
        // file is dropped by File.Exists before Take(1), so vc_redist.x86.exe is used. Filtering
        // before Take(1) is what lets a lower-ranked file stand in.
        return missingFamilies
            .SelectMany(family => KnownInstallers
                .Where(installer => installer.IncludeOnCurrentOs && installer.Family == family)
                .OrderBy(installer => installer.Priority)
                .Select(installer => installer with { FullPath = Path.Combine(dir, installer.FileName) })
                .Where(installer => File.Exists(installer.FullPath))
                .Take(1))
            .DistinctBy(installer => installer.FileName)
            .ToArray();
    }

    public static async Task<bool> InstallAsync(Action<InstallProgress> onProgress)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "vcredist");
        var installers = GetInstallersForMissingRuntimes(dir);

        // Both cases return false; IsInstalled only picks the message, telling "nothing needed"
        // apart from "files not found".
        if (installers.Length == 0)
        {
            onProgress(new InstallProgress(0, 0,
                IsInstalled()
                    ? "Aucune installation supplémentaire n'est nécessaire."
                    : "Fichiers vcredist requis introuvables dans le dossier vcredist/."));
            return false;
        }

        bool anySuccess = false;
        int totalSteps = installers.Length;

        onProgress(new InstallProgress(0, totalSteps, "Préparation de votre poste..."));

        for (int i = 0; i < installers.Length; i++)
        {
            var installer = installers[i];
            int currentStep = i + 1;

            onProgress(new InstallProgress(currentStep, totalSteps, $"Préparation automatique en cours ({currentStep}/{totalSteps})..."));

            try
            {
                // Verb "runas" only takes effect with UseShellExecute true, which shows an
                // elevation prompt; if the user declines, Process.Start throws and the catch below
                // reports the step.
                var psi = new ProcessStartInfo
                {
                    FileName = installer.FullPath,
                    Arguments = installer.Arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                var proc = Process.Start(psi) ?? throw new Exception("Impossible de démarrer l'installeur.");
                try
                {
                    // Task.Run keeps the blocking wait off the caller's thread; WaitForExit gives
                    // up after 120 seconds.
                    await Task.Run(() => proc.WaitForExit(120000));

                    // If the installer is still running after the timeout, ExitCode throws for a
                    // process that has not exited, and the step is reported through the catch.
                    int ec = proc.ExitCode;

                    // Microsoft status codes for successful installations/no-op:
                    // 0 = Success
                    // 1638 = ERROR_PRODUCT_VERSION (Already installed or newer version)
                    // 3010 = SUCCESS_REBOOT_REQUIRED
                    bool isOk = ec is 0 or 1638 or 3010;

                    if (isOk)
                    {
                        string status = ec == 3010 ? " (redémarrage recommandé)" : (ec == 1638 ? " (déjà présent)" : "");
                        onProgress(new InstallProgress(currentStep, totalSteps, "Composant prêt" + status + "."));
                        // A single accepted step makes the whole call return true, even if other
                        // steps failed, so callers needing certainty can call IsInstalled again.
                        anySuccess = true;
                    }
                    else
                    {
                        onProgress(new InstallProgress(currentStep, totalSteps, $"Une étape a retourné le code {ec}."));
                    }
                }
                finally
                {
                    proc?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The loop continues after a failed step, so later runtimes are still attempted.
                onProgress(new InstallProgress(currentStep, totalSteps, "Une étape de préparation a rencontré un problème : " + ex.Message));
            }
        }

        // The final report always carries CurrentStep equal to TotalSteps, whatever the outcome.
        onProgress(new InstallProgress(totalSteps, totalSteps, anySuccess ? "Votre poste est prêt pour le flash." : "La préparation automatique n'a pas pu se terminer."));
        return anySuccess;
    }
}
