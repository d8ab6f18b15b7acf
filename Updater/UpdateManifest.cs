/*
 * Data shapes for update JSON read with System.Text.Json: a release manifest with per-channel
 * setup packages and MCU firmware, a release catalog entry, and a per-file payload manifest.
 * Attributes map each property to a camelCase JSON key, and initializer defaults stay in place
 * when a key is absent. The manifest itself picks the setup package for a channel and the firmware
 * package for a hardware variant.
 */
namespace SyneRex.Updates;

internal sealed class UpdateManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("minimumVersion")]
    public string MinimumVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("publishedUtc")]
    public DateTime PublishedUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("updateTarget")]
    public string UpdateTarget { get; set; } = "both";
    [System.Text.Json.Serialization.JsonPropertyName("hostVersion")]
    public string HostVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("win7Setup")]
    public UpdatePackage? Win7Setup { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("win10Setup")]
    public UpdatePackage? Win10Setup { get; set; } = new();

    /// <summary>
    /// Single fallback firmware, returned by GetFirmwarePackage when no variant entry matches; it
    /// may be null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mcuFirmware")]
    public FirmwareUpdatePackage? McuFirmware { get; set; }

    /// <summary>
    /// Keyed by hardware variant and left out of serialized output when null; a deserialized
    /// dictionary uses case-sensitive keys, so the lookup below scans entries instead of calling
    /// TryGetValue.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mcuFirmwares")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, FirmwareUpdatePackage>? McuFirmwares { get; set; }

    /// <summary>
    /// Returns the first entry whose key matches case-insensitively, e.g. variant "RevB" finds key
    /// "revb"; if nothing matches, the dictionary is null or the variant is null, it falls back to
    /// McuFirmware.
    /// </summary>
    internal FirmwareUpdatePackage? GetFirmwarePackage(string hardwareVariant)
    {
        if (McuFirmwares != null)
            foreach (var (k, v) in McuFirmwares)
                if (string.Equals(k, hardwareVariant, StringComparison.OrdinalIgnoreCase))
                    return v;
        return McuFirmware;
    }

    /// <summary>
    /// Only "win7" in any case selects Win7Setup; "win10", unknown text and null all select
    /// Win10Setup, and either result can be null if the JSON set it so.
    /// </summary>
    internal UpdatePackage? GetSetupPackage(string channel)
        => string.Equals(channel, UpdateChannels.Win7, StringComparison.OrdinalIgnoreCase)
            ? Win7Setup : Win10Setup;
}

/// <summary>
/// One downloadable file: its URL, expected size in bytes and SHA-256 text, which
/// UpdateSecurity.Sha256Equals accepts in any case and with separators.
/// </summary>
internal class UpdatePackage
{
    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// One catalog row linking a protocol version, release version, target and host and MCU versions to
/// a manifest URL; unset fields stay empty or zero.
/// </summary>
internal sealed class ReleaseCatalogEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("releaseVersion")]
    public string ReleaseVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("updateTarget")]
    public string UpdateTarget { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("hostVersion")]
    public string HostVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("mcuVersion")]
    public string McuVersion { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = string.Empty;
}

/// <summary>
/// A firmware download that inherits url, sizeBytes and sha256 and adds its version, CRC-32 text
/// and hardware variant.
/// </summary>
internal sealed class FirmwareUpdatePackage : UpdatePackage
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("crc32")]
    public string Crc32 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("hardwareVariant")]
    public string HardwareVariant { get; set; } = string.Empty;
}

/// <summary>
/// Lists the files of one payload for a version and channel; Files starts as an empty list, so a
/// missing key gives no entries rather than null.
/// </summary>
internal sealed class PayloadFileManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public List<PayloadFileEntry> Files { get; set; } = new();
}

/// <summary>
/// Relative path, size in bytes and SHA-256 text of one payload file.
/// </summary>
internal sealed class PayloadFileEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
