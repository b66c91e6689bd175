/*
 * Immutable settings record describing a driver update feed and download.
 */
namespace FlashTool;

public sealed record DriverFeedConfig(
    bool Enabled,
    string CatalogUrl,
    string LatestVersion,
    string MinimumRequiredVersion,
    string DownloadUrl,
    string DownloadLabel,
    string Notes);
