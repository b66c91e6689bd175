using System;
using System.Runtime.CompilerServices;

namespace FlashTool
{
    /// <summary>
    /// Classe statique pour signaler la progression du chargement
    /// </summary>
    public static class ProgressReporter
    {
        /// <summary>
        /// One lock guards both last values, so they are always read and written as a pair.
        /// </summary>
        private static readonly object _lock = new object();
        private static int _lastPercent = 0;
        private static string _lastMessage = "";

        public static event Action<int, string>? ProgressChanged;

        /// <summary>
        /// Signale la progression (0-100%)
        /// </summary>
        public static void ReportProgress(int percent, string message)
        {
            Action<int, string>? handler;
            int percentToEmit;
            string messageToEmit;
            lock (_lock)
            {
                // Garde-fou anti-régression : un écran (ou un thread parasite) ne peut pas
                // tirer la barre en arrière.
                if (percent < _lastPercent) return;
                // The regression check uses the raw percent, before clamping. For example, 150 is
                // stored as 100, and a later 120 still passes (120 ≥ 100) and emits 100 again. A
                // negative value is always rejected.
                _lastPercent = Math.Clamp(percent, 0, 100);
                _lastMessage = message ?? "";
                percentToEmit = _lastPercent;
                messageToEmit = _lastMessage;
                // The subscriber list is captured under the lock, so handlers added afterwards do
                // not receive this report.
                handler = ProgressChanged;
            }

            // Émettre l'événement en dehors du verrou pour éviter les blocages
            if (handler != null)
            {
                // Invoquer chaque abonné isolément : une exception dans un abonné
                // ne doit pas empêcher les autres de recevoir la progression.
                foreach (Action<int, string> sub in handler.GetInvocationList())
                {
                    // Every subscriber receives the same snapshot, and failures are dropped
                    // silently.
                    try { sub(percentToEmit, messageToEmit); }
                    catch { /* abonné défaillant ignoré */ }
                }
            }
        }

        /// <summary>
        /// Signale la progression seulement si elle a changé
        /// </summary>
        public static void ReportProgressIfChanged(int percent, string message)
        {
            lock (_lock)
            {
                // Clamping before the comparison makes 130 and 100 equal, so a repeat with the
                // same message is skipped.
                percent = Math.Clamp(percent, 0, 100);
                message = message ?? "";

                if (percent == _lastPercent && string.Equals(message, _lastMessage, StringComparison.Ordinal))
                    return;
            }

            // The check and the emit are separate steps. ReportProgress re-applies the regression
            // rule under its own lock.
            ReportProgress(percent, message);
        }

        /// <summary>
        /// Obtient le % de progression actuel
        /// </summary>
        public static (int percent, string message) GetCurrentState()
        {
            lock (_lock)
            {
                return (_lastPercent, _lastMessage);
            }
        }

        /// <summary>
        /// Rétablit l'état initial "0% / prêt" SANS émettre, si <paramref name="notify"/> == false.
        /// </summary>
        public static void Reset(bool notify = false)
        {
            Action<int, string>? handler = null;
            lock (_lock)
            {
                _lastPercent = 0;
                _lastMessage = "";
                if (notify) handler = ProgressChanged;
            }
            // Unlike ReportProgress, subscribers are called directly here. A subscriber that
            // throws stops the others and the exception reaches the caller.
            handler?.Invoke(0, "");
        }
    }
}
