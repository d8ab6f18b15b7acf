/*
 * Talks to an ESP device in a length-prefixed, CRC-checked binary frame protocol, either on a
 * 115200-baud serial port or through a caller-supplied exchange function that relays bytes via an
 * MCU. ConnectAsync, ConnectViaMcuAsync or ProbeViaMcuAsync set up the transport and decode the
 * device identity. The public operations then each write one request frame, most of them after a
 * control-session frame, and read until the matching response type arrives. WriteFrame builds and
 * sends frames, while ReadFrameAsync finds the two magic bytes, checks version, length and CRC,
 * and routes stray text bytes into a diagnostic line buffer. The port, the tunnel delegate and its
 * receive queue are shared by every call without locking, and an error frame from the device
 * surfaces as InvalidOperationException.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Text;

namespace Velnetra.EspProvisioning;

/// <summary>
/// Implements the binary ESP provisioning protocol over a serial port or an MCU byte tunnel.
///
/// Frame layout: magic A5 5A, version, type, little-endian length, value, CRC16/Modbus.
/// </summary>
public sealed class EspSerialProvisioningClient : IAsyncDisposable
{
    /// <summary>
    /// The two magic bytes open every frame in both directions, and ReadFrameAsync scans for this
    /// pair to find where a frame starts.
    /// </summary>
    private const byte ProvisionHeader1 = 0xA5;
    private const byte ProvisionHeader2 = 0x5A;
    /// <summary>
    /// Written as the first CRC-covered byte of each outgoing frame; incoming frames with any other
    /// version byte are skipped after their header is read.
    /// </summary>
    private const byte Version = 1;
    /// <summary>
    /// Limit on the value part, checked before sending (ArgumentOutOfRangeException) and on
    /// receipt, where a larger declared length makes the reader drop the header and search for the
    /// next magic pair; a full frame is therefore at most 248 bytes.
    /// </summary>
    private const int MaximumValueLength = 240;
    /// <summary>
    /// Set once the port is open so that EnsureConnected passes during the handshake; cleared on
    /// failure, on dispose and on detach.
    /// </summary>
    private SerialPort? _port;
    /// <summary>
    /// Bytes returned by the tunnel's poll command that the frame reader has not consumed yet;
    /// cleared whenever a tunnel exchange restarts or ends, so stale bytes are never parsed as the
    /// next reply.
    /// </summary>
    private readonly Queue<byte> _mcuReceived = new();
    /// <summary>
    /// When non-null, every frame write and byte read goes through this delegate instead of the
    /// serial port, even if a port is also set.
    /// </summary>
    private Func<byte[], byte[]>? _mcuExchange;
    /// <summary>
    /// Collects printable ASCII bytes that arrive outside frames until a newline completes the
    /// line.
    /// </summary>
    private readonly StringBuilder _diagnosticLine = new();
    /// <summary>
    /// Raised with complete diagnostic lines from the thread-pool thread that runs the frame
    /// reader, so handlers that touch UI state must marshal the call themselves.
    /// </summary>
    public event Action<string>? DiagnosticLineReceived;
    /// <summary>
    /// True for an open serial port or an active tunnel delegate; after
    /// DetachSerialPortForRawBridgeTest it reads false.
    /// </summary>
    public bool IsConnected => (_port?.IsOpen ?? false)
        || _mcuExchange is not null;
    public string? PortName => _port?.PortName;

    /// <summary>
    /// Set by ConnectViaMcuAsync and ProbeViaMcuAsync from whether the device answered the
    /// newer-style request within the short window; ConnectAsync leaves it at its current value.
    /// </summary>
    public bool SupportsEspBackendDiscovery { get; private set; } = true;
    /// <summary>
    /// Updated by TryGetDeviceSettingsAsync: false after the device rejects the read as an
    /// unsupported TLV type, true after a successful read.
    /// </summary>
    public bool SupportsDeviceSettings { get; private set; } = true;

    /// <summary>
    /// Sends the control-session frame with its fixed four-byte payload and waits for the session
    /// response, skipping other frame types; most operations call this before their own request.
    /// </summary>
    private async Task EnterControlSessionAsync(CancellationToken cancellationToken)
    {
        WriteFrame(TlvType.BinaryControlSession, "LYXP"u8);
        await ReadExpectedFrameAsync(TlvType.BinaryControlSessionResponse, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Identifies the device over the MCU tunnel without keeping the link. It selects the UART,
    /// asks with the identity request, and falls back to the plain hello request if no reply comes
    /// within 650 ms or the device rejects the type. The finally block ends the tunnel session on
    /// every path.
    /// </summary>
    public async Task<EspSerialIdentity> ProbeViaMcuAsync(
        Func<byte[], byte[]> exchange,
        byte targetUart,
        CancellationToken token)
    {
        if (IsConnected)
            throw new InvalidOperationException("通道已使用。");

        // The UART selection goes out before the delegate is stored, so a failure here leaves the
        // client untouched.
        exchange([0x00, targetUart]);
        _mcuExchange = exchange;
        try
        {
            // The identity request is answered with an ordinary hello response, so both branches
            // decode the same identity layout.
            WriteFrame(TlvType.IdentityRequest, "LYXP"u8);
            var modernFrame = await TryReadModernMcuFrameAsync(
                TlvType.HelloResponse, token).ConfigureAwait(false);
            if (modernFrame is not null)
            {
                SupportsEspBackendDiscovery = true;
                return DecodeIdentity(modernFrame.Value);
            }

            // Drops partial bytes left over from the timed-out attempt so the legacy reply is read
            // from an empty queue.
            _mcuReceived.Clear();
            WriteFrame(TlvType.HelloRequest);
            SupportsEspBackendDiscovery = false;
            var legacyFrame = await ReadExpectedFrameAsync(
                TlvType.HelloResponse, token).ConfigureAwait(false);
            return DecodeIdentity(legacyFrame.Value);
        }
        finally
        {
            // The nested finally clears the delegate and queue even if the end-of-session command
            // throws, so IsConnected is false on every exit.
            try { exchange([0x03]); }
            finally
            {
                _mcuExchange = null;
                _mcuReceived.Clear();
            }
        }
    }

    /// <summary>
    /// Connects to the ESP through the host-MCU byte tunnel instead of opening a
    /// second COM port, then performs the standard TLV handshake.
    /// </summary>
    public async Task<EspSerialIdentity> ConnectViaMcuAsync(
        Func<byte[], byte[]> exchange,
        byte targetUart,
        CancellationToken cancellationToken = default)
    {
        if (IsConnected)
            throw new InvalidOperationException("配网通道已经连接。");

        // Select the target UART on the MCU.
        exchange([0x00, targetUart]);

        // Switch to the tunnelled transport.
        _mcuExchange = exchange;
        // Any failure, including caller cancellation, tears the tunnel down through DisposeAsync
        // before rethrowing, so the client can be used for another connect.
        try
        {
            // Send binary-control, then wait for its confirmation.
            WriteFrame(TlvType.BinaryControlSession, "LYXP"u8);
            // A device that ignores this frame or answers with an unsupported-type error yields
            // null after at most 650 ms; the handshake still proceeds, only with backend discovery
            // marked unsupported.
            var modernFrame = await TryReadModernMcuFrameAsync(
                TlvType.BinaryControlSessionResponse,
                cancellationToken).ConfigureAwait(false);
            SupportsEspBackendDiscovery = modernFrame is not null;

            // Drain any leftover TLV bytes and send the hello request.
            _mcuReceived.Clear();
            WriteFrame(TlvType.HelloRequest);

            // Wait for HelloResponse.
            var helloFrame = await ReadExpectedFrameAsync(
                TlvType.HelloResponse, cancellationToken).ConfigureAwait(false);
            return DecodeIdentity(helloFrame.Value);
        }
        catch
        {
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads one frame of the expected type within 650 ms and returns null when the device stays
    /// silent or reports an unsupported TLV type. The filter on the outer token matters: if the
    /// caller cancelled, the OperationCanceledException propagates instead of being read as an
    /// older device.
    /// </summary>
    private async Task<TlvFrame?> TryReadModernMcuFrameAsync(
        TlvType expectedType,
        CancellationToken cancellationToken)
    {
        using var modernTimeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        modernTimeout.CancelAfter(TimeSpan.FromMilliseconds(650));
        try
        {
            return await ReadExpectedFrameAsync(
                    expectedType, modernTimeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (InvalidOperationException exception)
            when (exception.Message.Contains(
                "不支持此 TLV",
                StringComparison.Ordinal))
        {
            return null;
        }
    }

    public async Task<EspSerialIdentity> ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        if (IsConnected)
            throw new InvalidOperationException("串口已经连接。");

        // The 100 ms read timeout lets ReadByteWithCancellation check the token between blocking
        // reads, and the 1 s write timeout bounds each WriteFrame; DTR and RTS are held low.
        var port = new SerialPort(portName, 115_200, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 100,
            WriteTimeout = 1000,
            DtrEnable = false,
            RtsEnable = false,
            Handshake = Handshake.None
        };
        try
        {
            port.Open();
            port.DiscardInBuffer();
            // _port must be assigned before the handshake because WriteFrame and ReadFrameAsync
            // check IsConnected, which reads this field.
            _port = port;
            // Input is discarded both before and after this 1.2 s pause, so bytes the device sends
            // while the port settles never reach the frame parser.
            await Task.Delay(1200, cancellationToken).ConfigureAwait(false);
            port.DiscardInBuffer();
            await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
            WriteFrame(TlvType.HelloRequest);
            var frame = await ReadExpectedFrameAsync(TlvType.HelloResponse, cancellationToken).ConfigureAwait(false);
            return DecodeIdentity(frame.Value);
        }
        catch
        {
            // On any failure, including cancellation during the pause, the port is closed and the
            // field reset so IsConnected is false again.
            port.Dispose();
            _port = null;
            throw;
        }
    }

    /// <summary>
    /// Collects scan results until the scan-done frame. Each result frame is [RSSI int16
    /// LE][security][SSID]; an optional metadata frame [channel][6-byte BSSID][SSID] then fills in
    /// channel and BSSID on the last result with the same SSID. Results that get no metadata keep
    /// channel 0 and an empty BSSID.
    /// </summary>
    public async Task<IReadOnlyList<WifiScanResult>> ScanWifiAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
        WriteFrame(TlvType.ScanRequest);
        await ReadExpectedFrameAsync(TlvType.ScanStarted, cancellationToken).ConfigureAwait(false);
        var results = new List<WifiScanResult>();
        while (true)
        {
            var frame = await ReadFrameAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfError(frame);
            if (frame.Type is TlvType.ScanDone)
                return results;
            // Metadata shorter than 8 bytes, or for an SSID not yet reported, is ignored. Example:
            // 06 AA BB CC DD EE FF followed by "Lab" gives channel 6, BSSID "AA:BB:CC:DD:EE:FF"
            // and SSID "Lab".
            if (frame.Type is TlvType.NetworkMetadata && frame.Value.Length >= 8)
            {
                var channel = frame.Value[0];
                var bssid = string.Join(":", frame.Value.AsSpan(1, 6).ToArray().Select(value => value.ToString("X2")));
                var metadataSsid = Encoding.UTF8.GetString(frame.Value, 7, frame.Value.Length - 7);
                // When several access points share an SSID, the metadata is paired with the most
                // recently added one, so pairing relies on each metadata frame arriving after its
                // own result and before the next result with that SSID.
                var metadataIndex = results.FindLastIndex(item => string.Equals(item.Ssid, metadataSsid, StringComparison.Ordinal));
                if (metadataIndex >= 0)
                    results[metadataIndex] = results[metadataIndex] with { Channel = channel, Bssid = bssid };
            }
            else if (frame.Type is TlvType.NetworkResult && frame.Value.Length >= 3)
            {
                // Example: value C4 FF 03 followed by "Home" reads RSSI 0xFFC4 = -60, security 3
                // and SSID "Home".
                var rssi = BinaryPrimitives.ReadInt16LittleEndian(frame.Value);
                var security = frame.Value[2];
                var ssid = Encoding.UTF8.GetString(frame.Value, 3, frame.Value.Length - 3);
                results.Add(new WifiScanResult(ssid, rssi, security, 0, string.Empty));
            }
        }
    }

    /// <summary>
    /// Accepts exactly six colon-separated hex parts, such as "AA:bb:01:02:03:04"; any other count
    /// or a non-hex part returns false, and the caller then falls back to a fresh six-byte array.
    /// </summary>
    private static bool TryParseBssid(string value, out byte[] bytes)
    {
        bytes = new byte[6];
        var components = value.Split(':');
        if (components.Length != bytes.Length)
            return false;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (!byte.TryParse(components[index], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out bytes[index]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts three payload lengths. With 8 bytes the IPv4 address sits at offset 4, the channel
    /// is 0 and the config source is 0x01; 9 bytes add the channel at index 4 and move the address
    /// to 5; 10 bytes also add the config source at index 5 and move the address to 6. Fields this
    /// TLV lacks are filled with 0, IPAddress.Any and an empty string.
    /// </summary>
    public async Task<EspStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Sent without a preceding control-session frame, which lets the polling loop in
        // ConfigureWifiAsync call this repeatedly.
        WriteFrame(TlvType.StatusRequest);
        var value = (await ReadExpectedFrameAsync(TlvType.StatusResponse, cancellationToken).ConfigureAwait(false)).Value;
        if (value.Length is not (8 or 9 or 10))
            throw new InvalidDataException("ESP 状态 TLV 长度无效。");
        var offset = value.Length switch { 9 => 5, 10 => 6, _ => 4 };
        var effectiveWifiChannel = value.Length >= 9 ? value[4] : (byte)0;
        var effectiveConfigSource = value.Length == 10
            ? value[5]
            : (byte)0x01;
        var stationAddress = new IPAddress(value.AsSpan(offset, 4).ToArray());
        return new EspStatus((EspNetworkState)value[0], value[1], value[2],
            value[3], effectiveWifiChannel, effectiveConfigSource,
            0, stationAddress, IPAddress.Any, string.Empty);
    }

    /// <summary>
    /// Sends credentials, waits for acceptance, then polls status every 750 ms until the station
    /// connects or the test fails, all within the given timeout. With commit true it sends the
    /// commit request and prefers a 4-byte IPv4 from its response over the last status address.
    /// Expiry of the timeout surfaces as OperationCanceledException, and a failed test as
    /// InvalidOperationException with the mapped reason.
    /// </summary>
    public async Task<IPAddress> ConfigureWifiAsync(
        string ssid,
        string password,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        IProgress<EspStatus>? progress = null,
        WifiScanResult? target = null,
        bool commit = true)
    {
        ValidateCredentials(ssid, password);
        EnsureConnected();
        await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
        var ssidBytes = Encoding.UTF8.GetBytes(ssid);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // The targeted form is chosen only for channels 1–14; a scan result still at channel 0
        // because no metadata arrived falls back to the plain request.
        if (target is not null
            && target.Channel is >= 1 and <= 14)
        {
            // Use scanned metadata only when it contains a real channel.
            var bssid = TryParseBssid(target.Bssid, out var parsedBssid)
                ? parsedBssid
                : new byte[6];
            // Targeted layout: [channel][6-byte BSSID][SSID length][SSID][password], with the
            // password length implied by the remainder. Example: a 4-byte SSID and 10-byte
            // password give 8 + 4 + 10 = 22 bytes; ValidateCredentials caps the total at 8 + 32 +
            // 63 = 103, inside the 240-byte limit.
            var value = new byte[8 + ssidBytes.Length + passwordBytes.Length];
            value[0] = target.Channel;
            bssid.CopyTo(value, 1);
            value[7] = checked((byte)ssidBytes.Length);
            ssidBytes.CopyTo(value, 8);
            passwordBytes.CopyTo(value, 8 + ssidBytes.Length);
            WriteFrame(TlvType.TargetedConfigureRequest, value);
        }
        else
        {
            // Plain layout: [SSID length][SSID][password], so the same credentials take 1 + 4 + 10
            // = 15 bytes.
            var value = new byte[1 + ssidBytes.Length + passwordBytes.Length];
            value[0] = checked((byte)ssidBytes.Length);
            ssidBytes.CopyTo(value, 1);
            passwordBytes.CopyTo(value, 1 + ssidBytes.Length);
            WriteFrame(TlvType.ConfigureRequest, value);
        }
        await ReadExpectedFrameAsync(TlvType.ConfigureAccepted, cancellationToken).ConfigureAwait(false);

        // One linked source bounds the whole wait, so the delays, status polls and commit exchange
        // share the timeout, and the caller's token can still cancel early.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        while (true)
        {
            await Task.Delay(750, timeoutSource.Token).ConfigureAwait(false);
            var status = await GetStatusAsync(timeoutSource.Token).ConfigureAwait(false);
            progress?.Report(status);
            if (status.State is EspNetworkState.StationConnected
                or EspNetworkState.WifiTestSucceeded)
            {
                if (!commit)
                    return status.StationAddress;

                WriteFrame(TlvType.CommitRequest);
                var commitValue = (await ReadExpectedFrameAsync(TlvType.CommitResponse, timeoutSource.Token).ConfigureAwait(false)).Value;
                return commitValue.Length == 4 ? new IPAddress(commitValue) : status.StationAddress;
            }
            // Any other state, such as still connecting, loops to the next poll.
            if (status.State is EspNetworkState.WifiTestFailed)
                throw new InvalidOperationException(FormatWifiFailure(status));
        }
    }

    public async Task<IReadOnlyList<ServerEndpointSettings>> DiscoverBackendsAsync(
        CancellationToken token)
    {
        EnsureConnected();
        await EnterControlSessionAsync(token).ConfigureAwait(false);
        WriteFrame(TlvType.BackendDiscoveryRequest);
        var backends = new List<ServerEndpointSettings>();
        while (true)
        {
            var frame = await ReadFrameAsync(token).ConfigureAwait(false);
            ThrowIfError(frame);
            if (frame.Type == TlvType.BackendDiscoveryFinished)
                return backends.Distinct().ToArray();
            if (frame.Type != TlvType.BackendDiscovered
                || frame.Value.Length != 6) continue;
            backends.Add(new ServerEndpointSettings(
                true,
                new IPAddress(frame.Value.AsSpan(0, 4).ToArray()).ToString(),
                BinaryPrimitives.ReadUInt16LittleEndian(
                    frame.Value.AsSpan(4))));
        }
    }

    /// <summary>
    /// Sends the commit request on its own and, unlike ConfigureWifiAsync, ignores the response
    /// payload.
    /// </summary>
    public async Task CommitNetworkAsync(CancellationToken token)
    {
        EnsureConnected();
        await EnterControlSessionAsync(token).ConfigureAwait(false);
        WriteFrame(TlvType.CommitRequest);
        await ReadExpectedFrameAsync(TlvType.CommitResponse, token).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when the response is exactly one byte equal to 1; any other length or value reads
    /// as false rather than as an error.
    /// </summary>
    public async Task<bool> TestBackendAsync(CancellationToken token)
    {
        EnsureConnected();
        await EnterControlSessionAsync(token).ConfigureAwait(false);
        WriteFrame(TlvType.BackendTestRequest);
        var frame = await ReadExpectedFrameAsync(
            TlvType.BackendTestResponse, token).ConfigureAwait(false);
        return frame.Value.Length == 1 && frame.Value[0] == 1;
    }

    /// <summary>
    /// The control session is entered first, but both server entries are validated and encoded
    /// before the stage request is written, so an ArgumentException leaves no staged settings on
    /// the device.
    /// </summary>
    public async Task StageDeviceSettingsAsync(
        DeviceNetworkSettings settings,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
        var value = EncodeDeviceSettings(settings);
        WriteFrame(TlvType.StageDeviceSettingsRequest, value);
        await ReadExpectedFrameAsync(TlvType.StageDeviceSettingsResponse, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<DeviceNetworkSettings> GetDeviceSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        WriteFrame(TlvType.ReadDeviceSettingsRequest);
        var value = (await ReadExpectedFrameAsync(
            TlvType.DeviceSettingsResponse,
            cancellationToken).ConfigureAwait(false)).Value;
        return DecodeDeviceSettings(value);
    }

    /// <summary>
    /// Turns the device's unsupported-type error into null and records the outcome in
    /// SupportsDeviceSettings; other errors, malformed payloads and cancellation still propagate.
    /// </summary>
    public async Task<DeviceNetworkSettings?> TryGetDeviceSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await GetDeviceSettingsAsync(cancellationToken)
                .ConfigureAwait(false);
            SupportsDeviceSettings = true;
            return settings;
        }
        catch (InvalidOperationException exception)
            when (exception.Message.Contains(
                "不支持此 TLV",
                StringComparison.Ordinal))
        {
            SupportsDeviceSettings = false;
            return null;
        }
    }

    /// <summary>
    /// Header: [version 1 or 2][flags][channel][6-byte BSSID][SSID length], plus a password-length
    /// byte for version 2 only; then SSID, password and two server blocks in the DecodeServer
    /// layout, which must end exactly at the payload end.
    /// </summary>
    public async Task<EspProvisioningProfile> GetProvisioningProfileAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        WriteFrame(TlvType.ReadProvisioningProfileRequest);
        var value = (await ReadExpectedFrameAsync(
            TlvType.ProvisioningProfileResponse,
            cancellationToken).ConfigureAwait(false)).Value;
        if (value.Length < 10
            || value[0] is not (1 or 2))
        {
            throw new InvalidDataException("ESP-MCU配网信息版本或长度无效。");
        }
        var profileVersion = value[0];
        var flags = value[1];
        var wifiChannel = value[2];
        var bssid = string.Join(":", value.AsSpan(3, 6).ToArray()
            .Select(item => item.ToString("X2")));
        var wifiSsidLength = value[9];
        int wifiPasswordLength;
        // Version 1 has no password field, so its length is 0; a version-2 payload too short to
        // hold the length byte gets -1, which the range check below rejects.
        if (profileVersion < 2)
            wifiPasswordLength = 0;
        else if (value.Length < 11)
            wifiPasswordLength = -1;
        else
            wifiPasswordLength = value[10];
        // Example: version 2 with a 4-byte SSID and 8-byte password puts the SSID at 11, the
        // password at 15 and the first server block at 23.
        var offset = profileVersion >= 2 ? 11 : 10;
        if (wifiSsidLength > 32
            || wifiPasswordLength < 0
            || wifiPasswordLength > 63
            || offset + wifiSsidLength + wifiPasswordLength > value.Length)
        {
            throw new InvalidDataException("ESP-MCU配网信息中的SSID字段无效。");
        }
        var wifiSsid = Encoding.UTF8.GetString(value, offset, wifiSsidLength);
        offset += wifiSsidLength;
        var wifiPassword = Encoding.UTF8.GetString(value, offset, wifiPasswordLength);
        offset += wifiPasswordLength;
        var local = DecodeServer(value, ref offset);
        var remote = DecodeServer(value, ref offset);
        if (offset != value.Length)
            throw new InvalidDataException("ESP-MCU配网信息存在多余内容。");

        // Flag 0x04 gates channel and BSSID: without it they are reported as 0 and an empty string
        // even though the bytes were present. Bits 0x01, 0x02, 0x08 and 0x10 become the first,
        // third, eighth and ninth constructor arguments.
        if ((flags & 0x04) == 0)
        {
            wifiChannel = 0;
            bssid = string.Empty;
        }

        return new EspProvisioningProfile(
            (flags & 0x01) != 0,
            wifiSsid,
            (flags & 0x02) != 0,
            wifiPassword,
            wifiChannel,
            bssid,
            new DeviceNetworkSettings(local, remote),
            (flags & 0x08) != 0,
            (flags & 0x10) != 0);
    }

    /// <summary>
    /// Returns null only for the unsupported-type error; unlike TryGetDeviceSettingsAsync it
    /// records no capability flag.
    /// </summary>
    public async Task<EspProvisioningProfile?> TryGetProvisioningProfileAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await GetProvisioningProfileAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException exception)
            when (exception.Message.Contains(
                "不支持此 TLV",
                StringComparison.Ordinal))
        {
            return null;
        }
    }

    public async Task ClearConfigurationAndRestartAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
        WriteFrame(TlvType.ClearRequest);
        await ReadExpectedFrameAsync(TlvType.ClearResponse, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Hosts are trimmed and UTF-8 encoded first because the 63-byte limit and the empty-host check
    /// apply to the encoded bytes. Each block takes 4 fixed bytes plus its host, hence the 8 + host
    /// lengths buffer.
    /// </summary>
    private static byte[] EncodeDeviceSettings(DeviceNetworkSettings settings)
    {
        var local = Encoding.UTF8.GetBytes(settings.LocalServer.Host.Trim());
        var remote = Encoding.UTF8.GetBytes(settings.RemoteServer.Host.Trim());
        ValidateServer(settings.LocalServer, local, "本地服务器");
        ValidateServer(settings.RemoteServer, remote, "远程服务器");
        var value = new byte[8 + local.Length + remote.Length];
        var offset = 0;
        EncodeServer(settings.LocalServer, local, value, ref offset);
        EncodeServer(settings.RemoteServer, remote, value, ref offset);
        return value;
    }

    /// <summary>
    /// Eight bytes is the size of two server blocks with empty hosts; bytes left over after both
    /// blocks are rejected.
    /// </summary>
    private static DeviceNetworkSettings DecodeDeviceSettings(byte[] value)
    {
        if (value.Length < 8)
            throw new InvalidDataException("ESP 设备设置 TLV 长度无效。");
        var offset = 0;
        var local = DecodeServer(value, ref offset);
        var remote = DecodeServer(value, ref offset);
        if (offset != value.Length)
            throw new InvalidDataException("ESP 设备设置 TLV 内容无效。");
        return new DeviceNetworkSettings(local, remote);
    }

    /// <summary>
    /// Writes one block as [enabled 0/1][port uint16 LE][host length][host] and advances offset
    /// past it. Example: enabled, port 8080, host "srv" gives 01 90 1F 03 followed by the three
    /// host bytes.
    /// </summary>
    private static void EncodeServer(ServerEndpointSettings settings, byte[] host,
        byte[] destination, ref int offset)
    {
        destination[offset++] = settings.Enabled ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(
            destination.AsSpan(offset, 2), settings.Port);
        offset += 2;
        destination[offset++] = checked((byte)host.Length);
        host.CopyTo(destination, offset);
        offset += host.Length;
    }

    /// <summary>
    /// Reads the same block layout and advances the shared offset so calls can be chained; any
    /// non-zero first byte counts as enabled, and a block whose fixed part or host runs past the
    /// buffer, or whose host exceeds 63 bytes, throws.
    /// </summary>
    private static ServerEndpointSettings DecodeServer(byte[] value, ref int offset)
    {
        if (offset + 4 > value.Length)
            throw new InvalidDataException("ESP 服务器设置 TLV 被截断。");
        var enabled = value[offset++] != 0;
        var port = BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(offset, 2));
        offset += 2;
        var hostLength = value[offset++];
        if (hostLength > 63 || offset + hostLength > value.Length)
            throw new InvalidDataException("ESP 服务器主机字段无效。");
        var host = Encoding.UTF8.GetString(value, offset, hostLength);
        offset += hostLength;
        return new ServerEndpointSettings(enabled, host, port);
    }

    /// <summary>
    /// A disabled server may keep an empty host and port 0; an enabled one needs both a non-empty
    /// host and a non-zero port.
    /// </summary>
    private static void ValidateServer(ServerEndpointSettings settings,
        byte[] host, string name)
    {
        if (host.Length > 63)
            throw new ArgumentException($"{name}主机名最多为 63 个 UTF-8 字节。");
        if (settings.Enabled && (host.Length == 0 || settings.Port == 0))
            throw new ArgumentException($"启用{name}时必须填写主机名和有效端口。");
    }

    public async Task DisconnectWifiAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnterControlSessionAsync(cancellationToken).ConfigureAwait(false);
        WriteFrame(TlvType.DisconnectRequest);
        await ReadExpectedFrameAsync(TlvType.DisconnectResponse, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Frame: [A5][5A][version][type][length uint16 LE][value][CRC16 LE], where the CRC covers
    /// version through value but not the magic bytes. An empty value gives an 8-byte frame with the
    /// CRC over 4 bytes.
    /// </summary>
    private void WriteFrame(TlvType type, ReadOnlySpan<byte> value = default)
    {
        EnsureConnected();
        if (value.Length > MaximumValueLength)
            throw new ArgumentOutOfRangeException(nameof(value));
        var frame = new byte[value.Length + 8];
        frame[0] = ProvisionHeader1;
        frame[1] = ProvisionHeader2;
        frame[2] = Version;
        frame[3] = (byte)type;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), checked((ushort)value.Length));
        value.CopyTo(frame.AsSpan(6));
        var crc = ComputeCrc16(frame.AsSpan(2, value.Length + 4));
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6 + value.Length, 2), crc);
        if (_mcuExchange is not null)
        {
            // The tunnel carries at most 24 frame bytes per exchange, each chunk prefixed with
            // command 0x01; a 38-byte frame goes out as payloads of 25 and 15 bytes. Return values
            // are discarded, so replies are collected only by the read path.
            for (var offset = 0; offset < frame.Length; offset += 24)
            {
                var length = Math.Min(24, frame.Length - offset);
                var payload = new byte[length + 1];
                payload[0] = 0x01;
                Array.Copy(frame, offset, payload, 1, length);
                _ = _mcuExchange(payload);
            }
        }
        else
        {
            _port!.Write(frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// Returns the first frame of the wanted type and silently discards other valid frames that
    /// arrive first, such as stale replies or scan notifications; an error frame throws at once.
    /// </summary>
    private async Task<TlvFrame> ReadExpectedFrameAsync(TlvType expectedType, CancellationToken cancellationToken)
    {
        TlvFrame frame;
        do
        {
            frame = await ReadFrameAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfError(frame);
        }
        while (frame.Type != expectedType);
        return frame;
    }

    /// <summary>
    /// Runs the blocking byte reader on the thread pool, hunting for the magic pair and passing
    /// every other byte to the diagnostic buffer. A header with the wrong version or an oversized
    /// length, or a frame whose CRC fails, is dropped and the hunt resumes after the bytes already
    /// read. Cancellation becomes null inside the worker and is rethrown as a cancelled task here.
    /// </summary>
    private async Task<TlvFrame> ReadFrameAsync(CancellationToken cancellationToken)
    {
        EnsureConnected();
        var frame = await Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var first = ReadByteWithCancellation(cancellationToken);
                    if (first != ProvisionHeader1)
                    {
                        ConsumeDiagnosticByte(first);
                        continue;
                    }

                    var second = ReadByteWithCancellation(cancellationToken);
                    if (second != ProvisionHeader2)
                    {
                        ConsumeDiagnosticByte(first);
                        ConsumeDiagnosticByte(second);
                        continue;
                    }

                    // The 4 header bytes are version, type and the little-endian length, and they
                    // form the start of the CRC input.
                    var header = ReadBytes(4, cancellationToken);
                    if (header[0] != Version)
                        continue;
                    var length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                    if (length > MaximumValueLength)
                        continue;
                    var value = ReadBytes(length, cancellationToken);
                    var crcBytes = ReadBytes(2, cancellationToken);
                    var full = new byte[4 + length];
                    header.CopyTo(full, 0);
                    value.CopyTo(full, 4);
                    if (BinaryPrimitives.ReadUInt16LittleEndian(crcBytes) == ComputeCrc16(full))
                        return new TlvFrame((TlvType)header[1], value);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }, CancellationToken.None).ConfigureAwait(false);

        // Awaiting Task.FromCanceled throws TaskCanceledException carrying the caller's token;
        // CancellationToken.None was passed to Task.Run so the worker always starts and observes
        // cancellation itself, byte by byte.
        return frame ?? await Task.FromCanceled<TlvFrame>(cancellationToken).ConfigureAwait(false);
    }

    private byte[] ReadBytes(int count, CancellationToken cancellationToken)
    {
        var bytes = new byte[count];
        for (var index = 0; index < count; index++)
            bytes[index] = ReadByteWithCancellation(cancellationToken);
        return bytes;
    }

    /// <summary>
    /// Keeps only printable ASCII 32–126, up to 512 characters, so binary noise and overlong text
    /// are dropped. On newline a trailing carriage return is trimmed, and the line is raised only
    /// if it starts with one of the three bracketed prefixes; the buffer is cleared either way.
    /// </summary>
    private void ConsumeDiagnosticByte(byte value)
    {
        if (value == '\n')
        {
            var text = _diagnosticLine.ToString().TrimEnd('\r');
            _diagnosticLine.Clear();
            if (text.Length > 0
                && (text.StartsWith("[bridge]", StringComparison.Ordinal)
                    || text.StartsWith("[wifi-trace]", StringComparison.Ordinal)
                    || text.StartsWith("[tcp]", StringComparison.Ordinal)))
            {
                DiagnosticLineReceived?.Invoke(text);
            }
            return;
        }
        if (value is >= 32 and <= 126 && _diagnosticLine.Length < 512)
            _diagnosticLine.Append((char)value);
    }

    /// <summary>
    /// Returns one byte or throws OperationCanceledException. In tunnel mode it drains the queue
    /// first, polls the MCU with command 0x02 when empty, and waits 15 ms on the token's wait
    /// handle if nothing came back, which also wakes at once on cancellation.
    /// </summary>
    private byte ReadByteWithCancellation(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_mcuExchange is not null)
            {
                if (_mcuReceived.Count == 0)
                {
                    foreach (var value in _mcuExchange([0x02]))
                        _mcuReceived.Enqueue(value);
                }
                if (_mcuReceived.Count > 0)
                    return _mcuReceived.Dequeue();
                cancellationToken.WaitHandle.WaitOne(15);
            }
            else
            {
                try
                {
                    // ReadByte returns an int; checked turns a -1 end-of-stream result into
                    // OverflowException instead of byte 255.
                    return checked((byte)_port!.ReadByte());
                }
                catch (TimeoutException)
                {
                    // Loop around so the cancellation token is observed between short reads.
                }
            }
        }
    }

    /// <summary>
    /// Hello payload: [chip length][chip][hostname length][hostname][6-byte device id], which must
    /// end exactly at the payload end. Example: a 5-byte chip name and 4-byte hostname need 1 + 5 +
    /// 1 + 4 + 6 = 17 bytes; the 9-byte minimum is a 1-byte chip with an empty hostname.
    /// </summary>
    private static EspSerialIdentity DecodeIdentity(byte[] value)
    {
        if (value.Length < 9)
            throw new InvalidDataException("ESP 握手 TLV 长度无效。");
        var offset = 0;
        var chipLength = value[offset++];
        if (chipLength == 0 || offset + chipLength + 1 + 6 > value.Length)
            throw new InvalidDataException("ESP 握手芯片字段无效。");
        var chipType = Encoding.UTF8.GetString(value, offset, chipLength);
        offset += chipLength;
        var hostnameLength = value[offset++];
        if (offset + hostnameLength + 6 != value.Length)
            throw new InvalidDataException("ESP 握手主机名字段无效。");
        var hostname = Encoding.UTF8.GetString(value, offset, hostnameLength);
        offset += hostnameLength;
        // The last six bytes become an upper-case, colon-separated hex string, in the same style
        // as scanned BSSIDs.
        var deviceId = string.Join(":", value.AsSpan(offset, 6).ToArray().Select(item => item.ToString("X2")));
        return new EspSerialIdentity(chipType, hostname, deviceId);
    }

    /// <summary>
    /// CRC-16/Modbus: start at 0xFFFF and shift right through each bit with the reflected
    /// polynomial 0xA001; frames carry the result little-endian.
    /// </summary>
    private static ushort ComputeCrc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    /// <summary>
    /// Turns an error frame into InvalidOperationException with its first byte as the code, or 0
    /// when the value is empty. Code 6's message holds the text that the Try methods and
    /// TryReadModernMcuFrameAsync match, so changing that wording breaks their fallbacks.
    /// </summary>
    private static void ThrowIfError(TlvFrame frame)
    {
        if (frame.Type is not TlvType.Error)
            return;
        var code = frame.Value.Length != 0
            ? frame.Value[0]
            : (byte)0;
        var message = code switch
        {
            1 => "ESP 正忙，请稍后重试。",
            2 => "ESP 拒绝了无效的 TLV 参数。",
            3 => "ESP 保存配置失败。",
            4 => "必须先成功连接 Wi-Fi 才能保存。",
            5 => "ESP 扫描 Wi-Fi 失败。",
            6 => "ESP 不支持此 TLV 类型。",
            _ => $"ESP 返回未知错误 {code}。"
        };
        throw new InvalidOperationException(message);
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
            throw new InvalidOperationException("尚未自动识别到 ESP 串口。");
    }

    /// <summary>
    /// Counts UTF-8 bytes rather than characters, matching the length bytes sent on the wire. The
    /// password pattern parses as (not 0 and &lt; 8) or &gt; 63, so empty or 8–63 bytes pass, while
    /// 5 or 64 bytes throw.
    /// </summary>
    private static void ValidateCredentials(string ssid, string password)
    {
        var ssidByteCount = Encoding.UTF8.GetByteCount(ssid);
        var passwordByteCount = Encoding.UTF8.GetByteCount(password);
        if (ssidByteCount is < 1 or > 32)
            throw new ArgumentException("SSID 必须为 1-32 个 UTF-8 字节。", nameof(ssid));
        if (passwordByteCount is not 0 and < 8 or > 63)
            throw new ArgumentException("密码必须为空或 8-63 个 UTF-8 字节。", nameof(password));
    }

    /// <summary>
    /// Reason codes 1–3 get specific text; any other code uses the generic message with the last
    /// status value.
    /// </summary>
    private static string FormatWifiFailure(EspStatus status)
    {
        return status.WifiTestFailureReason switch
        {
            1 => "ESP 找不到所选 Wi-Fi。",
            2 => "Wi-Fi 密码错误或路由器拒绝身份验证。",
            3 => $"ESP 连接超时（状态 {status.LastTestWifiStatus}）。",
            _ => $"ESP 连接失败（状态 {status.LastTestWifiStatus}）。"
        };
    }
    /// <summary>
    /// Hands the open port to the caller and forgets it, so IsConnected turns false and
    /// DisposeAsync no longer writes to or closes it; the caller owns the port afterwards. Tunnel
    /// mode refuses.
    /// </summary>
    public SerialPort DetachSerialPortForRawBridgeTest()
    {
        if (_mcuExchange is not null)
            throw new InvalidOperationException(
                "Host→MCU→ESP 生产通道不能转交给电脑模拟 MCU 的测试窗口。");
        var port = _port;
        if (port is null || !port.IsOpen)
            throw new InvalidOperationException("ESP 串口尚未打开，无法转交给测试窗口。");
        _port = null;
        return port;
    }

    /// <summary>
    /// Best-effort teardown: it tries to send the close-session frame, and in tunnel mode the end
    /// command 0x03, swallowing any error, then clears tunnel state and disposes the port. A second
    /// call finds nothing to close.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_mcuExchange is not null)
        {
            try { WriteFrame(TlvType.CloseBinarySession, "LYXP"u8); }
            catch { }
            try { _mcuExchange([0x03]); }
            catch { }
            _mcuExchange = null;
            _mcuReceived.Clear();
        }
        else if (_port?.IsOpen == true)
        {
            try { WriteFrame(TlvType.CloseBinarySession, "LYXP"u8); } catch { }
        }
        _port?.Dispose();
        _port = null;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One received frame after the CRC check: the raw type byte and the value bytes, without
    /// header or CRC.
    /// </summary>
    private sealed record TlvFrame(TlvType Type, byte[] Value);

    /// <summary>
    /// Every request value here is below 128 and every reply, notification or error is 128 or
    /// above. The numbers travel as the type byte, so they must agree with what the device sends
    /// and expects.
    /// </summary>
    private enum TlvType : byte
    {
        HelloRequest = 1,
        ScanRequest = 2,
        ConfigureRequest = 3,
        StatusRequest = 4,
        CommitRequest = 5,
        ClearRequest = 6,
        DisconnectRequest = 7,
        TargetedConfigureRequest = 8,
        StageDeviceSettingsRequest = 9,
        ReadDeviceSettingsRequest = 10,
        ReadProvisioningProfileRequest = 18,
        HelloResponse = 129,
        ScanStarted = 130,
        NetworkResult = 131,
        ScanDone = 132,
        ConfigureAccepted = 133,
        StatusResponse = 134,
        CommitResponse = 135,
        ClearResponse = 136,
        DisconnectResponse = 137,
        NetworkMetadata = 138,
        StageDeviceSettingsResponse = 139,
        DeviceSettingsResponse = 140,
        ProvisioningProfileResponse = 147,
        Error = 255,
        BackendDiscoveryRequest = 15,
        BackendDiscovered = 144,
        BackendDiscoveryFinished = 145,
        BackendTestRequest = 16,
        BackendTestResponse = 146,
        BinaryControlSession = 13,
        IdentityRequest = 17,
        CloseBinarySession = 14,
        BinaryControlSessionResponse = 143,
    }
}
