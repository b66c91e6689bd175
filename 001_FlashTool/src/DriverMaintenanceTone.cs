using FlashTool.Services;

namespace FlashTool;

/// <summary>
/// Tone visuel pour le panel de maintenance des drivers.
/// Indépendant de l'infrastructure (pas de System.Drawing.Color).
/// </summary>
public enum DriverMaintenanceTone
{
    /// <summary>
    /// Panel colour meaning, kept free of drawing types so it can be mapped to any UI.
    /// </summary>
    Neutral,
    Info,
    Success,
    Warning,
    Danger
}
