/*
 * JSON model of the published update manifest, mapped with System.Text.Json property names. It
 * holds the host setup packages per Windows channel and the MCU firmware packages, either one
 * default or a map keyed by hardware variant.
 */
#nullable enable
using System.Text.Json.Serialization;

namespace SyneRex.Updates;

/// <summary>已发布的公开更新清单。</summary>
internal sealed class UpdateManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    [JsonPropertyName("minimumVersion")]
    public string MinimumVersion { get; set; } = string.Empty;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("publishedUtc")]
    public DateTime PublishedUtc { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "both" when the manifest leaves the field out.
    /// </summary>
    [JsonPropertyName("updateTarget")]
    public string UpdateTarget { get; set; } = "both";

    [JsonPropertyName("hostVersion")]
    public string HostVersion { get; set; } = string.Empty;
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; } = 1;
    [JsonPropertyName("win7Setup")]
    public UpdatePackage Win7Setup { get; set; } = new();

    [JsonPropertyName("win10Setup")]
    public UpdatePackage Win10Setup { get; set; } = new();

    [JsonPropertyName("mcuFirmware")]
    public FirmwareUpdatePackage? McuFirmware { get; set; }

    /// <summary>
    /// Optional per-variant firmware map, left out of the JSON when null; when present it takes
    /// precedence over the single mcuFirmware entry.
    /// </summary>
    [JsonPropertyName("mcuFirmwares")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, FirmwareUpdatePackage>? McuFirmwares { get; set; }

    /// <summary>
    /// Keys are matched ignoring case; when nothing matches or the map is absent, the single
    /// McuFirmware is returned, which may itself be null.
    /// </summary>
    internal FirmwareUpdatePackage? GetFirmwarePackage(string hardwareVariant)
    {
        if (McuFirmwares is not null)
        {
            foreach (var entry in McuFirmwares)
            {
                if (string.Equals(entry.Key, hardwareVariant, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
            }
        }
        return McuFirmware;
    }

    /// <summary>
    /// Only "win7", in any case, selects Win7Setup; every other channel value gets Win10Setup.
    /// </summary>
    internal UpdatePackage? GetSetupPackage(string channel)
    {
        return string.Equals(channel, "win7", StringComparison.OrdinalIgnoreCase)
            ? Win7Setup
            : Win10Setup;
    }

}
