// Stand-in for Application.SetHighDpiMode / HighDpiMode (.NET 5+ WinForms), which net48 and Mono lack.
// It applies nothing: net48 takes its DPI awareness from the app manifest, Mono has none.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

public static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
