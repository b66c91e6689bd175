using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace FlashTool
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            // Créer et afficher l'écran de démarrage
            var splash = new SplashScreen();
            // DoEvents paints the splash before the MainForm constructor takes over the UI thread.
            splash.Show();
            Application.DoEvents();

            // S'abonner aux événements de progression
            ProgressReporter.ProgressChanged += (percent, message) =>
            {
                // This handler stays subscribed after the splash is disposed. ReportProgress
                // swallows subscriber exceptions, so later reports do not break callers.
                splash.UpdateProgress(percent, message);
            };

            try
            {
                // Créer MainForm (charge tout en arrière-plan pendant que le splash est affiché)
                var mainForm = new MainForm();

                // Signaler au watchdog que l'UI est prête
                try
                {
                    // Sets a named global event only if another process created it. A missing
                    // event or denied access is ignored, so startup never depends on it.
                    if (EventWaitHandle.TryOpenExisting(@"Global\ZalvevexMAJReady", out var ready))
                        using (ready) ready.Set();
                }
                catch { }

                // Fermer le splash avant d'afficher MainForm
                splash.Close();
                // The splash is closed before Application.Run so it is not left over the main
                // window.
                splash.Dispose();

                // Lancer l'application avec MainForm
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                // En cas d'erreur, fermer le splash et afficher l'erreur
                splash.Close();
                splash.Dispose();

                MessageBox.Show(
                    $"Erreur lors du démarrage :\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Erreur",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                // Rethrown after the message so the process still ends with the original
                // exception.
                throw;
            }
        }
    }
}
