/*
 * Shows a borderless 520×320 splash window with a logo, a title, a subtitle, a status line and a
 * bar segment that slides back and forth while another thread drives startup. The constructor
 * builds every control and starts a 16 ms timer for the bar, then overrides the title and subtitle
 * from Config/splash.json. The logo comes from that file's logoFile entry or from two fallback
 * images under Assets. Both lookups use a content root that is the app subfolder when it exists,
 * else the launcher folder. Other threads change the status text through SetMessage, which
 * marshals onto the UI thread.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;

namespace NorveRex;

/// <summary>
/// Splash screen leve (WinForms) exibida enquanto a aplicação principal inicializa.
/// </summary>
public sealed class LauncherSplash : Form
{
    // ---- cores ----
    private static readonly Color Accent = Color.FromArgb(0, 120, 212);
    private static readonly Color Bg = Color.FromArgb(248, 249, 250);
    private static readonly Color TextPrim = Color.FromArgb(20, 20, 24);
    private static readonly Color TextSec = Color.FromArgb(100, 105, 115);
    private static readonly Color ProgressBg = Color.FromArgb(218, 222, 230);
    private static readonly Color Sep = Color.FromArgb(216, 220, 228);

    // ---- controles ----
    private readonly Label _lblTitle;
    private readonly Label _lblSub;
    private readonly Label _lblMsg;
    private readonly Panel _barBg;
    private readonly Panel _barFill;
    private readonly System.Windows.Forms.Timer _timer;

    // ---- animacao ----
    private int _animStep;
    private bool _growing = true;
    /// <summary>
    /// Resolved once in the constructor and read by ApplySplashConfig; the static TryLoadLogo
    /// resolves its own copy.
    /// </summary>
    private readonly string _contentRoot;

    public LauncherSplash()
    {
        _contentRoot = ResolveContentRoot();
        SuspendLayout();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(520, 320);
        BackColor = Bg;
        ShowInTaskbar = false;
        ControlBox = false;
        TopMost = false;

        // borda subtil
        Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(205, 210, 220));
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // ---- Logo ----
        var pic = new PictureBox
        {
            Size = new Size(190, 72),
            Location = new Point((520 - 190) / 2, 24),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        // The picture box is centred by hand, (520 - 190) / 2 = 165 px from the left, and stays
        // empty if no image loads.
        TryLoadLogo(pic);
        Controls.Add(pic);

        // ---- Titulo ----
        _lblTitle = new Label
        {
            Text = "Zalvevex MAJ",
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            Size = new Size(500, 40),
            Location = new Point(10, 103),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = TextPrim
        };
        Controls.Add(_lblTitle);

        // ---- Subtitulo ----
        _lblSub = new Label
        {
            Text = "Mise à jour du firmware Konnect",
            Font = new Font("Segoe UI", 9.5f),
            Size = new Size(500, 22),
            Location = new Point(10, 141),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = TextSec
        };
        Controls.Add(_lblSub);

        // ---- Separador ----
        Controls.Add(new Panel
        {
            Size = new Size(460, 1),
            Location = new Point(30, 173),
            BackColor = Sep
        });

        // ---- Mensagem de progresso ----
        _lblMsg = new Label
        {
            Text = "Démarrage en cours...",
            Font = new Font("Segoe UI", 9.5f),
            Size = new Size(460, 22),
            Location = new Point(30, 185),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            ForeColor = TextSec
        };
        Controls.Add(_lblMsg);

        // ---- Barra de progresso ----
        _barBg = new Panel
        {
            Size = new Size(460, 5),
            Location = new Point(30, 216),
            BackColor = ProgressBg
        };
        Controls.Add(_barBg);

        // The fill is an 80 px segment inside the 460 px track, not a growing bar; OnAnimTick only
        // moves its Left offset.
        _barFill = new Panel
        {
            Size = new Size(80, 5),
            Location = new Point(0, 0),
            BackColor = Accent
        };
        _barBg.Controls.Add(_barFill);

        // ---- Badge PUBLIC ----
        Controls.Add(new Label
        {
            Text = "PUBLIC",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Size = new Size(56, 20),
            Location = new Point(434, 288),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(0, 108, 44),
            ForeColor = Color.White
        });

        // ---- Timer de animacao ----
        _timer = new System.Windows.Forms.Timer { Interval = 16 };
        // At 16 ms per tick and 4 px per step, the segment crosses the 380 px of free track in 95
        // ticks, about 1.5 s each way.
        _timer.Tick += OnAnimTick;
        _timer.Start();

        ResumeLayout();

        // Runs only after the labels exist, because it writes into the title and subtitle labels.
        ApplySplashConfig();
    }

    /// <summary>Atualiza a mensagem exibida na splash (chamado a partir de outro thread).</summary>
    public void SetMessage(string message)
    {
        // Calls that arrive after the form is disposed are ignored.
        if (IsDisposed) return;
        // From a worker thread the call is queued onto the UI thread with BeginInvoke and this
        // method runs again there; the caller does not wait.
        if (InvokeRequired) { BeginInvoke(SetMessage, message); return; }
        _lblMsg.Text = message;
        _lblMsg.Refresh();
    }

    // ---- animacao da barra ----
    private void OnAnimTick(object? sender, EventArgs e)
    {
        // Free travel is track width minus segment width, 460 - 80 = 380 px; the step bounces
        // between 0 and that value and is clamped at both ends so it never overshoots.
        int maxWidth = _barBg.Width - _barFill.Width;
        if (_growing)
        {
            _animStep += 4;
            if (_animStep >= maxWidth) { _animStep = maxWidth; _growing = false; }
        }
        else
        {
            _animStep -= 4;
            if (_animStep <= 0) { _animStep = 0; _growing = true; }
        }
        _barFill.Left = _animStep;
    }

    // ---- configuracao da splash ----
    private void ApplySplashConfig()
    {
        try
        {
            // The file is read from the content root, so the app subfolder's copy is used when
            // that folder exists; without the file the constructor defaults stay.
            var configPath = Path.Combine(_contentRoot, "Config", "splash.json");
            if (!File.Exists(configPath))
            {
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            var root = document.RootElement;

            // A key replaces its label only when its value is non-blank; a non-string value makes
            // GetString throw into the catch, and a label already changed keeps its new text.
            if (root.TryGetProperty("title", out var title) && !string.IsNullOrWhiteSpace(title.GetString()))
            {
                _lblTitle.Text = title.GetString();
            }

            if (root.TryGetProperty("subtitle", out var subtitle) && !string.IsNullOrWhiteSpace(subtitle.GetString()))
            {
                _lblSub.Text = subtitle.GetString();
            }
        }
        catch
        {
            // Slogan / subtitulo personalizavel via splash.json — falha silenciosa.
        }
    }

    // ---- carregar logo ----
    private static void TryLoadLogo(PictureBox pic)
    {
        try
        {
            var root = ResolveContentRoot();
            string? logoFile = null;

            // splash.json is read again here for its logoFile key only; a missing file or key
            // leaves logoFile null.
            var configPath = Path.Combine(root, "Config", "splash.json");
            if (File.Exists(configPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                if (doc.RootElement.TryGetProperty("logoFile", out var lf))
                    logoFile = lf.GetString();
            }

            var assetsDir = Path.Combine(root, "Assets");
            // Candidates are tried in order: the configured file, then the two fixed names; null
            // entries are skipped and the first existing file wins.
            var candidates = new[]
            {
                logoFile is null ? null : Path.Combine(assetsDir, logoFile),
                Path.Combine(assetsDir, "zalvevex_black.png"),
                Path.Combine(assetsDir, "zalvevex_light.png"),
            };

            foreach (var path in candidates)
            {
                if (path is null || !File.Exists(path)) continue;
                // Bitmap keeps the file open while the image lives, so it goes with the picture.
                pic.Image = new Bitmap(path);
                pic.Disposed += (_, _) => pic.Image?.Dispose();
                return;
            }
        }
        catch { /* sem logo */ }
    }

    private static string ResolveContentRoot()
    {
        var launcherDir = AppContext.BaseDirectory;
        // Picks the app subfolder whenever it exists as a directory, without checking for any file
        // inside it, unlike ResolveApplicationDirectory in Program.
        var nested = Path.Combine(launcherDir, Program.AppSubdirectory);
        return Directory.Exists(nested) ? nested : launcherDir;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is a component outside the Controls collection, so it is stopped and
            // released here; the labels and panels are released by base.Dispose.
            _timer.Stop();
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
