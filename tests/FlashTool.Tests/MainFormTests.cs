/*
 * Drives the real MainForm in this process. Each test writes a two-target manifest, or none,
 * starts the form through TestSupport, lets a DialogAnswerer deal with modal windows, and reads
 * private fields by reflection after pumping messages until the state settles. The tests cover the
 * model cards, moving between the selection and flash screens, the details log pane, the help
 * export, the readiness states and a checksum-verified firmware download. Creating the answerer
 * before the form keeps a dialog from blocking the pump.
 */
namespace FlashTool.Tests;

using static TestSupport;

public class MainFormTests
{
    /// <summary>
    /// Alpha has detection steps and an image and Beta has neither; both point at firmware paths
    /// that do not exist in the test folders.
    /// </summary>
    private const string Manifest = """
        {"schema":1,"title":"Atelier Test","targets":[
          {"id":"A1","label":"Alpha","project":"Proj A","image_url":"models/a.png",
           "firmware":{"version":"2.0","path":"Firmware/A1/a.pac"},"detection":{"steps":["Éteindre"],"flash_key":"VOL-"}},
          {"id":"B2","label":"Beta","project":"Proj B","firmware":{"version":"3.0","path":"Firmware/B2/b.pac"}}]}
        """;

    private static List<ModelCard> Cards(MainForm form) => Get<FlowLayoutPanel>(form, "flowModels").Controls.OfType<ModelCard>().ToList();

    /// <summary>
    /// Clicks the single button in the first card's top container, then waits for the flash panel
    /// and its driver-install action.
    /// </summary>
    private static void PickFirstModel(MainForm form)
    {
        PumpUntil(() => Cards(form).Count == 2);
        Cards(form)[0].Controls[0].Controls.OfType<Button>().Single().PerformClick();
        PumpUntil(() => Get<Panel>(form, "panelFlash").Visible && Get<Button>(form, "btnFlash").Text == "Installer les pilotes");
    }

    [Fact]
    public void Start_LoadsTheManifestIntoCardsTitleAndSubtitle_AndWarnsItIsUnsigned()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        PumpUntil(() => Cards(form).Count == 2);

