/*
 * Queues host events in a central database and posts them, HMAC-signed, to a report endpoint.
 * Separately, it asks a second endpoint whether a machine, identified by its 24-character MCU
 * unique id, is in a normal or locked state. Report and ReportAndFlush build an event from the
 * latest snapshot set by UpdateMachineSnapshot, serialize it with snake_case names and store it in
 * a bounded pending queue, then flush in the background or synchronously with a timeout. A flush
 * sends pending events in the order the database returns them, stops at the first failure and
 * deletes only accepted ones, so the rest wait for the next flush.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRex;

/// <summary>
/// A process-wide singleton. _snapshotSync guards the three snapshot fields, and _flushLock allows
/// one flush at a time so two flushes never send the same pending rows.
/// </summary>
internal sealed class HostTelemetry : IDisposable
{
    private const string DefaultEndpoint = "https://telemetry.example/machines/api/report.php";
    private const string DefaultMachineAccessEndpoint = "https://telemetry.example/machines/api/access-status.php";
    /// <summary>
    /// This cap is passed to the database on each enqueue; how rows beyond it are dropped is
    /// decided there.
    /// </summary>
    private const int MaximumPendingEventCount = 500;

    /// <summary>
    /// Lazy defers loading settings, identity and the HTTP client until Shared is first read; its
    /// default mode runs the constructor once even under concurrent access.
    /// </summary>
    private static readonly Lazy<HostTelemetry> SharedInstance =
        new(() => new HostTelemetry());
    private readonly HttpClient _httpClient;
    private readonly TelemetrySettings _settings;
    private readonly TelemetryIdentity _identity;
    private readonly string _hostVersion;
    private readonly object _snapshotSync = new();
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    /// <summary>
    /// This is the latest machine snapshot, copied into each event when it is created; it is
    /// written and read only under _snapshotSync.
    /// </summary>
    private string? _mcuUniqueId;
    private long? _currentCount;
    private long? _totalCount;
    private bool _disposed;

    /// <summary>
    /// Shared by request and event serialization: null members are left out and property names
    /// become snake_case, e.g. McuUniqueId becomes mcu_unique_id.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = SnakeCaseNamingPolicy.Instance
    };

    private HostTelemetry()
    {
        // Settings load first, then the old pending-events file is removed and the identity is
        // loaded or created. The 5 second timeout applies to every request on this client, on top
        // of any caller token.
        _settings = TelemetrySettings.Load();
        HostCentralDatabase.RemoveMigratedConfigurationFile(
            Path.Combine(AppPaths.DataDirectory, "telemetry-pending.jsonl"));
        _identity = TelemetryIdentity.LoadOrCreate();
        _hostVersion = GetHostVersion();
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    internal static HostTelemetry Shared => SharedInstance.Value;

    internal bool IsEnabled => _settings.Enabled;

    internal async Task<MachineAccessFetchResult> FetchMachineAccessAsync(
        string mcuUniqueId,
        CancellationToken cancellationToken)
    {
        // After Dispose the client is gone, so a failure result is returned instead of sending.
        if (_disposed)
            return MachineAccessFetchResult.Failed("机器状态服务未配置");
        // The id must be exactly 24 characters; blank values or any other length fail without a
        // request.
        if (string.IsNullOrWhiteSpace(mcuUniqueId) || mcuUniqueId.Length != 24)
            return MachineAccessFetchResult.Failed("MCU UID无效");

        // The id is sent upper-cased, while the echo check below compares ignoring case, so a
        // lower-case input still matches.
        string requestJson = JsonSerializer.Serialize(
            new MachineAccessRequest
            {
                McuUniqueId = mcuUniqueId.ToUpperInvariant()
            },
            JsonOptions);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _settings.MachineAccessEndpoint);
        request.Content = new StringContent(
            requestJson,
            Encoding.UTF8,
            "application/json");
        try
        {
            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return MachineAccessFetchResult.Failed(
                    $"服务器返回HTTP {(int)response.StatusCode}");

            string responseJson = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // Names match case-insensitively here, and the JsonPropertyName attributes on
            // MachineAccessResponse supply the snake_case names, so JsonOptions is not used for
            // the reply.
            MachineAccessResponse? payload = JsonSerializer.Deserialize<MachineAccessResponse>(
                responseJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            if (payload == null)
                return MachineAccessFetchResult.Failed("服务器机器状态响应无效");
            if (!payload.Ok)
                return MachineAccessFetchResult.Failed(
                    SanitizeMachineAccessError(payload.Error, "服务器拒绝机器状态请求"));
            // The reply must echo the requested id and carry one of exactly two states; anything
            // else, including a null state, is reported as an invalid response rather than passed
            // on.
            if (!string.Equals(
                    payload.McuUniqueId,
                    mcuUniqueId,
                    StringComparison.OrdinalIgnoreCase) ||
                (payload.AccessState != "normal" &&
                 payload.AccessState != "locked"))
                return MachineAccessFetchResult.Failed("服务器机器状态响应无效");

            // A missing field keeps the 300 second default; values are held to 60..1800, e.g. 10
            // becomes 60 and 7200 becomes 1800.
            int pollAfterSeconds = Math.Clamp(payload.PollAfterSeconds, 60, 1800);
            return MachineAccessFetchResult.Succeeded(
                payload.AccessState,
                payload.AccessRevision,
                pollAfterSeconds);
        }
        catch (OperationCanceledException)
        {
            // This covers both a cancelled caller token and the client's 5 second timeout, which
            // HttpClient reports as a cancellation.
            return MachineAccessFetchResult.Failed("机器状态检查超时");
        }
        catch (Exception ex) when (
            ex is HttpRequestException ||
            ex is JsonException ||
            ex is FormatException)
        {
            // Only network, JSON and format errors become failure results; other exception types
            // propagate to the caller.
            return MachineAccessFetchResult.Failed(
                SanitizeMachineAccessError(ex.Message, "无法获取机器状态"));
        }
    }

    private static string SanitizeMachineAccessError(
        string? error,
        string fallback)
    {
        // Blank errors fall back to the given text; otherwise the text is trimmed, line breaks
        // become spaces and the result is cut to 200 characters, so a 250-character server message
        // keeps its first 200.
        string result = string.IsNullOrWhiteSpace(error)
            ? fallback
            : error.Trim();
        result = result.Replace('\r', ' ').Replace('\n', ' ');
        return result.Length <= 200 ? result : result[..200];
    }

    internal void UpdateMachineSnapshot(
        string? mcuUniqueId,
        long? currentCount,
        long? totalCount)
    {
        lock (_snapshotSync)
        {
            // A blank id does not clear the stored one, while the counts are overwritten even with
            // null.
            if (!string.IsNullOrWhiteSpace(mcuUniqueId))
                _mcuUniqueId = mcuUniqueId;
            _currentCount = currentCount;
            _totalCount = totalCount;
        }
    }

    internal void Report(
        string eventType,
        string? message = null,
        string? faultCode = null,
        int? severity = null,
        IReadOnlyDictionary<string, object?>? metadata = null)
    {
        // Disabled or disposed instances drop events without queuing them.
        if (!_settings.Enabled || _disposed)
            return;

        try
        {
            // Any failure building, serializing or storing the event drops it silently and skips
            // the flush, so reporting never throws into the caller.
            Enqueue(CreateEvent(
                eventType,
                message,
                faultCode,
                severity,
                metadata));
        }
        catch
        {
            return;
        }
        // This is a fire-and-forget flush; the parameterless wrapper swallows its exceptions, so
        // the discarded task has no unobserved fault.
        _ = Task.Run(FlushPendingAsync);
    }

    internal void ReportAndFlush(
        string eventType,
        string? message = null,
        string? faultCode = null,
        int? severity = null,
        IReadOnlyDictionary<string, object?>? metadata = null,
        int timeoutMilliseconds = 2000)
    {
        if (!_settings.Enabled || _disposed)
            return;

        try
        {
            Enqueue(CreateEvent(eventType, message, faultCode, severity, metadata));
        }
        catch
        {
            return;
        }
        // The token limits only the flush, not the enqueue above; when it expires, events not yet
        // sent remain queued.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds));
        try
        {
            // This blocks the calling thread until the flush finishes or the timeout cancels it;
            // the ConfigureAwait(false) calls inside keep the flush from needing the caller's
            // context to resume.
            FlushPendingAsync(timeout.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private TelemetryEvent CreateEvent(
        string eventType,
        string? message,
        string? faultCode,
        int? severity,
        IReadOnlyDictionary<string, object?>? metadata)
    {
        string? mcuUniqueId;
        long? currentCount;
        long? totalCount;
        // All three fields are copied under the lock so one event never mixes values from two
        // snapshot updates.
        lock (_snapshotSync)
        {
            mcuUniqueId = _mcuUniqueId;
            currentCount = _currentCount;
            totalCount = _totalCount;
        }

        // Each event gets a fresh GUID that also keys its pending row and is used to delete that
        // row once sent. Metadata is copied into a new dictionary so later changes to the caller's
        // map do not alter the event; a null map stays null and is omitted.
        return new TelemetryEvent
        {
            EventId = Guid.NewGuid().ToString("D"),
            EventType = eventType,
            HostVersion = _hostVersion,
            MacAddress = _identity.MacAddress,
            InstallationId = _identity.InstallationId,
            McuUniqueId = mcuUniqueId,
            McuModel = "Dalbezo MotionPLC / STM32F103",
            CurrentCount = currentCount,
            TotalCount = totalCount,
            FaultCode = faultCode,
            FaultMessage = message,
            Severity = severity,
            OsVersion = Environment.OSVersion.VersionString,
            Metadata = metadata == null ? null : metadata.ToDictionary(pair => pair.Key, pair => pair.Value)
        };
    }

    private string Enqueue(TelemetryEvent item)
    {
        // The serialized text is stored as is, and later signed and sent unchanged, so the
        // signature covers exactly what was queued.
        string json = JsonSerializer.Serialize(item, JsonOptions);
        HostCentralDatabase.Shared.EnqueueTelemetryEvent(
            item.EventId,
            json,
            MaximumPendingEventCount);

        return json;
    }

    private async Task FlushPendingAsync()
    {
        try
        {
            await FlushPendingAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task FlushPendingAsync(CancellationToken cancellationToken)
    {
        if (!_settings.Enabled || _disposed)
            return;

        // If cancellation hits while waiting, the throw happens before the try, so Release is not
        // called for a slot that was never taken.
        await _flushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<PendingTelemetryEvent> pending = HostCentralDatabase.Shared
                .LoadPendingTelemetryEvents();

            var sent = new List<string>();
            foreach (PendingTelemetryEvent item in pending)
            {
                // Checked between events so a timed-out ReportAndFlush stops promptly instead of
                // starting another send.
                cancellationToken.ThrowIfCancellationRequested();
                // The first failure ends the loop, so later events stay queued in their order and
                // are retried on the next flush.
                if (!await SendAsync(item.DataJson, cancellationToken).ConfigureAwait(false))
                    break;
                sent.Add(item.EventId);
            }

            // When no event was accepted there is nothing to delete, so the database is not
            // touched.
            if (sent.Count == 0)
                return;

            HostCentralDatabase.Shared.DeletePendingTelemetryEvents(sent);
        }
        finally
        {
            _flushLock.Release();
        }
    }

    private async Task<bool> SendAsync(string json, CancellationToken cancellationToken)
    {
        // HMAC-SHA256 is taken over the exact UTF-8 JSON bytes with the settings key and sent as
        // lowercase hex in a header, next to a protocol marker header.
        byte[] signature = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_settings.SigningKey),
            Encoding.UTF8.GetBytes(json));
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _settings.Endpoint);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.TryAddWithoutValidation(
            "X-VELNETRA-Signature",
            Convert.ToHexString(signature).ToLowerInvariant());
        request.Headers.TryAddWithoutValidation("X-VELNETRA-Protocol", "2");
        try
        {
            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the client's timeout and counts as a
            // failed send; a caller cancellation propagates and aborts the flush.
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static string GetHostVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Build metadata after '+' is dropped, so an informational version A+B yields A; without
        // that attribute the assembly version is used, and then the text unknown.
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];

        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before disposal so later Report, flush and fetch calls that check it
        // stop before using the client or the lock.
        _disposed = true;
        _httpClient.Dispose();
        _flushLock.Dispose();
    }

    /// <summary>
    /// This is serialized with JsonOptions, so null members are omitted and names become
    /// snake_case.
    /// </summary>
    private sealed class TelemetryEvent
    {
        public string EventId { get; init; } = string.Empty;

        public string EventType { get; init; } = string.Empty;

        public string HostVersion { get; init; } = string.Empty;

        public string InstallationId { get; init; } = string.Empty;

        public string? MacAddress { get; init; }

        public string? McuUniqueId { get; init; }

        public string? McuModel { get; init; }

        public long? CurrentCount { get; init; }

        public long? TotalCount { get; init; }

        public string? FaultCode { get; init; }

        public string? FaultMessage { get; init; }

        public int? Severity { get; init; }

        public string? OsVersion { get; init; }

        public Dictionary<string, object?>? Metadata { get; init; }
    }

    private sealed class TelemetrySettings
    {
        private const string DatabaseSection = "Telemetry.Settings";

        public bool Enabled { get; set; }

        public string Endpoint { get; set; } = DefaultEndpoint;

        public string MachineAccessEndpoint { get; set; } = DefaultMachineAccessEndpoint;

        public string SigningKey { get; set; } = string.Empty;

        internal static TelemetrySettings Load()
        {
            // Settings are built from defaults and validated, and then any stored settings section
            // and legacy settings file are removed.
            var settings = new TelemetrySettings
            {
                Enabled = true,
                Endpoint = DefaultEndpoint,
                MachineAccessEndpoint = DefaultMachineAccessEndpoint,
                SigningKey = string.Empty
            };
            Validate(settings);
            HostCentralDatabase.Shared.DeleteConfiguration(DatabaseSection);
            HostCentralDatabase.RemoveMigratedConfigurationFile(
                Path.Combine(AppPaths.DataDirectory, "telemetry.json"));
            return settings;
        }

        private static void Validate(TelemetrySettings settings)
        {
            // Enabled stays true only when both endpoints are absolute https URIs and the signing
            // key has at least 32 characters. A failed check disables reporting and flushing;
            // FetchMachineAccessAsync does not read this flag.
            settings.Enabled = settings.Enabled &&
                Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out Uri? endpoint) &&
                endpoint.Scheme == Uri.UriSchemeHttps &&
                Uri.TryCreate(settings.MachineAccessEndpoint, UriKind.Absolute, out Uri? accessEndpoint) &&
                accessEndpoint.Scheme == Uri.UriSchemeHttps &&
                settings.SigningKey.Length >= 32;
        }
    }

    private sealed class MachineAccessRequest
    {
        public string McuUniqueId { get; init; } = string.Empty;
    }

    private sealed class MachineAccessResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; init; }

        [JsonPropertyName("mcu_unique_id")]
        public string? McuUniqueId { get; init; }

        [JsonPropertyName("access_state")]
        public string? AccessState { get; init; }

        /// <summary>
        /// This property is unsigned, so a negative value in the reply makes deserialization throw
        /// a JsonException, which the fetch turns into a failure result.
        /// </summary>
        [JsonPropertyName("access_revision")]
        public uint AccessRevision { get; init; }

        /// <summary>
        /// This default applies when the reply omits the field; a present value replaces it before
        /// clamping.
        /// </summary>
        [JsonPropertyName("poll_after_seconds")]
        public int PollAfterSeconds { get; init; } = 300;

        [JsonPropertyName("error")]
        public string? Error { get; init; }
    }

    private sealed class TelemetryIdentity
    {
        private const string DatabaseSection = "Telemetry.Identity";

        public string InstallationId { get; set; } = string.Empty;

        public string? MacAddress { get; set; }

        internal static TelemetryIdentity LoadOrCreate()
        {
            string legacyPath = Path.Combine(AppPaths.DataDirectory, "telemetry-identity.json");
            try
            {
                // A stored identity is reused only if its installation id parses as a GUID.
                // Otherwise, or if loading throws, a new identity is created and saved.
                if (HostCentralDatabase.Shared
                        .TryLoadConfiguration<TelemetryIdentity>(DatabaseSection, out TelemetryIdentity? fromDatabase) &&
                    Guid.TryParse(fromDatabase!.InstallationId, out _))
                {
                    // The legacy identity file is removed only once an identity is available from
                    // the database.
                    HostCentralDatabase.RemoveMigratedConfigurationFile(legacyPath);
                    return fromDatabase;
                }
            }
            catch
            {
            }

            var identity = new TelemetryIdentity
            {
                InstallationId = Guid.NewGuid().ToString("D"),
                MacAddress = SelectPhysicalMacAddress()
            };
            // A save failure is ignored, so the new identity is used for this run and a different
            // one may be created on the next start.
            try
            {
                HostCentralDatabase.Shared.SaveConfiguration(DatabaseSection, identity);
                HostCentralDatabase.RemoveMigratedConfigurationFile(legacyPath);
            }
            catch
            {
            }
            return identity;
        }

        private static string? SelectPhysicalMacAddress()
        {
            try
            {
                // Loopback and tunnel interfaces and addresses shorter than 6 bytes are skipped.
                // The rest are ordered with interfaces that are up first, then Ethernet, then the
                // lowest Id, so the choice stays stable while the adapters do not change. The
                // result is uppercase hex without separators, e.g. 12 digits for a 6-byte address.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Where(item => item.GetPhysicalAddress().GetAddressBytes().Length >= 6)
                    .OrderByDescending(item => item.OperationalStatus == OperationalStatus.Up)
                    .ThenBy(item => item.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                    .ThenBy(item => item.Id, StringComparer.Ordinal)
                    .Select(item => Convert.ToHexString(item.GetPhysicalAddress().GetAddressBytes()))
                    .FirstOrDefault();
            }
            catch
            {
                // Any failure reading interfaces leaves the address null, and JsonOptions then
                // omits it from events.
                return null;
            }
        }
    }

    private sealed class SnakeCaseNamingPolicy : JsonNamingPolicy
    {
        internal static readonly SnakeCaseNamingPolicy Instance = new();

        public override string ConvertName(string name)
        {
            // An underscore goes before each uppercase letter except the first, and the letter is
            // lowercased, e.g. EventId becomes event_id and OsVersion becomes os_version. Each
            // capital in a run gets its own underscore, so ABC would become a_b_c.
            if (string.IsNullOrEmpty(name))
                return name;

            var builder = new StringBuilder(name.Length + 8);
            for (int index = 0; index < name.Length; index++)
            {
                char value = name[index];
                if (char.IsUpper(value))
                {
                    if (index > 0)
                        builder.Append('_');
                    builder.Append(char.ToLowerInvariant(value));
                }
                else
                {
                    builder.Append(value);
                }
            }
            return builder.ToString();
        }
    }
}

/// <summary>
/// Carries either a successful access answer or an error text; only the factory methods below set
/// its members.
/// </summary>
internal sealed class MachineAccessFetchResult
{
    internal bool Success { get; private init; }

    internal string AccessState { get; private init; } = string.Empty;

    internal uint AccessRevision { get; private init; }

    internal int PollAfterSeconds { get; private init; } = 300;

    internal string Error { get; private init; } = string.Empty;

    internal static MachineAccessFetchResult Succeeded(
        string state,
        uint revision,
        int pollAfterSeconds) =>
        new()
        {
            Success = true,
            AccessState = state,
            AccessRevision = revision,
            PollAfterSeconds = pollAfterSeconds
        };

    /// <summary>
    /// A failed result keeps Success false, an empty state and the 300 second default poll
    /// interval, so only Error carries meaning.
    /// </summary>
    internal static MachineAccessFetchResult Failed(string error) =>
        new()
        {
            Error = error
        };
}
