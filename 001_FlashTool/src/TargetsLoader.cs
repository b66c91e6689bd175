/*
 * Loads the targets manifest from a path and pairs it with a verification flag and a French status
 * message for display. The file is read once as bytes. Those bytes feed a SHA-256 whose lowercase
 * hex, cut to 12 characters, tags every message once the JSON parses. The same bytes, decoded as
 * UTF-8 without a leading BOM, are deserialized and handed to SignatureVerifier. Read errors and
 * malformed JSON come back as an unverified result with an empty manifest rather than as an
 * exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace FlashTool
{
    public sealed record ManifestLoadResult(TargetsManifest Manifest, bool IsVerified, string VerificationMessage);

    /// <summary>
    /// Reads Config/targets.json and checks its signature through SignatureVerifier. The manifest
    /// is returned even when it is not verified; a missing or invalid file gives an empty one.
    /// </summary>
    public static class TargetsLoader
    {
        public static ManifestLoadResult LoadManifestWithSha256(string path)
        {
            string json;
            string sha256;
            try
            {
                var bytes = File.ReadAllBytes(path);
                using (var sha = SHA256.Create())
                    sha256 = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
                // The hash covers the bytes as read, BOM included. GetString keeps a BOM as
                // U+FEFF, so the text for parsing and signature checks needs every leading U+FEFF
                // trimmed.
                json = new System.Text.UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return new ManifestLoadResult(new TargetsManifest(), false, $"Manifest introuvable : {path}");
            }
            catch (Exception ex)
            {
                return new ManifestLoadResult(new TargetsManifest(), false, $"Manifest illisible : {ex.Message}");
            }

            TargetsManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<TargetsManifest>(json);
            }
            catch (JsonException ex)
            {
                return new ManifestLoadResult(new TargetsManifest(), false, $"Manifest invalide : {ex.Message}");
            }

            if (manifest == null)
                return new ManifestLoadResult(new TargetsManifest(), false, "Manifest vide");

            // JSON that omits targets or sets it to null gets an empty collection, so callers can
            // enumerate Targets without a null check.
            manifest.Targets ??= new();
            // SHA-256 hex is always 64 characters, so the 12-character prefix cannot run past the
            // end.
            string shortHash = sha256.Substring(0, 12);
            if (!SignatureVerifier.HasSignature(json))
                return new ManifestLoadResult(manifest, false, $"Manifest non signé (SHA-256 {shortHash})");

            var signedContent = SignatureVerifier.ExtractManifestForVerification(json);
            var signature = SignatureVerifier.GetSignature(json);
            // A null from either extraction makes the result unverified, with the
            // invalid-signature message rather than the unsigned one.
            bool verified = signedContent != null && signature != null
                && SignatureVerifier.VerifySignature(signedContent, signature);
            return verified
                ? new ManifestLoadResult(manifest, true, $"Manifest vérifié (SHA-256 {shortHash})")
                : new ManifestLoadResult(manifest, false, $"Signature du manifest invalide (SHA-256 {shortHash})");
        }
    }
}
