/*
 * Exercises single services and controls of the flash tool in-process, using temporary folders and
 * the private Mono registry from TestSupport. The tests cover manifest loading and signature
 * checks, COM port naming from registry entries, driver package extraction, theming, failure-log
 * classification, engine-log watching, panel layout and phone polling. Each test builds its
 * fixture in a fresh folder from TempDir. The registry tests delete the keys they create in
 * finally blocks, so another test can still find no SERIALCOMM key, as the port-naming test's
 * first assertion needs.
 */
using FlashTool.Services;
using Microsoft.Win32;

namespace FlashTool.Tests;

public class FlashToolClassTests
{
    /// <summary>
    /// Creates a unique subfolder under the per-run temporary root that also holds the Mono
    /// registry, and returns its absolute path, so no two tests share files.
    /// </summary>
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(TestSupport.Registry, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void TargetsLoader_KeepsUnverifiedManifests_AndEmptiesBadOrMissingOnes()
    {
        var dir = TempDir();
        // Writes the JSON to a new file in dir, or leaves the path absent when json is null, then
        // loads it. The loader's message is returned and the whole result comes back through the
        // out parameter.
        string Load(string? json, out ManifestLoadResult result)
        {
            var path = Path.Combine(dir, Guid.NewGuid() + ".json");
            if (json != null) File.WriteAllText(path, json);
            result = TargetsLoader.LoadManifestWithSha256(path);
            return result.VerificationMessage;
        }

        // Fragment without outer braces, so each case can wrap it alone or insert a signature
        // field before the closing brace.
        const string targets = "\"title\":\"T\",\"targets\":[{\"id\":\"K1\",\"label\":\"K\",\"firmware\":{\"path\":\"f.pac\"}}]";
        // With no signature field the targets still load, but the result stays unverified.
        Assert.Contains("non signé", Load("{" + targets + "}", out var unsigned));
        Assert.Equal("K1", unsigned.Manifest.Targets.Single().Id);
        Assert.False(unsigned.IsVerified);

        // A signature that fails to verify still keeps the one target; only IsVerified reports the
        // failure.
        Assert.Contains("invalide", Load("{" + targets + ",\"signature\":\"AAAA\"}", out var forged));
        Assert.Single(forged.Manifest.Targets);
        Assert.False(forged.IsVerified);
        // What is verified is the manifest as written, less its signature.
        Assert.Equal("{" + targets + "}", SignatureVerifier.ExtractManifestForVerification("{" + targets + ",\"signature\":\"AAAA\"}"));

        // Truncated JSON yields an empty target list rather than an exception.
        Assert.Contains("invalide", Load("{\"targets\": [", out var malformed));
        Assert.Empty(malformed.Manifest.Targets);

        // A null json writes no file, so this covers the missing-file path.
        Assert.Contains("introuvable", Load(null, out var missing));
        Assert.Empty(missing.Manifest.Targets);
        Assert.False(missing.IsVerified);
    }

    [Fact]
    public void ComPortSource_NamesEachPublishedPortFromItsDevice()
    {
        // No SERIALCOMM key exists yet in the private registry, so no ports are reported.
        Assert.Empty(ComPortSource.GetComPortsWithNames());

        // SERIALCOMM maps device names to port names; COM8 gets no matching device entry under
        // Enum\USB.
        using var serial = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        serial.SetValue(@"\Device\Test7", "COM7");
        serial.SetValue(@"\Device\Test8", "COM8");
        // Device key whose Device Parameters PortName is COM7, which links that published port to
        // the key's FriendlyName.
        using (var device = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00\SN42"))
        {
            device.SetValue("FriendlyName", "SPRD U2S Diag (COM7)");
            using var parameters = device.CreateSubKey("Device Parameters");
            parameters.SetValue("PortName", "COM7");
        }

        try
        {
            var ports = ComPortSource.GetComPortsWithNames();
            // The lower-case lookup succeeds, so the returned dictionary ignores key case; COM8
            // has no device and falls back to its bare port name.
            Assert.Equal("SPRD U2S Diag (COM7)", ports["com7"]);
            Assert.Equal("COM8", ports["COM8"]);
            // Mono keeps key names in lower case.
            Assert.Contains("serial=sn42", ComPortSource.GetUsbDeviceInfo("SPRD U2S Diag (COM7)")!.ToLowerInvariant());
            // A friendly name that matches no device key yields null.
            Assert.Null(ComPortSource.GetUsbDeviceInfo("USB Serial Device (COM9)"));
        }
        finally
        {
            // Removes both trees so that other registry tests start without these keys.
            Registry.LocalMachine.DeleteSubKeyTree(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00\SN42");
        }
    }

    [Fact]
    public async Task DriverExtractor_CopiesOnlyUnisocPackages_AndBacksUpTheOldFolder()
    {
        // The driver store is resolved against the current directory here, so the test moves it to
        // a fresh folder and restores it in finally.
        var previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = TempDir();
        try
        {
            // Under Mono the Windows folder is "", so the driver store is relative to the current folder.
            var store = Path.Combine("System32", "DriverStore", "FileRepository");
            var output = Path.Combine(Environment.CurrentDirectory, "Drivers_Extracted");
            // A package that matches neither by name nor by content, so extraction reports false
            // when nothing qualifies.
            Directory.CreateDirectory(Path.Combine(store, "oem_video.inf_1"));
            Assert.False(await new DriverExtractor(output).ExtractAsync());

            // The first package holds no INF, so it can only match by its folder name; the second
            // matches by the Provider line inside its INF.
            Directory.CreateDirectory(Path.Combine(store, "sprdvcom.inf_amd64_1", "x64"));
            File.WriteAllText(Path.Combine(store, "sprdvcom.inf_amd64_1", "x64", "sprdvcom.sys"), "sys");
            Directory.CreateDirectory(Path.Combine(store, "usbser.inf_2"));
            File.WriteAllText(Path.Combine(store, "usbser.inf_2", "usbser.inf"), "[Version]\nProvider=UNISOC\n");
            // An existing output folder with a file in it, which the run must move aside into a
            // Drivers_Extracted_backup_* sibling.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "old.txt"), "old");

            var statuses = new List<string>();
            var extractor = new DriverExtractor(output);
            extractor.OnStatusChanged += statuses.Add;
            Assert.True(await extractor.ExtractAsync());

            // Only the two qualifying packages are copied, under their own folder names and with
            // their nested files.
            Assert.Equal(new[] { "sprdvcom.inf_amd64_1", "usbser.inf_2" }, Directory.GetDirectories(output).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(output, "sprdvcom.inf_amd64_1", "x64", "sprdvcom.sys")));
            var backup = Directory.GetDirectories(Environment.CurrentDirectory, "Drivers_Extracted_backup_*").Single();
            Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
            // The status events report the count of copied packages.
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
        // The log box sits inside a Panel, so Theme.Apply has to reach nested controls.
        form.Controls.Add(new Panel { Controls = { log } });
        // LogView is attached before theming; the light theme must then leave the box white with
        // text darker than 0.5 brightness.
        using var view = new LogView(log);

        Theme.Apply(form, AppTheme.Light);

        Assert.Equal(AppTheme.Light, Theme.Current);
        Assert.Equal(Color.White, log.BackColor);
        Assert.True(log.ForeColor.GetBrightness() < 0.5f);
    }

    [Fact]
    public void FailClassifier_TakesANeedleOnlyWhereAWordStarts()
    {
        var dir = TempDir();
        var log = Path.Combine(dir, "DLFramework_1.log");
        // Each word contains a needle only past its first letter, so neither word may count as a
        // match; only the Finish Failed line should.
        foreach (var word in new[] { "environment", "information" })
        {
            File.WriteAllText(log, $"Reading {word}\nFinish Failed\n");
            // Code 262 comes from the FAIL(262) file name; the start time one minute back lets the
            // classifier read this freshly written log.
            Assert.Equal("FAIL (code 262) — Flash échoué (Finish Failed).", FailClassifier.HumanizeFail("FAIL(262)_x.zip", dir, DateTime.UtcNow.AddMinutes(-1)));
        }
    }

    [Fact]
    public void LogWatcher_ReadsOnlyTheEngineLogOfItsOwnRun()
    {
        var dir = TempDir();
        // A log from an earlier run, dated ten minutes before the watcher's start time of one
        // second ago; its Download finish line must not be reported.
        var earlier = Path.Combine(dir, "DLFramework_1.log");
        File.WriteAllText(earlier, "Download finish\n");
        File.SetLastWriteTimeUtc(earlier, DateTime.UtcNow.AddMinutes(-10));
        var messages = new List<string>();
        using var watcher = new LogWatcher(dir, DateTime.UtcNow.AddSeconds(-1));
        watcher.OnProgress += m => { lock (messages) messages.Add(m); };
        watcher.Start();
        // Gives the watcher a second to start before the new log appears.
        Thread.Sleep(1000);
        File.WriteAllText(Path.Combine(dir, "DLFramework_2.log"), "Start download\n");
        // Polls for the first message up to 50 × 100 ms, that is 5 seconds.
        for (var i = 0; i < 50 && messages.Count == 0; i++) Thread.Sleep(100);
        // Exactly one message: the new log's start line, with nothing from the earlier file.
        lock (messages) Assert.Equal(new[] { "Démarrage du flash..." }, messages);
    }

    [Fact]
    public void AssistantPanel_StacksBadgesThenTitleStepsAndNextAction()
    {
        using var form = new Form { Width = 800, Height = 600 };
        var panel = new AssistantPanel();
        form.Controls.Add(panel);
        // Showing the form and pumping messages performs layout, so the bounds checks below
        // compare real positions.
        form.Show();
        Application.DoEvents();

        // The badge row's container ends above the title's container.
        Assert.True(panel.BadgePhone.Parent!.Bottom <= panel.TitleLabel.Parent!.Top);
        Assert.True(panel.TitleLabel.Bottom <= panel.StepsTextBox.Top);
        Assert.True(panel.StepsTextBox.Bottom <= panel.NextActionLabel.Top);
    }

    [Fact]
    public void LogView_LongWrappedMessagesSeenFromTheTop_AreNotAtTheBottom()
    {
        using var form = new Form { Width = 400, Height = 300 };
        var box = new RichTextBox { Dock = DockStyle.Fill };
        form.Controls.Add(box);
        form.Show();
        using var view = new LogView(box);
        // Four messages of 150 words each, 1199 characters apiece, long enough to wrap many times
        // in a 400-pixel box.
        for (var i = 0; i < 4; i++) view.Info(string.Join(" ", Enumerable.Repeat("message", 150)));
        // Lines are appended later, so pump until more than 4000 of the 4 × 1199 = 4796 characters
        // have arrived.
        TestSupport.PumpUntil(() => box.TextLength > 4000);
        view.ScrollToTop();

        // IsAtBottom is private, so it is invoked by reflection after scrolling to the top.
        Assert.False((bool)TestSupport.Call(view, "IsAtBottom")!);
    }

    [Fact]
    public void Splash_ProgressFromAWorkerThread_StillStartsItsTimeout()
    {
        using var splash = new SplashScreen();
        splash.Show();
        // Resets the last shown percent so that 20 counts as new progress; the 100 ms interval
        // keeps the wait short.
        TestSupport.Set(splash, "_lastPercent", 0);
        TestSupport.Get<System.Windows.Forms.Timer>(splash, "_timeoutTimer").Interval = 100;

        // The update comes from a pool thread, and the timeout timer it starts must still tick.
        Task.Run(() => splash.UpdateProgress(20, "Chargement")).Wait();

        // The details button appears once the timeout fires; waits up to 3 seconds.
        TestSupport.PumpUntil(() => TestSupport.Get<Button>(splash, "btnShowDetails").Visible, 3000);
        splash.Close();
    }

    [Fact]
    public void PhoneDetection_RunsOneTickAtATime()
    {
        // Polls every 20 ms with no stability wait, so each toggle of the port can raise an event.
        using var service = new PhoneDetectionService { PollingIntervalMs = 20, StableThreshold = 0 };
        int inside = 0, most = 0, events = 0;
        service.StateChanged += (_, _) =>
        {
            // inside counts handlers running at once and most keeps the peak; the 60 ms sleep
            // spans three 20 ms polls, so overlapping ticks would push most above 1.
            most = Math.Max(most, Interlocked.Increment(ref inside));
            events++;
            Thread.Sleep(60);
            Interlocked.Decrement(ref inside);
        };
        using var serial = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        service.Start();
        try
        {
            // Fifteen cycles of adding and removing COM9, 30 ms each way, give about 0.9 s of port
            // changes.
            for (var i = 0; i < 15; i++)
            {
                serial.SetValue(@"\Device\Test9", "COM9");
                Thread.Sleep(30);
                serial.DeleteValue(@"\Device\Test9");
                Thread.Sleep(30);
            }
        }
        finally
        {
            service.Stop();
            // Lets a tick still in progress finish before the key is removed; false tolerates the
            // key being absent.
            Thread.Sleep(200);
            Registry.LocalMachine.DeleteSubKeyTree(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
        }

        // Several events arrived, yet no two handlers ever ran at once.
        Assert.True(events > 2);
        Assert.Equal(1, most);
    }
}
