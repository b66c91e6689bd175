using System;
using System.IO.Compression;
using System.Management;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds both screens; panelSelect is added to the form last, so it lays out first and
        /// stays topmost.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelSelect = new Panel();
            this.panelSelectHeader = new Panel();
            this.panelSelectHeaderLayout = new TableLayoutPanel();
            this.panelSelectFooter = new Panel();
            this.panelSelectContent = new Panel();
            this.picLogoZalvevexSelect = new PictureBox();
            this.lblTitleSelect = new Label();
            this.lblSubtitleSelect = new Label();
            this.flowModels = new FlowLayoutPanel();
            this.linkWhereFindModel = new LinkLabel();
            this.panelWebView2Warning = new Panel();
            this.lblWebView2WarningText = new Label();
            this.linkWebView2Download = new LinkLabel();
            this.panelFlashFooter = new Panel();
            this.linkHelpFlash = new LinkLabel();
            this.lblVersionFlash = new Label();
            this.lblVersionSelect = new Label();
            this.panelFlash = new Panel();
            this.panelFlashHeaderLayout = new TableLayoutPanel();
            this.panelFlashHeaderRight = new Panel();
            this.picLogoZalvevexFlash = new PictureBox();
            this.lblSelectedModel = new Label();
            this.panelStepper = new Panel();
            this.lblStep1 = new Label();
            this.lblStep2 = new Label();
            this.lblStep3 = new Label();
            this.panelStep1Progress = new Panel();
            this.panelStep2Progress = new Panel();
            this.panelStep3Progress = new Panel();
            this.splitMain = new SplitContainer();
            this.tlpHeroCenter = new TableLayoutPanel();
            this.panelHeroCard = new Panel();
            this.picHero = new PictureBox();
            this.lblHeroTitle = new Label();
            this.lblHeroDesc = new TextBox();
            this.panelHeroSeparator = new Panel();
            this.panelHeroStatus = new Panel();
            this.lblHeroStatusText = new Label();
            this.pbDownload = new ProgressBar();
            this.lblDownloadProgress = new Label();
            this.panelHeroButtons = new FlowLayoutPanel();
            this.btnFlash = new Button();
            this.btnStop = new Button();
            this.btnPurgeCom = new Button();
            this.btnDetectPhone = new Button();
            this.btnDone = new Button();
            this.btnExit = new Button();
            this.linkToggleDetails = new LinkLabel();
            this.panelDetails = new Panel();
            this.panelFlashActions = new FlowLayoutPanel();
            this.btnExportDiagnostic = new Button();
            this.btnCopyLastResult = new Button();
            this.btnForceReinstallDrivers = new Button();
            this.btnBackToSelect = new Button();
            this.txtLog = new RichTextBox();
            this.panelStatusBar = new FlowLayoutPanel();
            this.lblBadgePhone = new Label();
            this.lblBadgeDrivers = new Label();
            this.lblBadgeFirmware = new Label();
            this.lblBadgeReady = new Label();
            this.lblAssistantTitle = new Label();
            this.lblAssistantSteps = new Label();
            this.lblNextAction = new Label();
            this.lblDrivers = new Label();
            this.btnInstallDrivers = new Button();
            this.btnUninstallDrivers = new Button();
            this.btnExtractDrivers = new Button();
            this.btnBrowseFirmware = new Button();
            this.lblPhoneStatus = new Label();
            this.lblStatus = new Label();
            this.panelDriverButtons = new FlowLayoutPanel();
            this.panelDriversStatusBar = new Panel();
            this.SuspendLayout();
            this.panelSelect.SuspendLayout();
            this.panelFlash.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitMain).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.tlpHeroCenter.SuspendLayout();
            this.panelHeroCard.SuspendLayout();
            this.panelHeroStatus.SuspendLayout();
            this.panelDetails.SuspendLayout();

            // ================================================================
            // PANEL SELECT (header compact + grille)
            // ================================================================
            this.panelSelect.Dock = DockStyle.Fill;
            this.panelSelect.AutoScroll = true;
            this.panelSelect.Name = "panelSelect";
            this.panelSelect.TabIndex = 0;

            // Header compact
            this.panelSelectHeader.Dock = DockStyle.Top;
            this.panelSelectHeader.AutoSize = true; // Auto-size for proper scroll
            this.panelSelectHeader.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelSelectHeader.MinimumSize = new Size(0, 72);
            this.panelSelectHeader.BackColor = Color.White;
            this.panelSelectHeader.Padding = new Padding(0, 6, 0, 6); // Padding top/bottom
            this.panelSelectHeader.Name = "panelSelectHeader";
            this.panelSelect.Controls.Add(this.panelSelectHeader);

            // TableLayout to center header content
            this.panelSelectHeaderLayout.ColumnCount = 2;
            this.panelSelectHeaderLayout.RowCount = 2;
            this.panelSelectHeaderLayout.Dock = DockStyle.Fill;
            this.panelSelectHeaderLayout.Margin = new Padding(0);
            this.panelSelectHeaderLayout.Padding = new Padding(12, 0, 12, 0); // Horizontal padding only
            this.panelSelectHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            this.panelSelectHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.panelSelectHeaderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.panelSelectHeaderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.panelSelectHeader.Controls.Add(this.panelSelectHeaderLayout);

            // Avertissement WebView2 Runtime manquant (panneau masqué par défaut)
            this.panelWebView2Warning.Dock = DockStyle.Top;
            this.panelWebView2Warning.Height = 32;
            this.panelWebView2Warning.BackColor = Color.FromArgb(255, 243, 205);
            this.panelWebView2Warning.Padding = new Padding(12, 6, 12, 6);
            this.panelWebView2Warning.Visible = false;
            this.panelWebView2Warning.Name = "panelWebView2Warning";
            this.panelSelect.Controls.Add(this.panelWebView2Warning);

            this.lblWebView2WarningText.Dock = DockStyle.Left;
            this.lblWebView2WarningText.AutoSize = true;
            this.lblWebView2WarningText.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            this.lblWebView2WarningText.ForeColor = Color.FromArgb(133, 100, 4);
            this.lblWebView2WarningText.TextAlign = ContentAlignment.MiddleLeft;
            this.lblWebView2WarningText.Name = "lblWebView2WarningText";
            this.panelWebView2Warning.Controls.Add(this.lblWebView2WarningText);

            this.linkWebView2Download.Dock = DockStyle.Left;
            this.linkWebView2Download.AutoSize = true;
            this.linkWebView2Download.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            this.linkWebView2Download.LinkColor = Color.FromArgb(0, 90, 158);
            this.linkWebView2Download.ActiveLinkColor = Color.FromArgb(0, 90, 158);
            this.linkWebView2Download.VisitedLinkColor = Color.FromArgb(0, 90, 158);
            this.linkWebView2Download.TextAlign = ContentAlignment.MiddleLeft;
            this.linkWebView2Download.Text = "Télécharger WebView2 Runtime";
            this.linkWebView2Download.Margin = new Padding(8, 0, 0, 0);
            this.linkWebView2Download.Cursor = Cursors.Hand;
            this.linkWebView2Download.Name = "linkWebView2Download";
            this.panelWebView2Warning.Controls.Add(this.linkWebView2Download);

            // Footer discret (PAS de logo ICI - logos UNIQUEMENT dans header)
            this.panelSelectFooter.Dock = DockStyle.Bottom;
            this.panelSelectFooter.Height = 40;
            this.panelSelectFooter.Name = "panelSelectFooter";
            this.panelSelect.Controls.Add(this.panelSelectFooter);

            // Contenu principal (grille modèles)
            this.panelSelectContent.Dock = DockStyle.Fill;
            this.panelSelectContent.AutoScroll = true;
            this.panelSelectContent.BackColor = Color.FromArgb(245, 246, 247);
            this.panelSelectContent.Padding = new Padding(0);
            this.panelSelectContent.Name = "panelSelectContent";
            this.panelSelect.Controls.Add(this.panelSelectContent);
            // Docking runs from the last control to the first: the header docks first at the top,
            // the model grid last so it fills what is left.
            this.panelSelectContent.BringToFront();
            this.panelSelectHeader.SendToBack();

            // Logo ZALVEVEX SELECT (colonne gauche)
            this.picLogoZalvevexSelect.Dock = DockStyle.None;
            this.picLogoZalvevexSelect.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.picLogoZalvevexSelect.MinimumSize = new Size(90, 28);
            this.picLogoZalvevexSelect.MaximumSize = new Size(140, 40);
            this.picLogoZalvevexSelect.Margin = new Padding(0, 0, 12, 0); // Espacement droite
            this.picLogoZalvevexSelect.SizeMode = PictureBoxSizeMode.Zoom;
            this.picLogoZalvevexSelect.Name = "picLogoZalvevexSelect";
            this.picLogoZalvevexSelect.BackColor = Color.Transparent;
            this.panelSelectHeaderLayout.Controls.Add(this.picLogoZalvevexSelect, 0, 0);
            this.panelSelectHeaderLayout.SetRowSpan(this.picLogoZalvevexSelect, 2);

            // Titre (colonne droite, ligne 0)
            this.lblTitleSelect.Dock = DockStyle.Fill;
            this.lblTitleSelect.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            this.lblTitleSelect.Margin = new Padding(0, 2, 0, 0); // Proche du sous-titre
            this.lblTitleSelect.Padding = new Padding(0, 2, 0, 0);
            this.lblTitleSelect.Text = "Sélectionnez votre appareil";
            this.lblTitleSelect.TextAlign = ContentAlignment.BottomLeft;
            this.panelSelectHeaderLayout.Controls.Add(this.lblTitleSelect, 1, 0);

            // Sous-titre (colonne droite, ligne 1)
            this.lblSubtitleSelect.Dock = DockStyle.Fill;
            this.lblSubtitleSelect.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            this.lblSubtitleSelect.ForeColor = Color.FromArgb(110, 110, 120);
            this.lblSubtitleSelect.Text = "Choisissez le modèle exact de votre téléphone pour installer la mise à jour.";
            this.lblSubtitleSelect.TextAlign = ContentAlignment.TopLeft;
            this.lblSubtitleSelect.Margin = new Padding(0, 0, 0, 0);
            this.panelSelectHeaderLayout.Controls.Add(this.lblSubtitleSelect, 1, 1);

            // Grille modèles FlowLayoutPanel
            this.flowModels.WrapContents = true;
            this.flowModels.FlowDirection = FlowDirection.LeftToRight;
            this.flowModels.AutoScroll = true;
            this.flowModels.AutoSize = false;
            this.flowModels.BackColor = Color.FromArgb(245, 246, 247);
            this.flowModels.Font = new Font("Segoe UI", 9);
            this.flowModels.Margin = new Padding(0);
            this.flowModels.Padding = new Padding(0);
            this.flowModels.Name = "flowModels";
            this.panelSelectContent.Controls.Add(this.flowModels);

            // Lien "Ou trouver mon modele" (footer gauche)
            this.linkWhereFindModel.AutoSize = true;
            this.linkWhereFindModel.Dock = DockStyle.Left;
            this.linkWhereFindModel.TextAlign = ContentAlignment.MiddleLeft;
            this.linkWhereFindModel.Font = new Font("Segoe UI", 8.5f);
            this.linkWhereFindModel.Text = "Besoin d'aide ?";
            this.linkWhereFindModel.LinkBehavior = LinkBehavior.HoverUnderline;
            this.linkWhereFindModel.LinkColor = Color.FromArgb(0, 90, 158);
            this.linkWhereFindModel.ActiveLinkColor = Color.FromArgb(0, 90, 158);
            this.linkWhereFindModel.VisitedLinkColor = Color.FromArgb(0, 90, 158);
            this.linkWhereFindModel.Cursor = Cursors.Hand;
            this.panelSelectFooter.Controls.Add(this.linkWhereFindModel);

            // Version label (right-aligned)
            this.lblVersionSelect.Dock = DockStyle.Right;
            this.lblVersionSelect.AutoSize = false;
            this.lblVersionSelect.Width = 160;
            this.lblVersionSelect.TextAlign = ContentAlignment.MiddleRight;
            this.lblVersionSelect.Font = new Font("Segoe UI", 8);
            this.lblVersionSelect.ForeColor = Color.FromArgb(160, 160, 168);
            this.lblVersionSelect.Text = "Version " + Application.ProductVersion;
            this.panelSelectFooter.Controls.Add(this.lblVersionSelect);

            // Drivers Status Bar
            this.panelDriversStatusBar.Dock = DockStyle.Top;
            this.panelDriversStatusBar.Height = 5;
            this.panelDriversStatusBar.BackColor = Color.Green;
            this.panelDriversStatusBar.Name = "panelDriversStatusBar";
            this.panelDriversStatusBar.TabIndex = 0;

            // ================================================================
            // PANEL FLASH (header modèle + stepper + hero card)
            // ================================================================
            this.panelFlash.Dock = DockStyle.Fill;
            this.panelFlash.AutoScroll = false;
            this.panelFlash.Padding = new Padding(0, 0, 0, 0);
            this.panelFlash.BackColor = Color.FromArgb(245, 246, 247);
            this.panelFlash.Name = "panelFlash";
            this.panelFlash.TabIndex = 1;
            this.panelFlash.Visible = false;

            // Header modèle
            this.panelFlashHeaderLayout.ColumnCount = 3;
            this.panelFlashHeaderLayout.RowCount = 1;
            this.panelFlashHeaderLayout.Dock = DockStyle.Top;
            this.panelFlashHeaderLayout.AutoSize = true;
            this.panelFlashHeaderLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelFlashHeaderLayout.Margin = new Padding(0);
            this.panelFlashHeaderLayout.Padding = new Padding(16, 10, 16, 10);
            this.panelFlashHeaderLayout.BackColor = Color.White;
            this.panelFlashHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            this.panelFlashHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.panelFlashHeaderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.panelFlashHeaderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Logo ZALVEVEX FLASH (colonne 0)
            this.picLogoZalvevexFlash.Dock = DockStyle.Fill;
            this.picLogoZalvevexFlash.Margin = new Padding(0, 0, 8, 0);
            this.picLogoZalvevexFlash.SizeMode = PictureBoxSizeMode.Zoom;
            this.picLogoZalvevexFlash.Name = "picLogoZalvevexFlash";
            this.picLogoZalvevexFlash.BackColor = Color.Transparent;
            this.panelFlashHeaderLayout.Controls.Add(this.picLogoZalvevexFlash, 0, 0);

            // Label modèle sélectionné (colonne 1)
            this.lblSelectedModel.Dock = DockStyle.Fill;
            this.lblSelectedModel.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            this.lblSelectedModel.Margin = new Padding(0, 0, 200, 0);
            this.lblSelectedModel.AutoEllipsis = true;
            this.lblSelectedModel.TextAlign = ContentAlignment.MiddleLeft;
            this.lblSelectedModel.Text = "Modèle sélectionné";
            this.panelFlashHeaderLayout.Controls.Add(this.lblSelectedModel, 1, 0);

            // Panel droite header (colonne 2): boutons + change link
            this.panelFlashHeaderRight.Dock = DockStyle.Fill;
            this.panelFlashHeaderRight.Margin = new Padding(0);
            this.panelFlashHeaderRight.AutoSize = true;
            this.panelFlashHeaderRight.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelFlashHeaderLayout.Controls.Add(this.panelFlashHeaderRight, 2, 0);

            // Stepper
            this.panelStepper.Dock = DockStyle.Top;
            this.panelStepper.Height = 44;
            this.panelStepper.Margin = new Padding(0, 10, 0, 0);
            this.panelStepper.Padding = new Padding(16, 0, 16, 0);
            this.panelStepper.BackColor = Color.Transparent;
            this.panelStepper.Name = "panelStepper";

            // Labels de stepper
            this.lblStep1.AutoSize = false;
            this.lblStep1.Width = 180;
            this.lblStep1.Height = 24;
            this.lblStep1.Dock = DockStyle.Left;
            this.lblStep1.TextAlign = ContentAlignment.TopLeft;
            this.lblStep1.Text = "1. Préparation";
            this.lblStep1.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            this.lblStep1.ForeColor = Color.FromArgb(0, 64, 128);

            // Barre de progression sous chaque label
            this.panelStep1Progress.Dock = DockStyle.Bottom;
            this.panelStep1Progress.Height = 3;
            this.panelStep1Progress.BackColor = Color.Transparent;
            this.panelStep1Progress.Margin = new Padding(0, 2, 0, 0);
            panelStep1Progress.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(220, 220, 220)))
                    g.FillRectangle(brush, 0, 0, panelStep1Progress.Width, 3);
                if (lblStep1.ForeColor == Color.FromArgb(0, 64, 128))
                {
                    using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(brush, 0, 0, panelStep1Progress.Width, 3);
                }
            };
            this.lblStep1.Controls.Add(this.panelStep1Progress);

            this.lblStep2.AutoSize = false;
            this.lblStep2.Width = 180;
            this.lblStep2.Height = 24;
            this.lblStep2.Dock = DockStyle.Left;
            this.lblStep2.TextAlign = ContentAlignment.TopLeft;
            this.lblStep2.Text = "2. Connexion";
            this.lblStep2.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            this.lblStep2.ForeColor = Color.FromArgb(90, 90, 90);

            this.panelStep2Progress.Dock = DockStyle.Bottom;
            this.panelStep2Progress.Height = 3;
            this.panelStep2Progress.BackColor = Color.Transparent;
            this.panelStep2Progress.Margin = new Padding(0, 2, 0, 0);
            panelStep2Progress.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(220, 220, 220)))
                    g.FillRectangle(brush, 0, 0, panelStep2Progress.Width, 3);
                if (lblStep2.ForeColor == Color.FromArgb(0, 64, 128))
                {
                    using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(brush, 0, 0, panelStep2Progress.Width, 3);
                }
            };
            this.lblStep2.Controls.Add(this.panelStep2Progress);

            this.lblStep3.AutoSize = false;
            this.lblStep3.Height = 24;
            this.lblStep3.Dock = DockStyle.Fill;
            this.lblStep3.TextAlign = ContentAlignment.TopLeft;
            this.lblStep3.Text = "3. Mise à jour";
            this.lblStep3.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            this.lblStep3.ForeColor = Color.FromArgb(90, 90, 90);

            this.panelStep3Progress.Dock = DockStyle.Bottom;
            this.panelStep3Progress.Height = 3;
            this.panelStep3Progress.BackColor = Color.Transparent;
            this.panelStep3Progress.Margin = new Padding(0, 2, 0, 0);
            panelStep3Progress.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(220, 220, 220)))
                    g.FillRectangle(brush, 0, 0, panelStep3Progress.Width, 3);
                if (lblStep3.ForeColor == Color.FromArgb(0, 64, 128))
                {
                    using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(brush, 0, 0, panelStep3Progress.Width, 3);
                }
            };
            this.lblStep3.Controls.Add(this.panelStep3Progress);

            this.panelStepper.Controls.Add(this.lblStep3);
            this.panelStepper.Controls.Add(this.lblStep2);
            this.panelStepper.Controls.Add(this.lblStep1);

            // SplitContainer principal
            this.splitMain = new SplitContainer();
            this.splitMain.Name = "splitMain";
            this.splitMain.Dock = DockStyle.Fill;
            this.splitMain.Orientation = Orientation.Vertical;
            this.splitMain.FixedPanel = FixedPanel.Panel2;
            this.splitMain.IsSplitterFixed = false;
            this.splitMain.SplitterWidth = 6;
            this.splitMain.BackColor = Color.FromArgb(245, 246, 247);
            this.panelFlash.Controls.Add(this.splitMain);

            // Réorganiser: d'abord stepper dessous puis header modèle au-dessus (pour éviter chevauchement)
            this.panelFlash.Controls.Add(this.panelFlashHeaderLayout);
            this.panelFlash.Controls.Add(this.panelStepper);
            this.panelFlashHeaderLayout.SendToBack();

            // Détails techniques repliés par défaut
            this.splitMain.Panel2Collapsed = true;

            // Panel1: Hero card centrée (TableLayoutPanel 3x3)
            this.tlpHeroCenter = new TableLayoutPanel();
            this.tlpHeroCenter.Name = "tlpHeroCenter";
            this.tlpHeroCenter.Dock = DockStyle.Fill;
            this.tlpHeroCenter.ColumnCount = 3;
            this.tlpHeroCenter.RowCount = 3;
            this.tlpHeroCenter.BackColor = Color.FromArgb(245, 246, 247);
            this.tlpHeroCenter.Padding = new Padding(16);
            this.tlpHeroCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            this.tlpHeroCenter.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpHeroCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            this.tlpHeroCenter.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            this.tlpHeroCenter.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpHeroCenter.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            this.splitMain.Panel1.Controls.Add(this.tlpHeroCenter);

            // Hero card (centrée en [1,1])
            this.panelHeroCard = new Panel();
            this.panelHeroCard.Name = "panelHeroCard";
            this.panelHeroCard.BackColor = Color.White;
            this.panelHeroCard.Padding = new Padding(24);
            this.panelHeroCard.AutoSize = true;
            this.panelHeroCard.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelHeroCard.MaximumSize = new Size(760, 0); // Largeur max, hauteur flexible
            this.panelHeroCard.MinimumSize = new Size(640, 460);
            this.panelHeroCard.Anchor = AnchorStyles.None; // Not stretched by layout
            this.panelHeroCard.BorderStyle = BorderStyle.None;
            this.tlpHeroCenter.Controls.Add(this.panelHeroCard, 1, 1);

            // Panel2: Détails techniques (zone scrollable technique UNIQUEMENT)
            this.panelDetails = new Panel();
            this.panelDetails.Name = "panelDetails";
            this.panelDetails.Dock = DockStyle.Fill;
            this.panelDetails.Padding = new Padding(12, 8, 12, 12);
            this.panelDetails.BackColor = Color.FromArgb(250, 250, 250);
            this.splitMain.Panel2.Controls.Add(this.panelDetails);

            // Lien "Voir détails techniques"
            this.linkToggleDetails.Name = "linkToggleDetails";
            this.linkToggleDetails.Text = "▸ Voir détails techniques";
            this.linkToggleDetails.AutoSize = true;
            this.linkToggleDetails.Dock = DockStyle.Top;
            this.linkToggleDetails.TextAlign = ContentAlignment.TopLeft;
            this.panelHeroCard.Controls.Add(this.linkToggleDetails);

            // Boutons des modes Flash
            this.panelHeroButtons.Name = "panelHeroButtons";
            this.panelHeroButtons.Dock = DockStyle.Top;
            this.panelHeroButtons.AutoSize = true;
            this.panelHeroButtons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelHeroButtons.FlowDirection = FlowDirection.LeftToRight;
            this.panelHeroButtons.WrapContents = true;
            this.panelHeroButtons.Padding = new Padding(0, 4, 0, 8);
            this.panelHeroCard.Controls.Add(this.panelHeroButtons);

            // Hero status area
            this.panelHeroStatus.Name = "panelHeroStatus";
            this.panelHeroStatus.Dock = DockStyle.Top;
            this.panelHeroStatus.AutoSize = true;
            this.panelHeroStatus.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelHeroStatus.Padding = new Padding(0);
            this.panelHeroCard.Controls.Add(this.panelHeroStatus);

            // Separateur fin
            this.panelHeroSeparator.Name = "panelHeroSeparator";
            this.panelHeroSeparator.Dock = DockStyle.Top;
            this.panelHeroSeparator.Height = 1;
            this.panelHeroSeparator.BackColor = Color.FromArgb(220, 220, 220);
            this.panelHeroSeparator.Margin = new Padding(0, 12, 0, 12);
            this.panelHeroCard.Controls.Add(this.panelHeroSeparator);

            // Message de la version ZALVEVEX
            this.lblHeroDesc.Name = "lblHeroDesc";
            this.lblHeroDesc.Dock = DockStyle.Top;
            this.lblHeroDesc.Font = new Font("Segoe UI", 9.5f);
            this.lblHeroDesc.ForeColor = Color.FromArgb(70, 70, 70);
            this.lblHeroDesc.BackColor = Color.White;
            this.lblHeroDesc.BorderStyle = BorderStyle.None;
            this.lblHeroDesc.Multiline = true;
            this.lblHeroDesc.ReadOnly = true;
            this.lblHeroDesc.WordWrap = true;
            this.lblHeroDesc.TabStop = false;
            this.lblHeroDesc.Cursor = Cursors.Arrow;
            this.lblHeroDesc.ScrollBars = ScrollBars.Vertical;
            this.lblHeroDesc.Text = "";
            this.lblHeroDesc.Height = 160;
            this.panelHeroCard.Controls.Add(this.lblHeroDesc);

            // Titre fixe (dock top)
            this.lblHeroTitle.Name = "lblHeroTitle";
            this.lblHeroTitle.Dock = DockStyle.Top;
            this.lblHeroTitle.AutoSize = true;
            this.lblHeroTitle.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            this.lblHeroTitle.TextAlign = ContentAlignment.TopLeft;
            this.lblHeroTitle.Text = "Préparation";
            this.lblHeroTitle.Padding = new Padding(0, 8, 0, 8);
            this.lblHeroTitle.MaximumSize = new Size(684, 0);
            this.panelHeroCard.Controls.Add(this.lblHeroTitle);

            // PictureBox pour icone/image
            this.picHero.Name = "picHero";
            this.picHero.SizeMode = PictureBoxSizeMode.Zoom;
            this.picHero.Dock = DockStyle.Top;
            this.picHero.Height = 90;
            this.picHero.Margin = new Padding(0);
            this.panelHeroCard.Controls.Add(this.picHero);

            // Status text (top du hero status area)
            this.lblHeroStatusText.Name = "lblHeroStatusText";
            this.lblHeroStatusText.Dock = DockStyle.Top;
            this.lblHeroStatusText.AutoSize = false;
            this.lblHeroStatusText.Height = 32;
            this.lblHeroStatusText.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            this.lblHeroStatusText.ForeColor = Color.FromArgb(40, 40, 40);
            this.lblHeroStatusText.TextAlign = ContentAlignment.MiddleCenter;
            this.lblHeroStatusText.Text = "";
            this.lblHeroStatusText.Visible = false;
            this.panelHeroStatus.Controls.Add(this.lblHeroStatusText);

            // Download progress label (masque par defaut)
            this.lblDownloadProgress.Name = "lblDownloadProgress";
            this.lblDownloadProgress.Dock = DockStyle.Top;
            this.lblDownloadProgress.AutoSize = false;
            this.lblDownloadProgress.Height = 22;
            this.lblDownloadProgress.Font = new Font("Segoe UI", 9.5f);
            this.lblDownloadProgress.TextAlign = ContentAlignment.MiddleCenter;
            this.lblDownloadProgress.Visible = false;
            this.lblDownloadProgress.Margin = new Padding(0, 4, 0, 4);
            this.panelHeroStatus.Controls.Add(this.lblDownloadProgress);

            // Barre de progression (masquée par défaut)
            this.pbDownload.Name = "pbDownload";
            this.pbDownload.Dock = DockStyle.Top;
            this.pbDownload.Height = 24;
            this.pbDownload.Visible = false;
            this.pbDownload.Margin = new Padding(0, 0, 0, 8);
            this.panelHeroStatus.Controls.Add(this.pbDownload);

            // Boutons HERO (empilés en FlowLayout)
            // Bouton FLASH (grand, bleu)
            this.btnFlash.Name = "btnFlash";
            this.btnFlash.Text = "Démarrer la mise à jour";
            this.btnFlash.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            this.btnFlash.ForeColor = Color.White;
            this.btnFlash.BackColor = Color.FromArgb(0, 120, 215);
            this.btnFlash.FlatStyle = FlatStyle.Flat;
            this.btnFlash.FlatAppearance.BorderSize = 0;
            this.btnFlash.Margin = new Padding(0, 0, 10, 0);
            this.btnFlash.Height = 42;
            this.btnFlash.Width = 320;
            this.btnFlash.TextAlign = ContentAlignment.MiddleCenter;
            this.panelHeroButtons.Controls.Add(this.btnFlash);

            // Bouton STOP (masqué par défaut)
            this.btnStop.Name = "btnStop";
            this.btnStop.Text = "STOP";
            this.btnStop.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            this.btnStop.ForeColor = Color.White;
            this.btnStop.BackColor = Color.FromArgb(220, 53, 69);
            this.btnStop.FlatStyle = FlatStyle.Flat;
            this.btnStop.FlatAppearance.BorderSize = 0;
            this.btnStop.Margin = new Padding(0, 0, 10, 0);
            this.btnStop.Height = 42;
            this.btnStop.Width = 110;
            this.btnStop.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnStop);

            // Bouton PURGE COM (outline bleu)
            this.btnPurgeCom.Name = "btnPurgeCom";
            this.btnPurgeCom.Text = "Purge COM";
            this.btnPurgeCom.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            this.btnPurgeCom.FlatStyle = FlatStyle.Flat;
            this.btnPurgeCom.FlatAppearance.BorderSize = 1;
            this.btnPurgeCom.FlatAppearance.BorderColor = Color.FromArgb(0, 90, 158);
            this.btnPurgeCom.ForeColor = Color.FromArgb(0, 90, 158);
            this.btnPurgeCom.BackColor = Color.White;
            this.btnPurgeCom.Margin = new Padding(0, 0, 10, 0);
            this.btnPurgeCom.Height = 42;
            this.btnPurgeCom.Width = 130;
            this.btnPurgeCom.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnPurgeCom);

            // Bouton Détecter Téléphone (outline)
            this.btnDetectPhone.Name = "btnDetectPhone";
            this.btnDetectPhone.Text = "Relancer la détection";
            this.btnDetectPhone.FlatStyle = FlatStyle.Flat;
            this.btnDetectPhone.FlatAppearance.BorderSize = 1;
            this.btnDetectPhone.Margin = new Padding(0, 0, 10, 0);
            this.btnDetectPhone.Height = 42;
            this.btnDetectPhone.Width = 210;
            this.panelHeroButtons.Controls.Add(this.btnDetectPhone);

            // Bouton Drivers (orange, masqué par défaut)
            this.btnForceReinstallDrivers.Name = "btnForceReinstallDrivers";
            this.btnForceReinstallDrivers.Text = "⚙️ Drivers";
            this.btnForceReinstallDrivers.Font = new Font("Segoe UI", 9f);
            this.btnForceReinstallDrivers.FlatStyle = FlatStyle.Flat;
            this.btnForceReinstallDrivers.FlatAppearance.BorderSize = 1;
            this.btnForceReinstallDrivers.FlatAppearance.BorderColor = Color.FromArgb(200, 100, 0);
            this.btnForceReinstallDrivers.Margin = new Padding(0, 0, 20, 0);
            this.btnForceReinstallDrivers.Height = 42;
            this.btnForceReinstallDrivers.Width = 100;
            this.btnForceReinstallDrivers.TextAlign = ContentAlignment.MiddleCenter;
            this.btnForceReinstallDrivers.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnForceReinstallDrivers);

            // Bouton Extraire Drivers (vert, masqué par défaut)
            this.btnExtractDrivers.Name = "btnExtractDrivers";
            this.btnExtractDrivers.Text = "📥 Extraire Drivers";
            this.btnExtractDrivers.Font = new Font("Segoe UI", 9f);
            this.btnExtractDrivers.FlatStyle = FlatStyle.Flat;
            this.btnExtractDrivers.FlatAppearance.BorderSize = 1;
            this.btnExtractDrivers.FlatAppearance.BorderColor = Color.FromArgb(0, 100, 200);
            this.btnExtractDrivers.Margin = new Padding(0, 0, 20, 0);
            this.btnExtractDrivers.Height = 42;
            this.btnExtractDrivers.Width = 150;
            this.btnExtractDrivers.TextAlign = ContentAlignment.MiddleCenter;
            this.btnExtractDrivers.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnExtractDrivers);

            // Bouton Désinstaller Drivers (rouge, masqué par défaut)
            this.btnUninstallDrivers.Name = "btnUninstallDrivers";
            this.btnUninstallDrivers.Text = "❌ Désinstall Drivers";
            this.btnUninstallDrivers.Font = new Font("Segoe UI", 9f);
            this.btnUninstallDrivers.FlatStyle = FlatStyle.Flat;
            this.btnUninstallDrivers.FlatAppearance.BorderSize = 1;
            this.btnUninstallDrivers.FlatAppearance.BorderColor = Color.FromArgb(200, 50, 0);
            this.btnUninstallDrivers.BackColor = Color.FromArgb(255, 200, 200);
            this.btnUninstallDrivers.ForeColor = Color.DarkRed;
            this.btnUninstallDrivers.Margin = new Padding(0, 0, 20, 0);
            this.btnUninstallDrivers.Height = 42;
            this.btnUninstallDrivers.Width = 180;
            this.btnUninstallDrivers.TextAlign = ContentAlignment.MiddleCenter;
            this.btnUninstallDrivers.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnUninstallDrivers);

            // Bouton DONE (masqué par défaut)
            this.btnDone.Name = "btnDone";
            this.btnDone.Text = "↩️ Nouveau flash";
            this.btnDone.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            this.btnDone.ForeColor = Color.White;
            this.btnDone.BackColor = Color.FromArgb(0, 120, 215);
            this.btnDone.FlatStyle = FlatStyle.Flat;
            this.btnDone.FlatAppearance.BorderSize = 0;
            this.btnDone.Margin = new Padding(0, 0, 8, 0);
            this.btnDone.Height = 44;
            this.btnDone.Width = 180;
            this.btnDone.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnDone);

            // Bouton EXIT (masqué par défaut)
            this.btnExit.Name = "btnExit";
            this.btnExit.Text = "✕ Quitter";
            this.btnExit.Font = new Font("Segoe UI", 10);
            this.btnExit.ForeColor = Color.FromArgb(70, 70, 70);
            this.btnExit.BackColor = Color.FromArgb(240, 240, 240);
            this.btnExit.FlatStyle = FlatStyle.Flat;
            this.btnExit.FlatAppearance.BorderSize = 1;
            this.btnExit.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            this.btnExit.Margin = new Padding(0, 0, 10, 0);
            this.btnExit.Height = 44;
            this.btnExit.Width = 120;
            this.btnExit.Visible = false;
            this.panelHeroButtons.Controls.Add(this.btnExit);

            // Zone technique avancee (cachee par defaut)
            this.panelFlashActions.Name = "panelFlashActions";
            this.panelFlashActions.Dock = DockStyle.Top;
            this.panelFlashActions.AutoSize = true;
            this.panelFlashActions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelFlashActions.FlowDirection = FlowDirection.LeftToRight;
            this.panelFlashActions.WrapContents = true;
            this.panelFlashActions.Margin = new Padding(0, 2, 0, 6);
            this.panelFlashActions.Padding = Padding.Empty;
            this.panelFlashActions.Visible = false;
            this.panelDetails.Controls.Add(this.panelFlashActions);

            this.btnExportDiagnostic.Name = "btnExportDiagnostic";
            this.btnExportDiagnostic.AutoSize = true;
            this.btnExportDiagnostic.Text = "Exporter diagnostic";
            this.panelFlashActions.Controls.Add(this.btnExportDiagnostic);

            this.btnCopyLastResult.Name = "btnCopyLastResult";
            this.btnCopyLastResult.AutoSize = true;
            this.btnCopyLastResult.Text = "Copier dernier resultat";
            this.panelFlashActions.Controls.Add(this.btnCopyLastResult);

            this.btnBackToSelect.Name = "btnBackToSelect";
            this.btnBackToSelect.AutoSize = true;
            this.btnBackToSelect.Text = "\u2190 Retour";
            this.panelFlashActions.Controls.Add(this.btnBackToSelect);

            this.txtLog.Name = "txtLog";
            this.txtLog.BackColor = Color.White;
            this.txtLog.Font = new Font("Consolas", 9);
            this.txtLog.ForeColor = Color.FromArgb(40, 40, 40);
            this.txtLog.BorderStyle = BorderStyle.None;
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = RichTextBoxScrollBars.Both;
            this.txtLog.WordWrap = true;
            this.txtLog.DetectUrls = false;
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Margin = new Padding(0, 0, 0, 0);
            this.panelDetails.Controls.Add(this.txtLog);

            this.Controls.Add(this.panelDriversStatusBar);
            this.Controls.Add(this.panelFlash);

            // Footer discret (mode Flash)
            this.panelFlashFooter.Dock = DockStyle.Bottom;
            this.panelFlashFooter.Height = 36;
            this.panelFlashFooter.BackColor = Color.White;
            this.panelFlashFooter.Padding = new Padding(16, 0, 16, 0);
            this.panelFlashFooter.Name = "panelFlashFooter";
            this.panelFlash.Controls.Add(this.panelFlashFooter);

            // Version label (flash footer, right-aligned)
            this.lblVersionFlash.Dock = DockStyle.Right;
            this.lblVersionFlash.AutoSize = false;
            this.lblVersionFlash.Width = 160;
            this.lblVersionFlash.TextAlign = ContentAlignment.MiddleRight;
            this.lblVersionFlash.Font = new Font("Segoe UI", 8);
            this.lblVersionFlash.ForeColor = Color.FromArgb(160, 160, 168);
            this.lblVersionFlash.Text = "Version " + Application.ProductVersion;
            this.panelFlashFooter.Controls.Add(this.lblVersionFlash);

            // Lien "Besoin d'aide ?" (footer flash, dock left alongside version)
            this.linkHelpFlash.Dock = DockStyle.Left;
            this.linkHelpFlash.AutoSize = false;
            this.linkHelpFlash.Width = 140;
            this.linkHelpFlash.TextAlign = ContentAlignment.MiddleLeft;
            this.linkHelpFlash.Font = new Font("Segoe UI", 8.5f);
            this.linkHelpFlash.Text = "Besoin d'aide ?";
            this.linkHelpFlash.LinkBehavior = LinkBehavior.HoverUnderline;
            this.linkHelpFlash.LinkColor = Color.FromArgb(0, 90, 158);
            this.linkHelpFlash.ActiveLinkColor = Color.FromArgb(0, 90, 158);
            this.linkHelpFlash.VisitedLinkColor = Color.FromArgb(0, 90, 158);
            this.linkHelpFlash.Cursor = Cursors.Hand;
            this.panelFlashFooter.Controls.Add(this.linkHelpFlash);

            // Panel STATUS BAR (caché)
            this.panelStatusBar.Visible = false;

            // ================================================================
            // Controles supplementaires (caches)
            // ================================================================
            this.lblAssistantTitle.Visible = false;

            this.lblAssistantSteps.Visible = false;

            this.lblNextAction.Visible = false;

            this.lblDrivers.Visible = false;

            this.btnInstallDrivers.Visible = false;

            this.btnBrowseFirmware.Visible = false;

            this.lblPhoneStatus.Visible = false;

            this.lblStatus.Visible = false;

            this.panelDriverButtons.Visible = false;

            // ---- Form settings ----
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(1400, 780);
            this.MinimumSize = new Size(1100, 720);
            this.Controls.Add(this.panelSelect);

            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FlashTool";
            this.Name = "MainForm";
            this.panelSelect.ResumeLayout(false);
            this.panelFlash.ResumeLayout(false);
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.splitMain).EndInit();
            this.splitMain.ResumeLayout(false);
            this.tlpHeroCenter.ResumeLayout(false);
            this.panelHeroStatus.ResumeLayout(false);
            this.panelHeroCard.ResumeLayout(false);
            this.panelDetails.ResumeLayout(false);
            this.panelDetails.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
