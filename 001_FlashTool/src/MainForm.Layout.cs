using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        // ================== HERO ==================

        /// <summary>
        /// Title, text and icon of the hero card. Callers write line breaks as "\n"; the text box
        /// needs "\r\n".
        /// </summary>
        private void SetHero(string title, string description, HeroIcon icon)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetHero(title, description, icon)));
                return;
            }

            lblHeroTitle.Text = title;
            lblHeroDesc.Text = (description ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            var old = picHero.Image;
            picHero.Image = CreateHeroIcon(icon);
            old?.Dispose();
        }

        private static Bitmap CreateHeroIcon(HeroIcon icon)
        {
            var (color, glyph) = icon switch
            {
                HeroIcon.Wait => (Color.FromArgb(0, 120, 215), "…"),
                HeroIcon.Ok => (Color.FromArgb(40, 167, 69), "✓"),
                HeroIcon.Warn => (Color.FromArgb(230, 140, 0), "!"),
                HeroIcon.Error => (Color.FromArgb(220, 53, 69), "×"),
                HeroIcon.Flash => (Color.FromArgb(0, 90, 158), "↯"),
                _ => (Color.FromArgb(0, 120, 215), "i")
            };

            var bmp = new Bitmap(72, 72);
            using var g = Graphics.FromImage(bmp);
            using var brush = new SolidBrush(color);
            using var font = new Font("Segoe UI", 30f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 4, 4, 64, 64);
            g.DrawString(glyph, font, Brushes.White, new RectangleF(4, 4, 64, 64), format);
            return bmp;
        }

        /// <summary>
        /// Shows the status line under the hero text; a null text gives the state's default.
        /// </summary>
        private void SetHeroState(HeroState state, string? text = null)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetHeroState(state, text)));
                return;
            }

            var (color, defaultText) = state switch
            {
                HeroState.Downloading => (Color.FromArgb(0, 90, 158), "Téléchargement en cours..."),
                HeroState.Flashing => (Color.FromArgb(0, 90, 158), "Mise à jour en cours..."),
                HeroState.Success => (Color.FromArgb(40, 167, 69), "Terminé"),
                HeroState.Error => (Color.FromArgb(220, 53, 69), "Erreur"),
                _ => (Color.FromArgb(90, 90, 90), "En attente du téléphone...")
            };

            lblHeroStatusText.Text = text ?? defaultText;
            lblHeroStatusText.ForeColor = color;
            lblHeroStatusText.Visible = true;
            RefreshHeroProgressLayout();
        }

        private void HideHeroState()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(HideHeroState));
                return;
            }

            lblHeroStatusText.Visible = false;
            lblHeroStatusText.Text = "";
            RefreshHeroProgressLayout();
        }

        /// <summary>
        /// The status area and the card size themselves, so a change in what they show needs a
        /// new layout pass.
        /// </summary>
        private void RefreshHeroProgressLayout()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshHeroProgressLayout));
                return;
            }

            panelHeroStatus.PerformLayout();
            panelHeroCard.PerformLayout();
            tlpHeroCenter.PerformLayout();
            panelHeroCard.Invalidate(true);
        }

        // ================== FLASH BUTTON ==================

        private void ApplyFlashButtonVisual(FlashUxMode mode)
        {
            Color accent = Color.FromArgb(0, 120, 215);
            bool pulse = mode == FlashUxMode.Ready || mode == FlashUxMode.PhoneResetRecommended;
            btnFlash.BackColor = mode switch
            {
                FlashUxMode.Ready or FlashUxMode.PhoneResetRecommended => accent,
                FlashUxMode.NeedDrivers or FlashUxMode.NeedFirmware => Color.FromArgb(230, 126, 34),
                _ => Color.FromArgb(160, 160, 160)
            };
            btnFlash.ForeColor = Color.White;

            if (!pulse)
            {
                _flashCtaPulseTimer?.Stop();
                _flashCtaPulseOn = false;
                return;
            }

            // The ready button alternates between two blues to draw the eye to the next action.
            if (_flashCtaPulseTimer == null)
            {
                _flashCtaPulseTimer = new System.Windows.Forms.Timer { Interval = 700 };
                _flashCtaPulseTimer.Tick += (_, _) =>
                {
                    _flashCtaPulseOn = !_flashCtaPulseOn;
                    btnFlash.BackColor = _flashCtaPulseOn ? Color.FromArgb(0, 90, 170) : accent;
                };
            }
            _flashCtaPulseTimer.Start();
        }

        private void UpdateAssistantUi_TextOnly()
        {
            string Mark(bool ok) => ok ? "✓" : "•";
            lblAssistantSteps.Text =
                $"{Mark(_driversOk)} Pilotes\n{Mark(_firmwareOk)} Firmware\n{Mark(_phoneOk)} Téléphone en mode flash";
            lblNextAction.Text = ComputeFlashUxMode() switch
            {
                FlashUxMode.NeedDrivers => "Installez les pilotes UNISOC.",
                FlashUxMode.NeedFirmware => "Choisissez le fichier firmware (.pac).",
                FlashUxMode.NeedPhone => "Branchez le téléphone en mode flash.",
                FlashUxMode.PhoneResetRecommended => "Refaites un cycle reset du téléphone, ou continuez.",
                FlashUxMode.Ready => "Cliquez sur «\u00A0Mettre à jour\u00A0».",
                FlashUxMode.Flashing => "Ne débranchez pas le téléphone.",
                FlashUxMode.Completed => "Mise à jour terminée.",
                _ => "Consultez le diagnostic puis recommencez."
            };
        }

        // ================== SELECT SCREEN LAYOUT ==================

        /// <summary>
        /// Sizes the model cards to the content width: as many columns as fit at MinCardW (at
        /// most MaxCols and the card count), widths kept within MinCardW..MaxCardW and heights
        /// from CardAspect within MinCardH..MaxCardH; the grid is then centred.
        /// </summary>
        private void ApplySelectLayout()
        {
            if (panelSelectContent == null || flowModels == null)
                return;

            var cards = flowModels.Controls.OfType<ModelCard>().ToList();
            int available = Math.Max(MinCardW, panelSelectContent.ClientSize.Width - 2 * Gap);
            int margin = cards.Count > 0 ? cards[0].Margin.Horizontal : Gap;
            int cols = Math.Max(1, Math.Min(MaxCols, (available + margin) / (MinCardW + margin)));
            if (cards.Count > 0)
                cols = Math.Min(cols, cards.Count);

            int cardW = Math.Clamp(available / cols - margin, MinCardW, MaxCardW);
            int cardH = Math.Clamp((int)Math.Round(cardW * CardAspect), MinCardH, MaxCardH);

            flowModels.SuspendLayout();
            foreach (var card in cards)
            {
                card.MinimumSize = Size.Empty;
                card.MaximumSize = Size.Empty;
                card.Size = new Size(cardW, cardH);
                card.MinimumSize = card.Size;
                card.MaximumSize = card.Size;
            }

            int rows = cards.Count == 0 ? 1 : (cards.Count + cols - 1) / cols;
            int cellH = cardH + (cards.Count > 0 ? cards[0].Margin.Vertical : Gap);
            // The slack keeps the last card of a row from wrapping when the panel reserves room
            // for its scroll bar.
            flowModels.Size = new Size(cols * (cardW + margin) + SystemInformation.VerticalScrollBarWidth, rows * cellH);
            flowModels.Location = new Point(Math.Max(Gap, (panelSelectContent.ClientSize.Width - flowModels.Width) / 2), Gap);
            flowModels.ResumeLayout();
        }

        private void MainForm_Resize(object? sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized || splitMain == null)
                return;

            // Keeps the details pane at its width while the window grows or shrinks.
            if (_detailsOpen)
                InitSplitterDistance();
            RefreshHeroProgressLayout();
        }

        // ================== DETAILS PANE ==================

        /// <summary>
        /// The details pane always offers its actions row, so "Retour" is reachable before a
        /// flash too; the diagnostic buttons in it follow SetDetailsActionsVisible.
        /// </summary>
        private void InitDetailsPanel()
        {
            panelFlashActions.Visible = true;
            splitMain.Panel2Collapsed = !_detailsOpen;
            linkToggleDetails.Text = _detailsOpen ? "▾ Masquer détails techniques" : "▸ Voir détails techniques";
        }

        /// <summary>
        /// Gives the details pane DetailsWidth, within the limits both panes' minimum sizes allow.
        /// </summary>
        private void InitSplitterDistance()
        {
            int max = splitMain.Width - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            if (max <= splitMain.Panel1MinSize)
                return;

            int distance = Math.Clamp(splitMain.Width - DetailsWidth - splitMain.SplitterWidth, splitMain.Panel1MinSize, max);
            if (splitMain.SplitterDistance != distance)
                splitMain.SplitterDistance = distance;
        }

        private void ToggleDetailsPanel()
        {
            _detailsOpen = !_detailsOpen;
            InitDetailsPanel();
            if (_detailsOpen)
                InitSplitterDistance();
        }

        private void SetDetailsActionsVisible(bool visible)
        {
            btnExportDiagnostic.Visible = visible;
            btnCopyLastResult.Visible = visible;
        }

        // ================== DEPENDENCY PROGRESS ==================

        /// <summary>
        /// A thin bar along the top of the window that follows the VC++ installer's steps; the
        /// shown value eases towards the reported one.
        /// </summary>
        private void EnsureDependencyProgressBar()
        {
            if (_dependencyProgressBar != null)
                return;

            _dependencyProgressBar = new Panel { Dock = DockStyle.Top, Height = 6, Visible = false, BackColor = Color.FromArgb(225, 230, 238) };
            _dependencyProgressBar.Paint += (_, e) =>
            {
                using var brush = new SolidBrush(_dependencyProgressAccent);
                e.Graphics.FillRectangle(brush, 0, 0, _dependencyProgressBar.Width * _dependencyProgressDisplayed / 100, _dependencyProgressBar.Height);
            };
            Controls.Add(_dependencyProgressBar);
            // Docked first, so the full-size screens take the space below it.
            _dependencyProgressBar.SendToBack();

            _dependencyProgressTimer = new System.Windows.Forms.Timer { Interval = 30 };
            _dependencyProgressTimer.Tick += (_, _) =>
            {
                if (_dependencyProgressDisplayed == _dependencyProgressTarget)
                    return;
                _dependencyProgressDisplayed += Math.Sign(_dependencyProgressTarget - _dependencyProgressDisplayed);
                _dependencyProgressBar.Invalidate();
            };
        }

        private void UpdateDependencyProgress(VcRedistInstaller.InstallProgress progress)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateDependencyProgress(progress)));
                return;
            }

            EnsureDependencyProgressBar();
            // Before the first step is counted the bar shows a small start so it is visible.
            _dependencyProgressTarget = progress.TotalSteps > 0
                ? Math.Clamp(progress.CurrentStep * 100 / progress.TotalSteps, 5, 100)
                : 5;
            _dependencyProgressBar!.Visible = true;
            _dependencyProgressTimer!.Start();
        }

        private void HideDependencyProgress()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(HideDependencyProgress));
                return;
            }

            _dependencyProgressTimer?.Stop();
            _dependencyProgressDisplayed = 0;
            _dependencyProgressTarget = 0;
            if (_dependencyProgressBar != null)
                _dependencyProgressBar.Visible = false;
        }

        // ================== WARNINGS ==================

        /// <summary>
        /// Shows the message in the warning strip of the selection screen; the models stay usable.
        /// </summary>
        private void ShowIntegrityWarning(string message)
        {
            lblWebView2WarningText.Text = message;
            linkWebView2Download.Visible = false;
            panelWebView2Warning.Visible = true;
        }

        private bool CheckWebView2Runtime(out string error)
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (!string.IsNullOrWhiteSpace(version))
                {
                    error = "";
                    return true;
                }
                error = "Le runtime WebView2 n'est pas installé.";
            }
            catch (Exception ex)
            {
                error = "Le runtime WebView2 est indisponible : " + ex.Message;
            }
            return false;
        }

        // ======== TARGETS EDITOR ========

        private string GetManifestJson()
        {
            string manifestPath = Path.Combine(AppContext.BaseDirectory, "Config", "targets.json");
            if (!File.Exists(manifestPath))
                return JsonSerializer.Serialize(new TargetsManifest());
            return File.ReadAllText(manifestPath, Encoding.UTF8);
        }

        /// <summary>
        /// Returns "OK" or "ERROR: " plus the message, like the splash editor; the saved models are
        /// shown at once.
        /// </summary>
        private string SaveManifestFromJson(string json)
        {
            try
            {
                if (JsonSerializer.Deserialize<TargetsManifest>(json) == null)
                    return "ERROR: manifest vide";
                string manifestPath = Path.Combine(AppContext.BaseDirectory, "Config", "targets.json");
                File.WriteAllText(manifestPath, json, Encoding.UTF8);
                BeginInvoke(new Action(LoadAndRenderTargets));
                return "OK";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the chosen .pac to Firmware/&lt;id&gt;/ and returns its path relative to the exe
        /// folder, as the manifest stores it; "" when cancelled.
        /// </summary>
        private string ImportFirmwareFromDialog(string targetId)
        {
            return ImportFileFromDialog("Firmware (*.pac)|*.pac", Path.Combine("Firmware", targetId), AppContext.BaseDirectory);
        }

        /// <summary>
        /// Copies the chosen picture to Assets/models/ and returns its path relative to Assets, as
        /// image_url expects; "" when cancelled.
        /// </summary>
        private string ImportImageFromDialog(string targetId)
        {
            return ImportFileFromDialog("Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg", "models", Path.Combine(AppContext.BaseDirectory, "Assets"), targetId);
        }

        private string ImportFileFromDialog(string filter, string relativeDir, string baseDir, string? newName = null)
        {
            try
            {
                using var dialog = new OpenFileDialog { Filter = filter };
                if (dialog.ShowDialog(_editorWindow ?? this) != DialogResult.OK)
                    return "";

                string fileName = (newName ?? Path.GetFileNameWithoutExtension(dialog.FileName)) + Path.GetExtension(dialog.FileName);
                Directory.CreateDirectory(Path.Combine(baseDir, relativeDir));
                File.Copy(dialog.FileName, Path.Combine(baseDir, relativeDir, fileName), true);
                return Path.Combine(relativeDir, fileName).Replace('\\', '/');
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        private void CloseEditorWindow()
        {
            if (_editorWindow != null)
            {
                _editorWindow.Close();
                _editorWindow = null;
                _targetsEditor = null;
            }
            _editorVisible = false;
        }
    }
}
