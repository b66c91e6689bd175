using Microsoft.Win32;

namespace FlashTool.Tests;

public class FlashToolClassTests
{
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(TestSupport.Registry, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void TargetsLoader_KeepsUnverifiedManifests_AndEmptiesBadOrMissingOnes()
    {
        var dir = TempDir();
        string Load(string? json, out ManifestLoadResult result)
        {
            var path = Path.Combine(dir, Guid.NewGuid() + ".json");
            if (json != null) File.WriteAllText(path, json);
            result = TargetsLoader.LoadManifestWithSha256(path);
            return result.VerificationMessage;
        }

        const string targets = "\"title\":\"T\",\"targets\":[{\"id\":\"K1\",\"label\":\"K\",\"firmware\":{\"path\":\"f.pac\"}}]";
        Assert.Contains("non signé", Load("{" + targets + "}", out var unsigned));
        Assert.Equal("K1", unsigned.Manifest.Targets.Single().Id);
        Assert.False(unsigned.IsVerified);

        Assert.Contains("invalide", Load("{" + targets + ",\"signature\":\"AAAA\"}", out var forged));
        Assert.Single(forged.Manifest.Targets);
        Assert.False(forged.IsVerified);

        Assert.Contains("invalide", Load("{\"targets\": [", out var malformed));
        Assert.Empty(malformed.Manifest.Targets);

        Assert.Contains("introuvable", Load(null, out var missing));
        Assert.Empty(missing.Manifest.Targets);
        Assert.False(missing.IsVerified);
    }

    [Fact]
    public void ComPortSource_NamesEachPublishedPortFromItsDevice()
    {
        Assert.Empty(ComPortSource.GetComPortsWithNames());

        using var serial = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        serial.SetValue(@"\Device\Test7", "COM7");
        serial.SetValue(@"\Device\Test8", "COM8");
        using (var device = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00\SN42"))
        {
            device.SetValue("FriendlyName", "SPRD U2S Diag (COM7)");
            using var parameters = device.CreateSubKey("Device Parameters");
            parameters.SetValue("PortName", "COM7");
        }

        try
        {
            var ports = ComPortSource.GetComPortsWithNames();
            Assert.Equal("SPRD U2S Diag (COM7)", ports["com7"]);
            Assert.Equal("COM8", ports["COM8"]);
            // Mono keeps key names in lower case.
            Assert.Contains("serial=sn42", ComPortSource.GetUsbDeviceInfo("SPRD U2S Diag (COM7)")!.ToLowerInvariant());
            Assert.Null(ComPortSource.GetUsbDeviceInfo("USB Serial Device (COM9)"));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00\SN42");
        }
    }

    [Fact]
    public async Task DriverExtractor_CopiesOnlyUnisocPackages_AndBacksUpTheOldFolder()
    {
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = TempDir();
        try
        {
            // Under Mono the Windows folder is "", so the driver store is relative to the current folder.
            var store = Path.Combine("System32", "DriverStore", "FileRepository");
            var output = Path.Combine(Environment.CurrentDirectory, "Drivers_Extracted");
            Directory.CreateDirectory(Path.Combine(store, "oem_video.inf_1"));
            Assert.False(await new DriverExtractor(output).ExtractAsync());

            Directory.CreateDirectory(Path.Combine(store, "sprdvcom.inf_amd64_1", "x64"));
            File.WriteAllText(Path.Combine(store, "sprdvcom.inf_amd64_1", "x64", "sprdvcom.sys"), "sys");
            Directory.CreateDirectory(Path.Combine(store, "usbser.inf_2"));
            File.WriteAllText(Path.Combine(store, "usbser.inf_2", "usbser.inf"), "[Version]\nProvider=UNISOC\n");
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "old.txt"), "old");

            var statuses = new List<string>();
            var extractor = new DriverExtractor(output);
            extractor.OnStatusChanged += statuses.Add;
            Assert.True(await extractor.ExtractAsync());

            Assert.Equal(new[] { "sprdvcom.inf_amd64_1", "usbser.inf_2" }, Directory.GetDirectories(output).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(output, "sprdvcom.inf_amd64_1", "x64", "sprdvcom.sys")));
            var backup = Directory.GetDirectories(Environment.CurrentDirectory, "Drivers_Extracted_backup_*").Single();
            Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
            Assert.Contains(statuses, s => s.Contains("2 package(s)"));
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void LightTheme_GivesTheBlackLogBoxALightBackground()
    {
        using var form = new Form();
        var log = new RichTextBox();
        form.Controls.Add(new Panel { Controls = { log } });
        using var view = new LogView(log);

        Theme.Apply(form, AppTheme.Light);

        Assert.Equal(AppTheme.Light, Theme.Current);
        Assert.Equal(Color.White, log.BackColor);
        Assert.True(log.ForeColor.GetBrightness() < 0.5f);
    }
}
