/*
 * Shows a borderless startup window with a logo, a title, a status line and a hand-painted
 * progress track, all driven by ProgressReporter events. The constructor builds the controls
 * first. It then overrides texts and the logo from Config/splash.json and the Assets folder,
 * creates the timeout timer and subscribes to progress, replaying the current state.
 * UpdateProgress moves each update onto the UI thread, drops lower percentages and stores the
 * value that the track's Paint handler reads. It also starts a 10-second timer on the first
 * update. If that timer fires, a warning and a restart button appear; closing the form
 * unsubscribes and disposes the timer and logo.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace FlashTool
{
    /// <summary>
    /// Fenêtre de démarrage : logo, titre, barre de progression alimentée par ProgressReporter.
    /// </summary>
    public class SplashScreen : Form
    {
        // Regular Controls
        private Label lblMessage;
        private ProgressBar pbProgress;
        private Label lblPercent;
        private PictureBox picLogo;
        private Button btnShowDetails;
        private Panel _progressPanel;
        private Label _lblTitle;
        private Label _lblSub;

        // Événements et Logique
        private int _lastPercent = 0;
        private Action<int, string> _progressHandler;
        private System.Windows.Forms.Timer _timeoutTimer;

        /// <summary>
        /// SetupUI edits controls created by InitializeComponent, so these calls must keep this
        /// order.
        /// </summary>
        public SplashScreen()
        {
            InitializeComponent();
            SetupUI();
            InitializeTimeout();
            SubscribeToProgress();
        }

        /// <summary>
        /// Lays out a fixed 520x320 window; the track fills (int)(460 × clamped percent / 100d)
        /// pixels, e.g. 37% gives 170 px, and the ProgressBar is kept hidden.
        /// </summary>
        private void InitializeComponent()
        {
            bool isDark = false;
            Color bgDark = Color.FromArgb(22, 24, 30);
            Color bgLight = Color.FromArgb(248, 249, 250);
            Color bg = isDark ? bgDark : bgLight;
            Color titleColor = isDark ? Color.FromArgb(232, 235, 240) : Color.FromArgb(20, 20, 24);
            Color subColor = isDark ? Color.FromArgb(138, 143, 158) : Color.FromArgb(100, 105, 115);
            Color accent = Color.FromArgb(0, 120, 212);
            Color trackColor = isDark ? Color.FromArgb(38, 42, 54) : Color.FromArgb(218, 222, 230);
            Color divColor = isDark ? Color.FromArgb(40, 44, 56) : Color.FromArgb(216, 220, 228);

            // Configuration de la fenêtre
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(520, 320);
            BackColor = bg;
            TopMost = false;
            ShowInTaskbar = false;
            ControlBox = false;

            if (!isDark)
            {
                Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(205, 210, 220));
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                };
            }

            // Logo (190x72 centré)
            picLogo = new PictureBox
            {
                Size = new Size(190, 72),
                Location = new Point((520 - 190) / 2, 24),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            Controls.Add(picLogo);

            // Titre
            _lblTitle = new Label
            {
                Text = "Zalvevex MAJ",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Size = new Size(520 - 20, 40),
                Location = new Point((520 - (520 - 20)) / 2, 103),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = titleColor
            };
            Controls.Add(_lblTitle);

            // Sous-titre
            _lblSub = new Label
            {
                Text = "Mise à jour du firmware Konnect",
                Font = new Font("Segoe UI", 9.5f),
                Size = new Size(520 - 20, 22),
                Location = new Point((520 - (520 - 20)) / 2, 141),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = subColor
            };
            Controls.Add(_lblSub);

            // Filet horizontal de séparation
            var div = new Panel
            {
                Size = new Size(520 - 60, 1),
                Location = new Point(30, 173),
                BackColor = divColor
            };
            Controls.Add(div);

            // Message statut (ligne 1 à y=185)
            lblMessage = new Label
            {
                Text = "Initialisation...",
                Font = new Font("Segoe UI", 9.5f),
                Size = new Size(520 - 150, 22),
                Location = new Point(30, 185),
                BackColor = Color.Transparent,
                ForeColor = subColor
            };
            Controls.Add(lblMessage);

            // Pourcentage (droite)
            lblPercent = new Label
            {
                Text = "0%",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Size = new Size(80, 22),
                Location = new Point(520 - 110, 185),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent,
                ForeColor = accent
            };
            Controls.Add(lblPercent);

            // ProgressBar cachée (on peint la progression manuellement)
            pbProgress = new ProgressBar { Visible = false, Size = new Size(1, 1) };
            Controls.Add(pbProgress);

            // Piste de progression peinte manuellement
            _progressPanel = new Panel
            {
                Size = new Size(520 - 60, 5),
                Location = new Point(30, 216),
                BackColor = trackColor
            };
            _progressPanel.Paint += (_, e) =>
            {
                int fill = (int)(_progressPanel.Width * Math.Clamp(_lastPercent, 0, 100) / 100d);
                if (fill > 0)
                {
                    using var b = new SolidBrush(accent);
                    e.Graphics.FillRectangle(b, 0, 0, fill, _progressPanel.Height);
                }
            };
            Controls.Add(_progressPanel);

            // Badge environnement
            var pubColor = Color.FromArgb(0, 108, 44);
            int pubWidth = "PUBLIC".Length <= 3 ? 44 : 82;
            var splashPublic = new Label
            {
                Text = "PUBLIC",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Size = new Size(pubWidth, 20),
                Location = new Point(520 - pubWidth - 30, 288),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = pubColor,
                ForeColor = Color.White
            };
            Controls.Add(splashPublic);

            // Version
            var lblVersion = new Label
            {
                Text = AssemblyVersion(),
                Font = new Font("Segoe UI", 8f),
                Size = new Size(350, 20),
                Location = new Point(30, 291),
                BackColor = Color.Transparent,
                ForeColor = subColor
            };
            Controls.Add(lblVersion);

            // Bouton Détails (initialement invisible, pour timeout)
            btnShowDetails = new Button
            {
                Text = "Afficher détails",
                Location = new Point(520 - 40 - 130, 248),
                Size = new Size(130, 26),
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f)
            };
            btnShowDetails.FlatAppearance.BorderSize = 0;
            btnShowDetails.Click += (_, _) => {
                Application.Restart();
            };
            Controls.Add(btnShowDetails);
        }

        private void SetupUI()
        {
            // Any failure while reading the config or loading the image is swallowed, leaving the
            // defaults from InitializeComponent.
            try
            {
                // Lecture des paramètres depuis Config/splash.json si présent
                string assets = Path.Combine(AppContext.BaseDirectory, "Assets");
                bool darkMode = false;
                string title = null;
                string subtitle = null;
                string lightFile = null;
                string darkFile = null;

                // A missing or unparsable file, or an absent key, leaves the matching value null.
                string splashCfg = Path.Combine(AppContext.BaseDirectory, "Config", "splash.json");
                if (File.Exists(splashCfg))
                {
                    try
                    {
                        using var j = JsonDocument.Parse(File.ReadAllText(splashCfg));
                        var root = j.RootElement;
                        if (root.TryGetProperty("title", out var t)) title = t.GetString();
                        if (root.TryGetProperty("subtitle", out var s)) subtitle = s.GetString();
                        if (root.TryGetProperty("logoFile", out var lf)) lightFile = lf.GetString();
                        if (root.TryGetProperty("logoFileDark", out var ld)) darkFile = ld.GetString();
                    }
                    catch { }
                }

                // Override texts if provided
                if (!string.IsNullOrWhiteSpace(title)) _lblTitle.Text = title;
                // Blank or whitespace-only values keep the default texts.
                if (!string.IsNullOrWhiteSpace(subtitle)) _lblSub.Text = subtitle;

                // Choisir logo selon mode sombre (les controls sont déjà créés en InitializeComponent)
                string logoFile = darkMode
                    ? (darkFile ?? "zalvevex_blue.png")
                    : (lightFile ?? "zalvevex_black.png");
                string logoPath = Path.Combine(assets, logoFile);

                // A configured logo that does not exist falls back to the default light logo; if
                // that is absent too, no image is set.
                if (!File.Exists(logoPath))
                    logoPath = Path.Combine(assets, "zalvevex_black.png");

                if (File.Exists(logoPath))
                {
                    var prev = picLogo.Image;
                    picLogo.Image = new Bitmap(logoPath);
                    // The new bitmap is assigned before the old one is disposed, so the control
                    // never shows a disposed image.
                    prev?.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// The timer is created stopped; only UpdateProgress starts it.
        /// </summary>
        private void InitializeTimeout()
        {
            // Timeout : 10 secondes après le premier update = afficher bouton Détails
            _timeoutTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            // OnTimeoutElapsed stops the timer, so each start yields at most one tick.
            _timeoutTimer.Tick += (_, _) => OnTimeoutElapsed();
        }

        private void SubscribeToProgress()
        {
            // Kept in a field so OnFormClosed can remove this exact delegate.
            _progressHandler = (percent, message) => UpdateProgress(percent, message);
            ProgressReporter.ProgressChanged += _progressHandler;

            // Initialiser avec l'état actuel
            var (currentPercent, currentMessage) = ProgressReporter.GetCurrentState();
            // A 0% state is not replayed, so the timeout waits for real progress.
            if (currentPercent > 0)
            {
                UpdateProgress(currentPercent, currentMessage);
            }
        }

        /// <summary>
        /// Met à jour la barre de progression (thread-safe).
        /// </summary>
        public void UpdateProgress(int percent, string message)
        {
            // Progress events may arrive from worker threads. The whole update runs on the UI
            // thread, since a WinForms timer started elsewhere never ticks.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(percent, message)));
                return;
            }

            // Ne pas reculer
            if (percent < _lastPercent)
                return;

            // Equal percentages pass the check above, so message-only updates are still shown.
            _lastPercent = percent;

            // Démarrer le timeout au premier update
            if (_timeoutTimer != null && !_timeoutTimer.Enabled)
            {
                // The Enabled check keeps later updates from restarting a running 10-second
                // window.
                _timeoutTimer.Start();
            }

            UpdateProgressUI(percent, message);

            // Si 100%, stopper le timeout
            if (percent >= 100)
            {
                // Values above 100 are accepted and shown as text, while the track clamps to full
                // width.
                _timeoutTimer?.Stop();
            }
        }

        private void UpdateProgressUI(int percent, string message)
        {
            // Updates that arrive before the handle exists, or after disposal, are dropped.
            if (IsDisposed || !IsHandleCreated) return;

            lblPercent.Text = $"{percent}%";
            lblMessage.Text = message ?? "";
            // Forces the track to repaint from the new _lastPercent.
            _progressPanel.Invalidate();
        }

        private void OnTimeoutElapsed()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(OnTimeoutElapsed));
                return;
            }

            if (IsDisposed) return;

            _timeoutTimer?.Stop();

            // Afficher le bouton Détails si timeout
            lblMessage.Text = "Initialisation plus longue que prévu…";
            // Only the percentage text turns orange; the track keeps its accent colour.
            lblPercent.ForeColor = Color.FromArgb(220, 130, 0); // Orange
            btnShowDetails.Text = "Réessayer";
            // Clicking this button calls Application.Restart.
            btnShowDetails.Visible = true;
        }

        private void ShowTimeoutDetails()
        {
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_progressHandler != null)
            {
                // ProgressChanged is reached through the class name, so without this it would keep
                // calling into the closed form.
                ProgressReporter.ProgressChanged -= _progressHandler;
            }
            _timeoutTimer?.Stop();
            _timeoutTimer?.Dispose();
            picLogo.Image?.Dispose();
            base.OnFormClosed(e);
        }

        private static string AssemblyVersion()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The revision number is left out, and a null version prints as "v..".
            return $"v{v?.Major}.{v?.Minor}.{v?.Build}";
        }
    }
}
