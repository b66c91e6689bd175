/*
 * Holds the settings for one flash run: the detected COM port, the target id, the firmware path,
 * the command-line downloader executable, the log root and the run directory.
 */
namespace FlashTool
{
    public sealed class FlashContext
    {
        public string DetectedComPort { get; set; }

        public string TargetId { get; set; } = "";

        public string FirmwarePath { get; set; } = "";

        public string CmdDloaderExe { get; set; } = "";

        public string EngineLogRoot { get; set; } = "";

        public string RunDir { get; set; } = "";
    }
}
