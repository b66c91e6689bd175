/*
 * Locates the firmware package file on disk and checks it against the expected metadata.
 * ResolveFirmwarePathOrThrow turns a configured relative path into an absolute path under the
 * application folder and fails if the file is absent or no path is set. ValidateFirmwareAsync then
 * compares size and SHA-256 when those values are given. GetLocalPacCandidates lists the .pac
 * files next to the configured one, newest first, and FindNewerAlternativeFirmware picks the first
 * other file there that is newer or differs in size.
 */
namespace FlashTool;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// Offline-only firmware resolver. No internet fallback.
/// - If Path is set: resolves to local file under AppContext.BaseDirectory.
/// - Otherwise: throws an error (URL not supported in offline mode).
/// Includes SHA256 / size validation when metadata is provided.
/// </summary>
public static class FirmwareResolver
{
    public static string ResolveFirmwarePathOrThrow(TargetInfo target)
    {
        if (target?.Firmware is null)
            throw new InvalidOperationException("Target firmware info missing.");

        // Offline mode: only local Path supported
        if (!string.IsNullOrWhiteSpace(target.Firmware.Path))
        {
            // If the configured path is already rooted, Path.Combine returns it unchanged and the
            // base folder is ignored. GetFullPath then resolves any "..", so "Firmware/a.pac"
            // becomes the base folder plus Firmware\a.pac.
            var local = Path.Combine(AppContext.BaseDirectory, target.Firmware.Path!);
            var full = Path.GetFullPath(local);

            if (!File.Exists(full))
                throw new FileNotFoundException(
                    $"Firmware file not found in package.\n\n" +
                    $"Expected: {full}\n\n" +
                    $"Please re-download the complete package.",
                    full);

            return full;
        }

        // URL mode not supported in offline package
        throw new InvalidOperationException(
            "No firmware path configured in targets.json (offline mode).\n\n" +
            "URL downloads are not yet supported.");
    }

    /// <summary>
    /// Validates firmware file: Size then SHA256 (skip fields with 0/empty).
    /// Throws when mismatched — no silent swap fallback in offline mode.
    /// </summary>
    public static async Task ValidateFirmwareAsync(string firmwarePath, FirmwareInfo firmware)
    {
        if (!File.Exists(firmwarePath))
            throw new FileNotFoundException("Firmware file not found.", firmwarePath);

        // 1) Size check (cheap)
        if (firmware.SizeBytes > 0)
        {
            var actualSize = new FileInfo(firmwarePath).Length;
            if (actualSize != firmware.SizeBytes)
            {
                throw new Exception(
                    $"Firmware size mismatch.\n\n" +
                    $"Expected: {firmware.SizeBytes} bytes\n" +
                    $"Actual: {actualSize} bytes\n\n" +
                    $"Package may be corrupted. Please re-download.");
            }
        }

        // 2) SHA256 check
        if (!string.IsNullOrWhiteSpace(firmware.Sha256))
        {
            var actualSha256 = await ComputeSha256HexAsync(firmwarePath);

            // The computed hex is lowercase, and the expected value is trimmed and compared
            // ignoring case, so an uppercase hash with surrounding spaces still matches.
            if (!actualSha256.Equals(firmware.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(
                    $"Firmware checksum mismatch.\n\n" +
                    $"Expected SHA256:\n{firmware.Sha256}\n\n" +
                    $"Actual SHA256:\n{actualSha256}\n\n" +
                    $"Package may be corrupted. Please re-download.");
            }
        }
    }

    public static async Task<string> ComputeSha256HexAsync(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = await sha.ComputeHashAsync(fs);
        // SHA-256 yields 32 bytes, which ToHexString turns into 64 uppercase characters before
        // lowercasing.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static IReadOnlyList<LocalFirmwareCandidate> GetLocalPacCandidates(string? firmwarePath)
    {
        // A blank or missing path gives an empty list rather than an exception, so callers can
        // enumerate the result directly.
        if (string.IsNullOrWhiteSpace(firmwarePath) || !File.Exists(firmwarePath))
            return Array.Empty<LocalFirmwareCandidate>();

        var directory = Path.GetDirectoryName(firmwarePath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return Array.Empty<LocalFirmwareCandidate>();

        var configuredFullPath = Path.GetFullPath(firmwarePath);

        // Only the top folder is searched. The configured file itself is included and flagged by a
        // case-insensitive full-path comparison.
        return Directory.GetFiles(directory, "*.pac", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => new LocalFirmwareCandidate(
                file.FullName,
                file.Name,
                file.Length,
                file.LastWriteTime,
                string.Equals(file.FullName, configuredFullPath, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    public static LocalFirmwareCandidate? FindNewerAlternativeFirmware(string? firmwarePath)
    {
        // A null or blank path would make this constructor throw, so it gives no candidate here.
        if (string.IsNullOrWhiteSpace(firmwarePath))
            return null;
        var configuredInfo = new FileInfo(firmwarePath);

        // Candidates come newest first, so a newer file is returned before any older file whose
        // only difference is size. If the configured file is missing, the list is empty and the
        // result is null.
        return GetLocalPacCandidates(firmwarePath)
            .Where(candidate => !candidate.IsConfiguredFile)
            .FirstOrDefault(candidate =>
                candidate.LastWriteTime > configuredInfo.LastWriteTime || candidate.SizeBytes != configuredInfo.Length);
    }

    /// <summary>
    /// LastWriteTime holds local time, while the ordering above uses UTC.
    /// </summary>
    public sealed record LocalFirmwareCandidate(
        string FullPath,
        string FileName,
        long SizeBytes,
        DateTime LastWriteTime,
        bool IsConfiguredFile);
}
