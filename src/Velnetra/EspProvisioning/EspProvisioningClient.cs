/*
 * Drives Wi-Fi provisioning of an ESP device over its HTTP API using one HttpClient. ConnectAsync
 * must run first: it fixes the base address and probes api/info, and every later call uses paths
 * relative to that address. ConfigureWifiAsync posts the credentials, polls the status endpoint
 * every 750 ms until the ESP reports success or failure, then commits and returns the station
 * address the ESP reports. Scanning polls in the same way while the ESP answers 202. Any
 * non-success reply surfaces as an HttpRequestException that carries the response body.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Velnetra.EspProvisioning;

/// <summary>
/// ESP 配网 HTTP 客户端。ESP 配网阶段默认通过固定 AP/网关 192.168.77.1 访问。
/// 本类型不是线程安全的：一次配网流程只能被一个 async 协调线程使用。
/// </summary>
public sealed class EspProvisioningClient : IAsyncDisposable
{
    /// <summary>
    /// Defaults used by ConnectAsync; the ESP serves plain HTTP on this port.
    /// </summary>
    public const string DefaultHost = "192.168.77.1";
    public const int DefaultPort = 80;

    /// <summary>
    /// Web defaults match JSON names without regard to case, so a key such as "stationIp" fills
    /// StationIp.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Its BaseAddress is set once by ConnectAsync, and all other requests rely on it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public EspProvisioningClient()
    {
        // 防止局域网代理/VPN 环境变量把 192.168.77.1 的请求绕到企业代理上。
        _httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            // No request times out by itself. Time limits come only from cancellation tokens, such
            // as the linked source in ConfigureWifiAsync.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public async Task ConnectAsync(string host = DefaultHost, int port = DefaultPort,
        CancellationToken cancellationToken = default)
    {
        // The address is assigned before the probe, so if the probe fails, this instance still
        // counts as connected and cannot be reconnected.
        if (_httpClient.BaseAddress is not null)
            throw new InvalidOperationException("This client is already connected.");
        _httpClient.BaseAddress = new UriBuilder("http", host, port).Uri;
        using var response = await _httpClient.GetAsync("api/info", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<EspStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws its own HttpRequestException on a non-success status, so that
        // message lacks the body that EnsureSuccessAsync would add.
        var response = await _httpClient.GetFromJsonAsync<StatusResponse>(
            "api/wifi/status", JsonOptions, cancellationToken).ConfigureAwait(false);
        if (response is not { Ok: true }) throw new InvalidDataException("ESP returned an invalid status response.");
        // The state byte is cast without a range check, so unknown values pass through. Unparsable
        // addresses become IPAddress.Any, and a missing SSID becomes empty.
        return new EspStatus((EspNetworkState)response.State, response.WifiStatus, response.LastTestWifiStatus,
            response.WifiTestFailureReason, response.WifiDisconnectReason, response.WifiAttempt,
            response.Rssi, ParseAddress(response.StationIp), ParseAddress(response.AccessPointIp),
            response.StationSsid ?? string.Empty);
    }

    public async Task<IReadOnlyList<WifiScanResult>> ScanWifiAsync(CancellationToken cancellationToken = default)
    {
        // 第一次请求触发新的扫描；ESP 返回 202 时等待后再请求扫描结果。
        var freshScan = true;
        // Only a non-202 reply or cancellation ends this loop; there is no attempt limit.
        while (true)
        {
            using var response = await _httpClient.GetAsync(
                freshScan ? "api/wifi/scan?fresh=1" : "api/wifi/scan",
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                // Only the first request carries fresh=1. Later polls fetch results without
                // restarting the scan.
                freshScan = false;
                await Task.Delay(750, cancellationToken).ConfigureAwait(false);
                continue;
            }
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            var scan = await response.Content.ReadFromJsonAsync<ScanResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            if (scan is not { Ok: true }) throw new InvalidDataException("ESP returned an invalid scan response.");
            // A missing networks array stays empty, so the result may be an empty list.
            return scan.Networks.Select(x => new WifiScanResult(
                x.Ssid ?? string.Empty, x.Rssi, x.Encryption, x.Channel, x.Bssid ?? string.Empty)).ToArray();
        }
    }

    public async Task BeginWifiTestAsync(string ssid, string password, CancellationToken cancellationToken = default,
        WifiScanResult? target = null)
    {
        // SSID 最多 32 字节；WPA 密码为空（开放网络）或 8-63 字节。
        var ssidBytes = Encoding.UTF8.GetByteCount(ssid);
        var passwordBytes = Encoding.UTF8.GetByteCount(password);
        // Limits count UTF-8 bytes, not characters. For example, eleven CJK characters at three
        // bytes each make 33 bytes and are rejected.
        if (ssidBytes < 1 || ssidBytes > 32) throw new ArgumentException("SSID must be 1-32 UTF-8 bytes.", nameof(ssid));
        // Accepts lengths 0 and 8 to 63. A 7-byte or 64-byte password throws.
        if (passwordBytes is not 0 and (< 8 or > 63))
            throw new ArgumentException("Password must be empty or 8-63 UTF-8 bytes.", nameof(password));
        var form = new Dictionary<string, string> { ["ssid"] = ssid, ["password"] = password };
        // 使用扫描结果中的信道与 BSSID，避免 2.4 GHz 同名网络在连接时解析到另一个 AP。
        if (target is { Channel: >= 1 and <= 14 } && !string.IsNullOrWhiteSpace(target.Bssid))
        {
            // The channel and BSSID are sent together or not at all. The invariant culture keeps
            // the channel as plain ASCII digits.
            form["channel"] = target.Channel.ToString(CultureInfo.InvariantCulture);
            form["bssid"] = target.Bssid;
        }
        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync("api/wifi", content, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>提交配网并返回 ESP 报告的 Station 地址，后续 TCP 服务应连接该地址。</summary>
    public async Task<IPAddress> CommitAndRestartAsync(CancellationToken cancellationToken = default)
    {
        // The body is read only after the status check has passed.
        using var response = await PostEmptyAsync("api/wifi/commit", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var commit = await response.Content.ReadFromJsonAsync<CommitResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        if (commit is not { Ok: true }) throw new InvalidDataException("ESP returned an invalid commit response.");
        // An unparsable address returns IPAddress.Any instead of throwing.
        return ParseAddress(commit.StationIp);
    }

    /// <summary>清除 ESP 已保存的 Station 配网并请求重启。</summary>
    public async Task ClearConfigurationAndRestartAsync(CancellationToken cancellationToken = default)
    {
        using var response = await PostEmptyAsync("api/wifi/clear", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IPAddress> ConfigureWifiAsync(string ssid, string password, TimeSpan timeout,
        CancellationToken cancellationToken = default, IProgress<EspStatus>? progress = null, WifiScanResult? target = null)
    {
        // The test starts before the timeout source exists, so the timeout covers only polling and
        // commit.
        await BeginWifiTestAsync(ssid, password, cancellationToken, target).ConfigureAwait(false);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Either the caller's token or the elapsed timeout cancels the delay, the status request
        // and the commit.
        timeoutSource.CancelAfter(timeout);
        while (true)
        {
            // Each poll waits first, so the earliest status read comes 750 ms after the test
            // starts.
            await Task.Delay(750, timeoutSource.Token).ConfigureAwait(false);
            // Only HttpRequestException is swallowed, and only while the timeout has not fired.
            // Failure, invalid data and cancellation exceptions all propagate out of the loop.
            try
            {
                var status = await GetStatusAsync(timeoutSource.Token).ConfigureAwait(false);
                progress?.Report(status);
                // The commit shares the timeout token, so a late success can still be cancelled
                // mid-commit.
                if (status.State == EspNetworkState.WifiTestSucceeded) return await CommitAndRestartAsync(timeoutSource.Token).ConfigureAwait(false);
                if (status.State == EspNetworkState.WifiTestFailed)
                {
                    throw new InvalidOperationException(FormatWifiFailure(status));
                }
            }
            catch (HttpRequestException) when (!timeoutSource.IsCancellationRequested)
            {
                // 异步测试期间端点可能暂不可达；超时周期内继续轮询。
            }
        }
    }

    /// <summary>
    /// Failure reasons 1 to 3 get specific messages; any other value, including 0, falls to the
    /// generic message.
    /// </summary>
    private static string FormatWifiFailure(EspStatus status) => status.WifiTestFailureReason switch
    {
        1 => "ESP 找不到所选 Wi-Fi，请重新扫描并确认网络名称。",
        2 => $"Wi-Fi 认证失败（SDK 原因 {status.WifiDisconnectReason}），密码未保存。",
        3 => $"ESP 连接超时（状态 {status.LastTestWifiStatus}，SDK 原因 {status.WifiDisconnectReason}），密码未保存。",
        _ => $"ESP 无法连接（状态 {status.LastTestWifiStatus}），密码未保存。",
    };

    /// <summary>
    /// The POST carries an empty body, since these endpoints take no parameters.
    /// </summary>
    private async Task<HttpResponseMessage> PostEmptyAsync(string path, CancellationToken cancellationToken) =>
        await _httpClient.PostAsync(path, new ByteArrayContent([]), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A successful response returns without reading the content. Otherwise the status code and raw
    /// body form the exception message.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException($"ESP HTTP {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// Both null and malformed text yield IPAddress.Any.
    /// </summary>
    private static IPAddress ParseAddress(string? value) =>
        IPAddress.TryParse(value, out var address) ? address : IPAddress.Any;

    /// <summary>
    /// Disposes the HttpClient together with the handler it created.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _httpClient.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Mirrors the status JSON. Byte-typed fields make deserialization fail if the ESP sends values
    /// outside 0 to 255.
    /// </summary>
    private sealed class StatusResponse
    {
        public bool Ok { get; init; }
        public byte State { get; init; }
        public byte WifiStatus { get; init; }
        public byte LastTestWifiStatus { get; init; }
        public byte WifiTestFailureReason { get; init; }
        public byte WifiDisconnectReason { get; init; }
        public byte WifiAttempt { get; init; }
        public short Rssi { get; init; }
        public string? StationIp { get; init; }
        public string? AccessPointIp { get; init; }
        public string? StationSsid { get; init; }
    }

    private sealed class ScanResponse
    {
        public bool Ok { get; init; }
        /// <summary>
        /// Defaults to an empty array when the JSON omits the property.
        /// </summary>
        public WifiNetworkResponse[] Networks { get; init; } = [];
    }

    private sealed class WifiNetworkResponse
    {
        public string? Ssid { get; init; }
        public short Rssi { get; init; }
        public byte Encryption { get; init; }
        public byte Channel { get; init; }
        public string? Bssid { get; init; }
    }

    /// <summary>
    /// Holds only the fields that CommitAndRestartAsync reads; any other keys in the reply are
    /// ignored.
    /// </summary>
    private sealed class CommitResponse
    {
        public bool Ok { get; init; }
        public string? StationIp { get; init; }
    }
}
