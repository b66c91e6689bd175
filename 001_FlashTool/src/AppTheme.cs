namespace FlashTool;

/// <summary>
/// Theme variants for UI styling (Light/Dark mode only).
/// </summary>
public enum AppTheme
{
    /// <summary>Light mode (default)</summary>
    Light,

    /// <summary>Dark mode</summary>
    Dark
}
