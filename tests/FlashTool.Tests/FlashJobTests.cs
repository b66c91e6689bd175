/*
 * Runs whole flash jobs against MainForm. The static constructor copies the packaged engine Bin
 * and Setting files beside the test assembly, and each test instance writes a fresh PAC. Helpers
 * open a model card, plug or unplug the phone by running phone.exe, and pump the UI loop until a
 * label, button or log line shows the awaited state. The last group of tests reaches private
 * MainForm and CmdDloaderRunner members by reflection to pin port scoring, engine output parsing,
 * recovery rules and INI rewriting. Dispose unplugs COM5 and COM3, so the next test starts with
 * neither port present.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;

namespace FlashTool.Tests;

using static TestSupport;

/// <summary>
/// The flash jobs as a user runs them: MainForm drives CmdDloaderRunner and the engine stand-in,
/// laid out beside the test assembly (the program's exe folder here), while the phone stand-in
/// plugs and unplugs ports in the test's Mono registry.
/// </summary>
public sealed class FlashJobTests : IDisposable
{
    /// <summary>
    /// Given to phone.exe on every plug. The success status and the copied result are expected to
    /// repeat it.
    /// </summary>
    private const string Imei = "356938035643809";
    /// <summary>
    /// F1 points at the PAC this class writes. F2's PAC is never created, so its card asks for the
    /// firmware to be chosen by hand.
    /// </summary>
    private const string Manifest = """
        {"schema":1,"title":"Atelier Flash","targets":[
          {"id":"F1","label":"Flashable","project":"P1","firmware":{"version":"1.0","path":"Firmware/F1/f1.pac"},"detection":{"flash_key":"VOL-"}},
          {"id":"F2","label":"Sans firmware","project":"P2","firmware":{"version":"2.0","path":"Firmware/F2/absent.pac","size_bytes":4096}}]}
        """;
    /// <summary>
    /// Firmware, INF and engine files are laid out in this folder.
    /// </summary>
    private static readonly string Exe = AppContext.BaseDirectory;
    private static readonly string Dist = FindDist(new DirectoryInfo(Exe));
    private static readonly string Pac = Path.Combine(Exe, "Firmware", "F1", "f1.pac");
    /// <summary>
    /// The engine folder the form is expected to run, filled by the static constructor.
    /// </summary>
    private static readonly string EngineBin = Path.Combine(Exe, "Download_R27.24.2301", "Bin");

    /// <summary>
    /// Runs once, before the first test. It copies the top level of Bin and its Setting subfolder,
    /// but no other subfolders.
    /// </summary>
    static FlashJobTests()
    {
        var bin = Path.Combine(Dist, "app", "Download_R27.24.2301", "Bin");
        foreach (var file in Directory.GetFiles(bin).Concat(Directory.GetFiles(Path.Combine(bin, "Setting"))))
        {
            // Keeps each file's relative path by swapping the source prefix. For example,
            // bin/Setting/x.ini becomes EngineBin/Setting/x.ini.
            var target = EngineBin + file.Substring(bin.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is on, so files left by an earlier run are replaced.
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Every test starts from a valid 4096-byte PAC. Tests that corrupt or append to it do not
    /// affect the next one.
    /// </summary>
    public FlashJobTests() => WritePac(4096);

    public void Dispose()
    {
        Phone("unplug", "COM5");
        Phone("unplug", "COM3");
    }

    [Fact]
    public void PluggingTheFlashPort_AfterTheScreenOpens_ConfirmsItAndEnablesTheUpdate()
    {
        using var answers = new DialogAnswerer();
        using var form = OpenModel(0, "Branchez le téléphone");
        // The port appears only after the screen is open, so it is not part of the baseline and is
        // expected to be detected as new.
        Plug();
        PumpUntil(() => Get<Button>(form, "btnFlash").Text == "Mettre à jour");

        Assert.True(Get<Button>(form, "btnFlash").Enabled);
        Assert.Equal("Prêt pour la mise à jour", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Contains("COM vérifié (SPRD U2S Diag (COM5) — Très fiable (330))", Get<Label>(form, "lblBadgePhone").Text);
        Assert.Contains("Nouveau COM vérifié : SPRD U2S Diag (COM5)", Log(form));
    }

    [Fact]
    public void PhoneAlreadyInFlashModeAtStart_GetsTheResetCycleAdvice()
    {
        using var answers = new DialogAnswerer();
        // The port already exists when the model opens, which is expected to trigger the
        // reset-cycle advice instead of readiness.
        Plug();
        using var form = OpenModel(0, "Mettre à jour");

        Assert.Equal("⚠\uFE0F Téléphone déjà en mode flash", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Contains("Débranchez le câble USB", Get<TextBox>(form, "lblHeroDesc").Text);
        Assert.Contains("Téléphone détecté IMMÉDIATEMENT en mode flash : SPRD U2S Diag (COM5)", Log(form));
    }

    [Fact]
    public void GenericSerialPort_IsRejectedWithItsReasonLogged()
    {
        using var answers = new DialogAnswerer();
        using var form = OpenModel(0, "Branchez le téléphone");
        // This name scores 10, too low to accept.
        Plug("COM3", "USB Serial Device (COM3)");
        PumpUntil(() => Log(form).Contains("COM3: USB Serial Device (COM3) — rejeté (Port serie USB generique, confiance trop faible, score 10)"));
        // After the rejection is logged, the test pumps another 1.5 s so that a late acceptance
        // would still show up in the asserts.
        var later = DateTime.UtcNow.AddSeconds(1.5);
        PumpUntil(() => DateTime.UtcNow > later);

        Assert.False(Get<bool>(form, "_phoneOk"));
        Assert.Equal("Branchez le téléphone", Get<Button>(form, "btnFlash").Text);
    }

    [Fact]
    public void Update_RunsTheEngine_ProgressFollowsIt_SuccessGivesImeiAndCom_CopyAndQuit()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        var progress = new List<string>();
        var label = Get<Label>(form, "lblDownloadProgress");
        // Pairs the bar value with the label text at each change. Intermediate states would
        // otherwise be gone by the time the asserts run.
        label.TextChanged += (_, _) => progress.Add(Get<ProgressBar>(form, "pbDownload").Value + " " + label.Text);

        Get<Button>(form, "btnFlash").PerformClick();
        // The engine run can take longer than the default wait, hence 30 s.
        PumpUntil(() => Get<Button>(form, "btnExit").Visible, 30000);

        Assert.Contains("50 📦 Installation... 50% (Paquet 3)", progress);
        Assert.Contains("100 ✓ Téléchargement terminé — 100%", progress);
        Assert.Equal("✅ Mise à jour terminée", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Equal($"SUCCESS — IMEI {Imei} — COM5", Get<Label>(form, "lblStatus").Text);
        // The engine command line carries the port number taken from COM5 and a 600000 ms timeout.
        Assert.Contains("-Port 5 -Timeout 600000", Log(form));

        // The copy button sits in the details panel, which has to be shown before PerformClick has
        // any effect.
        Call(form, "ToggleDetailsPanel");
        Get<Button>(form, "btnCopyLastResult").PerformClick();
        // The status line, then the IMEI and the full port name, joined by " | ".
        Assert.Equal($"SUCCESS — IMEI {Imei} — COM5 | IMEI: {Imei} | COM: SPRD U2S Diag (COM5)", Clipboard.GetText());

        Get<Button>(form, "btnExit").PerformClick();
        // Exit is expected to close and dispose the form.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void BadPac_FailsWithItsDiagnosis_RetryFlashesTheMendedFile_NewFlashGoesBackToModels_ALaterStartupFailCountsTheSuccess()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        // A zero-byte PAC makes the run fail with an invalid-header diagnosis.
        FailWithBadPac(form);

        Assert.Equal("❌ Échec de la mise à jour", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Contains("En-tête PAC invalide", Get<Label>(form, "lblStatus").Text);

        // The PAC is mended before the retry, and btnDone acts as the retry once a run has failed.
        WritePac(4096);
        Get<Button>(form, "btnDone").PerformClick();
        PumpUntil(() => Get<Label>(form, "lblHeroTitle").Text == "✅ Mise à jour terminée", 30000);

        // After a success, the same button goes back to model selection.
        Get<Button>(form, "btnDone").PerformClick();
        Assert.True(Get<Panel>(form, "panelSelect").Visible);

        // A later "Startup Fail" on this PC counts the successful flash in its diagnosis.
        PickModel(form, 0, "Mettre à jour");
        // The appended text turns the next run into a Startup Fail.
        File.AppendAllText(Pac, "STARTUP-FAIL");
        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => Get<Button>(form, "btnDone").Text == "↻ Recommencer le flash", 30000);
        Assert.Contains("Flash a déjà réussi sur ce PC auparavant", Log(form));
    }

    [Fact]
    public void PhoneUnpluggedBeforeTheFlash_FailsAsPhoneNotFound()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        // The port goes away after the form marked the phone ready but before the click.
        Phone("unplug", "COM5");

        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => Get<Button>(form, "btnDone").Text == "↻ Recommencer le flash", 30000);

        Assert.Equal("❌ Échec de la mise à jour", Get<Label>(form, "lblHeroTitle").Text);
        Assert.StartsWith("FAIL — Téléphone non trouvé", Get<Label>(form, "lblStatus").Text);
        Assert.Contains("Port COM5 disparu juste avant le flash", Log(form));
    }

    [Fact]
    public void UsbReboot_WaitsForThePortToGoAndComeBack()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        FailWithBadPac(form);

        // Asks for a USB reboot. The form then waits for the port to vanish and come back.
        Get<Button>(form, "btnDetectPhone").PerformClick();
        Assert.Equal("🔄 Reboot USB demandé", Get<Label>(form, "lblHeroTitle").Text);
        Phone("unplug", "COM5");
        PumpUntil(() => Get<Label>(form, "lblHeroTitle").Text == "🔄 Reset en cours");
        Plug();
        PumpUntil(() => Get<Label>(form, "lblHeroTitle").Text == "Prêt pour la mise à jour");
        Assert.Contains("Téléphone débranché - Cycle de reset détecté", Log(form));
    }

    [Fact]
    public void ComPurge_ForgetsThePortAndDetectsItAgain()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        FailWithBadPac(form);
        // The port is already unplugged when the purge runs, so re-detection depends on the Plug
        // below.
        Phone("unplug", "COM5");

        // The purge is expected to clear the detected port at once, inside the click.
        Get<Button>(form, "btnPurgeCom").PerformClick();
        Assert.Null(Get<string?>(form, "_detectedComPort"));
        Assert.Equal("🧹 Purge COM légère", Get<Label>(form, "lblHeroTitle").Text);
        Plug();
        PumpUntil(() => Get<string?>(form, "_detectedComPort") == "COM5");
    }

    [Fact]
    public void ConnectionLostTwiceDuringTheDownload_GetsOneAutomaticRecovery()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        Get<Button>(form, "btnFlash").PerformClick();
        // "No.1 " in the log marks the engine as running, so the unplug lands mid-download.
        PumpUntil(() => Log(form).Contains("No.1 "));
        Phone("unplug", "COM5");
        // The first loss is expected to use the single retry. After the replug, "Insert Device"
        // appears a second time.
        PumpUntil(() => Log(form).Contains("[RETRY] 1/1"));
        Plug();
        PumpUntil(() => Regex.Matches(Log(form), "Insert Device").Count == 2);
        // The second loss is expected to fall to the form's one automatic recovery. The whole run
        // then succeeds, and the log counts a second flash attempt.
        Phone("unplug", "COM5");
        PumpUntil(() => Log(form).Contains("[AUTO-RECOVERY] Tentative 1/1"));
        Plug();
        PumpUntil(() => Get<Button>(form, "btnExit").Visible, 40000);

        Assert.Equal("✅ Mise à jour terminée", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Contains("tentative flash 2", Log(form));
    }

    [Fact]
    public void StopDuringTheFlash_EndsItAsStopped()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => Log(form).Contains("No.1 "));

        // Stop during a running download. Status, hero title and progress label all report the
        // stop.
        Get<Button>(form, "btnStop").PerformClick();
        PumpUntil(() => Get<Label>(form, "lblStatus").Text == "Flash arrêté");
        Assert.Equal("⏹️ Flash arrêté", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Equal("⏹️ FLASH ARRÊTÉ", Get<Label>(form, "lblDownloadProgress").Text);
    }

    [Fact]
    public void MissingFirmware_IsChosenByHandFromTheFirmwareFolder_AndTheWizardMovesOn()
    {
        var chosen = Path.Combine(Exe, "Firmware", "manual.pac");
        File.Copy(Pac, chosen, true);
        string? initialDirectory = null;
        using var answers = new DialogAnswerer("Open");
        // The open-file dialog is modal and blocks OpenModel's click, so a timer on the UI thread
        // polls for it instead.
        using var fill = new System.Windows.Forms.Timer { Interval = 50 };
        fill.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text == "Sélectionnez le firmware (.pac)");
            // Acts only on the first tick that finds the dialog.
            if (dialog == null || initialDirectory != null) return;
            // Reads the FileDialog behind the shown form through its private owner field, and
            // types the path into its empty combo box.
            initialDirectory = ((FileDialog)dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!).InitialDirectory;
            dialog.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = chosen;
        };
        fill.Start();
        using var form = OpenModel(1, "Choisir le firmware");

        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => Get<Button>(form, "btnFlash").Text == "Branchez le téléphone");
        // The dialog is expected to start in the Firmware folder under the form's root.
        Assert.Equal(Path.Combine(Get<AppPaths>(form, "_paths").Root, "Firmware"), initialDirectory);
        Assert.Equal(chosen, Get<string>(form, "_downloadedFirmwarePath"));
        Assert.Contains("OK (manual.pac)", Get<Label>(form, "lblBadgeFirmware").Text);
    }

    [Fact]
    public void ExportAfterARun_ZipsTheRunLogFirmwareJsonAndEngineLogs()
    {
        using var answers = new DialogAnswerer();
        using var form = ReadyToFlash();
        FailWithBadPac(form);
        var diagnostics = Path.Combine(Get<AppPaths>(form, "_paths").Root, "Diagnostics");
        // Existing files are recorded first, so Except can single out the zip this export adds.
        var before = Directory.Exists(diagnostics) ? Directory.GetFiles(diagnostics) : new string[0];

        Call(form, "ToggleDetailsPanel");
        Get<Button>(form, "btnExportDiagnostic").PerformClick();
        // The export is done once a dialog titled "Succès" has been seen.
        PumpUntil(() => answers.Seen.Contains("Succès"));

        var unzipped = Path.Combine(Registry, "zip-" + Guid.NewGuid().ToString("N"));
        ZipFile.ExtractToDirectory(Directory.GetFiles(diagnostics).Except(before).Single(), unzipped);
        Assert.Contains("Bad header: packet is empty", File.ReadAllText(Path.Combine(unzipped, "stdout_cmdloader.txt")));
        Assert.Contains("\"FileName\": \"f1.pac\"", File.ReadAllText(Path.Combine(unzipped, "firmware.json")));
        // At least one engine log copied into the zip carries the same header error as stdout.
        Assert.Contains(Directory.GetFiles(Path.Combine(unzipped, "Logs"), "*.log", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("Bad header: packet is empty"));
    }

    // ─── the branches the jobs rest on ───

    [Fact]
    public void PortScoring_PicksTheBestNewFlashPort_ConfirmedAfterTwoStableTicksOrThreeForABaselinePort()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        var names = new[] { "SPRD U2S Diag (COM5)", "SCI USB2Serial (COM6)", "USB Serial Device (COM3)", "Communications Port (COM1)" };
        // Scores for a diag port, another serial-bridge name, a generic USB serial port and a
        // plain communications port.
        Assert.Equal(new[] { 330, 210, 10, -90 }, names.Select(n => (int)typeof(MainForm).GetMethod("GetFlashPortScore", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { n })!));

        // COM6 and COM3 count as present at start, so only COM5 is new.
        Set(form, "_baselinePorts", new Dictionary<string, string> { ["COM6"] = names[1], ["COM3"] = names[2] });
        // Keys are the four characters before the closing parenthesis, for example "SPRD U2S Diag
        // (COM5)" gives "COM5". Indexes 2 and 4 receive the picked port and its score.
        var args = new object?[] { names.ToDictionary(n => n.Substring(n.Length - 5, 4)), true, null, null, 0 };
        Assert.True((bool)Call(form, "TryPickBestPort", args)!);
        Assert.Equal(("COM5", 345), ((string)args[2]!, (int)args[4]!));

        // Each call is one poll tick for the same candidate. It returns true once the port is
        // confirmed.
        bool Tick(string com) => (bool)Call(form, "UpdatePendingComCandidate", com, "x", 100)!;
        // A new port is confirmed on its second stable tick, and the baseline port COM6 only on
        // its third.
        Assert.Equal(new[] { false, true }, new[] { Tick("COM5"), Tick("COM5") });
        Assert.Equal(new[] { false, false, true }, new[] { Tick("COM6"), Tick("COM6"), Tick("COM6") });
    }

    [Theory]
    [InlineData("Finish Successful\nread on COM12", "pass COM12")]
    [InlineData("Download Result = Failed; Error Message = odd state [SW2276]", "fail retry odd state [SW2276]")]
    [InlineData("Download Result = Failed; Error Message = odd state", "fail stop odd state")]
    [InlineData("OnEnd\nResult: 1 port open fail", "fail stop Port COM occupé — Fermez tout autre logiciel UNISOC (SPFlash, ResearchDownload) et réessayez.")]
    [InlineData("Start Downloading", "none")]
    public void RunnerDecision_ReadsPassFailAndRetryFromTheEngineOutput(string output, string decision)
    {
        // The runner is used only for its private parsers.
        using var runner = new CmdDloaderRunner();
        object? Invoke(string name, params object?[] args) => typeof(CmdDloaderRunner).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(runner, args);
        // ParsePassFromOutput takes the text and two out parameters. Index 2 receives the COM
        // port.
        var pass = new object?[] { output, null, null };
        string actual = "none";
        // Pass is checked before fail. ParseFailInfo runs only on output that ParseFailFromOutput
        // marks as failed, and text matching neither stays "none".
        if ((bool)Invoke("ParsePassFromOutput", pass)!)
            actual = "pass " + pass[2];
        else if ((bool)Invoke("ParseFailFromOutput", output)!)
        {
            var info = Invoke("ParseFailInfo", output)!;
            object? Read(string property) => info.GetType().GetProperty(property)!.GetValue(info);
            actual = $"fail {((bool)Read("Retryable")! ? "retry" : "stop")} {Read("Message")}";
        }
        Assert.Equal(decision, actual);
    }

    [Fact]
    public void AutomaticRecovery_OnlyForARetryableConnectionLossAfterThePhoneWasSeen()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        // Only the summary and the three flags for retryable, transient and phone-seen vary. The
        // other fields stay fixed.
        bool Applies(string summary, bool retryable, bool transient, bool seen) => (bool)Call(form, "ShouldAttemptAutomaticRecovery",
            new CmdDloaderRunner.ExecutionInfo(false, summary, null, null, retryable, transient, seen, false, 1, ""))!;

        // The positive cases need both a transient loss and a phone that was seen. The retryable
        // flag alone is not enough, and a non-retryable "open port fail" still qualifies.
        Assert.True(Applies("FAIL — Uart send error", true, true, true));
        Assert.False(Applies("FAIL — Uart send error", true, true, false));
        Assert.False(Applies("FAIL — Téléphone non trouvé", true, false, true));
        Assert.True(Applies("FAIL — open port fail", false, true, true));
        // A busy port and a Startup Fail are refused here, even when the flags are set.
        Assert.False(Applies("FAIL — Port COM occupé", false, true, true));
        Assert.False(Applies("FAIL — Startup Fail", true, true, true));
    }

    [Fact]
    public void IniRewrite_SetsPacketReadFlashPathsAndPort_InExistingKeysOnly()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        var ini = Path.Combine(EngineBin, "Setting", "ResearchDownload.ini");
        // The ReadFlash entry holds an address range and a path. Port appears in two sections, and
        // only the one under [Serial port] should change.
        File.WriteAllText(ini, "[Download_Packet]\npacket=old.pac\n[ReadFlash]\nflashCount=1\nflash0=0x0:0x10:/dump/nv.bin\n[Other]\nPort=9\n[Serial port]\nPort=0\n");

        Call(form, "PreparePortableEngineConfiguration", Pac, "COM7");

        var nl = Environment.NewLine;
        // The packet becomes the PAC path and the dump moves into EngineBin/ReadFlash, keeping its
        // address range. COM7 gives Port=7, the Port under [Other] stays 9, and line endings
        // become Environment.NewLine.
        Assert.Equal($"[Download_Packet]{nl}packet={Pac}{nl}[ReadFlash]{nl}flashCount=1{nl}flash0=0x0:0x10:{Path.Combine(EngineBin, "ReadFlash", "nv.bin")}{nl}[Other]{nl}Port=9{nl}[Serial port]{nl}Port=7{nl}",
            File.ReadAllText(ini));

        // A second rewrite, on Windows where the ReadFlash folder starts with a drive letter, keeps the value.
        string Rewrite(string content) => (string)typeof(MainForm).GetMethod("RewriteReadFlashPaths", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { content, @"C:\Zalvevex\Bin\ReadFlash" })!;
        // Rewriting its own output must leave it unchanged, so a path already under the target
        // folder is not altered again.
        var once = Rewrite("[ReadFlash]\nflash0=0x0:0x10:nv.bin");
        Assert.Equal(once, Rewrite(once));
    }

    private static MainForm OpenModel(int index, string button)
    {
        var form = StartMainForm(Manifest);
        // The copy is relative to the working folder, where the driver scan looks for
        // INF/oem3.inf.
        Directory.CreateDirectory("INF");
        File.Copy(Path.Combine(Dist, "app", "INF", "oem3.inf"), "INF/oem3.inf");
        PickModel(form, index, button);
        return form;
    }

    private static void PickModel(MainForm form, int index, string button)
    {
        // The query is lazy, so each pump counts the cards again until both have loaded.
        var cards = Get<FlowLayoutPanel>(form, "flowModels").Controls.OfType<ModelCard>();
        PumpUntil(() => cards.Count() == 2);
        // The card's first child holds its single button.
        cards.ElementAt(index).Controls[0].Controls.OfType<Button>().Single().PerformClick();
        PumpUntil(() => Get<Button>(form, "btnFlash").Text == button);
    }

    private static MainForm ReadyToFlash()
    {
        var form = OpenModel(0, "Branchez le téléphone");
        Plug();
        PumpUntil(() => Get<Button>(form, "btnFlash").Text == "Mettre à jour");
        return form;
    }

    private static void FailWithBadPac(MainForm form)
    {
        // Zero bytes make the PAC header invalid.
        WritePac(0);
        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => Get<Button>(form, "btnDone").Text == "↻ Recommencer le flash", 30000);
    }

    private static string Log(MainForm form) => Get<RichTextBox>(form, "txtLog").Text;

    private static void WritePac(int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Pac)!);
        // Bytes run 0 to 255 and then repeat, because the cast to byte wraps, for example 256
        // gives 0.
        File.WriteAllBytes(Pac, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
    }

    private static void Plug(string com = "COM5", string name = "SPRD U2S Diag (COM5)") => Phone("plug", com, name, Imei);

    private static void Phone(params string[] args)
    {
        // Output is read to the end before WaitForExit, so the child cannot stall on a full output
        // pipe.
        var psi = new ProcessStartInfo(Path.Combine(Dist, "phone.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
    }

    /// <summary>
    /// Walks up from the test folder until a folder holds dist/app. At the filesystem root, Parent
    /// is null and the next call throws.
    /// </summary>
    private static string FindDist(DirectoryInfo dir) =>
        Directory.Exists(Path.Combine(dir.FullName, "dist", "app")) ? Path.Combine(dir.FullName, "dist") : FindDist(dir.Parent!);
}
