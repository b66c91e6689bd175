/*
 * Each test builds its own layout folder under TestSupport's Registry folder. It copies in
 * stubs/layout, the engine folder from dist/app and the real Config, and puts dist/stubs-bin first
 * on PATH. MainForm is opened through TestSupport, then its working folder and private _paths are
 * pointed at the layout. Tests drive it by clicking controls and pumping messages until a
 * condition holds, reading private fields and calling private methods by name. An Answers timer
 * plays the user, closing every modal box as it appears and recording what it said. Dispose
 * restores PATH, deletes any VC++ bundle copied beside the tests and calls
 * DriverDetector.InvalidateCache.
 */
using System.Reflection;

namespace FlashTool.Tests;

using static TestSupport;

/// <summary>
/// The driver and VC++ jobs as MainForm joins them, in a temporary release layout (stubs/layout's
/// Drivers, build, tools and INF, the engine stand-in of dist/app, Config/driver-feed.json) with
/// the pnputil, powershell and VC++ installer stand-ins of dist/stubs-bin. The driver store is the
/// INF/ folder of the working folder, here the layout root.
/// </summary>
public sealed class DriverJobTests : IDisposable
{
    /// <summary>
    /// A single target, so Pick's first card is always this one. Tests that flash set
    /// _downloadedFirmwarePath to their own .pac rather than use this path.
    /// </summary>
    private const string Manifest = """
        {"schema":1,"title":"T","targets":[{"id":"D1","label":"Delta","project":"P","firmware":{"version":"1","path":"Firmware/D1/absent.pac"}}]}
        """;
    private static readonly string Repo = FindRepo();
    private static readonly string Bundle = Path.Combine(AppContext.BaseDirectory, "vcredist");
    private readonly string _path = Environment.GetEnvironmentVariable("PATH")!;
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Registry, "layout-" + Guid.NewGuid().ToString("N"))).FullName;

    public DriverJobTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "dist", "stubs-bin") + Path.PathSeparator + _path);
        Copy(Path.Combine(Repo, "stubs", "layout"), _root);
        // The engine folder keeps the name it has under dist/app.
        Copy(Path.Combine(Repo, "dist", "app", "Download_R27.24.2301"), Path.Combine(_root, "Download_R27.24.2301"));
        Copy(Path.Combine(Repo, "001_FlashTool", "Config"), Path.Combine(_root, "Config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        if (Directory.Exists(Bundle)) Directory.Delete(Bundle, true);
        DriverDetector.InvalidateCache();
    }

    [Theory]
    [InlineData("4.20.42.134", "Mettre à jour les drivers", "🧩 Pilotes : 🟠 Obsolètes")]
    [InlineData("4.21.39.134", "Choisir le firmware", "🧩 Pilotes : 🟢 OK")]
    public void FlashScreen_ReadsTheDriverVersionFromTheStore(string version, string button, string badge)
    {
        Store(version);
        using var answers = new Answers();
        using var form = Start();
        Pick(form);

        Assert.Equal(button, Get<Button>(form, "btnFlash").Text);
        Assert.Equal(badge, Get<Label>(form, "lblBadgeDrivers").Text);
    }

    [Fact]
    public void UpdateButton_RelaysTheScriptLog_ThenTheRecheckMovesBadgeAndModeOn()
    {
        Store("4.20.42.134");
        using var answers = new Answers();
        using var form = Start();
        Pick(form);
        var flash = Get<Button>(form, "btnFlash");

        // With outdated drivers the flash button runs the update instead. The pump waits for both
        // the success box and the button's return to firmware choice, so the badge is read only
        // after the recheck.
        flash.PerformClick();
        PumpUntil(() => answers.Saw("Installation réussie") && flash.Text == "Choisir le firmware", 60000);

        Assert.Equal("🧩 Pilotes : 🟢 OK", Get<Label>(form, "lblBadgeDrivers").Text);
        // Both lines come from the install script's output as relayed into the form's log: the old
        // oem3.inf reported, then the required INF installed.
        Assert.Contains("OBSOLETE: oem3.inf v4.20.42.134", Log(form));
        Assert.Contains("INSTALL: sprdvmdm.inf OK", Log(form));
    }

    [Fact]
    public void InstallButton_RefusesAnIncompletePackage_WithThePackageChecksMessage()
    {
        // Removing the store and the required INF leaves the package incomplete. The last
        // assertion checks that the refusal comes before anything recreates the INF folder.
        Directory.Delete(Path.Combine(_root, "INF"), true);
        File.Delete(Path.Combine(_root, "Drivers", "sprdvmdm.inf"));
        using var answers = new Answers();
        using var form = Start();
        Pick(form);

        Get<Button>(form, "btnFlash").PerformClick();
        PumpUntil(() => answers.Saw("Vérification incomplète"), 30000);

        Assert.Contains("Pilote flash requis manquant: sprdvmdm.inf", answers.Seen.First(s => s.StartsWith("Vérification incomplète")));
        Assert.False(Directory.Exists(Path.Combine(_root, "INF")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FlashScreen_WithoutVcRuntime_RunsTheBundledInstallers_OrWarns(bool bundled)
    {
        DeleteVcRuntime();
        if (bundled) Copy(Path.Combine(Repo, "dist", "stubs-bin", "vcredist"), Bundle);
        using var answers = new Answers();
        using var form = Start();
        // Hooked before Pick, so a bar that appears and hides again while the flash screen opens
        // is still counted.
        var barShown = WatchDependencyBar(form);
        Pick(form);

        PumpUntil(() => bundled ? Log(form).Contains("[VCREDIST] Installation automatique terminée.") : answers.Saw("Prérequis manquant"));

        Assert.Equal(bundled, barShown());
        Assert.Equal(bundled, VcRedistInstaller.IsInstalled());
    }

    [Fact]
    public void StartupFail_WithoutVcRuntime_TakesTheSameBundledInstallPath()
    {
        DeleteVcRuntime();
        using var answers = new Answers();
        using var form = Start();
        var barShown = WatchDependencyBar(form);
        Pick(form);
        // The first check finds no bundle and only warns. The installers are copied afterwards, so
        // the Startup Fail path, not the flash-screen check, is the one that runs them.
        PumpUntil(() => answers.Saw("Prérequis manquant"));
        Copy(Path.Combine(Repo, "dist", "stubs-bin", "vcredist"), Bundle);

        FlashWithStartupFail(form);
        PumpUntil(() => answers.Saw("VC++ installé"), 60000);

        Assert.True(barShown());
        Assert.True(VcRedistInstaller.IsInstalled());
    }

    [Theory]
    [InlineData("Yes", "Installation réussie")]
    [InlineData("No", "Maintenance drivers réussie")]
    public void StartupFail_WithAnOldDriver_LogsTheDiagnosis_AndItsPromptLeadsToEitherReinstall(string method, string result)
    {
        Store("4.20.42.134");
        // Each title maps to the button clicked: accept the obsolete-drivers prompt, give the
        // method under test (Yes or No), then confirm the forced reinstall and the restart
        // warning. Any other box gets OK.
        using var answers = new Answers(("🔴 Drivers obsolètes détectés", "Yes"), ("Mise à jour des drivers", method),
            ("Réinstallation forcée des drivers", "Yes"), ("⚠️  Confirmation - Redémarrage requis", "Yes"));
        using var form = Start();
        Pick(form);
        // Sets the two private session flags directly, so the flash starts with DevCon counted as
        // checked and available.
        Set(form, "_devConCheckPerformedThisSession", true);
        Set(form, "_devConAvailableThisSession", true);

        FlashWithStartupFail(form);
        PumpUntil(() => answers.Saw(result), 60000);

        Assert.Contains("DIAGNOSTIC: Flash CmdDloader", Log(form));
        Assert.Contains("Cause probable: drivers UNISOC obsolètes", Log(form));
        // The hero title still reports the failed flash after the reinstall, while the driver
        // check afterwards finds no action left to take.
        Assert.Equal("❌ Échec de la mise à jour", Get<Label>(form, "lblHeroTitle").Text);
        Assert.Equal(DriverUpdateAction.None, DriverVersionChecker.CheckInstalledDriverVersion().Action);
    }

    [Theory]
    [InlineData(null, DriverMaintenanceTone.Danger, "etape 1 sur 3", "Version en ligne disponible")]
    [InlineData("4.20.42.134", DriverMaintenanceTone.Warning, "etape 2 sur 3", "Mise à jour drivers disponible")]
    [InlineData("4.21.39.134", DriverMaintenanceTone.Success, "etape 3 sur 3", "Version locale déjà à jour")]
    public void MaintenanceModel_FollowsTheDriverState_AndTheFeed(string? version, DriverMaintenanceTone tone, string step, string feed)
    {
        if (version == null) Directory.Delete(Path.Combine(_root, "INF"), true); else Store(version);
        using var answers = new Answers();
        using var form = Start();

        var vm = Model(form);

        Assert.Equal(tone, vm.Cards.Single(c => c.Id == "flash").Tone);
        Assert.EndsWith(step, vm.GuideTitle);
        Assert.Equal(feed, vm.Cards.Single(c => c.Id == "online").Status);
    }

    [Fact]
    public void MaintenanceWindow_RunsEachAction_AndReloadsTheModelAfterEach()
    {
        // oem9.inf adds an old driver to the store, which the hard clean must remove. An empty
        // tools/devcon.exe is enough for the DevCon check to report it available.
        File.WriteAllText(Path.Combine(_root, "INF", "oem9.inf"), Inf("4.20.42.134"));
        File.WriteAllText(Path.Combine(_root, "tools", "devcon.exe"), "");
        var feed = Path.Combine(_root, "Config", "driver-feed.json");
        File.WriteAllText(feed, File.ReadAllText(feed).Replace("\"latestVersion\": \"4.21.39.134\"", "\"latestVersion\": \"4.22.0.0\""));
        using var answers = new Answers(("Réinstallation forcée des drivers", "Yes"));
        using var form = Start();
        // The call is not awaited; pumping until the window exists and has buttons waits for it
        // instead.
        Call(form, "ShowDriverMaintenanceCenterAsync");
        PumpUntil(() => Get<DriverMaintenanceForm?>(form, "_driverMaintenanceForm") is { } w && Buttons(w).Any());
        var window = Get<DriverMaintenanceForm>(form, "_driverMaintenanceForm");
        Assert.Contains("Mise à jour drivers disponible", Texts(window));
        Assert.Contains("Flash OK / traces anciennes a nettoyer", Texts(window));

        // Each Act clicks one action and waits for the window to rebuild before the next
        // assertion.
        Act(window, "audit");
        Assert.Contains("Rapport disponible", Texts(window));
        Assert.Matches(@"driver_audit_\d+_\d+\.txt", Log(form));

        Act(window, "check-devcon");
        Assert.True(answers.Saw("DevCon disponible", inText: true));
        Act(window, "hard-clean");
        Assert.True(answers.Saw("Maintenance drivers réussie"));
        Assert.Contains("Bon driver actif", Texts(window));
        Assert.False(File.Exists(Path.Combine(_root, "INF", "oem9.inf")));

        Act(window, "fast-reinstall");
        Assert.True(answers.Saw("Installation réussie"));
        // Opening the maintenance folder fails in this layout, which the log assertion at the end
        // checks.
        Act(window, "open-maintenance");
        // Links are actions too: the button's Tag holds the URL, and opening it is checked only
        // through the log line.
        Act(window, "https://drivers.example/unisoc/4.21.39.134/");
        Assert.Contains("Impossible d'ouvrir le dossier de maintenance", Log(form));
        Assert.Contains("🌐 Ouverture du lien drivers: https://drivers.example/unisoc/4.21.39.134/", Log(form));
    }

    private MainForm Start()
    {
        var form = StartMainForm(Manifest);
        // Both the working folder and _paths are repointed after StartMainForm returns, so only
        // work the form does after Start sees the layout.
        Environment.CurrentDirectory = _root;
        Set(form, "_paths", AppPaths.FromRoot(_root));
        return form;
    }

    private static void Pick(MainForm form)
    {
        var cards = Get<FlowLayoutPanel>(form, "flowModels").Controls.OfType<ModelCard>();
        PumpUntil(() => cards.Any());
        // Clicks the only button inside the first card's first child control, which selects the
        // single target.
        cards.First().Controls[0].Controls.OfType<Button>().Single().PerformClick();
        PumpUntil(() => Get<Panel>(form, "panelFlash").Visible);
    }

    /// <summary>Starts a flash whose .pac asks the engine stand-in for a "Startup Fail".</summary>
    private void FlashWithStartupFail(MainForm form)
    {
        var pac = Path.Combine(_root, "startup-fail.pac");
        File.WriteAllText(pac, "STARTUP-FAIL");
        Set(form, "_downloadedFirmwarePath", pac);
        Set(form, "_phoneOk", true);
        Set(form, "_detectedComPort", "COM5");
        Call(form, "DoFlashAsync");
    }

    private static DriverMaintenanceViewModel Model(MainForm form)
    {
        // Invoked by reflection and pumped rather than blocked on, so continuations the task posts
        // to the UI thread can run.
        var task = (Task<DriverMaintenanceViewModel>)Call(form, "BuildDriverMaintenanceViewModelAsync")!;
        PumpUntil(() => task.IsCompleted, 30000);
        return task.Result;
    }

    /// <summary>Clicks the window's button for an action value and waits for the reloaded model.</summary>
    private static void Act(DriverMaintenanceForm window, string value)
    {
        // Only an enabled button with that Tag is taken. First throws if the window shows none.
        var button = Buttons(window).First(b => (string?)b.Tag == value && b.Enabled);
        button.PerformClick();
        // The clicked button being disposed shows that the window rebuilt its controls. Waiting
        // for new buttons as well means the reloaded model is on screen.
        PumpUntil(() => button.IsDisposed && Buttons(window).Any(), 60000);
    }

    private static Func<bool> WatchDependencyBar(MainForm form)
    {
        // The field may still be null just after the form starts, so the watcher waits for it.
        // shown becomes true the first time the bar turns visible and never resets.
        PumpUntil(() => Get<Panel?>(form, "_dependencyProgressBar") != null);
        var bar = Get<Panel>(form, "_dependencyProgressBar");
        var shown = false;
        bar.VisibleChanged += (_, _) => shown |= bar.Visible;
        return () => shown;
    }

    private void Store(string version) => File.WriteAllText(Path.Combine(_root, "INF", "oem3.inf"), Inf(version));

    private static string Inf(string version) =>
        File.ReadAllText(Path.Combine(Repo, "stubs", "layout", "INF", "oem3.inf"))
            .Replace("09/30/2021,4.21.39.134", (version == "4.21.39.134" ? "09/30/2021," : "10/14/2020,") + version);

    private static void DeleteVcRuntime()
    {
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86", false);
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X86", false);
    }

    private static string Log(MainForm form) => Get<RichTextBox>(form, "txtLog").Text;

    /// <summary>
    /// Pre-order walk over the whole tree: each control comes before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    private static IEnumerable<Button> Buttons(Control c) => All(c).OfType<Button>();

    private static List<string> Texts(Control c) => All(c).OfType<Label>().Select(l => l.Text).ToList();

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path is found by cutting the source prefix and one separator, so from
            // must not end with a separator. From /a/b, the file /a/b/x/y.inf goes to x/y.inf
            // under to.
            var target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "dist", "stubs-bin")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// Answers each modal window (a message box's text is recorded with its title): clicks the
    /// button named for its title, else "OK", else closes it; a finished progress form is closed
    /// with its OK button.
    /// </summary>
    private sealed class Answers : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it fires whenever the test pumps messages,
        /// modal loops included.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
        public List<string> Seen { get; } = new();

        public Answers(params (string Title, string Button)[] rules)
        {
            _timer.Tick += (_, _) =>
            {
                // Copied to a list first, since answering a box closes it and changes OpenForms.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Progress forms are answered whether modal or not; a visible OK button means
                    // the work is finished.
                    if (form is DriverProgressForm)
                        Buttons(form).FirstOrDefault(b => b.Visible && b.Text == "OK")?.PerformClick();
                    if (!form.Modal) continue;
                    // msgbox_text is read through reflection as a private field. A form without
                    // that field is recorded as its title followed by an empty line.
                    Seen.Add(form.Text + "\n" + form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form));
                    // When no rule matches the title, FirstOrDefault yields a default tuple with a
                    // null Button, hence the fallback to OK.
                    var click = rules.FirstOrDefault(r => r.Title == form.Text).Button ?? "OK";
                    var button = Buttons(form).FirstOrDefault(b => b.Text == click);
                    if (button != null) button.PerformClick(); else form.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// By default a record must start with the text, which matches a title. inText searches the
        /// message text as well.
        /// </summary>
        public bool Saw(string text, bool inText = false) => Seen.Any(s => inText ? s.Contains(text) : s.StartsWith(text));

        public void Dispose() => _timer.Dispose();
    }
}
