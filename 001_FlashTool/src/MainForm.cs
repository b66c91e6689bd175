/*
 * Builds and starts the main window of the flashing tool, a partial form that shows a
 * model-selection screen first and keeps a flash screen hidden. The constructor creates the
 * controls, the log view, the theme, the root path and the execution logger, and then the branding
 * and UI setup, reporting startup progress as it goes. Heavier work waits until the window is
 * shown: MainForm_Shown sizes the split between the action panel and the log panel, then starts a
 * one-time background step. That step cleans old logs and hands back to the UI thread to render
 * the target cards and retitle the window from the manifest.
 */
using FlashTool.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace FlashTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The application base directory with any trailing directory separator trimmed. It is set
        /// once in the constructor, and relative manifest, firmware and tool paths are resolved
        /// against it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Built from _root. It supplies ExecutionLogDir, which is used both to create the logger
        /// and for the old-log cleanup in StartDeferredStartupWork.
        /// </summary>
        private readonly AppPaths _paths;
        /// <summary>
        /// Stays null if the logger cannot be created in the constructor, so every later call goes
        /// through a null check and logging then does nothing.
        /// </summary>
        private ExecutionLogger? _executionLogger;
        private TargetInfo? _selectedTarget;

        // ---- MODELS & SCATTER CACHE ----
        private ImageCache? _imageCache;
        private string? _downloadedFirmwarePath;
        private Label? _lblSignatureStatus;
        private string? _lastFlashSummary; // Résumé court du dernier flash pour le bouton Copier

        // ---- DRIVER MAINTENANCE ----
        private DriverMaintenanceService? _driverMaintenance;
        private DriverOnlineUpdateService? _driverOnlineUpdate;
        private DriverMaintenanceForm? _driverMaintenanceForm;
        private bool _devConCheckPerformedThisSession = false;
        private bool _devConAvailableThisSession = false;
        private Button? _btnAuditDrivers;
        private Button? _btnCheckDevCon;
        private System.Windows.Forms.Timer? _phoneTimer;
        private string? _detectedComPort;
        private string? _detectedComFriendlyName;
        private string? _lastReleasedComPort;
        private string? _lastReleasedComFriendlyName;
        private DateTime? _lastReleasedComAt;
        private bool _lastReleasedComDuringFlash;
        private string? _lastReleasedComReason;
        private string? _pendingComCandidate;
        private string? _pendingComFriendlyName;
        private int _pendingComCandidateScore = 0;
        private int _pendingComCandidateStableTicks = 0;
        private string? _lastRejectedComSnapshot;
        private string? _lastRejectedComReportJson;
        private DateTime? _lastComPurgeAt;
        private string? _lastComPurgeReason;
        private string? _lastComPurgeResult;
        private ToolTip? _toolTip;
        private WebView2? _targetsEditor;
        private Form? _editorWindow;
        private bool _editorVisible = false;
        private Button? _btnEditModels;


        // ---- CONSTANTES D'AFFICHAGE ----
        private const int MaxCols = 8;
        private const int Gap = 18;
        private const int MinCardW = 200;
        private const int MaxCardW = 420;
        /// <summary>
        /// Floating-point ratio 280f / 240f, about 1.1667.
        /// </summary>
        private const float CardAspect = 280f / 240f;
        private const int MinCardH = 240;
        private const int MaxCardH = 420;
        private const int DetailsWidth = 520;

        // ---- ÉTAT UI ----
        private bool _detailsOpen = false;

        // Log
        private LogView? _log;

        // Ressources UI
        private bool _phoneOk = false;
        private bool _driversOk = false;
        private bool _driverVersionObsolete = false;
        private bool _firmwareOk = false;
        private bool _flashCompleted = false;
        private bool _isFlashing = false;
        private bool _flashStopRequested = false;
        private bool _lastFlashFailed = false;
        private bool _flashRiskWarningAcknowledged = false;
        private bool _driverInstallInProgress = false;
        private bool _automaticRecoveryInProgress = false;
        private int _automaticRecoveryAttempt = 0;
        private const int MaxAutomaticRecoveryAttempts = 1;
        private const int AutomaticRecoveryReconnectTimeoutSeconds = 20;
        private const int AutomaticRecoveryPostReconnectDelayMs = 1500;
        private int _detectedComConfidenceScore = 0;
        private string? _detectedComConfidenceLabel = null;
        private bool _phoneDetectedImmediately = false;
        private bool _wasWaitingForUnplug = false;

        // Ports COM détectés
        private const int MinFlashPortScore = 40;
        private const int StrongFlashPortScore = 80;
        private const int NewPortStableTicksRequired = 2;
        private const int ExistingPortStableTicksRequired = 3;

        // Package progress (format Officiel pour affichage cohérent)
        private int _totalPackages = 0;
        private int _firstPackageNumber = 0;
        private int _currentPackageNumber = 0;
        private int _currentPackageProgress = 0;
        private int _lastReportedProgress = 0;
        private CancellationTokenSource? _flashCancellation;

        private CmdDloaderRunner? _activeCmdRunner;

        private Form? _splashEditorWindow;
        private WebView2? _splashEditorWebView;
        private Button? _btnEditSplash;

        // État d'affichage : cache et re-render des cartes cibles.
        private TargetsManifest _currentManifest = new TargetsManifest();
        /// <summary>
        /// Keys compare ignoring case, so "COM3" and "com3" are the same entry.
        /// </summary>
        private Dictionary<string, string> _baselinePorts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _lastFlashPhaseLabel = "Initialisation";
        private string _phoneDetail = "";
        private string _firmwareDetail = "";
        /// <summary>
        /// Set by the first call to StartDeferredStartupWork, so the deferred work runs at most
        /// once even when MainForm_Shown reaches it through both its normal path and its finally
        /// fallback.
        /// </summary>
        private bool _deferredStartupWorkStarted = false;
        private System.Windows.Forms.Timer? _targetsRenderTimer;
        private System.Windows.Forms.Timer? _flashCtaPulseTimer;
        private bool _flashCtaPulseOn = false;
        private Panel? _dependencyProgressBar;
        private System.Windows.Forms.Timer? _dependencyProgressTimer;
        private int _dependencyProgressDisplayed = 0;
        private int _dependencyProgressTarget = 0;
        /// <summary>
        /// Fixed accent color for the dependency progress bar (RGB 0, 122, 204). It does not follow
        /// the theme.
        /// </summary>
        private readonly Color _dependencyProgressAccent = Color.FromArgb(0, 122, 204); // AccentBlue

        // ---- CONTRÔLES ----
        private System.ComponentModel.IContainer components;
        private Panel panelSelect;
        private Panel panelSelectHeader;
        private TableLayoutPanel panelSelectHeaderLayout;
        private Panel panelSelectContent;
        private Panel panelSelectFooter;
        private PictureBox picLogoZalvevexSelect;
        private Label lblTitleSelect;
        private Label lblSubtitleSelect;
        private FlowLayoutPanel flowModels;
        private LinkLabel linkWhereFindModel;
        private Panel panelWebView2Warning;
        private Label lblWebView2WarningText;
        private LinkLabel linkWebView2Download;
        private Panel panelFlashFooter;
        private LinkLabel linkHelpFlash;
        private Label lblVersionFlash;
        private Label lblVersionSelect;
        private Panel panelFlash;
        private TableLayoutPanel panelFlashHeaderLayout;
        private Panel panelFlashHeaderRight;
        private PictureBox picLogoZalvevexFlash;
        private Label lblSelectedModel;
        private Panel panelStepper;
        private Label lblStep1;
        private Label lblStep2;
        private Label lblStep3;
        private Panel panelStep1Progress;
        private Panel panelStep2Progress;
        private Panel panelStep3Progress;
        private SplitContainer splitMain;
        private TableLayoutPanel tlpHeroCenter;
        private Panel panelHeroCard;
        private PictureBox picHero;
        private Label lblHeroTitle;
        private TextBox lblHeroDesc;
        private Panel panelHeroSeparator;
        private Panel panelHeroStatus;
        private Label lblHeroStatusText;
        private ProgressBar pbDownload;
        private Label lblDownloadProgress;
        private FlowLayoutPanel panelHeroButtons;
        private Button btnFlash;
        private Button btnStop;
        private Button btnPurgeCom;
        private Button btnDetectPhone;
        private Button btnDone;
        private Button btnExit;
        private LinkLabel linkToggleDetails;
        private Panel panelDetails;
        private FlowLayoutPanel panelFlashActions;
        private Button btnExportDiagnostic;
        private Button btnCopyLastResult;
        private Button btnForceReinstallDrivers;
        private Button btnBackToSelect;
        private RichTextBox txtLog;
        private FlowLayoutPanel panelStatusBar;
        private Label lblBadgePhone;
        private Label lblBadgeDrivers;
        private Label lblBadgeFirmware;
        private Label lblBadgeReady;
        private Label lblAssistantTitle;
        private Label lblAssistantSteps;
        private Label lblNextAction;
        private Label lblDrivers;
        private Button btnInstallDrivers;
        private Button btnUninstallDrivers;
        private Button btnExtractDrivers;
        private Button btnBrowseFirmware;
        private Label lblPhoneStatus;
        private Label lblStatus;
        private FlowLayoutPanel panelDriverButtons;
        private Panel panelDriversStatusBar;

        /// <summary>
        /// Steps run in a fixed order. Controls come first because everything after touches them,
        /// and the logger comes before the image cache and branding so that their timings can be
        /// logged. The elapsed-time stopwatch is reported after each stage.
        /// </summary>
        public MainForm()
        {
            // Logger le temps de construction complet du MainForm
            var formInitSw = System.Diagnostics.Stopwatch.StartNew();

            // Afficher progress screen tôt
            FlashTool.ProgressReporter.ReportProgress(5, "Initialisation de l'interface...");

            // Must come before any use of panelSelect, panelFlash, splitMain or the other designer
            // fields, which are null until this runs.
            InitializeComponent();
            InitLog();

            // Only registers the handler. The deferred loading of targets is started from there,
            // not from the constructor.
            Shown += MainForm_Shown;
            Resize += MainForm_Resize;

            SetWindowIconFromExe();

            FlashTool.ProgressReporter.ReportProgress(10, "Application du thème...");
            AppTheme theme = AppTheme.Light;
            // The window always starts in the light theme. ToggleTheme can switch it later.
            Theme.Apply(this, theme);

            // Les chemins relatifs du manifest / firmwares / outils dépendent de AppContext.BaseDirectory,
            // donc on doit conserver ce BaseDirectory comme racine fonctionnelle.
            _root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _paths = AppPaths.FromRoot(_root);

            // Initialiser ExecutionLogger en premier pour capturer tous les logs
            try
            {
                // Passes 10 × 1024 × 1024 = 10,485,760 bytes as a long, hence the L suffix. If
                // construction or any of these Info calls throws, the exception is swallowed and
                // startup continues. _executionLogger may then be null or only partly used.
                _executionLogger = new ExecutionLogger(_paths.ExecutionLogDir, 10L * 1024 * 1024);
                _executionLogger.Info("═══ Application démarrée ═══");
                _executionLogger.Info("Mode: Public");
                _executionLogger.Info($"Release root résolue: {_paths.Root}");
                _executionLogger.Info($"BaseDirectory courant: {AppContext.BaseDirectory}");
                _executionLogger.Info($"[STARTUP] Logger initialisé: {formInitSw.ElapsedMilliseconds} ms");
            }
            catch (Exception)
            {
                // Ne pas crasher le démarrage si le logger échoue
            }

            // Par défaut : écran de sélection
            panelSelect.Visible = true;
            // The selection screen is the initial state, and the flash screen stays hidden until
            // it is switched.
            panelFlash.Visible = false;

            // Initialiser le cache d'images (global) - après création de _executionLogger
            FlashTool.ProgressReporter.ReportProgress(15, "Chargement du cache d'images...");
            InitializeImageCache();
            _executionLogger?.Info($"[STARTUP] Image cache initialisé: {formInitSw.ElapsedMilliseconds} ms");

            // Chargement logos/image de fond
            FlashTool.ProgressReporter.ReportProgress(25, "Chargement des logos...");
            LoadProductBranding();
            _executionLogger?.Info($"[STARTUP] Branding chargé: {formInitSw.ElapsedMilliseconds} ms");

            FlashTool.ProgressReporter.ReportProgress(30, "Configuration du style...");
            ApplyBuildBranding();
            AddBuildWatermark();

            FlashTool.ProgressReporter.ReportProgress(40, "Initialisation des événements...");
            InitializeEventHandlers();
            InitializeModernUi();
            ApplyClientPremiumUi();
            _executionLogger?.Info($"[STARTUP] UI moderne prête: {formInitSw.ElapsedMilliseconds} ms");

            // ApplySelectLayout runs both when the content panel resizes and when the form
            // resizes. A single window resize can therefore lay out the cards more than once.
            panelSelectContent.Resize += (_, _) => ApplySelectLayout();
            Resize += (_, _) => ApplySelectLayout();

            FlashTool.ProgressReporter.ReportProgress(50, "Configuration du mode...");
            // Sets a fixed window title and hides the diagnostic controls by name. The title may
            // be replaced later by UpdateWindowTitleFromManifest once the manifest is loaded.
            ApplyMode();
            InitializeTargetsEditorButton();
            InitializeSplashEditorButton();
            _executionLogger?.Info($"[STARTUP] Mode + boutons prêts: {formInitSw.ElapsedMilliseconds} ms");

            FlashTool.ProgressReporter.ReportProgress(70, "Préparation de l'écran d'accueil...");
            // ↑ Les tâches lourdes restent différées et reprennent seulement depuis MainForm_Shown.

            FlashTool.ProgressReporter.ReportProgress(100, "Prêt !");
            _executionLogger?.Info($"[STARTUP] MainForm constructeur terminé: {formInitSw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Runs log cleanup on a thread-pool thread, then marshals target loading back to the UI
        /// thread. The flag check and set happen on the calling UI thread before Task.Run, so a
        /// second call returns immediately.
        /// </summary>
        private void StartDeferredStartupWork()
        {
            if (_deferredStartupWorkStarted)
                return;

            _deferredStartupWorkStarted = true;
            var startupSw = System.Diagnostics.Stopwatch.StartNew();
            _executionLogger?.Info("[STARTUP] Initialisation différée démarrée");

            Task.Run(() =>
            {
                try
                {
                    // Deletes logs using 7 as the retention argument. Any failure here or in the
                    // following log call is ignored, and the UI step still runs.
                    ExecutionLogger.CleanupOldLogs(_paths.ExecutionLogDir, 7);
                    _executionLogger?.Info($"[STARTUP] Nettoyage logs terminé: {startupSw.ElapsedMilliseconds} ms");

                    // Public allege les fichiers diagnostics au démarrage.
                    _executionLogger?.Info("[STARTUP] Diagnostics allégés (Public)");
                }
                catch
                {
                    // Ne jamais bloquer l'UI pour un nettoyage secondaire.
                }

                // Skips the UI step if the form was closed while cleanup ran, because BeginInvoke
                // on a control whose handle has been destroyed throws.
                if (IsDisposed)
                    return;

                // BeginInvoke queues the work on the UI thread without waiting for it, since
                // LoadAndRenderTargets and the title change touch controls.
                BeginInvoke(new Action(() =>
                {
                    // Checked again on the UI thread, because the form can be disposed between the
                    // background check and the moment the queued delegate runs.
                    if (IsDisposed)
                        return;

                    try
                    {
                        LoadAndRenderTargets();
                        UpdateWindowTitleFromManifest();
                        _executionLogger?.Info($"[STARTUP] Cibles rendues + titre mis à jour: {startupSw.ElapsedMilliseconds} ms");
                    }
                    catch (Exception ex)
                    {
                        // Errors from rendering or retitling are shown in the log view rather than
                        // thrown, so the window stays open with whatever was rendered.
                        AppendLog($"⚠️ Erreur initialisation différée: {ex.Message}");
                    }
                }));
            });
        }

        // ================== MODE & UI GENERALE ==================
        private void ApplyMode()
        {
            // Mode unique : interface standard
            this.Text = "Zalvevex Update Utility";
            // Each name is looked up at run time. A name with no matching control is silently
            // ignored.
            SetControlVisible("btnExportDiagnostic", false);
            SetControlVisible("btnCopyLastResult", false);
            SetControlVisible("btnRelancerDetection", false);
            SetControlVisible("btnOpenLogs", false);
            SetControlVisible("lblComPort", false);
            SetControlVisible("lblSocInfo", false);
            SetControlVisible("lblFirmwarePath", false);
        }

        private void UpdateWindowTitleFromManifest()
        {
            // Only a title with visible characters replaces the current one. A null, empty or
            // whitespace-only Title keeps the title set by ApplyMode.
            if (_currentManifest?.Title != null && !string.IsNullOrWhiteSpace(_currentManifest.Title))
            {
                this.Text = _currentManifest.Title;
            }
        }

        private void SetControlVisible(string name, bool? visible = null)
        {
            // The true argument searches all nested child controls. Only the first control with
            // that name is changed.
            var ctl = Controls.Find(name, true).FirstOrDefault();
            if (ctl != null)
                ctl.Visible = visible ?? false;
        }

        // ================== THEME & COULEURS DYNAMIQUES ==================
        private void ToggleTheme()
        {
            // Dark switches to Light, and every other current theme switches to Dark.
            AppTheme newTheme = Theme.Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
            Theme.Apply(this, newTheme);
            AppendLog($"🎨 Thème changé : {newTheme}");
        }

        // ================== SHOW (plein ecran) ==================
        private void MainForm_Shown(object? sender, EventArgs e)
        {
            // Stays false if this method returns early or throws, which makes the finally block
            // start the deferred work anyway so targets still load.
            var shownCompleted = false;
            try
            {
                _executionLogger?.Info("[STARTUP] MainForm_Shown démarré");
                // An early return here skips the split sizing but still reaches the fallback in
                // finally.
                if (this.splitMain == null || this.panelFlash == null || this.linkToggleDetails == null) return;
                InitDetailsPanel();

                // Panel1 (Dilog + boutons) : min 640 px.
                // Panel2 (Logs) : min 360 px, sinon logs masqués.

                splitMain.Panel1MinSize = 640;
                // When the log panel is already collapsed, its minimum is cleared so the 640-pixel
                // minimum on the action panel can still be met.
                if (splitMain.Panel2Collapsed)
                {
                    splitMain.Panel2MinSize = 0;
                }
                else
                {
                    int p1Min = splitMain.Panel1MinSize;                         // 640
                    // For example, a 1200-pixel-wide splitMain with a 4-pixel splitter gives 1200
                    // − 360 − 4 = 836. A distance of 900 is clamped to 836, and a distance of 500
                    // is raised to 640.
                    int maxDist = splitMain.Width - 360 - splitMain.SplitterWidth;
                    // With a width of 900 the result is 900 − 360 − 4 = 536, which is not above
                    // 640. The else branch then collapses the log panel instead of setting an
                    // impossible range.
                    if (maxDist > p1Min)
                    {
                        int clamped = Math.Clamp(splitMain.SplitterDistance, p1Min, maxDist);
                        if (splitMain.SplitterDistance != clamped)
                            splitMain.SplitterDistance = clamped;
                        // The 360-pixel minimum is applied only after the distance is clamped into
                        // range, so both minimums can hold at the current width.
                        splitMain.Panel2MinSize = 360;
                    }
                    else
                    {
                        // Fenêtre trop étroite — masquer logs pour preserver boutons
                        splitMain.Panel2Collapsed = true;
                        splitMain.Panel2MinSize = 0;
                        // Keeps the details state in line with the collapsed log panel.
                        _detailsOpen = false;
                    }
                }
                if (!splitMain.Panel2Collapsed)
                    InitSplitterDistance();

                // Reached only when the steps above did not throw. shownCompleted is then set so
                // the finally block does not start the work a second time.
                StartDeferredStartupWork();
                shownCompleted = true;
            }
            catch (Exception ex)
            {
                if (_executionLogger != null)
                    _executionLogger.Error("[STARTUP] Erreur MainForm_Shown", ex);
            }
            finally
            {
                if (!shownCompleted)
                {
                    _executionLogger?.Warn("[STARTUP] MainForm_Shown interrompu avant chargement différé, relance de secours.");
                    StartDeferredStartupWork();
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Home → remonter les logs en haut (passé par ProcessCmdKey pour traverser le focus des contrôles enfants)
            if (keyData == (Keys.Control | Keys.Home))
            {
                _log?.ScrollToTop();
                // Returning true consumes Ctrl+Home, so the focused child control does not also
                // handle it.
                return true;
            }
            // Every other key goes to the default processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // The log view and the logger are disposed only when managed disposal is requested and
            // the designer container exists.
            if (disposing && components != null)
            {
                _log?.Dispose();
                _executionLogger?.Dispose();
                components.Dispose();
            }
            // Always called, so the base form releases its own resources in both disposal modes.
            base.Dispose(disposing);
        }
    }
}
