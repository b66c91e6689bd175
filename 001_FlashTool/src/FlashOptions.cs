/*
 * Holds per-run settings: engine window visibility, detection and flash timeouts in seconds, and
 * handshake retries.
 */
namespace FlashTool;

public sealed class FlashOptions
{
    public bool ShowEngineWindow { get; set; } = false;
    public int DetectTimeoutSec { get; set; } = 30;
    public int FlashTimeoutSec { get; set; } = 600;
    public int HandshakeRetries { get; set; } = 1;
}
