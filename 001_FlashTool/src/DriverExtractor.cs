/*
 * ExtractAsync does all of its work on a thread-pool thread through Task.Run. It takes the store
 * root and the package folder names from DriverMaintenanceService, then copies each package tree.
 * Every stage is reported through OnStatusChanged, so handlers run off the UI thread and must
 * marshal any control updates themselves. Nothing inside the task catches exceptions, so a failed
 * move or copy faults the returned task. IsAdminMode is a separate check that does not depend on
 * the extractor's state.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;

namespace FlashTool;

/// <summary>
/// Copies the UNISOC/SPRD driver packages that Windows keeps in its driver store into an output
/// folder; an existing output folder is first moved aside as a dated backup.
/// </summary>
public sealed class DriverExtractor
{
    private readonly string _outputDir;

    public DriverExtractor(string outputDir) => _outputDir = outputDir;

    public event Action<string>? OnStatusChanged;

    public static bool IsAdminMode()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to read the current Windows identity counts as not being an
            // administrator.
            return false;
        }
    }

    /// <summary>
    /// True when at least one package was copied.
    /// </summary>
    public Task<bool> ExtractAsync() => Task.Run(() =>
    {
        var repository = DriverMaintenanceService.DriverStoreRepository;
        var packages = DriverMaintenanceService.GetDriverStoreDirectories();
        if (packages.Count == 0)
        {
            OnStatusChanged?.Invoke("❌ Aucun package UNISOC/SPRD dans le magasin de pilotes.");
            return false;
        }

        if (Directory.Exists(_outputDir))
        {
            // The trailing separator is trimmed so the suffix extends the folder name: "out\"
            // would otherwise give "out\_backup_…", a path inside the folder being moved.
            var backup = $"{_outputDir.TrimEnd('\\', '/')}_backup_{DateTime.Now:yyyyMMdd_HHmmss}";
            Directory.Move(_outputDir, backup);
            OnStatusChanged?.Invoke($"📦 Ancien dossier sauvegardé : {backup}");
        }

        foreach (var package in packages)
        {
            OnStatusChanged?.Invoke($"📥 Copie de {package}...");
            // Each package keeps its store folder name under the output folder.
            CopyDirectory(Path.Combine(repository, package), Path.Combine(_outputDir, package));
        }

        OnStatusChanged?.Invoke($"✅ {packages.Count} package(s) copié(s) dans {_outputDir}");
        return true;
    });

    /// <summary>
    /// Files are copied first and then each subfolder recursively; existing files at the
    /// destination are overwritten.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
}
