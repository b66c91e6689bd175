/// <summary>
/// Inicializacao minima de Windows Forms.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// These settings must be applied before the first window is created, so Main calls this before
    /// building the splash.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
