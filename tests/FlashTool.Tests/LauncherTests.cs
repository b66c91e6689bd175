/*
 * Runs the built launcher as a separate Mono process in a throwaway copy of dist, shapes that
 * folder per test with Put, and judges the outcome by window names that xdotool finds or by files
 * the started program leaves. The constructor copies dist, Start launches with the installer exit
 * code in an environment variable, and Dispose kills the process and deletes the folder. One test
 * instead calls the launcher's private installer lookup by reflection.
 */
using System.Diagnostics;

namespace FlashTool.Tests;

// Runs the built launcher (dist/NorveRex.exe) under Mono in a temporary layout; Mono names each window
// (form, dialog, label) after its text, which xdotool finds.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// dist sits four levels above the test output folder.
    /// </summary>
    static readonly string Dist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../dist/"));
    readonly string _dir = Path.Combine(Path.GetTempPath(), "norverex-" + Guid.NewGuid().ToString("N"));
    Process? _launcher;

    // Holds an X connection for the whole run: Xvfb resets when its last client leaves and drops
    // the clients that connect meanwhile.
    static LauncherTests() => _ = Screen.PrimaryScreen;

    public LauncherTests()
    {
        Directory.CreateDirectory(_dir);
        // Only top-level files are copied; subfolders such as stubs-runtime are read from Dist
        // directly.
        foreach (var file in Directory.GetFiles(Dist)) File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
    }

    string Put(string name, string text = "")
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = p!.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    void Start(int installerExit = 0)
    {
        var psi = new ProcessStartInfo("mono", "NorveRex.exe") { UseShellExecute = false, WorkingDirectory = _dir };
        // Sets the exit code that the bundled installer stub returns: 1 makes installation fail, 0
        // makes it succeed.
        psi.EnvironmentVariables["RUNTIME_INSTALLER_EXIT"] = installerExit.ToString();
        _launcher = Process.Start(psi);
    }

    static bool Within(Func<bool> check)
    {
        // Up to 60 checks 250 ms apart, about 15 seconds in all.
        for (var i = 0; i < 60; i++, Thread.Sleep(250)) if (check()) return true;
        return false;
    }

    /// <summary>
    /// True once every pattern matches some window name; xdotool prints nothing when none does.
    /// </summary>
    bool Shows(params string[] windows) => Within(() => windows.All(w => Run("xdotool", $"search --name \"{w}\"") != ""));

    [Fact]
    public void SplashShowsTextsFromAppConfig()
    {
        Put("app/Config/splash.json", "{\"title\":\"Titre essai\",\"subtitle\":\"Sous-titre essai\"}");
        Start();
        Assert.True(Shows("^Titre essai$", "^Sous-titre essai$"));
    }

    [Fact]
    public void StartsMainProgramInApp()
    {
        Put("app/hostfxr.dll");
        // The fake main program is a shell script that records its working folder, so the test can
        // check that it ran from app.
        Run("chmod", $"+x \"{Put("app/Zalvevex MAJ.exe", "#!/bin/sh\npwd > started\n")}\"");
        Start();
        Assert.True(Within(() => File.Exists(Path.Combine(_dir, "app/started"))));
        Assert.Equal(Path.Combine(_dir, "app"), File.ReadAllText(Path.Combine(_dir, "app/started")).Trim());
    }

    [Fact]
    public void MainProgramMissingShowsError()
    {
        // hostfxr.dll is at the root, but app holds no main program.
        Put("hostfxr.dll");
        Start();
        Assert.True(Shows("MAJ .* Erreur", "marrage en cours")); // no runtime step ran before the dialog
    }

    [Fact]
    public void RuntimeMissingWithoutInstallerShowsError()
    {
        Put("app/Zalvevex MAJ.exe");
        Start();
        Assert.True(Shows("Runtime manquant"));
    }

    [Theory]
    [InlineData(1, "Installation du runtime")] // installer fails
    [InlineData(0, "Validation du runtime")] // installer succeeds, the re-check still finds no runtime
    public void BundledInstallerEndsInError(int exitCode, string step)
    {
        Put("app/Zalvevex MAJ.exe");
        File.Copy(Path.Combine(Dist, "stubs-runtime/windowsdesktop-runtime-8.0.0-win-x64.exe"), Put("app/tools/windowsdesktop-runtime-8.0.0-win-x64.exe"), true);
        Start(exitCode);
        Assert.True(Shows("Installation impossible", step));
    }

    [Fact]
    public void BundledInstallerForThisArchitecture_WinsOverANewerOne()
    {
        var x64 = Put("tools/windowsdesktop-runtime-8.0.1-win-x64.exe");
        // The x64 installer is both older and of a lower version than the x86 one, yet it must be
        // chosen.
        File.SetLastWriteTimeUtc(x64, DateTime.UtcNow.AddDays(-1));
        Put("tools/windowsdesktop-runtime-8.0.2-win-x86.exe");
        var find = typeof(NorveRex.LauncherSplash).Assembly.GetType("NorveRex.Program")!
            .GetMethod("FindBundledWindowsDesktopInstaller", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        Assert.Equal(x64, find.Invoke(null, new object[] { _dir }));
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited or never
        // started.
        try { _launcher?.Kill(); _launcher?.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(_dir, true);
    }
}
