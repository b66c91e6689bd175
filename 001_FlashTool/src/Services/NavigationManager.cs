/*
 * Switches between two or three WinForms panels by hiding them all, then showing and raising the
 * requested one. Each public Show method goes through one private Navigate step. That step does
 * nothing when the target is already current; otherwise it updates CurrentScreen and then raises
 * NavigationChanged with the old and new screens. The debug panel is optional, and asking for it
 * when none was given throws.
 */
using System;
using System.Windows.Forms;

namespace FlashTool.Services
{
    /// <summary>
    /// Gestionnaire de navigation entre écrans
    /// Responsabilités :
    /// - Switcher visibilité des écrans
    /// - Notifier changement d'écran
    /// - Maintenir état navigation
    /// </summary>
    public sealed class NavigationManager
    {
        private readonly System.Windows.Forms.Panel _panelSelect;
        private readonly System.Windows.Forms.Panel _panelFlash;
        /// <summary>
        /// Optional; when null, debug navigation throws and the hiding step skips it.
        /// </summary>
        private readonly System.Windows.Forms.Control? _panelDebug;

        /// <summary>
        /// Starts at Select without touching panel visibility, so the caller must set the panels to
        /// match.
        /// </summary>
        public ScreenType CurrentScreen { get; private set; } = ScreenType.Select;

        public event Action<ScreenType, ScreenType>? NavigationChanged; // oldScreen, newScreen

        public NavigationManager(
            System.Windows.Forms.Panel panelSelect,
            System.Windows.Forms.Panel panelFlash,
            System.Windows.Forms.Control? panelDebug = null)
        {
            _panelSelect = panelSelect ?? throw new ArgumentNullException(nameof(panelSelect));
            _panelFlash = panelFlash ?? throw new ArgumentNullException(nameof(panelFlash));
            _panelDebug = panelDebug;
        }

        public void ShowSelectScreen()
        {
            Navigate(ScreenType.Select);
        }

        public void ShowFlashScreen()
        {
            Navigate(ScreenType.Flash);
        }

        public void ShowDebugScreen()
        {
            if (_panelDebug == null)
                throw new InvalidOperationException("Debug panel not configured");
            Navigate(ScreenType.Debug);
        }

        private void Navigate(ScreenType targetScreen)
        {
            var oldScreen = CurrentScreen;
            // Repeat calls are no-ops, so NavigationChanged fires only on an actual screen change.
            if (oldScreen == targetScreen)
                return;

            // Masquer tous les écrans
            _panelSelect.Visible = false;
            _panelFlash.Visible = false;
            if (_panelDebug != null)
                _panelDebug.Visible = false;

            // Afficher écran cible
            switch (targetScreen)
            {
                case ScreenType.Select:
                    _panelSelect.Visible = true;
                    // BringToFront puts the panel on top of its siblings' z-order in case the
                    // panels overlap.
                    _panelSelect.BringToFront();
                    break;
                case ScreenType.Flash:
                    _panelFlash.Visible = true;
                    _panelFlash.BringToFront();
                    break;
                case ScreenType.Debug:
                    if (_panelDebug != null)
                    {
                        _panelDebug.Visible = true;
                        _panelDebug.BringToFront();
                    }
                    break;
            }

            // CurrentScreen is set before the event, so handlers already see the new screen.
            CurrentScreen = targetScreen;
            NavigationChanged?.Invoke(oldScreen, targetScreen);
        }
    }
}
