/*
 * Maps the run start, or the current time, to a year_month_day folder under logRoot.
 */
namespace FlashTool;

public static class LogPath
{
    public static string GetLogDayPath(string logRoot, DateTime? runStart = null)
    {
        var day = (runStart ?? DateTime.Now).ToLocalTime();
        return Path.Combine(logRoot, $"{day:yyyy_MM_dd}");
    }
}
