/*
 * Describes the JSON shape of a targets manifest for System.Text.Json: a title, driver paths and a
 * list of targets, each with an identifier, labels, a SoC, an image URL, a firmware entry and
 * optional detection instructions. Properties bind through snake_case names, and the initializers
 * supply values for keys that are absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FlashTool
{
    public sealed class TargetsManifest
    {
        /// <summary>
        /// Defaults to 1 when the manifest omits the key.
        /// </summary>
        [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("drivers_extraction_path")] public string DriversExtractionPath { get; set; }
        [JsonPropertyName("drivers_archive_path")] public string DriversArchivePath { get; set; }
        [JsonPropertyName("targets")] public List<TargetInfo> Targets { get; set; } = new();
    }

    public sealed class TargetInfo
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("project")] public string Project { get; set; } = "";
        [JsonPropertyName("soc")] public string Soc { get; set; } = "";
        [JsonPropertyName("image_url")] public string ImageUrl { get; set; } = "";
        [JsonPropertyName("firmware")] public FirmwareInfo Firmware { get; set; } = new();
        /// <summary>
        /// Unlike Firmware, this has no initializer, so it stays null when absent.
        /// </summary>
        [JsonPropertyName("detection")] public DetectionInfo Detection { get; set; }
    }

    public sealed class DetectionInfo
    {
        /// <summary>
        /// Used when a detection object has no title of its own.
        /// </summary>
        [JsonPropertyName("title")]    public string       Title    { get; set; } = "Mode Flash / Download";
        [JsonPropertyName("steps")]    public List<string> Steps    { get; set; } = new();
        [JsonPropertyName("note")]     public string       Note     { get; set; }
        [JsonPropertyName("flash_key")] public string      FlashKey { get; set; }
    }

    public sealed class FirmwareInfo
    {
        [JsonPropertyName("version")]    public string Version    { get; set; } = "";
        [JsonPropertyName("url")]        public string Url        { get; set; }
        [JsonPropertyName("path")]       public string Path       { get; set; }
        /// <summary>
        /// Absent keys give an empty hash here but null for Url and Path.
        /// </summary>
        [JsonPropertyName("sha256")]     public string Sha256     { get; set; } = "";
        /// <summary>
        /// Defaults to 0 when absent.
        /// </summary>
        [JsonPropertyName("size_bytes")] public long   SizeBytes  { get; set; }
    }
}
