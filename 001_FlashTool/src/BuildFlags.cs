namespace FlashTool;

/// <summary>
/// Build-time configuration flags
/// Centralized control over debug logging and feature visibility
/// </summary>
public static class BuildFlags
{
    /// Enable WorkshopBuild mode: removes ALL friction for developer debugging
    /// When true:
    /// - Flash button ENABLED even if device not ready
    /// - Reflash button visible and clickable (manual reset workflow)
    /// - Full logging activated (phone_detection_debug.log)
    public const bool IsWorkshop = false;

    /// Master debug flag for release builds
    /// When enabled: Verbose backend/flash/phone detection logging to text files
    public const bool IsDev = false;
}
