/*
 * Exercises driver detection, package checks, runtime checks and diagnosis through their static
 * entry points, reaching private parsers by reflection. The inputs are synthetic: pnputil text,
 * INF files in a temporary working folder, package folders and keys in the process registry. The
 * Inf and Block templates fix the date, so only the provider and the version vary between cases.
 */
using System.Reflection;
using FlashTool;
using Microsoft.Win32;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// Finds a private static method by name and casts what it returns. If the name does not match,
    /// GetMethod yields null and the test throws at Invoke rather than failing an assert.
    /// </summary>
    static DriverVersionCheckResult Checker(string method, params object[] args) =>
        (DriverVersionCheckResult)typeof(DriverVersionChecker).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>
    /// Minimal INF text with a Version section. The tests change only the Provider string and the
    /// four-part version after the comma in DriverVer.
    /// </summary>
    static string Inf(string provider, string version) => $"[Version]\r\nProvider=\"{provider}\"\r\nDriverVer=09/30/2021,{version}\r\n";

    /// <summary>
    /// Each call creates a new, uniquely named folder under the temp path.
    /// </summary>
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    [Fact]
    public void PnpUtilBlocks_ActiveIsTheHighestUnisocVersion()
    {
        // One pnputil block, ending in a blank line so that consecutive blocks stay apart.
        static string Block(string inf, string provider, string version) =>
            $"Published Name:     {inf}\r\nProvider Name:      {provider}\r\nDriver Version:     09/30/2021 {version}\r\n\r\n";
        const string header = "Microsoft PnP Utility\r\n\r\n";

        var mixed = Checker("ParsePnpUtilOutput", header + Block("oem1.inf", "Intel", "30.0.0.0")
            + Block("oem4.inf", "Spreadtrum", "4.20.42.134") + Block("oem7.inf", "UNISOC", "4.21.39.134"));
        Assert.Equal((DriverUpdateAction.None, "oem7.inf"), (mixed.Action, mixed.InfFile));
        Assert.Equal(new[] { "oem4.inf v4.20.42.134" }, mixed.ObsoletePackages);

        var old = Checker("ParsePnpUtilOutput", header + Block("oem4.inf", "Spreadtrum", "4.9.99.999"));
        Assert.Equal((DriverUpdateAction.UpdateRequired, "4.9.99.999"), (old.Action, old.InstalledVersion));
    }

    [Fact]
    public void InfScan_ReadsDriverVerAndNeverTakesAdbForFlash()
    {
        var cwd = Environment.CurrentDirectory;
        try
        {
            // In an empty working folder there is no INF subfolder, and the scan is expected to
            // ask for installation. The finally block restores the folder.
            Environment.CurrentDirectory = TempDir();
            Assert.Equal(DriverUpdateAction.InstallRequired, Checker("CheckViaInfFiles").Action);

            // A relative path, so the scan reads the INF folder under the current directory.
            Directory.CreateDirectory("INF");
            File.WriteAllText("INF/oem3.inf", Inf("Spreadtrum", "4.21.39.134"));
            File.WriteAllText("INF/oem5.inf", Inf("SPRD ADB Interface (sprdadb)", "4.21.39.134"));
            Assert.Equal(DriverUpdateAction.None, Checker("CheckViaInfFiles").Action);

            // The fresh variant runs the scan again on the files just written. InvalidateCache in
            // finally then clears what this folder left in the cache.
            var inventory = DriverDetector.CheckInventoryFresh();
            Assert.Equal("Driver flash trouvé (INF oem3.inf)", inventory.FlashDrivers.Reason);
            Assert.Equal("Driver adb trouvé (INF oem5.inf)", inventory.AdbDrivers.Reason);

            // "adb" inside a word is no ADB driver, and a flash INF that also carries ADB stays flash.
            File.Delete("INF/oem5.inf");
            // The provider text contains "adb" only inside the word "broadband".
            File.WriteAllText("INF/oem3.inf", Inf("Spreadtrum broadband modem", "4.21.39.134"));
            inventory = DriverDetector.CheckInventoryFresh();
            Assert.Equal((true, false), (inventory.FlashDriversPresent, inventory.AdbDriversPresent));
            File.WriteAllText("INF/oem3.inf", Inf("UNISOC", "4.21.39.134") + "[Strings]\r\nsprdvcom=\"SPRD VCOM\"\r\nsprdadb=\"SPRD ADB Interface\"\r\n");
            Assert.Equal("Driver flash trouvé (INF oem3.inf)", DriverDetector.CheckInventoryFresh().FlashDrivers.Reason);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            // Without this, a later test could read inventory results cached from this temp
            // folder.
            DriverDetector.InvalidateCache();
        }
    }

    [Fact]
    public void PackageCheck_RefusesMissingOrOldFlashInfs()
    {
        var root = TempDir();
        // A folder that does not exist yields this status label.
        Assert.Equal("Package introuvable", DriverPackageVerifier.CheckPackage(Path.Combine(root, "absent")).StatusLabel);

        // Two of the three critical flash INFs are written, one at the root and one in an x64
        // subfolder. The check is therefore expected to find both and report only sprdvmdm.inf as
        // missing.
        File.WriteAllText(Path.Combine(root, "rdavcom.inf"), Inf("UNISOC", "4.21.39.134"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "x64")).FullName, "sprdvcom.inf"), Inf("UNISOC", "4.21.39.134"));
        Assert.Equal(new[] { "sprdvmdm.inf" }, DriverPackageVerifier.CheckPackage(root).MissingCriticalPackages);

        // The missing INF now exists but at 4.20.42.134. The package becomes invalid, with one
        // error naming the file and its version.
        File.WriteAllText(Path.Combine(root, "sprdvmdm.inf"), Inf("UNISOC", "4.20.42.134"));
        var old = DriverPackageVerifier.CheckPackage(root);
        Assert.Equal((false, "Pilote flash obsolète dans le package: sprdvmdm.inf v4.20.42.134"), (old.IsValid, old.Errors.Single()));

        File.WriteAllText(Path.Combine(root, "sprdvmdm.inf"), Inf("UNISOC", "4.21.39.134"));
        var ok = DriverPackageVerifier.CheckPackage(root);
        Assert.Equal((true, "Pilote optionnel manquant: sprdadb.inf"), (ok.IsValid, ok.Warnings.Single()));
    }

    [Fact]
    public void VcRuntimeCheck_WantsDwordInstalledAndVersionFloor()
    {
        // Mono reads MONO_REGISTRY_PATH once, at the process's first registry use.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") is null)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempDir());
        const string vc10 = @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86";
        const string vc14 = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X86";
        // SetValue stores an int as a DWORD and a string as REG_SZ. That is how the test controls
        // the type of Installed.
        static void Set(string key, object installed, string version)
        {
            using var k = Registry.LocalMachine.CreateSubKey(key);
            k.SetValue("Installed", installed);
            k.SetValue("Version", version);
        }

        try
        {
            // The 2010 entry passes. The 14.16 runtime is expected to count as too old, so only
            // the 2015-2022 runtime is missing.
            Set(vc10, 1, "v10.0.40219.325");
            Set(vc14, 1, "v14.16.27033.00");
            Assert.Equal(new[] { "VC++ 2015-2022 x86" }, VcRedistInstaller.GetMissingRequiredRuntimes());
            // The version is now high enough, but Installed is a string "1" rather than a DWORD,
            // and the check is expected to refuse it.
            Set(vc14, "1", "v14.38.33135.00");
            Assert.False(VcRedistInstaller.IsInstalled());
            Set(vc14, 1, "v14.38.33135.00");
            Assert.True(VcRedistInstaller.IsInstalled());
        }
        finally
        {
            // With false, DeleteSubKeyTree ignores a missing key, so cleanup does not throw if a
            // Set call failed first.
            Registry.LocalMachine.DeleteSubKeyTree(vc10, false);
            Registry.LocalMachine.DeleteSubKeyTree(vc14, false);
        }
    }

    [Fact]
    public void Diagnostic_BlamesOldDriverNotHealthyOne()
    {
        // An older driver dated 2020 with a Startup Fail is expected to give 90% certainty, High
        // severity and a suspected obsolete driver.
        var old = DriverDiagnostic.AnalyzeDriverIssue("4.20.42.134", new DateTime(2020, 10, 14), "Startup Fail", false, true);
        Assert.Equal((90, DriverDiagnostic.DiagnosticSeverity.High, true), (old.CertaintyPercentage, old.Severity, old.IsObsoleteDriverSuspected));

        // The same error at the newer version gets 0% certainty and is flagged as a startup
        // failure with healthy drivers.
        var healthy = DriverDiagnostic.AnalyzeDriverIssue("4.21.39.134", new DateTime(2021, 9, 30), "Startup Fail", true, true);
        Assert.Equal((0, true, false), (healthy.CertaintyPercentage, healthy.StartupFailWithHealthyDrivers, healthy.IsObsoleteDriverSuspected));
    }
}