        Assert.Equal("Atelier Test", form.Text);
        Assert.Contains("2 modèles chargés: Alpha, Beta", Get<Label>(form, "lblSubtitleSelect").Text);
        // The unsigned-manifest notice is shown in the WebView2 warning panel.
        Assert.True(Get<Panel>(form, "panelWebView2Warning").Visible);
        Assert.Contains("non signé", Get<Label>(form, "lblWebView2WarningText").Text);
        Assert.Equal(new[] { "A1", "B2" }, Cards(form).Select(c => c.ModelId));
        // Waits for the deferred render timer to stop, so that the header and content have their
        // final layout.
        PumpUntil(() => !Get<System.Windows.Forms.Timer>(form, "_targetsRenderTimer").Enabled);
        Assert.True(Get<Panel>(form, "panelSelectHeader").Bottom <= Get<Panel>(form, "panelSelectContent").Top);
        // The card's layout leaves its painted border visible.
        var card = Cards(form)[0];
        // The inner control is inset one pixel on each side: a 200×100 card gives (1, 1, 198, 98).
        Assert.Equal(new Rectangle(1, 1, card.Width - 2, card.Height - 2), card.Controls[0].Bounds);
    }

    [Fact]
    public void Start_WithoutManifest_SaysNoModelIsLoaded()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(null);
        // With no manifest the form opens an error dialog, which the answerer records and closes.
        PumpUntil(() => answers.Seen.Contains("Erreur"));

        Assert.Contains("Aucun modèle chargé", Get<Label>(form, "lblSubtitleSelect").Text);
        Assert.Empty(Cards(form));
    }

    [Fact]
    public void PickingAModel_OpensTheFlashScreen_AndBackReturnsToTheList()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        PickFirstModel(form);

        Assert.Contains("Alpha", Get<Label>(form, "lblSelectedModel").Text);
        Assert.Equal("Drivers requis", Get<Label>(form, "lblHeroTitle").Text);
        // The firmware path from the manifest does not exist, so the badge reports it as not
        // found.
        Assert.Contains("Introuvable", Get<Label>(form, "lblBadgeFirmware").Text);

        // Opens the details pane before going back, so the return to the list happens with the
        // pane open.
        Call(form, "ToggleDetailsPanel");
        Get<Button>(form, "btnBackToSelect").PerformClick();
        Assert.True(Get<Panel>(form, "panelSelect").Visible);
        Assert.False(Get<Panel>(form, "panelFlash").Visible);
    }

    [Fact]
    public void DetailsLink_OpensAndClosesTheLogPane_WhoseFourSectionsNeverCollapse()
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        PickFirstModel(form);
        var split = Get<SplitContainer>(form, "splitMain");
        var link = Get<LinkLabel>(form, "linkToggleDetails");

        Call(form, "ToggleDetailsPanel");
        Assert.False(split.Panel2Collapsed);
        Assert.StartsWith("▾", link.Text);
        form.Width -= 100;
        Application.DoEvents();
        // After a resize the right pane keeps 520 pixels: a split 1000 wide with a 4-pixel
        // splitter gets a distance of 476.
        Assert.Equal(split.Width - 520 - split.SplitterWidth, split.SplitterDistance);

        var log = Get<LogView>(form, "_log");
        // Setting each section to Ok must not fold it: a line logged afterwards still reaches the
        // text box.
        foreach (var section in new[] { "drivers", "firmware", "com", "flash" })
        {
            Assert.True(log.HasSection(section));
            log.SetSectionStatus(section, LogView.Level.Ok);
            log.LogToSection(section, LogView.Level.Info, "after-ok-" + section);
        }
        PumpUntil(() => Get<RichTextBox>(form, "txtLog").Text.Contains("after-ok-flash"));
        Assert.Contains("after-ok-drivers", Get<RichTextBox>(form, "txtLog").Text);

        Call(form, "ToggleDetailsPanel");
        Assert.True(split.Panel2Collapsed);
    }

    [Fact]
    public void HelpDialog_ExportsTheDiagnosticZipUnderDiagnostics()
    {
        // The answerer clicks the export button in the help dialog and closes any other window.
        using var answers = new DialogAnswerer("Exporter rapport");
        using var form = StartMainForm(Manifest);
        PumpUntil(() => Cards(form).Count == 2);
        var diagnostics = Path.Combine(Get<AppPaths>(form, "_paths").Root, "Diagnostics");
        // Counts the existing zips first, since Diagnostics may already hold exports from earlier
        // runs.
        var before = Directory.Exists(diagnostics) ? Directory.GetFiles(diagnostics, "*.zip").Length : 0;

        Call(form, "ShowHelpDialog");
        PumpUntil(() => answers.Seen.Contains("Succès"));

        Assert.Contains("Assistance", answers.Seen);
        Assert.Equal(before + 1, Directory.GetFiles(diagnostics, "*.zip").Length);
    }

    [Theory]
    [InlineData(false, false, false, false, "Installer les pilotes", "Drivers requis", 1)]
    [InlineData(true, false, false, false, "Choisir le firmware", "Firmware manquant", 1)]
    [InlineData(true, true, false, false, "Branchez le téléphone", "Connectez votre téléphone", 2)]
    [InlineData(true, true, true, false, "Mettre à jour", "Prêt pour la mise à jour", 3)]
    [InlineData(true, true, true, true, "Mettre à jour", "⚠\uFE0F Téléphone déjà en mode flash", 3)]
    public void EachReadinessMode_GivesItsButtonHeroAndStep(bool drivers, bool firmware, bool phone, bool alreadyInFlashMode,
        string button, string hero, int step)
    {
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);
        // Sets the four readiness flags directly and reapplies the UX state, so no detection is
        // involved.
        Set(form, "_driversOk", drivers);
        Set(form, "_firmwareOk", firmware);
        Set(form, "_phoneOk", phone);
        Set(form, "_phoneDetectedImmediately", alreadyInFlashMode);

        Call(form, "UpdateFlashUxState");

        Assert.Equal(button, Get<Button>(form, "btnFlash").Text);
        Assert.Equal(hero, Get<Label>(form, "lblHeroTitle").Text);
        // Only the current step label gets the highlight colour (0, 64, 128); step 1 covers
        // missing drivers or firmware, 2 a missing phone, 3 ready.
        Assert.Equal(Color.FromArgb(0, 64, 128), Get<Label>(form, "lblStep" + step).ForeColor);
    }

    [Fact]
    public void DriverDiagnosticDialog_KeepsItsCloseButtonInsideTheWindow()
    {
        using var form = StartMainForm(Manifest);
        var inside = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Finds the modal diagnostic dialog, records whether its close button lies inside the
        // parent's client area, then clicks it so the modal call returns.
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                var close = dialog.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Fermer");
                inside = close.Parent!.ClientRectangle.Contains(close.Bounds);
                close.PerformClick();
            }
        };
        timer.Start();

        // Opens the dialog modally on this thread and returns only after the timer has closed it.
        Call(form, "AnalyzeDriverProblem", null, true);

        Assert.True(inside);
    }

    [Fact]
    public void FirmwareDownload_WithASha256_IsCheckedOnceWritten()
    {
        var firmware = System.Text.Encoding.UTF8.GetBytes("firmware " + Guid.NewGuid());
        // Binding to port 0 gets a free port from the system, which is released again for
        // HttpListener.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var server = new System.Net.HttpListener { Prefixes = { url } };
        server.Start();
        // Serves a single request with the firmware bytes.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(firmware, 0, firmware.Length);
            context.Response.Close();
        });
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Convert.ToHexString gives the upper-case hex SHA-256 of the served bytes, so a file
        // written intact matches it.
        var target = new TargetInfo { Id = "DL" + Guid.NewGuid().ToString("N"), Firmware = { Version = "1", Url = url + "f.pac", Sha256 = Convert.ToHexString(sha.ComputeHash(firmware)) } };
        using var answers = new DialogAnswerer();
        using var form = StartMainForm(Manifest);

        // The private async method is called by reflection; its continuations run on the UI
        // thread, so the test pumps messages until it completes.
        var download = (Task<string?>)Call(form, "DownloadFirmwareAsync", target, new Progress<int>())!;
        PumpUntil(() => download.IsCompleted);

        Assert.Equal(firmware, File.ReadAllBytes(download.Result!));
    }
}
