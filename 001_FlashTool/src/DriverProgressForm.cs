/*
 * Shows a fixed dialog that tracks a UNISOC driver reinstallation, then switches to a colored
 * final state for success, failure or cancellation. Worker code on any thread calls UpdateStatus
 * while the job runs and ends with MarkComplete or MarkCancelled; each of these re-posts itself to
 * the UI thread with BeginInvoke. One WinForms timer first shows the elapsed time, and after a
 * success it counts down eight seconds and closes the form. Any close request is cancelled until
 * one of the Mark methods sets _isComplete. A record at the end holds the result of a driver
 * version check, with non-null defaults for its text and list members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FlashTool
{
    public sealed class DriverProgressForm : Form
    {
        private readonly Label _lblTitle;
        private readonly Label _lblStatus;
        private readonly Label _lblTimer;
        private readonly ProgressBar _progressBar;
        private readonly Button _btnOk;
        private readonly Panel _panelContent;
        private readonly Panel _panelStatusBar;
        /// <summary>
        /// Set only by MarkComplete or MarkCancelled. It lets FormClosing go through and moves the
        /// timer out of elapsed-time mode.
        /// </summary>
        private bool _isComplete = false;
        private readonly System.Windows.Forms.Timer _elapsedTimer;
        /// <summary>
        /// Captured in the constructor, so the elapsed time counts from when the form is built, not
        /// from when it is shown.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Seconds left before the form closes itself. Zero means no countdown is running; only a
        /// successful MarkComplete sets it, to 8.
        /// </summary>
        private int _autoCloseCountdown = 0;

        public DriverProgressForm()
        {
            // Configuration de la fenêtre principale
            this.Text = "Installation des drivers";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(520, 220);
            this.BackColor = Color.White; // Fond blanc par défaut
            _startTime = DateTime.Now;

            // Bande de couleur sur le côté (statut visuel)
            _panelStatusBar = new Panel
            {
                Dock = DockStyle.Left,
                Width = 6,
                BackColor = Color.FromArgb(255, 193, 7) // Jaune par défaut
            };
            Controls.Add(_panelStatusBar);

            // Panel principal
            _panelContent = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20)
            };
            Controls.Add(_panelContent);

            // Icône/Logo
            var picIcon = new PictureBox
            {
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Location = new Point(20, 20)
            };
            
            // Créer une icône de processus
            Bitmap iconBitmap = new Bitmap(48, 48);
            using (Graphics g = Graphics.FromImage(iconBitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // A transparent clear leaves the corners outside the circle showing the form
                // background, which the Mark methods recolor.
                g.Clear(Color.Transparent);
                
                // Cercle jaune
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 193, 7)))
                {
                    g.FillEllipse(brush, 8, 8, 32, 32);
                }
                
                // Croix blanche
                using (Pen pen = new Pen(Color.White, 3))
                {
                    g.DrawLine(pen, 24, 16, 24, 32);
                    g.DrawLine(pen, 16, 24, 32, 24);
                }
            }
            picIcon.Image = iconBitmap;
            _panelContent.Controls.Add(picIcon);

            // Titre
            _lblTitle = new Label
            {
                Text = "⚙️ Réinstallation des drivers UNISOC",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = false,
                Size = new Size(400, 30),
                Location = new Point(80, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _panelContent.Controls.Add(_lblTitle);

            // Timer en haut à droite
            _lblTimer = new Label
            {
                Text = "0s",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(120, 120, 120),
                AutoSize = false,
                Size = new Size(80, 20),
                Location = new Point(400, 52),
                TextAlign = ContentAlignment.MiddleRight
            };
            _panelContent.Controls.Add(_lblTimer);

            // Statut
            _lblStatus = new Label
            {
                Text = "Préparation...",
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = Color.FromArgb(70, 70, 70),
                AutoSize = false,
                Size = new Size(474, 60),
                Location = new Point(20, 70),
                TextAlign = ContentAlignment.TopLeft
            };
            _panelContent.Controls.Add(_lblStatus);

            // Barre de progression
            _progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Size = new Size(474, 24),
                Location = new Point(20, 140)
            };
            _panelContent.Controls.Add(_progressBar);

            // Bouton OK (caché au début)
            _btnOk = new Button
            {
                Text = "OK",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Size = new Size(100, 36),
                Location = new Point(394, 140),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false,
                Cursor = Cursors.Hand
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            // The close only goes through once _isComplete is true, and the button stays hidden
            // until then.
            _btnOk.Click += (s, e) => Close();
            _panelContent.Controls.Add(_btnOk);

            // Timer pour mise à jour du temps écoulé
            _elapsedTimer = new System.Windows.Forms.Timer
            {
                Interval = 500 // Mise à jour toutes les 500ms
            };
            _elapsedTimer.Tick += (s, e) => UpdateElapsedTime();
            _elapsedTimer.Start();

            // Empêcher la fermeture tant que ce n'est pas terminé
            this.FormClosing += (s, e) =>
            {
                if (!_isComplete)
                {
                    e.Cancel = true;
                }
            };
        }

        public void UpdateStatus(string message)
        {
            // From a worker thread the call is queued and returns at once, so the caller does not
            // wait for the label to change.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateStatus(message)));
                return;
            }

            // Retirer les émojis pour un affichage plus propre
            string cleanMessage = message
                .Replace("🔧", "")
                .Replace("📦", "")
                .Replace("✅", "")
                .Replace("❌", "")
                .Replace("⚠️", "")
                .Replace("⏱️", "")
                .Trim();

            // A message made only of these emojis or blanks leaves the previous status on screen.
            if (!string.IsNullOrWhiteSpace(cleanMessage))
            {
                _lblStatus.Text = cleanMessage;
            }
        }

        private void UpdateElapsedTime()
        {
            // Countdown trace: MarkComplete shows "Fermeture dans 8s", and the ticks then show 7
            // down to 0. At 0 the timer stops and Close runs; FormClosing lets it through because
            // _isComplete is already true.
            if (_isComplete && _autoCloseCountdown > 0)
            {
                // Mode décompte de fermeture
                _autoCloseCountdown--;
                _lblTimer.Text = $"Fermeture dans {_autoCloseCountdown}s";
                
                if (_autoCloseCountdown == 0)
                {
                    _elapsedTimer.Stop();
                    this.Close();
                }
            }
            else if (!_isComplete)
            {
                // Mode temps écoulé
                TimeSpan elapsed = DateTime.Now - _startTime;
                
                // Example: 75 s gives "1m 15s". TotalMinutes is cut to a whole number and Seconds
                // is the 0–59 part, so past an hour the minutes keep rising, as in "61m 5s".
                if (elapsed.TotalSeconds < 60)
                {
                    _lblTimer.Text = $"{(int)elapsed.TotalSeconds}s";
                }
                else
                {
                    _lblTimer.Text = $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
                }
            }
        }

        public void MarkComplete(bool success)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => MarkComplete(success)));
                return;
            }

            // Set first, so the form can be closed from here on and the timer stops updating the
            // elapsed time.
            _isComplete = true;
            _progressBar.Visible = false;
            _btnOk.Visible = true;
            // Needed because the button shares the progress bar's row.
            _btnOk.BringToFront();

            if (success)
            {
                // Succès : VERT
                _panelStatusBar.BackColor = Color.FromArgb(40, 167, 69);
                this.BackColor = Color.FromArgb(240, 255, 240);
                _lblTitle.Text = "✅ Installation terminée";
                _lblTitle.ForeColor = Color.FromArgb(0, 130, 60);
                _lblStatus.Text = "Les drivers UNISOC ont été réinstallés avec succès.\n\nVous pouvez maintenant reconnecter votre téléphone.";
                _btnOk.BackColor = Color.FromArgb(40, 167, 69);
                
                // Démarrer décompte de 8 secondes pour fermeture automatique
                _autoCloseCountdown = 8;
                // Changing the interval on the timer that is already running. The first countdown
                // tick then comes about one second later.
                _elapsedTimer.Interval = 1000;
                _lblTimer.Text = $"Fermeture dans {_autoCloseCountdown}s";
                _lblTimer.ForeColor = Color.FromArgb(0, 130, 60);
            }
            else
            {
                // Erreur : ROUGE
                _panelStatusBar.BackColor = Color.FromArgb(220, 53, 69);
                this.BackColor = Color.FromArgb(255, 240, 240);
                _lblTitle.Text = "❌ Erreur d'installation";
                _lblTitle.ForeColor = Color.FromArgb(180, 0, 0);
                _lblStatus.Text = "Une erreur s'est produite lors de l'installation.\n\nVeuillez vérifier les détails techniques dans les logs.";
                _btnOk.BackColor = Color.FromArgb(220, 53, 69);
                _lblTimer.ForeColor = Color.FromArgb(180, 0, 0);
                
                // Animation de secousse pour attirer l'attention
                ShakeWindow();
            }
        }

        public void MarkCancelled()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => MarkCancelled()));
                return;
            }

            _isComplete = true;
            _progressBar.Visible = false;
            _btnOk.Visible = true;
            _btnOk.BringToFront();
            
            // Annulation : JAUNE
            _panelStatusBar.BackColor = Color.FromArgb(255, 193, 7);
            this.BackColor = Color.FromArgb(255, 252, 230);
            _lblTitle.Text = "⚠️ Installation annulée";
            _lblTitle.ForeColor = Color.FromArgb(200, 100, 0);
            _lblStatus.Text = "L'installation a été annulée.\n\nLes drivers n'ont pas été modifiés.";
            // The OK button turns gray and no countdown starts, so closing is left to the user.
            _btnOk.BackColor = Color.FromArgb(108, 117, 125);
            _lblTimer.ForeColor = Color.FromArgb(120, 120, 120);
        }

        /// <summary>
        /// Jolts the window sideways from its current location. Each 50 ms tick moves it, and the
        /// seventh tick puts it back, about 350 ms in all.
        /// </summary>
        private void ShakeWindow()
        {
            // Animation de secousse horizontale
            Point originalLocation = this.Location;
            int shakeCount = 0;
            System.Windows.Forms.Timer shakeTimer = new System.Windows.Forms.Timer { Interval = 50 };
            
            shakeTimer.Tick += (s, e) =>
            {
                // After six offsets the timer stops and the exact starting position comes back, so
                // the window does not stay shifted.
                if (shakeCount >= 6)
                {
                    shakeTimer.Stop();
                    this.Location = originalLocation;
                    return;
                }
                
                // Counts 0 to 5 give +8, -8, +8, -8, +8, -8, always measured from the original X,
                // so the offsets never add up.
                int offset = (shakeCount % 2 == 0) ? 8 : -8;
                this.Location = new Point(originalLocation.X + offset, originalLocation.Y);
                shakeCount++;
            };
            
            shakeTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before the labels are disposed, so a late Tick does not
                // write to a disposed control.
                _elapsedTimer?.Stop();
                _elapsedTimer?.Dispose();
                _lblTitle?.Dispose();
                _lblStatus?.Dispose();
                _lblTimer?.Dispose();
                _progressBar?.Dispose();
                _btnOk?.Dispose();
                _panelContent?.Dispose();
                _panelStatusBar?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Résultat de la vérification de version des drivers
    /// </summary>
    public record DriverVersionCheckResult
    {
        public bool IsVersionValid { get; init; }
        public string InstalledVersion { get; init; }
        public string InstalledDate { get; init; }
        public string InfFile { get; init; }
        public DriverUpdateAction Action { get; init; }
        public string Reason { get; init; }
        public string StatusLabel { get; init; }
        
        // Package enforcement
        public bool HasObsoletePackagesPresent { get; init; }
        /// <summary>
        /// Every package that was detected, whereas ObsoletePackages holds only the flagged ones.
        /// HasObsoletePackagesPresent is a separate init property and is not derived from that list
        /// here.
        /// </summary>
        public IReadOnlyList<string> AllDetectedPackages { get; init; }
        public IReadOnlyList<string> ObsoletePackages { get; init; }

        /// <summary>
        /// Reason, StatusLabel and both lists start non-null unless an initializer replaces them.
        /// InstalledVersion, InstalledDate and InfFile have no default and can be null.
        /// </summary>
        public DriverVersionCheckResult()
        {
            Reason = string.Empty;
            StatusLabel = "État inconnu";
            AllDetectedPackages = Array.Empty<string>();
            ObsoletePackages = Array.Empty<string>();
        }
    }
}
