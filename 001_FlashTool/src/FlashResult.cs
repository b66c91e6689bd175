/*
 * Immutable outcome: a success flag, summary text, and optional Imei and Com strings.
 */
namespace FlashTool
{
    public sealed record FlashResult(bool Ok, string Summary, string? Imei = null, string? Com = null);
}
