/*
 * Checks for application updates against a signed manifest, downloads and verifies update
 * packages, and starts a separate updater process. CheckAsync first asks a release catalog which
 * manifest URL to use. It then downloads the manifest and its detached signature, verifies and
 * validates them, and rejects versions below the highest one recorded. Only then does it cache the
 * manifest and state on disk; if any online step fails, it falls back to the re-verified cached
 * copy. The verified bytes, signature and URI stay in instance fields, so LaunchUpdater can later
 * hand the same manifest URL to the updater. Package downloads are checked against the manifest's
 * size and SHA-256 before they are moved into their final place.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRex.Updates;

/// <summary>
/// Owns one HttpClient for every request, so instances must be disposed. The active-manifest fields
/// are filled by CheckAsync and read by LaunchUpdater, so a check has to succeed online before the
/// updater can be launched.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    internal const string DefaultManifestUrl = "https://download.vendor.example/stable/update.json";
    internal const string DefaultReleaseCatalogUrl = "https://vendor.example/machines/api/latest-release.php";
    /// <summary>
    /// ValidateManifest rejects any SchemaVersion outside the inclusive range from this minimum to
    /// the maximum below; with both set to 4, only schema 4 passes.
    /// </summary>
    private const int MinimumSupportedSchemaVersion = 4;
    private const int MaximumSupportedSchemaVersion = 4;
    private const int OfflineGraceDays = 0;
    private const int RequestTimeoutSeconds = 15;
    /// <summary>
    /// The signature file sits next to the cached manifest, so the offline path can verify the
    /// cached bytes again before trusting them.
    /// </summary>
    private const string CachedManifestFileName = "update-cache.json";
    private const string CachedSignatureFileName = "update-cache.json.sig";
    private const string UpdateStateFileName = "update-state.json";
    /// <summary>
    /// Selects the setup package from the manifest and is passed to the updater as its channel. It
    /// must also match the channel named in a delta base manifest.
    /// </summary>
    private const string WindowsVariant = "win10";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Raw verified manifest bytes from the last check, whether online or cached; cleared when the
    /// service reports that no release exists.
    /// </summary>
    private byte[]? _activeManifestBytes;
    private string? _activeSignature;
    /// <summary>
    /// Set only when the manifest was fetched online. LaunchUpdater requires it, so a check served
    /// from the cache cannot launch the updater.
    /// </summary>
    private Uri? _activeManifestUri;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for manifest,
    /// catalog and state JSON alike.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    internal UpdateService()
    {
        // The whole-request timeout is 15 seconds (net48's handler has no separate connect
        // timeout). The request timeout also bounds package downloads.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
        };
        // The user agent carries the running version; for example, an informational version
        // 1.4.2+abc yields the product token SyneRex/1.4.2.
        _httpClient.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("SyneRex", GetCurrentVersionDisplay()));
    }

    /// <summary>
    /// Recomputed from assembly attributes on every access rather than stored.
    /// </summary>
    internal string CurrentVersionDisplay => GetCurrentVersionDisplay();

    /// <summary>
    /// Failures after directory setup, including cancellation, are turned into results rather than
    /// thrown. The manifest and state are written only after signature, validation and
    /// version-floor checks pass, so a rejected manifest never replaces the cached one.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // Runs before any cache or state file is read or written below.
        AppPaths.EnsureRuntimeDirectories();

        Exception? onlineFailure = null;
        try
        {
            (UpdateManifest manifest, byte[] raw, string signature) = await DownloadAndVerifyManifestAsync(cancellationToken);
            // Runs before anything is stored. A manifest older than the floor throws into the
            // offline fallback and leaves the cache and state untouched.
            EnsureManifestIsNotRolledBack(manifest);
            _activeManifestBytes = raw;
            _activeSignature = signature;
            SaveCachedManifest(raw, signature);
            // Records the manifest's LatestVersion as the new highest version, which later online
            // checks use as their floor.
            SaveLastSuccessfulCheck(DateTime.UtcNow, manifest.LatestVersion);
            return EvaluateManifest(manifest, true);
        }
        catch (NoReleaseAvailableException)
        {
            InvalidateCachedManifest();
            _activeManifestBytes = null;
            _activeSignature = null;
            _activeManifestUri = null;
            return new UpdateCheckResult
            {
                CanContinue = true,
                IsOnline = true,
                CurrentVersion = CurrentVersionDisplay,
                LatestVersion = CurrentVersionDisplay,
                Message = "更新服务器当前没有启用的版本。"
            };
        }
        catch (Exception ex)
        {
            // The service is offline or returned an invalid response.
            onlineFailure = ex;
        }

        // Offline fallback: the cached manifest is verified again with its stored signature before
        // use. Any failure here, including a missing cache file, leads to the permissive result in
        // the catch below.
        try
        {
            (UpdateManifest cachedManifest, byte[] cachedRaw, string cachedSignature) =
                LoadAndVerifyCachedManifest();
            _activeManifestBytes = cachedRaw;
            _activeSignature = cachedSignature;
            // Cleared so that LaunchUpdater refuses to run from cached data.
            _activeManifestUri = null;
            UpdateCheckResult cachedResult = EvaluateManifest(cachedManifest, false);
            DateTime? lastSuccessfulCheck = LoadLastSuccessfulCheck();
            bool withinGracePeriod = true;

            // A mandatory update recorded in the cache still blocks startup while offline, because
            // EvaluateManifest already set CanContinue to false; only the message is replaced.
            if (cachedResult.UpdateRequired)
            {
                return cachedResult.WithMessage("无法连接更新服务器，但缓存记录要求强制升级。请检查网络后重试。");
            }

            if (!withinGracePeriod)
            {
                return new UpdateCheckResult
                {
                    CanContinue = false,
                    IsOnline = false,
                    CurrentVersion = CurrentVersionDisplay,
                    LatestVersion = cachedManifest.LatestVersion,
                    Manifest = cachedManifest,
                    SetupPackage = cachedManifest.GetSetupPackage(WindowsVariant),
                    Message = $"超过 {OfflineGraceDays} 天未成功检查更新，请联网后重试。"
                };
            }

            return cachedResult.WithMessage(
                "更新服务器暂时不可用，正在使用缓存版本信息；当前离线启动不受时间限制。");
        }
        catch
        {
            return new UpdateCheckResult
            {
                CanContinue = true,
                IsOnline = false,
                CurrentVersion = CurrentVersionDisplay,
                Message = "首次更新检查未完成，当前允许离线启动。" +
                    (onlineFailure is null ? string.Empty : $" ({onlineFailure.Message})")
            };
        }
    }

    /// <summary>
    /// Uses the manifest's single firmware slot. It throws if the check carried no manifest or the
    /// manifest has no firmware.
    /// </summary>
    internal async Task<string> DownloadFirmwareAsync(
        UpdateCheckResult check,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        FirmwareUpdatePackage package = check.Manifest?.McuFirmware
            ?? throw new InvalidOperationException("The signed manifest does not contain MCU firmware.");
        return await DownloadFirmwareAsync(check, package, progress, cancellationToken);
    }

    /// <summary>
    /// Accepts a package only if it is the manifest's McuFirmware object or equal to a value in its
    /// McuFirmwares map, so only packages from the verified manifest are downloaded.
    /// </summary>
    internal async Task<string> DownloadFirmwareAsync(
        UpdateCheckResult check,
        FirmwareUpdatePackage package,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        if (check.Manifest is null ||
            (!ReferenceEquals(check.Manifest.McuFirmware, package) &&
             check.Manifest.McuFirmwares?.Values.Contains(package) != true))
        {
            throw new InvalidDataException("Firmware is not part of the signed manifest.");
        }

        if (!UpdateVersion.TryParse(package.Version, out _))
        {
            throw new InvalidDataException("The signed manifest contains an invalid MCU firmware version.");
        }

        // The firmware version takes the place of the release version in the fallback file name.
        return await DownloadPackageFileAsync(package, package.Version, progress, cancellationToken);
    }

    /// <summary>
    /// Returns an existing file at the target path at once if it already matches the package's size
    /// and hash. Otherwise it downloads to a .partial file, enforces the declared size while
    /// streaming, verifies the result, and only then renames it over the final path.
    /// </summary>
    private async Task<string> DownloadPackageFileAsync(
        UpdatePackage package,
        string latestVersion,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        Uri uri = ValidateHttpsUri(package.Url, "package URL");
        // Only the last segment of the URL path is kept as the file name.
        string fileName = Path.GetFileName(uri.LocalPath);
        // Names without a .zip, .exe or .bin extension are replaced; for example, a URL ending in
        // /download with version 2.1 is saved as Host-2.1-win10.zip.
        if (string.IsNullOrWhiteSpace(fileName) ||
            (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
             !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
             !fileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)))
        {
            fileName = $"Host-{latestVersion}-{WindowsVariant}.zip";
        }

        string finalPath = AppPaths.GetUpdatePath(fileName);
        bool verified = File.Exists(finalPath) && await VerifyPackageAsync(finalPath, package, cancellationToken);
        if (verified)
        {
            progress?.Report(100);
            return finalPath;
        }

        string partialPath = finalPath + ".partial";
        // A partial file left by an interrupted run is removed here, because the stream below
        // opens with CreateNew, which throws if the file already exists.
        if (File.Exists(partialPath))
        {
            File.Delete(partialPath);
        }

        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered whole in
        // memory.
        using var response = await _httpClient.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // Progress uses the server's Content-Length when present and otherwise the manifest's
        // size; for example, 50 MB read of 200 MB reports 25.
        long contentLength = response.Content.Headers.ContentLength ?? package.SizeBytes;
        using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var destination = new FileStream(
            partialPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] buffer = new byte[1024 * 1024];
        long total = 0;
        while (true)
        {
            int count = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (count == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            total += count;
            // Checked after each write, so at most one buffer past the declared size reaches disk
            // before the download aborts. The partial file is then removed at the start of the
            // next attempt.
            if (total > package.SizeBytes)
            {
                throw new InvalidDataException("下载数据超过签名清单声明的更新包大小。");
            }
            if (contentLength > 0)
            {
                // Capped at 99, so 100 is reported only after verification and the move; for
                // example, 3 MB read against a stated 2 MB would compute 150 and report 99.
                progress?.Report(Math.Clamp((int)(total * 100 / contentLength), 0, 99));
            }
        }

        await destination.FlushAsync(cancellationToken);
        // Closed before hashing and moving, because the write handle was opened with
        // FileShare.None and would block both.
        destination.Close();

        if (!await VerifyPackageAsync(partialPath, package, cancellationToken))
        {
            File.Delete(partialPath);
            throw new InvalidDataException("下载包大小或 SHA-256 校验失败。");
        }

        // Overwrite replaces a file at the final path that failed verification earlier.
        File.Move(partialPath, finalPath, overwrite: true);
        progress?.Report(100);
        return finalPath;
    }

    /// <summary>
    /// Requires the manifest URI from an online check and the root marker. It copies the updater to
    /// a uniquely named file in the runner directory and starts that copy with this process id, the
    /// app directory, manifest URL, channel, target version and language. It neither waits for the
    /// updater nor exits the app.
    /// </summary>
    internal void LaunchUpdater(UpdateCheckResult check)
    {
        if (_activeManifestBytes is null || string.IsNullOrWhiteSpace(_activeSignature) ||
            _activeManifestUri is null)
        {
            throw new InvalidOperationException("Verified update manifest is unavailable.");
        }
        if (!AppPaths.HasRootMarker())
        {
            throw new InvalidOperationException("更新根目录缺少标记文件 synerex.root。");
        }

        string sourceDownloader = Path.Combine(
            AppPaths.AppDirectory,
            "SyneRexDownloader.exe");
        if (!File.Exists(sourceDownloader))
        {
            throw new FileNotFoundException("Updater executable was not found.", sourceDownloader);
        }

        // Launch from a separate runner directory.
        string runnerPath = Path.Combine(
            AppPaths.DownloaderRunnerDirectory,
            $"SyneRexDownloader-{Guid.NewGuid():N}.exe");
        // A new GUID name per launch keeps copies from colliding with earlier runners; with
        // overwrite set to false, a collision would throw instead of replacing a file.
        File.Copy(sourceDownloader, runnerPath, overwrite: false);

        var startInfo = new ProcessStartInfo
        {
            FileName = runnerPath,
            WorkingDirectory = AppPaths.DownloaderRunnerDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--app-dir");
        startInfo.ArgumentList.Add(AppPaths.AppDirectory);
        startInfo.ArgumentList.Add("--manifest-url");
        startInfo.ArgumentList.Add(_activeManifestUri.AbsoluteUri);
        startInfo.ArgumentList.Add("--channel");
        startInfo.ArgumentList.Add(WindowsVariant);
        startInfo.ArgumentList.Add("--version");
        // This is the host version chosen by EvaluateManifest, which for schema 3 and later can
        // differ from the manifest's LatestVersion.
        startInfo.ArgumentList.Add(check.LatestVersion);
        startInfo.ArgumentList.Add("--language");
        // Any language other than English is passed as zh.
        startInfo.ArgumentList.Add(AppLocalization.CurrentLanguage == AppUiLanguage.English ? "en" : "zh");

        using Process process = Process.Start(startInfo) ??
            throw new InvalidOperationException("Updater process could not be started.");
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task<(UpdateManifest Manifest, byte[] Raw, string Signature)> DownloadAndVerifyManifestAsync(
        CancellationToken cancellationToken)
    {
        // The SYNEREX variable takes precedence over the VISIONPICKPLACE one, and the default URL
        // is used only if neither is set. A catalog entry with a non-empty manifest URL then
        // overrides all three.
        string manifestUrl = Environment.GetEnvironmentVariable("SYNEREX_UPDATE_MANIFEST_URL")
            ?? Environment.GetEnvironmentVariable("VISIONPICKPLACE_UPDATE_MANIFEST_URL")
            ?? DefaultManifestUrl;
        // Catalog errors other than no-release are ignored only when the default catalog URL is in
        // use. With a custom catalog URL from the environment, any catalog error propagates and
        // the online check fails.
        ReleaseCatalogEntry? catalog = null;
        string configuredCatalog = Environment.GetEnvironmentVariable("SYNEREX_RELEASE_CATALOG_URL")
            ?? DefaultReleaseCatalogUrl;
        try
        {
            using HttpResponseMessage catalogResponse = await _httpClient.GetAsync(
                ValidateHttpsUri(configuredCatalog, "release catalog URL"),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // The body is read before the status check so that a 404 can be inspected for the
            // no-release marker; any other 404 fails in EnsureSuccessStatusCode.
            byte[] catalogBytes = await catalogResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            if (catalogResponse.StatusCode == HttpStatusCode.NotFound &&
                IsNoReleaseResponse(catalogBytes))
            {
                throw new NoReleaseAvailableException();
            }
            catalogResponse.EnsureSuccessStatusCode();
            catalog = JsonSerializer.Deserialize<ReleaseCatalogEntry>(catalogBytes, _jsonOptions);
            if (catalog is not null && !string.IsNullOrWhiteSpace(catalog.ManifestUrl))
            {
                manifestUrl = catalog.ManifestUrl;
            }
        }
        catch (NoReleaseAvailableException)
        {
            throw;
        }
        catch when (string.Equals(configuredCatalog, DefaultReleaseCatalogUrl, StringComparison.OrdinalIgnoreCase))
        {
            // Preserve compatibility with builds deployed before this catalog.
        }

        Uri manifestUri = ValidateHttpsUri(manifestUrl, "manifest URL");
        // The signature URL is the manifest URL with .sig appended, so a/update.json is paired
        // with a/update.json.sig.
        Uri signatureUri = new(manifestUri.AbsoluteUri + ".sig");
        byte[] raw = await _httpClient.GetByteArrayAsync(manifestUri, cancellationToken);
        string signature = await _httpClient.GetStringAsync(signatureUri, cancellationToken);
        (UpdateManifest manifest, byte[] verifiedRaw, string verifiedSignature) =
            ParseAndVerifyManifest(raw, signature);
        // The catalog is cross-checked only when it was read; if the default catalog failed, the
        // manifest is accepted on its signature and validation alone.
        if (catalog is not null)
        {
            ValidateCatalogMatchesManifest(catalog, manifest);
        }
        // Stored only after the signature, validation and catalog checks have all passed.
        _activeManifestUri = manifestUri;
        return (manifest, verifiedRaw, verifiedSignature);
    }

    /// <summary>
    /// Returns true only for a JSON object whose error property equals no_release in any letter
    /// case; malformed JSON returns false and the 404 is handled as a plain error.
    /// </summary>
    private static bool IsNoReleaseResponse(byte[] response)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(response);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out JsonElement error) &&
                string.Equals(error.GetString(), "no_release", StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The catalog's host version is compared with HostVersion, or with LatestVersion when
    /// HostVersion is blank. The MCU version is compared only for the targets mcu or both, and
    /// protocol versions must be exactly equal. For example, a target of host ignores the catalog's
    /// McuVersion.
    /// </summary>
    private static void ValidateCatalogMatchesManifest(ReleaseCatalogEntry catalog, UpdateManifest manifest)
    {
        string expectedHostVersion = string.IsNullOrWhiteSpace(manifest.HostVersion)
            ? manifest.LatestVersion
            : manifest.HostVersion;
        string expectedMcuVersion = manifest.McuFirmware?.Version ?? string.Empty;
        string expectedTarget = catalog.UpdateTarget.ToLowerInvariant();
        bool metadataMatches = UpdateVersion.AreEquivalent(catalog.ReleaseVersion, manifest.LatestVersion) &&
            string.Equals(expectedTarget, manifest.UpdateTarget, StringComparison.OrdinalIgnoreCase) &&
            UpdateVersion.AreEquivalent(catalog.HostVersion, expectedHostVersion) &&
            ((expectedTarget != "mcu" && expectedTarget != "both") ||
                UpdateVersion.AreEquivalent(catalog.McuVersion, expectedMcuVersion));
        if (!metadataMatches || catalog.ProtocolVersion != manifest.ProtocolVersion)
        {
            throw new InvalidDataException("Release catalog does not match the signed update manifest.");
        }
    }

    /// <summary>
    /// Both files must exist; a missing one throws, which CheckAsync turns into its permissive
    /// offline result.
    /// </summary>
    private (UpdateManifest Manifest, byte[] Raw, string Signature) LoadAndVerifyCachedManifest()
    {
        string manifestPath = AppPaths.GetUpdatePath(CachedManifestFileName);
        string signaturePath = AppPaths.GetUpdatePath(CachedSignatureFileName);
        byte[] raw = File.ReadAllBytes(manifestPath);
        string signature = File.ReadAllText(signaturePath);
        return ParseAndVerifyManifest(raw, signature);
    }

    /// <summary>
    /// The signature covers the exact raw bytes, so verification runs before deserialization and
    /// the same bytes are returned for caching. The returned signature is trimmed, so stored text
    /// has no surrounding whitespace.
    /// </summary>
    private (UpdateManifest Manifest, byte[] Raw, string Signature) ParseAndVerifyManifest(
        byte[] raw,
        string signature)
    {
        if (!UpdateSecurity.VerifyManifestSignature(raw, signature))
        {
            throw new InvalidDataException("Update manifest signature is invalid.");
        }

        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, _jsonOptions)
            ?? throw new InvalidDataException("Update manifest is empty.");
        ValidateManifest(manifest);
        return (manifest, raw, signature.Trim());
    }

    /// <summary>
    /// Schema 3 and later read UpdateTarget and HostVersion, while earlier schemas treat the target
    /// as both and the host version as LatestVersion. An update is required when running below
    /// MinimumVersion, or when the manifest is mandatory and a host update exists. Example: current
    /// 1.0, minimum 1.0, host 1.2 and Mandatory false give UpdateAvailable true, UpdateRequired
    /// false and CanContinue true.
    /// </summary>
    private UpdateCheckResult EvaluateManifest(UpdateManifest manifest, bool isOnline)
    {
        // Any unparsable version throws. In CheckAsync, this sends an online result to the cache
        // path, and a cached one to the permissive result.
        if (!UpdateVersion.TryParse(CurrentVersionDisplay, out Version current) ||
            !UpdateVersion.TryParse(manifest.LatestVersion, out Version latest) ||
            !UpdateVersion.TryParse(manifest.MinimumVersion, out Version minimum))
        {
            throw new InvalidDataException("The current or manifest version is invalid.");
        }

        string releaseTarget = manifest.SchemaVersion >= 3 ? manifest.UpdateTarget.ToLowerInvariant() : "both";
        string hostVersion = manifest.SchemaVersion >= 3 ? manifest.HostVersion : manifest.LatestVersion;
        if (!UpdateVersion.TryParse(hostVersion, out Version host))
        {
            throw new InvalidDataException("Manifest Host version is invalid.");
        }

        bool hostUpdateAvailable = (releaseTarget == "host" || releaseTarget == "both") && current < host;
        // The MinimumVersion rule applies whatever the target, so even an MCU-only release can
        // block an outdated host.
        bool updateRequired = current < minimum || (manifest.Mandatory && hostUpdateAvailable);
        UpdatePackage? package = manifest.GetSetupPackage(WindowsVariant);
        return new UpdateCheckResult
        {
            CanContinue = !updateRequired,
            UpdateAvailable = hostUpdateAvailable,
            UpdateRequired = updateRequired,
            IsOnline = isOnline,
            CurrentVersion = CurrentVersionDisplay,
            LatestVersion = hostVersion,
            Manifest = manifest,
            SetupPackage = package,
            Message =
                updateRequired
                    ? $"当前版本 V{CurrentVersionDisplay} 必须升级到 V{hostVersion}。"
                    : hostUpdateAvailable
                        ? $"发现 Host 新版本 V{hostVersion}。"
                        : releaseTarget == "mcu"
                            ? $"发现 MCU 固件版本 V{manifest.McuFirmware?.Version}，连接 MCU 后可升级。"
                            : "当前已经是允许使用的版本。"
        };
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule; nothing is returned, so a manifest
    /// that gets past this call has passed every check below.
    /// </summary>
    private void ValidateManifest(UpdateManifest manifest)
    {
        if (manifest.SchemaVersion < MinimumSupportedSchemaVersion ||
            manifest.SchemaVersion > MaximumSupportedSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported update schema: {manifest.SchemaVersion}");
        }
        if (!UpdateVersion.TryParse(manifest.LatestVersion, out Version? latest) ||
            !UpdateVersion.TryParse(manifest.MinimumVersion, out Version? minimum) ||
            minimum > latest)
        {
            throw new InvalidDataException("Manifest version range is invalid.");
        }

        // Both setup packages are validated, not just the one this service uses.
        ValidatePackage(manifest.Win7Setup, "win7 Setup");
        ValidatePackage(manifest.Win10Setup, "win10 Setup");
        string releaseTarget = manifest.SchemaVersion >= 3 ? manifest.UpdateTarget.ToLowerInvariant() : "both";
        // MCU firmware is required for schema 2 or later when the target is mcu or both. Its CRC32
        // must be exactly eight hex digits, and under schema 2 its version must equal
        // LatestVersion.
        bool hasMcu = manifest.SchemaVersion >= 2 &&
            (releaseTarget == "mcu" || releaseTarget == "both");
        if (hasMcu)
        {
            FirmwareUpdatePackage package = manifest.McuFirmware ??
                throw new InvalidDataException("Schema 2 requires an MCU firmware package.");
            ValidatePackage(package, "MCU firmware");
            if (!UpdateVersion.TryParse(package.Version, out _) ||
                (manifest.SchemaVersion == 2 && !UpdateVersion.AreEquivalent(package.Version, manifest.LatestVersion)) ||
                package.Crc32.Length != 8 || !package.Crc32.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("MCU firmware version or CRC32 is invalid.");
            }
        }
        // A non-empty firmware map requires the single McuFirmware slot to detect as Axis24. It
        // accepts only the keys 24Y and 32Y in any letter case, each once, and each package must
        // detect as its key's variant. Every package must share McuFirmware's version and carry an
        // eight-hex-digit CRC32.
        if (manifest.McuFirmwares is { Count: > 0 })
        {
            if (MainForm.DetectFirmwareHardwareVariant(
                    manifest.McuFirmware?.HardwareVariant,
                    manifest.McuFirmware?.Url) != MCU_HARDWARE_VARIANT.Axis24)
            {
                throw new InvalidDataException("The legacy firmware slot must remain 24Y.");
            }
            // Case-insensitive, so keys such as 24y and 24Y count as a duplicate and are rejected.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, FirmwareUpdatePackage> entry in manifest.McuFirmwares)
            {
                MCU_HARDWARE_VARIANT variant = entry.Key.ToUpperInvariant() switch
                {
                    "24Y" => MCU_HARDWARE_VARIANT.Axis24,
                    "32Y" => MCU_HARDWARE_VARIANT.Axis32,
                    _ => MCU_HARDWARE_VARIANT.Unknown
                };
                FirmwareUpdatePackage package = entry.Value;
                if (variant == MCU_HARDWARE_VARIANT.Unknown || !seen.Add(entry.Key) || package is null ||
                    MainForm.DetectFirmwareHardwareVariant(package.HardwareVariant, package.Url) != variant)
                {
                    throw new InvalidDataException("Firmware map contains an invalid or conflicting hardware model.");
                }
                ValidatePackage(package, $"MCU {entry.Key}");
                if (!UpdateVersion.AreEquivalent(package.Version, manifest.McuFirmware?.Version) ||
                    package.Crc32.Length != 8 || !package.Crc32.All(Uri.IsHexDigit))
                {
                    throw new InvalidDataException("Firmware map version or CRC32 is invalid.");
                }
            }
        }
        // Schema 3 and later need a known target, a parsable HostVersion and a positive
        // ProtocolVersion.
        if (manifest.SchemaVersion >= 3)
        {
            string target = manifest.UpdateTarget.ToLowerInvariant();
            if (!(target == "host" || target == "mcu" || target == "both") ||
                !UpdateVersion.TryParse(manifest.HostVersion, out _) ||
                manifest.ProtocolVersion <= 0)
            {
                throw new InvalidDataException("Schema 3 release target, Host version, or protocol version is invalid.");
            }
        }
    }

    /// <summary>
    /// Each package needs an absolute HTTPS URL, a SHA-256 that normalizes to 64 characters, and a
    /// positive size.
    /// </summary>
    private static void ValidatePackage(UpdatePackage package, string name)
    {
        ValidateHttpsUri(package.Url, $"{name} package URL");
        string sha256 = UpdateSecurity.NormalizeSha256(package.Sha256);
        if (sha256.Length != 64)
        {
            throw new InvalidDataException($"{name} package SHA-256 is invalid.");
        }
        if (package.SizeBytes <= 0)
        {
            throw new InvalidDataException($"{name} package size is invalid.");
        }
    }

    /// <summary>
    /// The scheme comparison ignores case; relative URLs and plain http are rejected.
    /// </summary>
    private static Uri ValidateHttpsUri(string value, string description)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{description} must be an absolute HTTPS URL.");
        }
        return uri;
    }

    private static string GetCurrentVersionDisplay()
    {
        Assembly assembly = typeof(UpdateService).Assembly;
        string? informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int metadataStart = informational.IndexOf('+');
            return metadataStart >= 0 ? informational[..metadataStart] : informational;
        }

        Version? version = assembly.GetName().Version;
        return version is null ? "0.0" : $"{version.Major}.{version.Minor}";
    }

    /// <summary>
    /// A SizeBytes of zero or less skips the length check and relies on the hash alone. The length
    /// check runs first, so a file of the wrong size is rejected without being hashed.
    /// </summary>
    private async Task<bool> VerifyPackageAsync(
        string path,
        UpdatePackage package,
        CancellationToken cancellationToken)
    {
        FileInfo info = new(path);
        if (!info.Exists || (package.SizeBytes > 0 && info.Length != package.SizeBytes))
        {
            return false;
        }
        string actual = await UpdateSecurity.ComputeSha256Async(path, cancellationToken);
        return UpdateSecurity.Sha256Equals(actual, package.Sha256);
    }

    /// <summary>
    /// Decides whether a package's base-manifest.json describes exactly the installed files. It
    /// requires schema 1, a version equal to currentVersion and the same channel. Every file under
    /// the app directory, except the top-level Data and Updates folders, must match by relative
    /// path, size and SHA-256, with nothing extra or missing. Any problem gives false; only
    /// cancellation propagates.
    /// </summary>
    private async Task<bool> CanApplyDeltaAsync(
        string packagePath,
        string currentVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(packagePath);
            // SingleOrDefault throws if two entries match, and the catch below turns that into
            // false; backslashes are normalized so archives built with Windows separators still
            // match.
            ZipArchiveEntry? entry = archive.Entries.SingleOrDefault(candidate =>
                string.Equals(
                    candidate.FullName.Replace('\\', '/'), "base-manifest.json",
                    StringComparison.OrdinalIgnoreCase));
            // Empty entries, and entries whose stated length exceeds 16 MiB, are refused before
            // being read into memory.
            if (entry is null || entry.Length <= 0 || entry.Length > 16 * 1024 * 1024)
            {
                return false;
            }

            byte[] raw;
            using (Stream stream = entry.Open())
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer, cancellationToken);
                raw = buffer.ToArray();
            }
            PayloadFileManifest expected = JsonSerializer.Deserialize<PayloadFileManifest>(raw, _jsonOptions)
                ?? throw new InvalidDataException("Delta base manifest is empty.");
            if (expected.SchemaVersion != 1 ||
                !UpdateVersion.AreEquivalent(expected.Version, currentVersion) ||
                !string.Equals(expected.Channel, WindowsVariant, StringComparison.OrdinalIgnoreCase) ||
                expected.Files.Count == 0 || expected.Files.Count > 20_000)
            {
                return false;
            }
            var byPath = new Dictionary<string, PayloadFileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (PayloadFileEntry item in expected.Files)
            {
                string normalized = NormalizePayloadPath(item.Path);
                if (item.SizeBytes < 0 ||
                    UpdateSecurity.NormalizeSha256(item.Sha256).Length != 64 ||
                    !byPath.TryAdd(normalized, item))
                {
                    return false;
                }
            }

            List<string> actualFiles = EnumerateApplicationFiles(AppPaths.AppDirectory).ToList();
            // The map keys are unique, so equal counts plus a successful lookup for every actual
            // file prove the two sets are the same.
            if (actualFiles.Count != byPath.Count)
            {
                return false;
            }
            foreach (string filePath in actualFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Actual paths go through the same normalization as manifest paths, so the lookup
                // compares like with like.
                string relative = NormalizePayloadPath(Path.GetRelativePath(AppPaths.AppDirectory, filePath));
                if (!byPath.TryGetValue(relative, out PayloadFileEntry? existing))
                {
                    return false;
                }
                var info = new FileInfo(filePath);
                if (info.Length != existing.SizeBytes)
                {
                    return false;
                }
                string actual = await UpdateSecurity.ComputeSha256Async(filePath, cancellationToken);
                if (!UpdateSecurity.Sha256Equals(actual, existing.Sha256))
                {
                    return false;
                }
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields full paths lazily. Reparse-point checks therefore throw during enumeration, where
    /// CanApplyDeltaAsync catches them.
    /// </summary>
    private static IEnumerable<string> EnumerateApplicationFiles(string directory)
        => EnumerateApplicationFilesRecursive(directory, directory);

    private static IEnumerable<string> EnumerateApplicationFilesRecursive(string rootDirectory, string currentDirectory)
    {
        foreach (string filePath in Directory.EnumerateFiles(currentDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            if ((File.GetAttributes(filePath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Application directory contains a file reparse point.");
            }
            yield return filePath;
        }
        foreach (string directory in Directory.EnumerateDirectories(currentDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            // Data and Updates are skipped only directly under the root; folders with those names
            // deeper down are still included.
            if (string.Equals(currentDirectory, rootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(directory);
                if (string.Equals(name, "Data", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Updates", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }
            // Directory reparse points are refused rather than followed, so links cannot add files
            // from outside the app directory.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Application directory contains a directory reparse point.");
            }
            foreach (string filePath in EnumerateApplicationFilesRecursive(rootDirectory, directory))
            {
                yield return filePath;
            }
        }
    }

    /// <summary>
    /// Converts backslashes to slashes and drops trailing slashes, then rejects paths that are
    /// empty or rooted, or that have empty, . or .. segments. For example, bin\app.dll becomes
    /// bin/app.dll, while ../x and a//b throw. The resolved full path must also start with the app
    /// directory plus a separator.
    /// </summary>
    private static string NormalizePayloadPath(string value)
    {
        string normalized = value.Replace('\\', '/').TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.StartsWith("/", StringComparison.Ordinal) ||
            Path.IsPathRooted(normalized) ||
            normalized.Split('/').Any(part => string.IsNullOrWhiteSpace(part) || part == "." || part == ".."))
        {
            throw new InvalidDataException("Payload manifest contains an unsafe path.");
        }
        string fullPath = Path.GetFullPath(Path.Combine(
            AppPaths.AppDirectory, normalized.Replace('/', Path.DirectorySeparatorChar)));
        string root = AppPaths.AppDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Payload manifest path escaped the application directory.");
        }
        return normalized;
    }

    /// <summary>
    /// The two files are written one after the other. A pair left mismatched by an interruption
    /// fails signature verification on load, and the offline path then falls back to its permissive
    /// result.
    /// </summary>
    private void SaveCachedManifest(byte[] raw, string signature)
    {
        AtomicWriteAllBytes(AppPaths.GetUpdatePath(CachedManifestFileName), raw);
        AtomicWriteAllText(AppPaths.GetUpdatePath(CachedSignatureFileName), signature.Trim());
    }

    private static void InvalidateCachedManifest()
    {
        // Stale installers must not be offered once the service returns
        // the structured no_release response.
        foreach (string file in new[] { CachedManifestFileName, CachedSignatureFileName })
        {
            try
            {
                File.Delete(AppPaths.GetUpdatePath(file));
            }
            catch
            {
                // A failed cleanup must not hide a valid no-release response.
            }
        }
    }

    /// <summary>
    /// The floor is the higher of the running version and the recorded highest manifest version,
    /// starting from 0.0. For example, running 1.2 with a recorded 1.5 rejects a manifest at 1.4.
    /// An unreadable state file leaves the running version as the floor.
    /// </summary>
    private void EnsureManifestIsNotRolledBack(UpdateManifest manifest)
    {
        if (!UpdateVersion.TryParse(manifest.LatestVersion, out Version? manifestVersion))
        {
            throw new InvalidDataException("The update manifest version is invalid.");
        }
        Version highest = new(0, 0);
        if (UpdateVersion.TryParse(CurrentVersionDisplay, out Version? current) && current > highest)
        {
            highest = current;
        }
        if (UpdateVersion.TryParse(LoadUpdateState()?.HighestManifestVersion, out Version? recorded) &&
            recorded > highest)
        {
            highest = recorded;
        }
        if (manifestVersion < highest)
        {
            throw new InvalidDataException(
                $"The update service offered V{manifest.LatestVersion}, " +
                $"which is older than the recorded V{highest}.");
        }
    }

    /// <summary>
    /// Replaces the whole state file. The caller passes a version already checked against the
    /// floor, so the recorded value does not fall below an earlier parsable one.
    /// </summary>
    private void SaveLastSuccessfulCheck(DateTime utc, string highestManifestVersion)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new UpdateState
        {
            LastSuccessfulCheckUtc = utc,
            HighestManifestVersion = highestManifestVersion
        }, _jsonOptions);
        AtomicWriteAllBytes(AppPaths.GetUpdatePath(UpdateStateFileName), bytes);
    }

    /// <summary>
    /// Null when the state file is missing or unreadable.
    /// </summary>
    private DateTime? LoadLastSuccessfulCheck()
    {
        return LoadUpdateState()?.LastSuccessfulCheckUtc.ToUniversalTime();
    }

    /// <summary>
    /// Any read or parse error yields null, so a corrupt state file behaves like a missing one.
    /// </summary>
    private UpdateState? LoadUpdateState()
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(AppPaths.GetUpdatePath(UpdateStateFileName));
            return JsonSerializer.Deserialize<UpdateState>(bytes, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void AtomicWriteAllText(string path, string value)
    {
        AtomicWriteAllBytes(path, Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target and then moves it over, so the target
    /// is not left half written.
    /// </summary>
    private static void AtomicWriteAllBytes(string path, byte[] value)
    {
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, value);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Persisted to update-state.json with the same web JSON options as the manifest.
    /// </summary>
    private sealed class UpdateState
    {
        public DateTime LastSuccessfulCheckUtc { get; set; }
        public string HighestManifestVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Thrown only when the catalog answers 404 with the no-release marker; CheckAsync catches it
    /// by type to clear cached data.
    /// </summary>
    private sealed class NoReleaseAvailableException : Exception
    {
    }
}
