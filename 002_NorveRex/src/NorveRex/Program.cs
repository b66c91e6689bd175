/*
 * Launches the main executable behind the splash screen and closes the splash once that program
 * signals it is ready. Main shows the splash on the UI thread, hands the work to a background task
 * and runs the message loop until Application.Exit is posted. The background path picks the
 * application folder and, when the deployment is not self-contained and the runtime is absent,
 * installs .NET Desktop 8 from a bundled installer. It then starts the executable and waits on a
 * named event for up to 120 s. Each failure it handles shows an error box over the splash and
 * exits, marshalled onto the UI thread through splash.BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorveRex;

/// <summary>
/// Launcher leve: mostra splash durante o arranque da aplicação principal e garante o runtime .NET Desktop 8.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Any process that opens an event of this name and sets it ends the wait in
    /// LaunchAndWaitAsync; the Global\ prefix puts the name in the namespace shared by all
    /// sessions.
    /// </summary>
    internal const string ReadyEventName = @"Global\ZalvevexMAJReady";
    internal const string MainExeName = "Zalvevex MAJ.exe";
    internal const string AppSubdirectory = "app";
    /// <summary>
    /// Matched against runtime folder names, so any 8.x version counts.
    /// </summary>
    private const string WindowsDesktopRuntimePrefix = "8.";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Splash visivel antes de iniciar a aplicação principal
        var splash = new LauncherSplash();
        splash.Show();
        // DoEvents lets the splash paint before the background task starts, because
        // Application.Run has not begun pumping messages yet.
        System.Windows.Forms.Application.DoEvents();

        // Arranca e espera em background
        _ = Task.Run(() => LaunchAndWaitAsync(splash));

        // Loop de mensagens
        System.Windows.Forms.Application.Run(splash);
    }

    /// <summary>
    /// Runs off the UI thread, so it reaches the splash only through SetMessage or BeginInvoke,
    /// whose handle exists because Main showed the splash first.
    /// </summary>
    private static async Task LaunchAndWaitAsync(LauncherSplash splash)
    {
        try
        {
            string baseDir     = AppContext.BaseDirectory;
            string appDir      = ResolveApplicationDirectory(baseDir);
            string mainExe      = Path.Combine(appDir, MainExeName);
            // A self-contained folder carries its own runtime, so the runtime check and install
            // run only otherwise.
            if (!IsSelfContainedDeployment(appDir))
            {
                splash.SetMessage("Verification du runtime .NET Desktop...");
                // On false the helper has already posted its error box and Exit, so this method
                // just stops.
                if (!await EnsureWindowsDesktopRuntimeAsync(appDir, splash))
                {
                    return;
                }
            }

            if (!File.Exists(mainExe))
            {
                splash.BeginInvoke(() =>
                {
                    System.Windows.Forms.MessageBox.Show(
                        splash, $"Application introuvable :\n{mainExe}\n\nVérifiez l'intégrité du dossier d'installation.",
                        "Zalvevex MAJ — Erreur",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    System.Windows.Forms.Application.Exit();
                });
                return;
            }

            // Opens the event of this name if it already exists, otherwise creates it unsignalled;
            // createdNew is discarded because both cases are handled the same way.
            using var readyEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.ManualReset,
                name: ReadyEventName,
                createdNew: out _);

            // Reset clears a signal left on an existing event, for example from an earlier run,
            // which would otherwise end the wait below at once.
            readyEvent.Reset();
            splash.SetMessage("Ouverture de l'application...");

            Process.Start(new ProcessStartInfo
            {
                FileName         = mainExe,
                UseShellExecute  = true,
                WorkingDirectory = appDir
            });

            // Espera sinal da aplicação principal (max 120s)
            readyEvent.WaitOne(TimeSpan.FromSeconds(120));

            // Fecha o splash na thread UI
            splash.BeginInvoke(() => System.Windows.Forms.Application.Exit());
        }
        catch (Exception ex)
        {
            // Any exception above, including a failed Process.Start, ends here: its message is
            // shown over the splash and the message loop exits.
            splash.BeginInvoke(() =>
            {
                System.Windows.Forms.MessageBox.Show(
                    splash, $"Impossible de démarrer l'application :\n\n{ex.Message}",
                    "Zalvevex MAJ — Erreur",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                System.Windows.Forms.Application.Exit();
            });
        }
    }

    /// <summary>
    /// Either runtime file in the app folder is enough to treat it as self-contained; versions are
    /// not checked.
    /// </summary>
    private static bool IsSelfContainedDeployment(string appDir)
    {
        // Na versão self-contained, os ficheiros do runtime estão na própria pasta.
        // Usamos apenas ficheiros específicos do runtime, não o bootstrapper deste launcher.
        return File.Exists(Path.Combine(appDir, "hostfxr.dll"))
            || File.Exists(Path.Combine(appDir, "coreclr.dll"));
    }

    private static string ResolveApplicationDirectory(string launcherDir)
    {
        var nested = Path.Combine(launcherDir, AppSubdirectory);
        // The nested app folder is chosen only when the executable is actually inside it; an empty
        // or partial app folder falls back to the launcher folder.
        if (File.Exists(Path.Combine(nested, MainExeName)))
        {
            return nested;
        }

        // Compatibilidade com build antigo em que a aplicação principal estava na mesma pasta.
        return launcherDir;
    }

    private static async Task<bool> EnsureWindowsDesktopRuntimeAsync(string appDir, LauncherSplash splash)
    {
        if (IsWindowsDesktopRuntimeInstalled())
        {
            return true;
        }

        var installerPath = FindBundledWindowsDesktopInstaller(appDir);
        // Without an installer the user is told and the launcher exits; false tells the caller not
        // to continue.
        if (string.IsNullOrWhiteSpace(installerPath))
        {
            splash.BeginInvoke(() =>
            {
                System.Windows.Forms.MessageBox.Show(
                    splash,
                    "Le runtime .NET Desktop 8 est requis, mais aucun installeur local n'a ete trouve dans le dossier tools.\n\nAjoutez windowsdesktop-runtime-8.x pour poursuivre.",
                    "Zalvevex MAJ - Runtime manquant",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                System.Windows.Forms.Application.Exit();
            });
            return false;
        }

        splash.SetMessage("Installation du runtime .NET Desktop...");

        try
        {
            // The runas verb asks Windows to run the installer elevated, which needs
            // UseShellExecute; /quiet and /norestart keep it silent and without a reboot.
            // Declining the elevation prompt makes Process.Start throw, and the catch below
            // reports it.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? appDir
            };

            // With shell execution Process.Start can return null, which is turned into an
            // exception so it reaches the same error box.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Impossible de demarrer l'installeur .NET Desktop.");

            await Task.Run(() => process.WaitForExit(300_000));

            // Only these exit codes count as success; any other code throws and is reported by the
            // catch.
            var successCodes = new[] { 0, 1638, 3010 };
            if (!successCodes.Contains(process.ExitCode))
            {
                throw new InvalidOperationException($"L'installeur .NET Desktop a retourne le code {process.ExitCode}.");
            }

            splash.SetMessage("Validation du runtime installe...");
            // The folder scan runs again because a success code alone does not show that an 8.x
            // runtime folder now exists.
            return IsWindowsDesktopRuntimeInstalled()
                ? true
                : throw new InvalidOperationException("Le runtime .NET Desktop 8 reste introuvable apres l'installation.");
        }
        catch (Exception ex)
        {
            splash.BeginInvoke(() =>
            {
                System.Windows.Forms.MessageBox.Show(
                    splash,
                    $"L'installation automatique du runtime .NET Desktop a echoue.\n\n{ex.Message}",
                    "Zalvevex MAJ - Installation impossible",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                System.Windows.Forms.Application.Exit();
            });
            return false;
        }
    }

    private static bool IsWindowsDesktopRuntimeInstalled()
    {
        var x64Root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var x86Root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        return RuntimeDirectoryExists(x64Root) || RuntimeDirectoryExists(x86Root);
    }

    private static bool RuntimeDirectoryExists(string? programFilesRoot)
    {
        if (string.IsNullOrWhiteSpace(programFilesRoot))
        {
            return false;
        }

        // Looks under dotnet/shared/Microsoft.WindowsDesktop.App; one subfolder whose name starts
        // with "8." is enough, so 8.0.11 matches while 7.0.20 and 80.0 do not.
        var runtimeRoot = Path.Combine(programFilesRoot, "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        if (!Directory.Exists(runtimeRoot))
        {
            return false;
        }

        return Directory.EnumerateDirectories(runtimeRoot)
            .Select(Path.GetFileName)
            .Any(name => !string.IsNullOrWhiteSpace(name)
                && name.StartsWith(WindowsDesktopRuntimePrefix, StringComparison.OrdinalIgnoreCase));
    }

    private static string? FindBundledWindowsDesktopInstaller(string appDir)
    {
        // Only the top level of the tools folder under the app folder is searched; with no folder
        // the result is null, which the caller reports as a missing installer.
        var toolsDir = Path.Combine(appDir, "tools");
        if (!Directory.Exists(toolsDir))
        {
            return null;
        }

        // Bitness comes from the operating system, not from this process, so a 32-bit launcher on
        // 64-bit Windows still prefers x64 installers.
        var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        // The architecture-specific pattern comes first, and the sort below keeps those files
        // ahead of the others.
        var archPattern = $"windowsdesktop-runtime-8.*-win-{arch}*.exe";
        var genericPattern = "windowsdesktop-runtime-8.*-win-*.exe";

        // The generic pattern also matches the arch files, hence Distinct. An installer for this
        // system's architecture wins over any other, then the newest file by write time; with no
        // match the result is null.
        var archFiles = Directory.GetFiles(toolsDir, archPattern, SearchOption.TopDirectoryOnly);
        // For instance, on 64-bit Windows with win-x64 8.0.5 and win-x86 8.0.8 installers present,
        // the x64 file is returned even when the x86 file was written later.
        return archFiles
            .Concat(Directory.GetFiles(toolsDir, genericPattern, SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => archFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            .ThenByDescending(path => File.GetLastWriteTimeUtc(path))
            .FirstOrDefault();
    }
}
