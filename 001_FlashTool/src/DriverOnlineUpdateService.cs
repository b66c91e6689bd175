/*
 * Decides whether a newer driver release has been published and offers its download link. It reads
 * a local JSON feed file and, if that file names a catalog URL, replaces it with the feed fetched
 * from there, then compares the announced version with the installed version from an earlier local
 * check. CheckAsync runs this path: LoadConfig, then TryLoadRemoteConfigAsync, then the version
 * comparison, producing one result record with French status text. Both loaders swallow their
 * failures and fall back to a disabled config or to the local values. OpenDownloadUrl is
 * independent and opens a link only when it is http or https.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace FlashTool;

/// <summary>
/// FeedConfigured is false only when the feed is disabled, and FeedReachable is true only when the
/// remote catalog answered with a non-null feed.
/// </summary>
public sealed record DriverOnlineCheckResult(
    string StatusLabel,
    string Detail,
    bool UpdateAvailable,
    bool FeedConfigured,
    bool FeedReachable,
    string? LatestVersion,
    string? DownloadUrl,
    string? DownloadLabel);

public sealed class DriverOnlineUpdateService
{
    private readonly AppPaths _paths;

    public DriverOnlineUpdateService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Only InstalledVersion is read from installedCheck, and the result is one of five outcomes:
    /// disabled, incomplete feed, unknown installed version, update available, or up to date.
    /// </summary>
    public async Task<DriverOnlineCheckResult> CheckAsync(DriverVersionCheckResult installedCheck)
    {
        var config = LoadConfig();
        // A disabled feed returns before any network access but still passes on the local version
        // and download fields.
        if (!config.Enabled)
        {
            return new DriverOnlineCheckResult(
                "Veille Internet désactivée",
                "Le flux de veille drivers n'est pas activé. Configurez Config\\driver-feed.json pour proposer un téléchargement lorsqu'une version plus récente est publiée.",
                false,
                false,
                false,
                config.LatestVersion,
                config.DownloadUrl,
                config.DownloadLabel);
        }

        var effectiveConfig = config;
        var remoteReachable = false;
        // A successful remote feed replaces the local config as a whole rather than merging
        // fields, and its own Enabled value is not checked again. On failure the local values stay
        // in effect and remoteReachable stays false.
        if (!string.IsNullOrWhiteSpace(config.CatalogUrl))
        {
            var remoteConfig = await TryLoadRemoteConfigAsync(config.CatalogUrl!);
            if (remoteConfig is not null)
            {
                effectiveConfig = remoteConfig;
                remoteReachable = true;
            }
        }

        if (!Version.TryParse(effectiveConfig.LatestVersion, out var latestVersion))
        {
            return new DriverOnlineCheckResult(
                "Flux incomplet",
                "Le flux drivers est activé mais ne fournit pas de version exploitable.",
                false,
                true,
                remoteReachable,
                effectiveConfig.LatestVersion,
                effectiveConfig.DownloadUrl,
                effectiveConfig.DownloadLabel);
        }

        var installed = default(Version);
        if (!string.IsNullOrWhiteSpace(installedCheck.InstalledVersion))
        {
            // The TryParse result is ignored because a failed parse leaves installed null, which
            // the next branch handles.
            Version.TryParse(installedCheck.InstalledVersion, out installed);
        }

        // An unknown installed version is reported as an available update, so the download is
        // still offered.
        if (installed is null)
        {
            return new DriverOnlineCheckResult(
                "Version en ligne disponible",
                $"Le flux annonce v{latestVersion}, mais la version installée localement n'a pas pu être déterminée.",
                true,
                true,
                remoteReachable,
                latestVersion.ToString(),
                effectiveConfig.DownloadUrl,
                effectiveConfig.DownloadLabel ?? "Télécharger");
        }

        // The comparison goes component by component, so 1.10 > 1.9. Missing components count as
        // lower, so a feed "2.0" is not newer than an installed "2.0.0".
        if (latestVersion > installed)
        {
            var notes = $"Version installée: v{installed}. Version publiée: v{latestVersion}.";
            if (!string.IsNullOrWhiteSpace(effectiveConfig.Notes))
            {
                notes += " " + effectiveConfig.Notes;
            }

            return new DriverOnlineCheckResult(
                "Mise à jour drivers disponible",
                notes,
                true,
                true,
                remoteReachable,
                latestVersion.ToString(),
                effectiveConfig.DownloadUrl,
                effectiveConfig.DownloadLabel ?? "Télécharger");
        }

        // This is reached when the published version is equal to or lower than the installed one,
        // and the wording depends on whether the remote feed answered.
        return new DriverOnlineCheckResult(
            "Version locale déjà à jour",
            remoteReachable
                ? $"Le flux en ligne confirme que v{installed} est la dernière version publiée connue."
                : $"Le flux local indique v{effectiveConfig.LatestVersion}. Version installée: v{installed}.",
            false,
            true,
            remoteReachable,
            effectiveConfig.LatestVersion,
            effectiveConfig.DownloadUrl,
            effectiveConfig.DownloadLabel ?? "Télécharger");
    }

    public string GetConfigPath()
    {
        return Path.Combine(_paths.Root, "Config", "driver-feed.json");
    }

    public static void OpenDownloadUrl(string url)
    {
        // Relative strings, file paths and any scheme other than http or https are ignored without
        // a message. UseShellExecute hands the URL to the system's default handler.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }

    private DriverFeedConfig LoadConfig()
    {
        var configPath = GetConfigPath();
        // With no file, the feed is disabled and its version fields hold the minimum required
        // version.
        if (!File.Exists(configPath))
        {
            return new DriverFeedConfig(
                false,
                null,
                DriverVersionChecker.MinimumRequiredVersion.ToString(),
                DriverVersionChecker.MinimumRequiredVersion.ToString(),
                null,
                "Télécharger",
                null);
        }

        try
        {
            var json = File.ReadAllText(configPath);
            // Property names are matched case-insensitively. A JSON body of null and any read or
            // parse exception both give a disabled feed labelled "Télécharger".
            return JsonSerializer.Deserialize<DriverFeedConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new DriverFeedConfig(false, null, null, null, null, "Télécharger", null);
        }
        catch
        {
            return new DriverFeedConfig(false, null, null, null, null, "Télécharger", null);
        }
    }

    private static async Task<DriverFeedConfig?> TryLoadRemoteConfigAsync(string catalogUrl)
    {
        try
        {
            // Each call creates a new HttpClient with a 6-second timeout. A timeout, network
            // error, non-success status or invalid JSON all return null, which the caller treats
            // as unreachable.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(6)
            };

            using var response = await http.GetAsync(catalogUrl);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<DriverFeedConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return null;
        }
    }
}
