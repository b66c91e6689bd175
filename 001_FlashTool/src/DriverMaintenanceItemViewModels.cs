/*
 * Immutable records carrying text, a tone and action data for driver maintenance cards,
 * suggestions and numbered guide steps; being records, instances with equal fields compare equal.
 */
namespace FlashTool
{
    /// <summary>
    /// The action parameters default to no label, no value and disabled, so a card built from
    /// required fields alone offers no action.
    /// </summary>
    public sealed record DriverMaintenanceCardViewModel(
        string Id,
        string Title,
        string Status,
        string Summary,
        string Detail,
        DriverMaintenanceTone Tone,
        string? ActionLabel = null,
        string? ActionValue = null,
        bool ActionEnabled = false);

    /// <summary>
    /// Unlike the card, the action label and value are required; Primary defaults to false.
    /// </summary>
    public sealed record DriverMaintenanceSuggestionViewModel(
        string Id,
        string Title,
        string Detail,
        DriverMaintenanceTone Tone,
        string ActionLabel,
        string ActionValue,
        bool Primary = false);

    /// <summary>
    /// IsCurrent and IsComplete are independent flags; nothing here prevents both being true.
    /// </summary>
    public sealed record DriverMaintenanceGuideStepViewModel(
        int Number,
        string Title,
        string Detail,
        bool IsCurrent,
        bool IsComplete,
        string ActionLabel,
        string ActionTarget,
        bool ActionEnabled);
}
