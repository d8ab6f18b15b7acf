/*
 * Speaks a framed request/response protocol with a motion-control MCU, over either a local serial
 * port or a channel fed from outside (proxy, TCP, Bluetooth), and tracks which MCU and UART it is
 * talking to. Outgoing frames are built by SendFrameCore. Incoming bytes arrive through
 * Transport_BytesReceived, are split into frames by ParseBuffer, and DispatchFrame routes ACK,
 * RESULT, MCU-initiated, heartbeat and other frames to flags, wait events and public events.
 * Synchronous commands go through SendCommandSyncCore under _syncCommandLock: it records the
 * awaited command in _waitingCmd, sends, then blocks first on the ACK event and then on the RESULT
 * event, both set by the receive side. On a local port, AutoConnect scans endpoints and tries
 * bootloader detection, port discovery/claim and plain handshakes in that order before declaring a
 * connection, and run-start commands are gated by an emergency-stop interlock that combines a
 * configuration read with input bytes from recent heartbeats.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SyneRex
{
    public class SerialPortManager
    {
        /// <summary>
        /// Every frame in both directions starts with these two bytes; ParseBuffer skips input one
        /// byte at a time until it finds HEADER1 followed by HEADER2.
        /// </summary>
        public const byte HEADER1 = 0x55;
        public const byte HEADER2 = 0xAA;
        /// <summary>
        /// MCU UART port ids run from 0 to 4; FormatMcuUartPort shows id 3 as UART5 and id 4 as
        /// UART4, and GetEspProvisioningCandidates only ever offers id 3.
        /// </summary>
        public const byte DedicatedBackendUartPortId = 3;
        public const byte DedicatedBleUartPortId = 4;
        // Sentinel: no command currently waiting for ACK/RESULT.
        private const byte NO_WAITING_CMD = 0xFF;
        /// <summary>
        /// Returned as the error text by TryExitConfigurationModeForHostClose when the command lock
        /// could not be taken within the timeout, so callers can tell a busy channel from an MCU
        /// rejection.
        /// </summary>
        internal const string HostCloseCommandBusy = "HOST_CLOSE_COMMAND_BUSY";

        // ============================================================
        // Old host auto-connect逻辑：打开一个端口后，先给端口和下位机一点稳定时间，再发送握手。
        // 这样可以兼容机器上电稍慢、USB 串口示例程序刚打开端口就下发命令的情况。
        // ============================================================
        private const int AUTO_CONNECT_PORT_STABILIZE_MS = 1200;
        /// <summary>
        /// Pause between the plain handshake attempts in AutoConnectCore; with two attempts it is
        /// used at most once per port.
        /// </summary>
        private const int AUTO_CONNECT_RETRY_DELAY_MS = 350;
        private const int AUTO_CONNECT_MAX_HANDSHAKE_ATTEMPTS = 2;
        /// <summary>
        /// Port discovery versions: V2 adds the requested UART role to discover and claim, and V3
        /// also requests and returns two hardware capability bytes. The MCU echoes the version in
        /// the first response byte, and a mismatch rejects the response.
        /// </summary>
        private const byte PORT_DISCOVERY_VERSION_V1 = 1;
        private const byte PORT_DISCOVERY_VERSION_V2 = 2;
        private const byte PORT_DISCOVERY_VERSION_V3 = 3;
        private const byte MCU_CAPABILITY_VERSION = 1;
        /// <summary>
        /// Discovery response sizes: 22 bytes are version, UART port id, 4-byte nonce echo, 4-byte
        /// MCU epoch and 12-byte unique id (1+1+4+4+12); V3 appends a variant byte and an
        /// output-count byte, giving 24.
        /// </summary>
        private const int PORT_DISCOVERY_LEGACY_RESPONSE_LENGTH = 22;
        private const int PORT_DISCOVERY_V3_RESPONSE_LENGTH = 24;
        /// <summary>
        /// Discover parameter sizes: a 4-byte ASCII tag plus a 4-byte nonce is 8; V2 adds a role
        /// byte (9) and V3 a capability-request byte (10).
        /// </summary>
        private const int PORT_DISCOVER_V1_PARAMETER_LENGTH = 8;
        private const int PORT_DISCOVER_V2_PARAMETER_LENGTH = 9;
        private const int PORT_DISCOVER_V3_PARAMETER_LENGTH = 10;
        /// <summary>
        /// Claim parameter sizes: tag, nonce, epoch and 12-byte unique id make 24; the role-aware
        /// claim appends the requested role, giving 25.
        /// </summary>
        private const int PORT_CLAIM_V1_PARAMETER_LENGTH = 24;
        private const int PORT_CLAIM_V2_PARAMETER_LENGTH = 25;
        private const int MODEL_24Y_OUTPUT_COUNT = 24;
        private const int MODEL_32Y_OUTPUT_COUNT = 32;
        /// <summary>
        /// Any UART port id at or above this count in a discovery reply, a claim reply or a role
        /// snapshot rejects that reply.
        /// </summary>
        private const int MCU_UART_PORT_COUNT = 5;
        /// <summary>
        /// Role snapshot layout: a version byte, a 4-byte big-endian revision and a 1-byte entry
        /// count form the 6-byte header, followed by 3 bytes per UART (port, role, and a third byte
        /// stored in the binding).
        /// </summary>
        private const byte PORT_ROLE_SNAPSHOT_VERSION = 1;
        private const int PORT_ROLE_SNAPSHOT_HEADER_LENGTH = 6;
        private const int PORT_ROLE_SNAPSHOT_ENTRY_LENGTH = 3;

        /// <summary>
        /// Set by the receive side in DispatchFrame and read by the command thread, hence volatile;
        /// SendCommandSyncCore clears both before every request.
        /// </summary>
        private volatile bool _lastResultReceived;
        private volatile bool _lastAckReceived;

        /// <summary>
        /// Sink for TX/RX hex dumps and diagnostics; payloads that may carry credentials or network
        /// settings are written as REDACTED instead.
        /// </summary>
        private readonly SerialLogger _log = SerialLogger.Shared;
        /// <summary>
        /// Signalled by DispatchFrame when an ACK or RESULT for _waitingCmd arrives. They are
        /// manual-reset, so SendCommandSyncCore resets them before sending and again after the
        /// post-command drain delay.
        /// </summary>
        private readonly ManualResetEventSlim _ackEvent = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _resultEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Status of the last matched RESULT and ACK; _lastResult is set back to RES_FAIL before
        /// every send, so a missing RESULT never reads as success.
        /// </summary>
        private RESULT_STATUS _lastResult = RESULT_STATUS.RES_FAIL;
        private ACK_STATUS _lastAckStatus = ACK_STATUS.ACK_INVALID;
        /// <summary>
        /// Command byte the current synchronous request is waiting on. DispatchFrame only accepts
        /// ACK/RESULT frames whose echoed command equals it, and NO_WAITING_CMD means nothing is
        /// pending, so stray responses are logged as mismatches.
        /// </summary>
        private byte _waitingCmd = NO_WAITING_CMD;
        /// <summary>
        /// Replaced as a whole by the receive side, never changed in place; readers take a copy
        /// through GetLastResultPayloadSnapshot.
        /// </summary>
        private byte[] _lastResultPayload = Array.Empty<byte>();

        /// <summary>
        /// _sync serializes transport open/close and frame writes, _rxSync guards the receive
        /// buffer during parsing, _syncCommandLock allows one request/response exchange at a time,
        /// and _runSafetyIoSync keeps the heartbeat input bytes paired with their timestamp.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _rxSync = new object();
        private readonly object _syncCommandLock = new object();
        private readonly object _runSafetyIoSync = new object();
        private readonly IMachineTransportChannel _transport;
        private readonly MCU_UART_ROLE _requestedMcuUartRole;
        /// <summary>
        /// Emergency-input bytes copied from the latest heartbeat and the time they arrived; null
        /// with DateTime.MinValue means no usable snapshot, which blocks a run whenever any
        /// emergency input is configured.
        /// </summary>
        private byte[] _runSafetyInputs;
        private DateTime _runSafetyIoReceivedUtc = DateTime.MinValue;
        /// <summary>
        /// True only while CheckRunSafetyInterlock performs its own configuration read, so
        /// DispatchFrame can keep that internal RESULT out of OnCommandResult.
        /// </summary>
        private volatile bool _readingRunSafetyConfig;

        /// <summary>
        /// Holds raw bytes until ParseBuffer can cut complete frames; after each pass the unparsed
        /// tail is moved to the front and _rxCount counts it.
        /// </summary>
        private readonly byte[] _rxBuffer = new byte[8192];
        private int _rxCount = 0;

        private readonly Queue<byte[]> _frameQueue = new Queue<byte[]>();
        private readonly AutoResetEvent _frameArrived = new AutoResetEvent(false);
        private readonly ManualResetEventSlim _handshakeEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// Created once by EnsureHeartbeatTimerStarted; _lastHeartbeatUtc is refreshed by every
        /// heartbeat frame and on connect.
        /// </summary>
        private System.Threading.Timer _heartbeatTimer;
        private DateTime _lastHeartbeatUtc = DateTime.MinValue;

        /// <summary>
        /// HeartbeatTimeout also limits how old the emergency-input snapshot may be when a run
        /// starts; HeartbeatCheckInterval is read only when the timer is first created.
        /// </summary>
        public TimeSpan HeartbeatTimeout { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan HeartbeatCheckInterval { get; set; } = TimeSpan.FromMilliseconds(500);

        // Stable diagnostic identity for this protocol instance.
        private readonly Guid _diagnosticId = Guid.NewGuid();
        public int ChannelID { get; }
        public string Name { get; set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Set by BOOT_INFO detection and cleared by a successful plain handshake,
        /// ClearBootloaderDetection or any state reset.
        /// </summary>
        public bool IsBootloaderMode { get; internal set; }
        internal bool IsFirmwareUpdateInProgress { get; set; }

        /// <summary>
        /// Starts at 24 and is only ever set to 24 or 32 by the capability helpers below.
        /// </summary>
        public int McuYOutputCount { get; private set; } = MODEL_24Y_OUTPUT_COUNT;

        /// <summary>
        /// Per-UART role bindings from the last valid role snapshot, sorted by port id; empty until
        /// TryRefreshMcuUartRoles succeeds, and cleared on every reset.
        /// </summary>
        MCU_UART_BINDING[] _mcuUartBindings = Array.Empty<MCU_UART_BINDING>();

        /// <summary>
        /// Details from the last valid BOOT_INFO reply; every reset path sets them back to null
        /// together with IsBootloaderMode.
        /// </summary>
        public byte? BootloaderState { get; private set; }
        public bool? BootloaderApplicationValid { get; private set; }
        public uint? BootloaderResumeOffset { get; private set; }
        string _lastSuccessfulPortName;
        private bool _reconnectInProgress;

        /// <summary>
        /// External channels receive bytes from the owner through FeedExternalData instead of
        /// reading a local port.
        /// </summary>
        private bool UsesExternalTransport => _transport is IExternallyFedTransportChannel;

        internal MachineTransportKind TransportKind => _transport.Kind;
        /// <summary>
        /// One-line identity for diagnostic logs: the instance GUID, the open endpoint or else the
        /// channel name, and the MCU unique id or the word unknown.
        /// </summary>
        internal string DiagnosticContext =>
            $"protocol={_diagnosticId:N} route={CurrentPortName ?? Name} uid={McuUniqueId ?? "unknown"}";

        /// <summary>
        /// Supplied by the owner of an external channel to say whether that channel reaches the MCU
        /// over a physical serial link; when unset, the checks below treat it as false.
        /// </summary>
        internal Func<bool> PhysicalSerialCheck { get; set; }

        /// <summary>
        /// 是否通过 COM 物理串口连接机器。
        /// </summary>
        public bool IsPhysicalSerial
        {
            get
            {
                // A local serial transport counts as physical whenever it is open; an external one
                // only when PhysicalSerialCheck returns true.
                return IsPortOpen && (!UsesExternalTransport || PhysicalSerialCheck?.Invoke() == true);
            }
        }

        internal bool CanProvisionEspViaMcu
        {
            get
            {
                // Provisioning through the MCU needs a physical link: for external channels
                // PhysicalSerialCheck decides, and for a local port the role must be HOST_DIRECT,
                // which a role-aware claim or the legacy path of TryRefreshMcuIdentity can set.
                return IsPortOpen && (UsesExternalTransport
                    ? PhysicalSerialCheck?.Invoke() == true
                    : McuUartRole == MCU_UART_ROLE.HOST_DIRECT);
            }
        }

        /// <summary>
        /// Forwards a request through the MCU with ESP_TUNNEL and returns a copy of the RESULT
        /// payload. Not meeting CanProvisionEspViaMcu, or a rejected or timed-out command, throws
        /// InvalidOperationException with LastSyncError appended; the lock is held until the
        /// payload is copied, so no other exchange can replace it first.
        /// </summary>
        public byte[] ExchangeEspTunnel(byte[] request)
        {
            lock (_syncCommandLock)
            {
                if (!CanProvisionEspViaMcu)
                {
                    throw new InvalidOperationException("配网必须通过 Host 物理串口连接 MCU。");
                }
                var accepted = SendCommandSyncCore((byte)MotionCommandId.ESP_TUNNEL, request, timeout: 2000);
                if (!accepted)
                {
                    throw new InvalidOperationException("MCU 配网转发失败，请确认 MCU 停机、目标 UART 正确且 Firmware 支持配网转发。" + LastSyncError);
                }
                return GetLastResultPayloadSnapshot();
            }
        }

        /// <summary>
        /// Asks the MCU for a wireless reset, passing the four ASCII bytes LYXR as the parameter
        /// with a 2500 ms timeout; any refusal or timeout throws.
        /// </summary>
        public void ResetEspViaMcu()
        {
            lock (_syncCommandLock)
            {
                if (!CanProvisionEspViaMcu)
                {
                    throw new InvalidOperationException("WiFi 重置需要物理直连 MCU。");
                }
                if (!SendCommandSyncCore((byte)MotionCommandId.ESP_RESET, "LYXR"u8.ToArray(), 2500))
                {
                    throw new InvalidOperationException("MCU 未接受 WiFi 重置。请确认已停止机器、关闭配网窗口，并升级到支持 PD7 复位的 Firmware。" + LastSyncError);
                }
            }
        }

        /// <summary>
        /// Replies to NETWORK_PROFILE_READ are logged as REDACTED by Transport_BytesReceived,
        /// because _waitingCmd holds this command while the reply arrives.
        /// </summary>
        public byte[] ReadMcuNetworkProfile()
        {
            lock (_syncCommandLock)
            {
                if (!SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_READ, Array.Empty<byte>(), 2500))
                {
                    throw new InvalidOperationException("读取 MCU 网络配置失败：" + LastSyncError);
                }
                return GetLastResultPayloadSnapshot();
            }
        }

        /// <summary>
        /// Same pattern as ReadMcuNetworkProfile for WIRELESS_STATUS, returning the raw status
        /// payload for the caller to decode.
        /// </summary>
        public byte[] ReadMcuWirelessStatus()
        {
            lock (_syncCommandLock)
            {
                if (!SendCommandSyncCore((byte)MotionCommandId.WIRELESS_STATUS, Array.Empty<byte>(), 2500))
                {
                    throw new InvalidOperationException("读取 MCU 无线状态失败：" + LastSyncError);
                }
                return GetLastResultPayloadSnapshot();
            }
        }

        /// <summary>
        /// Writes a serialized profile in a begin/chunk/commit session while the MCU is in
        /// configuration mode. The length must be 18 to 239 bytes before anything is sent. Any
        /// failure after entering the mode sends NETWORK_PROFILE_ABORT and rethrows, and
        /// EXIT_CONFIG_MODE is sent on every way out of the try; if entering the mode fails, the
        /// method throws before the try, so no exit is sent.
        /// </summary>
        public bool SaveMcuNetworkProfile(byte[] wire)
        {
            if (wire == null || wire.Length < 18 || wire.Length > 239)
            {
                throw new ArgumentException("MCU 网络配置长度无效。", nameof(wire));
            }
            lock (_syncCommandLock)
            {
                var current = ReadMcuNetworkProfileCore();
                // Bytes 4..7 of the current profile, read big-endian, go back to the MCU as the
                // baseline in the begin packet; a profile shorter than 8 bytes gives 0.
                uint baseline = current.Length >= 8 ? ReadUInt32Be(current, 4) : 0;
                // Session id from the tick counter; 0 is remapped to 1, so every session id sent
                // is nonzero.
                uint sessionId = unchecked((uint)Environment.TickCount);
                if (sessionId == 0) sessionId = 1;
                byte mode = (byte)SYSTEM_MODE.MODE_CONFIG;
                if (!SendCommandSyncCore((byte)MotionCommandId.ENTER_CONFIG_MODE, new[] { mode }, 2500))
                {
                    throw new InvalidOperationException("MCU 无法进入配置调试模式：" + LastSyncError);
                }
                try
                {
                    // Begin packet, 14 bytes: session id (0..3), baseline (4..7), total length
                    // big-endian (8..9) and CRC-32 of the whole profile (10..13). For a 200-byte
                    // profile, bytes 8..9 are 0x00 0xC8.
                    var begin = new byte[14];
                    WriteUInt32Be(begin, 0, sessionId);
                    WriteUInt32Be(begin, 4, baseline);
                    begin[8] = (byte)(wire.Length >> 8);
                    begin[9] = (byte)wire.Length;
                    WriteUInt32Be(begin, 10, ComputeCrc32(wire));
                    if (!SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_BEGIN, begin, 3000))
                    {
                        throw new InvalidOperationException("MCU 开始保存网络配置失败：" + LastSyncError);
                    }
                    // Sends at most 96 bytes per chunk, each behind a 6-byte header of session id
                    // and 16-bit big-endian offset. A 200-byte profile goes out at offsets 0, 96
                    // and 192 with lengths 96, 96 and 8.
                    for (int offset = 0; offset < wire.Length; offset += 96)
                    {
                        int length = Math.Min(96, wire.Length - offset);
                        var chunk = new byte[6 + length];
                        WriteUInt32Be(chunk, 0, sessionId);
                        chunk[4] = (byte)(offset >> 8);
                        chunk[5] = (byte)offset;
                        Buffer.BlockCopy(wire, offset, chunk, 6, length);
                        if (!SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_CHUNK, chunk, 3000))
                        {
                            throw new InvalidOperationException($"MCU 保存网络配置分片 {offset} 失败：" + LastSyncError);
                        }
                    }
                    // The commit carries only the session id and has the longest timeout of the
                    // sequence, 5000 ms.
                    var commit = new byte[4];
                    WriteUInt32Be(commit, 0, sessionId);
                    if (!SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_COMMIT, commit, 5000))
                    {
                        throw new InvalidOperationException("MCU 提交网络配置失败：" + LastSyncError);
                    }
                    return true;
                }
                catch
                {
                    // The abort's own result is ignored, so the original exception still reaches
                    // the caller.
                    SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_ABORT, Array.Empty<byte>(), 1500);
                    throw;
                }
                finally
                {
                    // Runs after success, after the abort, and after any throw inside the try, so
                    // configuration mode is left in each case; its own result is ignored.
                    SendCommandSyncCore((byte)MotionCommandId.EXIT_CONFIG_MODE, new[] { mode }, 2500);
                }
            }
        }

        /// <summary>
        /// Variant without locking, used inside SaveMcuNetworkProfile, which already holds
        /// _syncCommandLock.
        /// </summary>
        private byte[] ReadMcuNetworkProfileCore()
        {
            if (!SendCommandSyncCore((byte)MotionCommandId.NETWORK_PROFILE_READ, Array.Empty<byte>(), 2500))
            {
                throw new InvalidOperationException("读取 MCU 网络配置失败：" + LastSyncError);
            }
            return GetLastResultPayloadSnapshot();
        }

        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, start value and final XOR all ones),
        /// the form zlib uses; the ASCII bytes 123456789 give 0xCBF43926, and an empty array gives
        /// 0.
        /// </summary>
        private static uint ComputeCrc32(byte[] data)
        {
            uint crc = uint.MaxValue;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ (((crc & 1U) != 0) ? 0xEDB88320U : 0U);
                }
            }
            return unchecked(crc ^ uint.MaxValue);
        }

        /// <summary>
        /// Lists the MCU UARTs that provisioning may target, which is only port id 3 (shown as
        /// UART5). Throws without a physical link, or when the host connection itself was claimed
        /// on port id 3.
        /// </summary>
        public byte[] GetEspProvisioningCandidates()
        {
            if (!CanProvisionEspViaMcu)
            {
                throw new InvalidOperationException("需要物理直连 MCU。");
            }
            if (((int?)McuUartPortId) == DedicatedBackendUartPortId)
            {
                throw new InvalidOperationException("UART5 是ESP串口（ESP UART），HOST直连串口不能占用该端口。");
            }
            return new byte[] { DedicatedBackendUartPortId };
        }

        /// <summary>当前是否已打开通讯通道。</summary>
        public bool IsPortOpen => _transport.IsOpen;

        /// <summary>当前打开的端口名；这里保存的是本机连接目标，不是可跨设备共享的身份凭据。</summary>
        public string CurrentPortName
        {
            get
            {
                // Returns null whenever the transport is closed, so logs and connect messages fall
                // back to Name.
                if (!IsPortOpen)
                {
                    return null;
                }
                return _transport.DisplayName;
            }
        }

        public string McuUniqueId { get; private set; }
        public byte? McuUartPortId { get; private set; }
        public MCU_UART_ROLE McuUartRole { get; private set; } = MCU_UART_ROLE.UNKNOWN;
        public int? BluetoothGattPayloadMaximum { get; internal set; }
        public MCU_HARDWARE_VARIANT McuHardwareVariant { get; private set; } = MCU_HARDWARE_VARIANT.UNKNOWN;

        /// <summary>
        /// True only for a 32Y variant with at least 32 outputs; ApplyHardwareCapability always
        /// sets the two together.
        /// </summary>
        public bool SupportsExtendedYOutputs =>
            McuHardwareVariant == MCU_HARDWARE_VARIANT.MODEL_32Y &&
            McuYOutputCount >= MODEL_32Y_OUTPUT_COUNT;

        internal static string GetHardwareModelName(MCU_HARDWARE_VARIANT variant)
        {
            return variant switch
            {
                MCU_HARDWARE_VARIANT.MODEL_24Y => "24Y",
                MCU_HARDWARE_VARIANT.MODEL_32Y => "32Y",
                _ => "Unknown"
            };
        }
        public IReadOnlyList<MCU_UART_BINDING> McuUartBindings => _mcuUartBindings;
        public uint McuUartRoleRevision { get; private set; }
        public bool SupportsMcuUartRoleSnapshot { get; private set; }
        internal SyncCommandFailureKind LastSyncFailureKind { get; private set; } = SyncCommandFailureKind.None;

        public RESULT_STATUS LastResultStatus => _lastResult;
        public bool LastResultReceived => _lastResultReceived;
        /// <summary>
        /// True when the last exchange got an explicit non-OK ACK or non-OK RESULT, including the
        /// RES_DENY set by a run-safety block; ACK and RESULT timeouts leave the flags so that this
        /// reads false.
        /// </summary>
        public bool LastSyncResponseRejected =>
            (_lastAckReceived && _lastAckStatus != ACK_STATUS.ACK_OK) ||
            (_lastResultReceived && _lastResult != RESULT_STATUS.RES_OK);
        /// <summary>
        /// Command byte that marks a type 0x04 frame as a heartbeat in DispatchFrame; it stays 0
        /// until the owner sets it.
        /// </summary>
        public byte HeartbeatCommand { get; set; }

        public string LastSyncError { get; private set; } = string.Empty;
        /// <summary>
        /// While true, SendCommandSyncCore refuses every command in IsNewMotionCommand and
        /// SendCommand refuses run-start frames; it starts true, so such commands fail until the
        /// owner clears it.
        /// </summary>
        public bool BlockNewMotionCommands { get; set; } = true;
        /// <summary>
        /// Decides whether a failed AutoConnect starts the background retry loop; the
        /// external-delegate constructor turns it off.
        /// </summary>
        public bool AutoReconnectEnabled { get; set; } = true;

        /// <summary>
        /// The Ex variants carry ChannelID so one handler can serve several managers. Frame,
        /// heartbeat, result and MCU-command events are raised from inside ParseBuffer while
        /// _rxSync is held, so a handler that waits on this manager's receive path would stall
        /// parsing.
        /// </summary>
        public event Action<byte[]> OnFrameReceived;
        public event Action<int, byte[]> OnFrameReceivedEx;
        internal event Action<byte[]> OnRawBytesReceived;
        public event Action<byte[]> OnHeartbeat;
        public event Action<int, byte[]> OnHeartbeatEx;
        public event Action<byte, RESULT_STATUS, byte[]> OnCommandResult;        
        public event Action<int, byte, RESULT_STATUS, byte[]> OnCommandResultEx;
        public event Action<byte, byte[]> OnCommandFromMcu;
        public event Action<int, byte, byte[]> OnCommandFromMcuEx;
        public event Action<string> OnConnected;
        public event Action<int, string> OnConnectedEx;
        public event Action OnDisconnected;
        public event Action<int> OnDisconnectedEx;
        public event Action<string> OnError;
        public event Action<string> OnRunSafetyBlocked;
        public event Action<int, string> OnErrorEx;
        public event Action<string> OnComLog;

        /// <summary>
        /// Channel 0, unnamed, on a local serial port.
        /// </summary>
        public SerialPortManager() : this(0)
        {
        }

        public SerialPortManager(int channelID, string name = null)
            // The local serial channel requests the host-direct role during discovery.
            : this(channelID, name, new SerialMachineTransportChannel(), MCU_UART_ROLE.HOST_DIRECT)
        {
        }

        /// <summary>
        /// Wraps caller-supplied open, write and close delegates; received bytes must be pushed in
        /// through FeedExternalData, and the transport kind is inferred from transportName.
        /// Auto-reconnect is switched off here.
        /// </summary>
        internal SerialPortManager(
            int channelID,
            string name,
            string transportName,
            Func<bool> isOpen,
            Action<byte[]> write,
            MCU_UART_ROLE requestedMcuUartRole = MCU_UART_ROLE.UNKNOWN,
            Action close = null)
            : this(
                channelID,
                name,
                new ExternalMachineTransportChannel(
                    InferExternalTransportKind(transportName),
                    transportName,
                    isOpen,
                    write,
                    close),
                requestedMcuUartRole)
        {
            AutoReconnectEnabled = false;
        }

        /// <summary>
        /// Shared constructor: subscribes to the transport's receive and fault events for the
        /// lifetime of the object; a null transport throws.
        /// </summary>
        internal SerialPortManager(
            int channelID,
            string name,
            IMachineTransportChannel transport,
            MCU_UART_ROLE requestedMcuUartRole = MCU_UART_ROLE.UNKNOWN)
        {
            ChannelID = channelID;
            Name = name;
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _requestedMcuUartRole = requestedMcuUartRole;
            McuUartRole = MCU_UART_ROLE.UNKNOWN;
            _transport.BytesReceived += Transport_BytesReceived;
            _transport.Faulted += Transport_Faulted;
        }

        /// <summary>
        /// Classifies by case-insensitive substring, checking proxy first, then Wi-Fi/TCP, then
        /// Bluetooth; for example "BLE proxy" becomes Proxy because the proxy test comes first. A
        /// null name throws.
        /// </summary>
        private static MachineTransportKind InferExternalTransportKind(string name)
        {
            if (name.Contains("proxy", StringComparison.OrdinalIgnoreCase) || name.Contains("代理", StringComparison.OrdinalIgnoreCase))
            {
                return MachineTransportKind.Proxy;
            }
            if (name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) || name.Contains("TCP", StringComparison.OrdinalIgnoreCase))
            {
                return MachineTransportKind.WifiTcp;
            }
            if (name.Contains("BLE", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("蓝牙", StringComparison.OrdinalIgnoreCase))
            {
                return MachineTransportKind.Bluetooth;
            }
            return MachineTransportKind.External;
        }

        /// <summary>
        /// Pushes bytes received elsewhere into an external transport, whose BytesReceived event
        /// leads into the normal parser; on a local serial transport the call does nothing.
        /// </summary>
        internal void FeedExternalData(ReadOnlySpan<byte> data)
        {
            if (_transport is IExternallyFedTransportChannel externalTransport)
            {
                externalTransport.Feed(data);
            }
        }

        /// <summary>
        /// External channels only: records whatever identity the caller knows and then marks the
        /// channel connected; null and UNKNOWN arguments leave existing values as they are.
        /// </summary>
        internal void MarkExternalConnected(
            string mcuUniqueId = null,
            byte? mcuUartPortId = null,
            MCU_UART_ROLE mcuUartRole = MCU_UART_ROLE.UNKNOWN,
            MCU_HARDWARE_VARIANT mcuHardwareVariant = MCU_HARDWARE_VARIANT.UNKNOWN,
            int mcuYOutputCount = 0)
        {
            if (!UsesExternalTransport)
            {
                return;
            }

            AssignExternalIdentity(mcuUniqueId, mcuUartPortId, mcuUartRole, mcuHardwareVariant, mcuYOutputCount);
            MarkConnectedAfterDiscovery();
        }

        /// <summary>
        /// Marks the session live only if the transport is open, starts the heartbeat timer for
        /// local ports only, and raises the connected events with the endpoint name, the channel
        /// name or a generic label.
        /// </summary>
        internal void MarkConnectedAfterDiscovery()
        {
            if (!IsPortOpen)
            {
                return;
            }

            IsConnected = true;
            _lastHeartbeatUtc = DateTime.UtcNow;
            if (!UsesExternalTransport)
            {
                EnsureHeartbeatTimerStarted();
            }
            RaiseConnected(CurrentPortName ?? Name ?? "通讯通道");
        }

        /// <summary>
        /// Applies identity fields selectively. A different non-blank unique id, compared trimmed
        /// and case-insensitively, resets the hardware capability before the id is replaced, so one
        /// MCU's output count never carries over to another; a known variant is then applied
        /// through ApplyHardwareCapability.
        /// </summary>
        internal void AssignExternalIdentity(
            string mcuUniqueId,
            byte? mcuUartPortId,
            MCU_UART_ROLE mcuUartRole = MCU_UART_ROLE.UNKNOWN,
            MCU_HARDWARE_VARIANT mcuHardwareVariant = MCU_HARDWARE_VARIANT.UNKNOWN,
            int mcuYOutputCount = 0)
        {
            if (!UsesExternalTransport)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(mcuUniqueId))
            {
                if (!string.IsNullOrWhiteSpace(McuUniqueId) &&
                    !SameMcuHardwareCapabilityIdentity(McuUniqueId, mcuUniqueId))
                {
                    ResetHardwareCapability();
                }
                McuUniqueId = mcuUniqueId;
            }
            if (mcuUartPortId.HasValue)
            {
                McuUartPortId = mcuUartPortId;
            }
            if (mcuUartRole != MCU_UART_ROLE.UNKNOWN)
            {
                McuUartRole = mcuUartRole;
            }
            if (mcuHardwareVariant != MCU_HARDWARE_VARIANT.UNKNOWN)
            {
                ApplyHardwareCapability(mcuHardwareVariant, mcuYOutputCount);
            }
        }

        /// <summary>
        /// Clears the connected flag and hardware capability, but raises the disconnected events
        /// only if the channel was connected, so repeated calls do not repeat them.
        /// </summary>
        internal void MarkExternalDisconnected()
        {
            if (!UsesExternalTransport)
            {
                return;
            }

            bool wasConnected = IsConnected;
            IsConnected = false;
            ResetHardwareCapability();
            if (wasConnected)
            {
                RaiseDisconnected();
            }
        }
        /// <summary>
        /// Public entry for one request/response exchange; other synchronous commands wait until it
        /// finishes. The lock is reentrant, so internal callers already holding it may also use
        /// this.
        /// </summary>
        public bool SendCommandSync(byte cmd, byte[] param, int timeout = 1000)
        {
            lock (_syncCommandLock)
            {
                return SendCommandSyncCore(cmd, param, timeout);
            }
        }

        /// <summary>
        /// Waits up to timeout for the command lock and then uses the same timeout for each wait of
        /// the exchange, so the call may take about three times timeout (lock, ACK, RESULT). error
        /// receives HostCloseCommandBusy or LastSyncError.
        /// </summary>
        internal bool TryExitConfigurationModeForHostClose(byte[] owner, int timeout, out string error)
        {
            error = string.Empty;
            if (!Monitor.TryEnter(_syncCommandLock, timeout))
            {
                error = HostCloseCommandBusy;
                return false;
            }
            try
            {
                bool accepted = SendCommandSyncCore((byte)MotionCommandId.EXIT_CONFIG_MODE, owner, timeout);
                error = LastSyncError;
                return accepted;
            }
            finally
            {
                Monitor.Exit(_syncCommandLock);
            }
        }

        /// <summary>
        /// Never waits for the lock: if another exchange is running, or the channel is not
        /// connected, it returns false with attempted still false. unsupported is set only when the
        /// MCU answered with an explicit RES_FAIL, as opposed to a timeout or ACK refusal.
        /// </summary>
        public bool TryReadTaskTimers(byte slot, out byte[] payload, out bool attempted, out bool unsupported)
        {
            payload = Array.Empty<byte>();
            attempted = false;
            unsupported = false;
            if (!Monitor.TryEnter(_syncCommandLock))
            {
                return false;
            }
            try
            {
                if (!IsConnected || !IsPortOpen)
                {
                    return false;
                }
                attempted = true;
                // Parameter is the QueryTaskTimers operation byte followed by the slot, with a
                // short 600 ms timeout for each wait.
                bool accepted = SendCommandSyncCore((byte)MotionCommandId.CONFIG_READ, new[] { (byte)ProgramOpApi.QueryTaskTimers, slot }, timeout: 600);
                unsupported = !accepted && _lastResultReceived && _lastResult == RESULT_STATUS.RES_FAIL;
                if (accepted)
                {
                    payload = GetLastResultPayloadSnapshot();
                }
                return accepted;
            }
            finally
            {
                Monitor.Exit(_syncCommandLock);
            }
        }

        /// <summary>
        /// Checks that the application firmware answers a MACHINE_MODE configuration read with a
        /// 17-byte payload starting with the MACHINE_MODE tag.
        /// </summary>
        internal (bool success, bool inconclusive, string message) ProbeApplicationReadiness()
        {
            lock (_syncCommandLock)
            {
                if (SendCommandSyncCore((byte)MotionCommandId.CONFIG_READ, new byte[] { (byte)DATA_TYPE.MACHINE_MODE }, timeout: 600))
                {
                    var payload = GetLastResultPayloadSnapshot();
                    var success = payload.Length == 17 &&
                        payload[0] == (byte)DATA_TYPE.MACHINE_MODE;
                    return (success, inconclusive: true, success
                        ? string.Empty
                        : "Invalid MCU application readiness response.");
                }
                // Transport, send and timeout failures, and a RESULT of BUSY or FAIL, are reported
                // as inconclusive; an ACK refusal, a blocked command, a run-safety block or any
                // other RESULT status is a definite failure.
                var failure = LastSyncFailureKind;
                bool inconclusive = failure is SyncCommandFailureKind.TransportUnavailable or
                        SyncCommandFailureKind.SendFailed or SyncCommandFailureKind.AckTimeout or
                        SyncCommandFailureKind.ResultTimeout ||
                    (failure == SyncCommandFailureKind.ResultRejected &&
                        _lastResult is RESULT_STATUS.RES_BUSY or RESULT_STATUS.RES_FAIL);
                return (false, inconclusive, LastSyncError);
            }
        }

        /// <summary>
        /// Runs one request: builds the payload [cmd, param...], sends it as a type 0x01 frame,
        /// waits for the matching ACK and then for the matching RESULT. Each wait gets the full
        /// timeout, so a 1000 ms call can block about 2 s plus the drain delay. Every exit sets
        /// LastSyncError and LastSyncFailureKind and resets _waitingCmd, so a late reply is logged
        /// as a mismatch instead of being taken for the next command. Callers hold
        /// _syncCommandLock.
        /// </summary>
        private bool SendCommandSyncCore(byte cmd, byte[] param, int timeout)
        {
            LastSyncError = string.Empty;
            LastSyncFailureKind = SyncCommandFailureKind.None;
            _lastAckReceived = false;
            _lastResultReceived = false;

            // The motion block is checked before the port, so a blocked command reports
            // CommandBlocked even when the channel is closed.
            if (BlockNewMotionCommands && IsNewMotionCommand(cmd))
            {
                LastSyncError = "机器状态未验证或已锁定，禁止新的运动、回零、启动或复位命令";
                LastSyncFailureKind = SyncCommandFailureKind.CommandBlocked;
                _log.Log("MachineAccess", $"blocked command=0x{cmd:X2}");
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }

            if (!IsPortOpen)
            {
                _log.Log("Transport not open", " ");
                LastSyncError = "通讯通道未打开";
                LastSyncFailureKind = SyncCommandFailureKind.TransportUnavailable;
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }
            // CheckRunSafetyInterlock sends its own CONFIG_READ through this method (the lock is
            // reentrant), which leaves the flags and events set by that read; they are cleared
            // again below. On a block it has already filled in the error fields.
            if (MachineRunInterlock.IsRunStartCommand(cmd) && !CheckRunSafetyInterlock(timeout))
            {
                return false;
            }

            // ACK and RESULT are separate events. Clear any late MCU response from
            // a previous command before transmitting, otherwise an ACK arriving
            // between two fields of the response frame can be overwritten and
            // leave this thread waiting for an ACK that was already drained.
            _lastAckReceived = false;
            _lastResultReceived = false;

            byte[] payload;
            // A null param sends a one-byte payload holding only the command.
            if (param == null)
            {
                payload = new[] { cmd };
            }
            else
            {
                payload = new byte[1 + param.Length];
                payload[0] = cmd;
                Array.Copy(param, 0, payload, 1, param.Length);
            }

            // _waitingCmd is set and both events reset before the frame is written, so an ACK that
            // arrives right after the write is already matched and not lost.
            _waitingCmd = cmd;
            _ackEvent.Reset();
            _resultEvent.Reset();

            // RESULT state is preset to failure with an empty payload, so a later timeout never
            // leaves the previous command's payload for GetLastResultPayloadSnapshot.
            _lastResult = RESULT_STATUS.RES_FAIL;
            _lastResultReceived = false;
            _lastResultPayload = Array.Empty<byte>();

            bool sendOk = SendFrameCore(0x01, payload);
            // Start time for the ACK wait, used only in the timeout log.
            var t1 = DateTime.Now;
            if (!sendOk)
            {
                _log.Log("SendCommand return not Ok", "");
                LastSyncError = "发送命令失败";
                LastSyncFailureKind = SyncCommandFailureKind.SendFailed;

                _waitingCmd = NO_WAITING_CMD;
                return false;
            }

            if (!_ackEvent.Wait(timeout))
            {
                var tTimeout = DateTime.Now;
                _log.Log("TIME", $"WAIT ACK COST={(tTimeout - t1).TotalMilliseconds}ms");
                LastSyncError = $"等待ACK超时({timeout}ms)";
                LastSyncFailureKind = SyncCommandFailureKind.AckTimeout;
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }
            if (_lastAckStatus != ACK_STATUS.ACK_OK)
            {
                _log.Log("Ack Not Ok: " + _lastAckStatus.ToString(), "");
                LastSyncError = $"ACK={_lastAckStatus}";
                LastSyncFailureKind = SyncCommandFailureKind.AckRejected;
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }
            _log.Log("Ack Ok", "");

            if (!_resultEvent.Wait(timeout))
            {
                _log.Log("Result Time out", "");
                LastSyncError = $"等待RESULT超时({timeout}ms)";
                LastSyncFailureKind = SyncCommandFailureKind.ResultTimeout;
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }
            if (_lastResult != RESULT_STATUS.RES_OK)
            {
                _log.Log("Result Not Ok: " + _lastResult.ToString(), "");
                LastSyncError = $"RESULT={_lastResult}";
                LastSyncFailureKind = SyncCommandFailureKind.ResultRejected;
                _waitingCmd = NO_WAITING_CMD;
                return false;
            }
            _log.Log("Result Ok", "");
            // A successful HANDSHAKE's RESULT payload may carry capability bytes; without valid
            // ones a known 32Y is kept and anything else becomes 24Y (see
            // ResolveHandshakeHardwareCapability).
            if (cmd == (byte)MotionCommandId.HANDSHAKE)
            {
                ApplyHandshakeHardwareCapability(_lastResultPayload);
            }

            // After a success the thread sleeps for the drain delay and resets both events, so a
            // duplicate ACK or RESULT arriving in that window cannot satisfy the next command's
            // wait.
            int drainDelay = GetPostCommandDrainDelayMs(cmd);
            if (drainDelay > 0)
            {
                Thread.Sleep(drainDelay);
                _ackEvent.Reset();
                _resultEvent.Reset();
            }

            _waitingCmd = NO_WAITING_CMD;
            return true;
        }

        /// <summary>
        /// Accepts only a 3-byte handshake payload whose first byte is capability version 1, then
        /// decodes bytes 1 and 2; anything else, including null, returns false with UNKNOWN and 24.
        /// </summary>
        internal static bool TryDecodeHandshakeHardwareCapability(
            byte[] payload,
            out MCU_HARDWARE_VARIANT variant,
            out int yOutputCount)
        {
            variant = MCU_HARDWARE_VARIANT.UNKNOWN;
            yOutputCount = MODEL_24Y_OUTPUT_COUNT;
            if (payload == null || payload.Length != 3 || payload[0] != MCU_CAPABILITY_VERSION)
            {
                return false;
            }
            return TryDecodeHardwareCapability(payload[1], payload[2], out variant, out yOutputCount);
        }

        /// <summary>
        /// Maps a wire variant and advertised output count to a supported model. The count must
        /// reach the model's size and the result is clamped to exactly 32 or 24: variant 32Y
        /// advertising 40 gives 32Y/32, while 32Y advertising 28 is refused as UNKNOWN with 24
        /// outputs rather than downgraded.
        /// </summary>
        internal static bool TryDecodeHardwareCapability(
            byte wireVariant,
            byte advertisedYOutputCount,
            out MCU_HARDWARE_VARIANT variant,
            out int yOutputCount)
        {
            if (wireVariant == (byte)MCU_HARDWARE_VARIANT.MODEL_32Y &&
                advertisedYOutputCount >= MODEL_32Y_OUTPUT_COUNT)
            {
                variant = MCU_HARDWARE_VARIANT.MODEL_32Y;
                yOutputCount = MODEL_32Y_OUTPUT_COUNT;
                return true;
            }
            if (wireVariant == (byte)MCU_HARDWARE_VARIANT.MODEL_24Y &&
                advertisedYOutputCount >= MODEL_24Y_OUTPUT_COUNT)
            {
                variant = MCU_HARDWARE_VARIANT.MODEL_24Y;
                yOutputCount = MODEL_24Y_OUTPUT_COUNT;
                return true;
            }

            variant = MCU_HARDWARE_VARIANT.UNKNOWN;
            yOutputCount = MODEL_24Y_OUTPUT_COUNT;
            return false;
        }

        /// <summary>
        /// Applies the handshake capability to this instance, using the current variant and count
        /// as the fallback.
        /// </summary>
        private void ApplyHandshakeHardwareCapability(byte[] payload)
        {
            ResolveHandshakeHardwareCapability(
                payload,
                McuHardwareVariant,
                McuYOutputCount,
                out var variant,
                out int yOutputCount);
            ApplyHardwareCapability(variant, yOutputCount);
        }

        /// <summary>
        /// Decoded capability wins; otherwise a known 32Y stays 32Y and everything else becomes
        /// 24Y. A handshake without capability bytes therefore never downgrades a known 32Y unit
        /// and never upgrades an unknown one.
        /// </summary>
        internal static void ResolveHandshakeHardwareCapability(
            byte[] payload,
            MCU_HARDWARE_VARIANT currentVariant,
            int currentYOutputCount,
            out MCU_HARDWARE_VARIANT variant,
            out int yOutputCount)
        {
            if (TryDecodeHandshakeHardwareCapability(payload, out variant, out yOutputCount))
            {
                return;
            }
            if (currentVariant == MCU_HARDWARE_VARIANT.MODEL_32Y &&
                currentYOutputCount >= MODEL_32Y_OUTPUT_COUNT)
            {
                variant = MCU_HARDWARE_VARIANT.MODEL_32Y;
                yOutputCount = MODEL_32Y_OUTPUT_COUNT;
                return;
            }
            variant = MCU_HARDWARE_VARIANT.MODEL_24Y;
            yOutputCount = MODEL_24Y_OUTPUT_COUNT;
        }

        /// <summary>
        /// Only a 32Y variant with at least 32 outputs becomes 32Y/32; every other input, UNKNOWN
        /// included, becomes 24Y/24.
        /// </summary>
        private void ApplyHardwareCapability(
            MCU_HARDWARE_VARIANT variant,
            int yOutputCount)
        {
            if (variant == MCU_HARDWARE_VARIANT.MODEL_32Y &&
                yOutputCount >= MODEL_32Y_OUTPUT_COUNT)
            {
                McuHardwareVariant = MCU_HARDWARE_VARIANT.MODEL_32Y;
                McuYOutputCount = MODEL_32Y_OUTPUT_COUNT;
                return;
            }

            McuHardwareVariant = MCU_HARDWARE_VARIANT.MODEL_24Y;
            McuYOutputCount = MODEL_24Y_OUTPUT_COUNT;
        }

        /// <summary>
        /// Fills in 24Y only when nothing is known yet; used when a legacy discovery reply shows
        /// the same unique id as before, so an earlier 32Y result survives.
        /// </summary>
        private void Apply24YHardwareCapabilityUnlessKnown()
        {
            if (McuHardwareVariant != MCU_HARDWARE_VARIANT.UNKNOWN)
            {
                return;
            }
            McuHardwareVariant = MCU_HARDWARE_VARIANT.MODEL_24Y;
            McuYOutputCount = MODEL_24Y_OUTPUT_COUNT;
        }

        /// <summary>
        /// Back to UNKNOWN with the 24-output default; McuYOutputCount is never left at 0.
        /// </summary>
        private void ResetHardwareCapability()
        {
            McuHardwareVariant = MCU_HARDWARE_VARIANT.UNKNOWN;
            McuYOutputCount = MODEL_24Y_OUTPUT_COUNT;
        }

        /// <summary>
        /// Blank or null on either side never counts as the same MCU; otherwise trimmed,
        /// case-insensitive equality, so " 0A1B " matches "0a1b".
        /// </summary>
        internal static bool SameMcuHardwareCapabilityIdentity(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) &&
                !string.IsNullOrWhiteSpace(right) &&
                string.Equals(left.Trim(), right.Trim(),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Commands refused while BlockNewMotionCommands is set, matched by raw byte value.
        /// </summary>
        private static bool IsNewMotionCommand(byte cmd)
        {
            return cmd == 0x02 || cmd == 0x25 || cmd == 0x26 || cmd == 0x09 ||
                   cmd == 0x0A || cmd == 0x0B || cmd == 0x0C || cmd == 0x0D ||
                   cmd == 0x0F || cmd == 0x12 || cmd == 0x13 || cmd == 0x17 ||
                   cmd == 0x19 || cmd == 0x1A || cmd == 0x20;
        }

        /// <summary>
        /// Sleep used by SendCommandSyncCore after a success before it resets both events: 80 ms
        /// follows CONFIG_WRITE and 20 ms any other non-handshake command.
        /// </summary>
        private static int GetPostCommandDrainDelayMs(byte cmd)
        {
            // A successful handshake gets a longer settling window. Normal commands
            // still need a short drain to avoid late ACK/RESULT contamination.
            if (cmd == (byte)MotionCommandId.HANDSHAKE) return 150;
            if (cmd == (byte)MotionCommandId.CONFIG_WRITE) return 80;
            return 20;
        }

        /// <summary>
        /// Only selectable (local serial) transports can enumerate endpoints; external channels
        /// return an empty array.
        /// </summary>
        public string[] GetAvailablePorts()
        {
            return _transport is ISelectableSerialTransportChannel selectable
                ? selectable.GetAvailableEndpoints().ToArray()
                : Array.Empty<string>();
        }

        public bool OpenPort(string portName)
        {
            return OpenPort(portName, assertControlLines: true);
        }

        /// <summary>
        /// Resets all per-session state before opening, under _sync so no frame write interleaves.
        /// An open failure always goes to the COM log, but the error events are raised only when
        /// promptOnFailure is set and auto-connect is not muting them. External transports cannot
        /// be opened this way.
        /// </summary>
        internal bool OpenPort(string portName, bool assertControlLines = true, bool promptOnFailure = true)
        {
            if (_transport is not ISelectableSerialTransportChannel selectableTransport)
            {
                RaiseError("外部通讯通道不能作为本地 COM 口打开");
                return false;
            }
            try
            {
                lock (_sync)
                {
                    ResetState_NoEvent();
                    selectableTransport.Open(portName, assertControlLines);
                }
                RaiseComLog("OPEN " + portName + " OK");
                return true;
            }
            catch (Exception ex)
            {
                RaiseComLog("OPEN " + portName + " FAIL: " + ex.Message);
                if (!_suppressOpenPortErrorEvents && promptOnFailure)
                {
                    RaiseError(ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Resets session state, closes the transport and raises the disconnected events on every
        /// call that does not throw, even if no session was ever established; exceptions become
        /// error events rather than propagating.
        /// </summary>
        public void ClosePort()
        {
            _log.Log("PROTO-DIAG",
                $"{DiagnosticContext} event=close-port-request");
            try
            {
                lock (_sync)
                {
                    ResetState_NoEvent();
                }
                _transport.Close();

                RaiseDisconnected();
            }
            catch (Exception ex)
            {
                RaiseError(ex.Message);
            }
        }

        /// <summary>
        /// Public form of the emergency-stop check under the command lock; with the default, each
        /// wait of the configuration read lasts at most 2000 ms.
        /// </summary>
        public bool CheckRunStartInterlock(int timeout = 2000)
        {
            lock (_syncCommandLock)
            {
                return CheckRunSafetyInterlock(timeout);
            }
        }

        /// <summary>
        /// Decides whether a run may start: reads the SYSTEM_BUTTON configuration with the timeout
        /// clamped to 1..2000 ms, extracts the configured emergency inputs, and checks them against
        /// the input bytes of the latest heartbeat. No configured inputs allows the run without
        /// looking at heartbeats; an unreadable configuration, a snapshot older than
        /// HeartbeatTimeout or any pressed input blocks it.
        /// </summary>
        private bool CheckRunSafetyInterlock(int timeout)
        {
            // Set before the read and cleared in finally, so a failed read cannot leave
            // OnCommandResult suppressed for later results.
            _readingRunSafetyConfig = true;
            byte[] config;
            try
            {
                if (!SendCommandSyncCore((byte)MotionCommandId.CONFIG_READ, new byte[] { (byte)DATA_TYPE.SYSTEM_BUTTON, 0x01 },
                    Math.Min(Math.Max(timeout, 1), 2000)))
                {
                    return BlockRunForSafety("无法确认急停开关配置，请检查连接后重试。");
                }
                config = GetLastResultPayloadSnapshot();
            }
            finally
            {
                _readingRunSafetyConfig = false;
            }
            if (!MachineRunInterlock.TryReadEmergencyInputs(config,
                out var configuredInputs))
            {
                return BlockRunForSafety("无法确认急停开关配置，请检查连接后重试。");
            }
            if (configuredInputs.Length == 0)
            {
                return true;
            }

            byte[] inputs;
            DateTime receivedUtc;
            lock (_runSafetyIoSync)
            {
                inputs = _runSafetyInputs;
                receivedUtc = _runSafetyIoReceivedUtc;
            }
            // With the default 3 s HeartbeatTimeout, a snapshot taken 3.5 s ago blocks the run
            // just like a missing one.
            if (inputs == null || DateTime.UtcNow - receivedUtc > HeartbeatTimeout)
            {
                return BlockRunForSafety("急停开关状态未更新，请等待机器心跳恢复后再运行。");
            }
            // Pressed inputs are listed with an X prefix; inputs 3 and 5 give "X3、X5" in the
            // message.
            int[] pressed = MachineRunInterlock.PressedInputs(configuredInputs, inputs);
            if (pressed.Length != 0)
            {
                return BlockRunForSafety("急停开关 " +
                    string.Join("、", pressed.Select(input => $"X{input}")) +
                    " 已按下，请释放急停后再运行。");
            }
            return true;
        }

        /// <summary>
        /// Turns a safety refusal into the same shape as an MCU denial: error text,
        /// RunSafetyInterlock kind and a received RES_DENY with empty payload, so
        /// LastSyncResponseRejected reads true. OnRunSafetyBlocked is raised on the calling thread.
        /// </summary>
        private bool BlockRunForSafety(string message)
        {
            LastSyncError = message;
            LastSyncFailureKind = SyncCommandFailureKind.RunSafetyInterlock;
            _lastResult = RESULT_STATUS.RES_DENY;
            _lastResultReceived = true;
            _lastResultPayload = Array.Empty<byte>();
            _waitingCmd = NO_WAITING_CMD;
            _log.Log("RunSafety", message);
            OnRunSafetyBlocked?.Invoke(message);
            return false;
        }

        /// <summary>
        /// Drops the heartbeat input snapshot; called on connect, disconnect and an MCU reset
        /// notice, so inputs from an earlier session or from before a reset cannot satisfy the
        /// interlock.
        /// </summary>
        private void ClearRunSafetySnapshot()
        {
            lock (_runSafetyIoSync)
            {
                _runSafetyInputs = null;
                _runSafetyIoReceivedUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sends without waiting for ACK or RESULT. A type 0x01 frame whose first byte is a
        /// run-start command still passes the motion block and the emergency-stop interlock under
        /// the command lock; every other frame is written directly.
        /// </summary>
        public bool SendCommand(byte type, byte[] data)
        {
            if (type == 0x01 && data != null && data.Length > 0 && MachineRunInterlock.IsRunStartCommand(data[0]))
            {
                lock (_syncCommandLock)
                {
                    if (BlockNewMotionCommands)
                    {
                        LastSyncError = "机器状态未验证或已锁定，禁止新的运动、回零、启动或复位命令";
                        LastSyncFailureKind = SyncCommandFailureKind.CommandBlocked;
                        return false;
                    }
                    return CheckRunSafetyInterlock(2000) && SendFrameCore(type, data);
                }
            }
            return SendFrameCore(type, data);
        }

        /// <summary>
        /// Frame layout: 0x55 0xAA, type, payload length, payload, then CRC-16 low byte first. The
        /// CRC covers type, length and payload, so it starts at index 2 and runs over 2 +
        /// data.Length bytes; a one-byte command with a 2-byte parameter is a 3-byte payload, a
        /// 5-byte CRC range and a 9-byte frame. Write errors become error events and return false.
        /// </summary>
        private bool SendFrameCore(byte type, byte[] data)
        {
            if (data == null) data = Array.Empty<byte>();

            try
            {
                lock (_sync)
                {
                    if (!IsPortOpen)
                        return false;

                    byte[] frame = new byte[4 + data.Length + 2];
                    frame[0] = HEADER1;
                    frame[1] = HEADER2;
                    frame[2] = type;
                    // The length is a single byte, so payloads of up to 255 bytes fit in a frame.
                    frame[3] = (byte)data.Length;

                    if (data.Length > 0)
                        Array.Copy(data, 0, frame, 4, data.Length);

                    ushort crc = CRC16(frame, 2, 2 + data.Length);
                    frame[4 + data.Length] = (byte)(crc & 0xFF);
                    frame[5 + data.Length] = (byte)((crc >> 8) & 0xFF);

                    // Configuration payloads may contain passwords and other
                    // field values. Frame headers/CRC remain diagnosable.
                    _transport.Write(frame);
                    // For type 0x01 frames carrying these command bytes, only command and length
                    // are logged.
                    if (type == 0x01 && data.Length > 0 &&
                        (data[0] == 0x30 || data[0] == 0x35 ||
                         (data[0] >= 0x38 && data[0] <= 0x3A)))
                    {
                        _log.Log("TX-",
                            $"cmd=0x{data[0]:X2} len={data.Length} payload=REDACTED");
                    }
                    else
                    {
                        _log.LogHex("TX-", frame);
                    }

                    // OnComLog gets only type and length, never payload bytes.
                    RaiseComLog($"TX type=0x{type:X2} len={data.Length}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                RaiseError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes pre-built bytes unchanged, with no framing or CRC added. Unlike SendFrameCore it
        /// throws when the transport is closed and lets write exceptions propagate. A buffer shaped
        /// like a type 0x01 frame for ESP_TUNNEL (header at 0..1, type at 2, command at 4) is
        /// logged as REDACTED.
        /// </summary>
        internal void WriteRawTransportBytes(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            lock (_sync)
            {
                if (!IsPortOpen)
                {
                    throw new System.IO.IOException("通讯通道未打开。");
                }
                _transport.Write(data);
                // ESP provisioning payload is stored in this byte[];
                // do not leak Wi-Fi credentials into protocol logs.
                if (data.Length >= 7 && data[0] == HEADER1 &&
                    data[1] == HEADER2 && data[2] == 0x01 && data[4] == (byte)MotionCommandId.ESP_TUNNEL)
                {
                    _log.Log("TX RAW", "ESP provisioning payload=REDACTED");
                }
                else
                {
                    _log.LogHex("TX RAW", data);
                }
                RaiseComLog($"TX raw bytes={data.Length}");
            }
        }

        /// <summary>
        /// Receive entry raised by the transport. Redaction is chosen from _waitingCmd at arrival
        /// time, so replies stay hidden while an ESP tunnel exchange or profile read is pending.
        /// OnRawBytesReceived sees each chunk before parsing; then the chunk is appended and
        /// ParseBuffer runs under _rxSync. Exceptions are logged and raised as error events instead
        /// of reaching the transport.
        /// </summary>
        private void Transport_BytesReceived(byte[] received)
        {
            try
            {
                if (received.Length == 0) return;
                // Replies to the network-profile read and ESP tunnel may carry
                // network settings, so they are logged without their bytes.
                byte waiting = _waitingCmd;
                if (waiting == (byte)MotionCommandId.ESP_TUNNEL || waiting == (byte)MotionCommandId.NETWORK_PROFILE_READ)
                {
                    _log.Log("RX-", $"bytes={received.Length} payload=REDACTED");
                }
                else
                {
                    _log.LogHex("RX-", received);
                }
                RaiseComLog($"RX bytes={received.Length} via {_transport.DisplayName}");
                OnRawBytesReceived?.Invoke(received);

                lock (_rxSync)
                {
                    // When the chunk would not fit in the 8192-byte buffer, the bytes buffered so
                    // far are dropped and parsing restarts with this chunk, so a partial frame
                    // held at that moment is discarded.
                    if (_rxCount + received.Length > _rxBuffer.Length)
                    {
                        _rxCount = 0;
                    }

                    Array.Copy(received, 0, _rxBuffer, _rxCount, received.Length);
                    _rxCount += received.Length;

                    ParseBuffer();
                }
            }
            catch (Exception ex)
            {
                _log.Log("RX EX", ex.ToString());
                RaiseError(ex.Message);
            }
        }

        private void Transport_Faulted(Exception error)
        {
            _log.Log("RX EX", error.ToString());
            RaiseError(error.Message);
        }

        /// <summary>
        /// Cuts every complete frame out of _rxBuffer and keeps an incomplete tail for the next
        /// chunk. A wrong header or CRC advances only one byte, so a real frame that starts inside
        /// discarded bytes is still found. Example: 00 55 AA 02 02 … skips the 00, reads type 0x02
        /// and length 2, and needs 4+2+2 = 8 bytes from the header before the frame is taken.
        /// </summary>
        private void ParseBuffer()
        {
            int offset = 0;

            // Six bytes is the smallest frame: header, type, length and CRC with no payload.
            while (_rxCount - offset >= 4 + 2)
            {
                if (_rxBuffer[offset] != HEADER1 || _rxBuffer[offset + 1] != HEADER2)
                {
                    offset++;
                    continue;
                }

                byte type = _rxBuffer[offset + 2];
                byte len = _rxBuffer[offset + 3];
                int total = 4 + len + 2;

                // Header found but frame incomplete: stop here and keep the bytes from this offset
                // for the next call.
                if (_rxCount - offset < total)
                    break;

                byte[] frame = new byte[total];
                Array.Copy(_rxBuffer, offset, frame, 0, total);

                // The CRC sits little-endian in the last two bytes, matching how SendFrameCore
                // writes it.
                ushort recvCrc = (ushort)(frame[total - 2] | (frame[total - 1] << 8));
                ushort calcCrc = CRC16(frame, 2, 2 + len);

                if (recvCrc != calcCrc)
                {
                    _log.Log("CRC Error", $"Received CRC=0x{recvCrc:X4}, Calculated CRC=0x{calcCrc:X4}");
                    RaiseError("CRC error frame dropped");
                    offset += 1;
                    continue;
                }

                try
                {
                    // Handler exceptions are contained per frame, so one failing subscriber or
                    // payload does not stop later frames in the same buffer from being dispatched.
                    DispatchFrame(type, frame);
                }
                catch (Exception fx)
                {
                    string hexAll = BitConverter.ToString(frame).Replace("-", " ");
                    byte cmd = total > 4 ? frame[4] : (byte)0;
                    _log.Log("FRAME EX", $"type=0x{type:X2}, len={len}, cmd=0x{cmd:X2}, frame={hexAll}, ex={fx}");
                    RaiseError(fx.Message);
                }

                offset += total;
            }

            // Moves the unparsed remainder to index 0; when everything was consumed, remain is 0
            // and the buffer is empty.
            if (offset > 0)
            {
                int remain = _rxCount - offset;
                Array.Copy(_rxBuffer, offset, _rxBuffer, 0, remain);
                _rxCount = remain;
            }
        }


        /// <summary>
        /// Splits a CRC-checked frame into cmdOrStatus (frame[4]) and the bytes after it; frames
        /// with no payload byte are ignored. Type 0x02 is an ACK and 0x03 a RESULT, each with its
        /// status in the first parameter byte; 0x05 is a command from the MCU; 0x04 with
        /// HeartbeatCommand is a heartbeat; any other frame, including type 0x04 with another
        /// command, goes to OnFrameReceived whole.
        /// </summary>
        private void DispatchFrame(byte type, byte[] frame)
        {
            byte len = frame[3];
            if (len < 1) return;
            byte cmdOrStatus = frame[4];

            int plen = len - 1;
            byte[] p = plen > 0 ? new byte[plen] : Array.Empty<byte>();
            if (plen > 0)
                Array.Copy(frame, 5, p, 0, plen);

            if (type == 0x02)
            {
                if (plen < 1) return;

                ACK_STATUS st = (ACK_STATUS)p[0];

                _log.Log("PROTO-DIAG",
                    $"{DiagnosticContext} event=ack cmd=0x{cmdOrStatus:X2} status={st}");

                // Only an ACK for the pending command wakes the waiter; any other, including one
                // arriving when nothing is pending, is logged and dropped.
                if (cmdOrStatus == _waitingCmd)
                {
                    _lastAckStatus = st;
                    _lastAckReceived = true;
                    _ackEvent.Set();
                }
                else
                {
                    _log.Log("ACK mismatch", $"waiting={_waitingCmd:X2}, recv={cmdOrStatus:X2}");
                }
            }
            else if (type == 0x03)
            {
                if (plen < 1) return;

                RESULT_STATUS st = (RESULT_STATUS)p[0];

                _log.Log("PROTO-DIAG",
                    $"{DiagnosticContext} event=result cmd=0x{cmdOrStatus:X2} status={st} extraBytes={plen - 1}");

                // Bytes after the RESULT status become the payload; a RESULT with a single
                // parameter byte has an empty payload.
                byte[] payload = plen > 1 ? p.AsSpan(1).ToArray() : Array.Empty<byte>();
                // The interlock's own SYSTEM_BUTTON read is still matched to the waiter below but
                // is not published through OnCommandResult.
                bool runSafetySnapshotRequest = _readingRunSafetyConfig &&
                    cmdOrStatus == (byte)MotionCommandId.CONFIG_READ && payload.Length > 0 && payload[0] == (byte)DATA_TYPE.SYSTEM_BUTTON;
                if (cmdOrStatus == _waitingCmd)
                {
                    _lastResult = st;
                    _lastResultReceived = true;
                    _lastResultPayload = payload;
                    _resultEvent.Set();
                }
                else
                {
                    _log.Log("RESULT mismatch",
                        $"waiting={_waitingCmd:X2}, recv={cmdOrStatus:X2}");
                }

                // Other RESULTs are published whether or not they matched the pending command, so
                // listeners also see late and unsolicited results.
                if (!runSafetySnapshotRequest)
                {
                    OnCommandResult?.Invoke(cmdOrStatus, st, payload);
                    OnCommandResultEx?.Invoke(ChannelID, cmdOrStatus, st, payload);
                }
            }
            else if (type == 0x05)
            {
                // An MCU reset notice invalidates the emergency-input snapshot before listeners
                // are told.
                if (cmdOrStatus == (byte)MotionCommandId.SYSTEM_RESET_STARTED)
                {
                    ClearRunSafetySnapshot();
                    _log.Log("PROTO-DIAG",
                        $"{DiagnosticContext} event=mcu-reset-notice cmd=0x{cmdOrStatus:X2}");
                }
                OnCommandFromMcu?.Invoke(cmdOrStatus, p);
                OnCommandFromMcuEx?.Invoke(ChannelID, cmdOrStatus, p);
            }

            else if (type == 0x04 && cmdOrStatus == HeartbeatCommand)
            {
                // Heartbeat parameter bytes 24..31 hold the input states the interlock reads; a
                // heartbeat shorter than 32 bytes clears the snapshot, which blocks runs whenever
                // emergency inputs are configured.
                _lastHeartbeatUtc = DateTime.UtcNow;
                lock (_runSafetyIoSync)
                {
                    _runSafetyInputs = p.Length >= MODEL_32Y_OUTPUT_COUNT
                        ? p.AsSpan(24, 8).ToArray() : null;
                    _runSafetyIoReceivedUtc = _runSafetyInputs == null
                        ? DateTime.MinValue : DateTime.UtcNow;
                }

                OnHeartbeat?.Invoke(p);
                OnHeartbeatEx?.Invoke(ChannelID, p);
            }
            else
            {
                OnFrameReceived?.Invoke(frame);
                OnFrameReceivedEx?.Invoke(ChannelID, frame);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can keep or change the array without touching the stored
        /// payload; an empty payload returns the shared empty array.
        /// </summary>
        public byte[] GetLastResultPayloadSnapshot()
        {
            var payload = _lastResultPayload;
            return payload.Length == 0 ? Array.Empty<byte>() : (byte[])payload.Clone();
        }

        /// <summary>
        /// Creates the periodic timer once per instance; later calls and later changes to
        /// HeartbeatCheckInterval do not alter it, and the first tick comes after one interval.
        /// </summary>
        private void EnsureHeartbeatTimerStarted()
        {
            if (_heartbeatTimer != null)
                return;
            int intervalMs = (int)HeartbeatCheckInterval.TotalMilliseconds;
            _heartbeatTimer = new System.Threading.Timer(
                _ => HeartbeatTick(),
                null,
                dueTime: intervalMs,
                period: intervalMs);
        }

        /// <summary>
        /// Runs on a timer thread and returns at once while the transport is closed or no session
        /// is connected.
        /// </summary>
        private void HeartbeatTick()
        {
            if (!IsPortOpen || !IsConnected)
                return;

            var notReceivedTooLong =
                DateTime.UtcNow - _lastHeartbeatUtc > HeartbeatTimeout;
        }

        /// <summary>
        /// Re-entry guard: while one disconnect/reconnect cycle is running, further calls return at
        /// once. With auto-reconnect on, a pool thread waits 1 s and runs AutoConnect, clearing the
        /// guard when that attempt ends.
        /// </summary>
        private void HandleDisconnect()
        {
            if (_reconnectInProgress)
                return;

            _reconnectInProgress = true;
            IsConnected = false;

            RaiseDisconnected();
            if (!AutoReconnectEnabled)
            {
                _reconnectInProgress = false;
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Thread.Sleep(1000);
                    AutoConnect();
                }
                finally
                {
                    _reconnectInProgress = false;
                }
            });
        }

        /// <summary>
        /// 0/1 flags changed only through Interlocked: one marks a running AutoConnect call, the
        /// other the background retry loop.
        /// </summary>
        private int _autoConnectCallActive;
        private int _autoReconnectLoopActive;

        /// <summary>
        /// Set by TryOpenPortForAutoConnect so ports that fail to open during a scan reach the COM
        /// log but not the error events.
        /// </summary>
        private bool _suppressOpenPortErrorEvents;

        /// <summary>
        /// On an external channel nothing is scanned: an open channel is marked connected, passing
        /// the current id and port with UNKNOWN role and variant so existing identity is kept. On a
        /// local port one scan runs at a time, and a concurrent caller gets the current IsConnected
        /// at once. A failed scan starts the retry loop if enabled.
        /// </summary>
        public bool AutoConnect(int timeout = 2000)
        {
            if (UsesExternalTransport)
            {
                if (!IsPortOpen)
                {
                    return false;
                }
                if (!IsConnected)
                {
                    // Never synthesize a hardware variant here; keep what the MCU reported.
                    MarkExternalConnected(
                        McuUniqueId,
                        McuUartPortId,
                        MCU_UART_ROLE.UNKNOWN,
                        MCU_HARDWARE_VARIANT.UNKNOWN,
                        0);
                }
                return true;
            }

            if (Interlocked.CompareExchange(ref _autoConnectCallActive, 1, 0) != 0)
            {
                return IsConnected;
            }
            bool connected;
            try
            {
                connected = AutoConnectCore(timeout);
            }
            finally
            {
                Interlocked.Exchange(ref _autoConnectCallActive, 0);
            }
            if (!connected)
            {
                QueueAutoReconnect();
            }
            return connected;
        }

        /// <summary>
        /// Forgets previous identity, then tries each endpoint in order and stops at the first that
        /// answers. Per port: open, wait 1200 ms, discard buffered bytes, ask for bootloader info
        /// (at least 3500 ms), then port discovery and claim, then up to two plain handshakes. A
        /// bootloader answer counts as success and connects in bootloader mode; a port that answers
        /// nothing is closed, which also raises the disconnected events.
        /// </summary>
        private bool AutoConnectCore(int timeout)
        {
            McuUniqueId = null;
            McuUartPortId = null;
            McuUartRole = MCU_UART_ROLE.UNKNOWN;
            ResetHardwareCapability();
            _mcuUartBindings = Array.Empty<MCU_UART_BINDING>();
            McuUartRoleRevision = 0;
            SupportsMcuUartRoleSnapshot = false;
            IsBootloaderMode = false;
            BootloaderState = null;
            BootloaderApplicationValid = null;
            BootloaderResumeOffset = null;

            var ports = GetAvailablePorts();

            foreach (var port in ports)
            {
                RaiseComLog("AUTO try " + port);

                if (TryOpenPortForAutoConnect(port))
                {
                    Thread.Sleep(AUTO_CONNECT_PORT_STABILIZE_MS);

                    // 清掉打开端口时可能残留的上电串口噪声，避免第一条命令被旧字节污染。
                    try
                    {
                        // Only a still-open local port is flushed; exceptions here are ignored and
                        // the detection steps still run.
                        if (_transport is ISelectableSerialTransportChannel { IsOpen: true } transport)
                        {
                            transport.DiscardBuffers();
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                    bool handshakeOk = TryDetectBootloader(Math.Max(timeout, 3500));
                    if (!handshakeOk)
                    {
                        handshakeOk = TryDiscoverAndClaimPort(timeout);
                    }

                    // Runs only when both earlier steps failed; attempt 0 waits at least 4000 ms
                    // per phase and attempt 1 at least 3000 ms.
                    for (int attempt = 0; !handshakeOk &&
                         attempt < AUTO_CONNECT_MAX_HANDSHAKE_ATTEMPTS; attempt++)
                    {
                        int attemptTimeout = Math.Max(
                            timeout, attempt == 0 ? 4000 : 3000);
                        if (SendCommandSync((byte)MotionCommandId.HANDSHAKE, null, timeout: attemptTimeout))
                        {
                            // A handshake success clears any bootloader state left by the earlier
                            // detection step.
                            ClearBootloaderDetection();
                            handshakeOk = true;
                            break;
                        }
                        if (attempt + 1 < AUTO_CONNECT_MAX_HANDSHAKE_ATTEMPTS)
                        {
                            // 上电后的下位机可能还在初始化，短暂静默重试比立即关口更稳。
                            _log.Log("HS RETRY",
                                $"port={port}, attempt={attempt + 2}");
                            RaiseComLog($"HS retry {port} attempt={attempt + 2}");
                            Thread.Sleep(AUTO_CONNECT_RETRY_DELAY_MS);
                        }
                    }

                    // The connected flag, heartbeat timer and connected events are set only here,
                    // after one of the three steps succeeded.
                    if (handshakeOk)
                    {
                        IsConnected = true;
                        _lastSuccessfulPortName = port;
                        _lastHeartbeatUtc = DateTime.UtcNow;
                        EnsureHeartbeatTimerStarted();
                        RaiseComLog(
                            IsBootloaderMode ? "BOOTLOADER CONNECTED " + port : "CONNECTED " + port);
                        RaiseConnected(port);
                        return true;
                    }
                    else
                    {
                        RaiseComLog("AUTO close " + port + ": handshake failed");
                        ClosePort();
                    }
                }
            }

            RaiseComLog("AUTO failed: no machine responded");
            return false;
        }


        /// <summary>
        /// Starts at most one background loop, which retries AutoConnect every second until
        /// connected or auto-reconnect is turned off. AutoConnect failures inside the loop call
        /// back here but hit the guard and return.
        /// </summary>
        private void QueueAutoReconnect()
        {
            if (!AutoReconnectEnabled || IsConnected)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _autoReconnectLoopActive, 1, 0) != 0)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (AutoReconnectEnabled && !IsConnected)
                    {
                        Thread.Sleep(1000);
                        if (AutoConnect())
                        {
                            return;
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _autoReconnectLoopActive, 0);
                }
            });
        }

        /// <summary>
        /// With a requested role, role-aware V3 and then V2 discovery are tried first; V1 is the
        /// last attempt for every channel, and each attempt is a full discover/claim exchange.
        /// </summary>
        private bool TryDiscoverAndClaimPort(int timeout)
        {
            if (_requestedMcuUartRole != MCU_UART_ROLE.UNKNOWN)
            {
                // Role-aware discovery is tried newest first; older firmware
                // falls back to the version 1 discovery below.
                if (TryDiscoverAndClaimPortCore(timeout, PORT_DISCOVERY_VERSION_V3))
                {
                    return true;
                }
                if (TryDiscoverAndClaimPortCore(timeout, PORT_DISCOVERY_VERSION_V2))
                {
                    return true;
                }
            }
            return TryDiscoverAndClaimPortCore(timeout, PORT_DISCOVERY_VERSION_V1);
        }

        /// <summary>
        /// Two-step exchange: discover sends a tag, a random nonce the MCU must echo and, by
        /// version, the requested role and a capability request; the reply carries the MCU UART
        /// port id, an epoch and the unique id. Claim then sends back the nonce, epoch and unique
        /// id. Identity, port id and capability are written from the discover reply before the
        /// claim is sent, so they are already updated if the claim then fails.
        /// </summary>
        private bool TryDiscoverAndClaimPortCore(
            int timeout,
            byte discoveryVersion)
        {
            bool roleAware = discoveryVersion >= PORT_DISCOVERY_VERSION_V2;
            bool capabilityAware = discoveryVersion >= PORT_DISCOVERY_VERSION_V3;
            // The nonce is uniform in 1..uint.MaxValue: NextInt64's upper bound is exclusive,
            // hence the +1L, and the lower bound 1 keeps it nonzero.
            uint sessionNonce = (uint)Random.Shared.NextInt64(1, uint.MaxValue + 1L);
            var discover = new byte[capabilityAware
                ? PORT_DISCOVER_V3_PARAMETER_LENGTH
                : roleAware
                    ? PORT_DISCOVER_V2_PARAMETER_LENGTH
                    : PORT_DISCOVER_V1_PARAMETER_LENGTH];
            // The parameter starts with the ASCII tag MTGD, then the big-endian nonce at 4..7, the
            // role at 8 (V2 and later) and 1 at 9 (V3) to request capability bytes.
            discover[0] = (byte)'M';
            discover[1] = (byte)'T';
            discover[2] = (byte)'G';
            discover[3] = (byte)'D';
            WriteUInt32Be(discover, 4, sessionNonce);
            if (roleAware)
            {
                discover[8] = (byte)_requestedMcuUartRole;
            }
            if (capabilityAware)
            {
                discover[9] = 1;
            }

            int responseTimeout = Math.Max(timeout, 1000);
            // Any ACK or RESULT failure ends this version's attempt, and the caller then tries the
            // next older version.
            if (!SendCommandSync((byte)MotionCommandId.PORT_DISCOVER, discover, timeout: responseTimeout))
            {
                return false;
            }

            var response = GetLastResultPayloadSnapshot();
            int expectedResponseLength = capabilityAware
                ? PORT_DISCOVERY_V3_RESPONSE_LENGTH
                : PORT_DISCOVERY_LEGACY_RESPONSE_LENGTH;
            // Refused unless the length fits the version, the version is echoed, the port id is
            // 0..4 and the nonce matches; a reply to an earlier discover with another nonce
            // therefore fails here.
            if (response.Length != expectedResponseLength ||
                response[0] != discoveryVersion || response[1] >= MCU_UART_PORT_COUNT ||
                ReadUInt32Be(response, 2) != sessionNonce)
            {
                LastSyncError = "Invalid MCU port discovery response";
                return false;
            }

            // Bytes 10..21 become the unique id as 24 uppercase hex characters; comparing it with
            // the previous id decides below whether known capability is kept.
            string mcuUniqueId = Convert.ToHexString(response, 10, 12);
            bool preservesKnown24Y = SameMcuHardwareCapabilityIdentity(
                McuUniqueId,
                mcuUniqueId);
            McuUniqueId = mcuUniqueId;
            McuUartPortId = response[1];
            // V3 takes capability from bytes 22 and 23; older versions keep a known variant only
            // for the same unique id and otherwise assume 24Y.
            if (capabilityAware)
            {
                // Malformed capability data must not leave the previous MCU's
                // output range active for a new identity.
                if (TryDecodeHardwareCapability(
                    response[PORT_DISCOVERY_LEGACY_RESPONSE_LENGTH],
                    response[PORT_DISCOVERY_LEGACY_RESPONSE_LENGTH + 1],
                    out var variant,
                    out int outputs))
                {
                    ApplyHardwareCapability(variant, outputs);
                }
                else
                {
                    ApplyHardwareCapability(
                        MCU_HARDWARE_VARIANT.MODEL_24Y,
                        MODEL_24Y_OUTPUT_COUNT);
                }
            }
            else if (preservesKnown24Y)
            {
                Apply24YHardwareCapabilityUnlessKnown();
            }
            else
            {
                ApplyHardwareCapability(
                    MCU_HARDWARE_VARIANT.MODEL_24Y,
                    MODEL_24Y_OUTPUT_COUNT);
            }
            // Epoch from bytes 6..9, sent back unchanged in the claim.
            uint mcuEpoch = ReadUInt32Be(response, 6);

            var claim = new byte[roleAware
                ? PORT_CLAIM_V2_PARAMETER_LENGTH
                : PORT_CLAIM_V1_PARAMETER_LENGTH];
            // Claim parameter: ASCII tag MTGC, nonce at 4..7, epoch at 8..11, unique id at 12..23,
            // and the role at 24 for role-aware versions.
            claim[0] = (byte)'M';
            claim[1] = (byte)'T';
            claim[2] = (byte)'G';
            claim[3] = (byte)'C';
            WriteUInt32Be(claim, 4, sessionNonce);
            WriteUInt32Be(claim, 8, mcuEpoch);
            Array.Copy(response, 10, claim, 12, 12);
            if (roleAware)
            {
                claim[24] = (byte)_requestedMcuUartRole;
            }
            if (!SendCommandSync((byte)MotionCommandId.PORT_CLAIM, claim, timeout: responseTimeout))
            {
                return false;
            }

            // Claim reply: [0] the claimed port, which must equal the discovered one; [1] a trace
            // UART, 255 for none, otherwise 0..4 and different from the claimed port; [2] for
            // role-aware versions the role, which must equal the requested one. The length must be
            // exactly 3 for role-aware versions and 2 otherwise.
            var claimResponse = GetLastResultPayloadSnapshot();
            int expectedClaimLength = roleAware ? 3 : 2;
            byte recommendedTraceUart = claimResponse.Length >= 2
                ? claimResponse[1] : (byte)255;
            if (claimResponse.Length != expectedClaimLength ||
                claimResponse[0] != response[1] ||
                (roleAware && claimResponse[2] != (byte)_requestedMcuUartRole) ||
                (recommendedTraceUart != 255 &&
                    (recommendedTraceUart >= MCU_UART_PORT_COUNT ||
                        claimResponse[0] == recommendedTraceUart)))
            {
                LastSyncError = "Invalid MCU port claim response";
                return false;
            }

            // After a V1 claim the role stays UNKNOWN, so CanProvisionEspViaMcu is false on a
            // local port until something later sets the role.
            McuUartPortId = claimResponse[0];
            McuUartRole = roleAware
                ? (MCU_UART_ROLE)claimResponse[2]
                : MCU_UART_ROLE.UNKNOWN;
            RaiseComLog(recommendedTraceUart == 255
                ? $"PORT claim MCU-UART={claimResponse[0]}, role={McuUartRole}, trace=disabled"
                : $"PORT claim MCU-UART={claimResponse[0]}, role={McuUartRole}, trace-UART={recommendedTraceUart}");
            return true;
        }

        /// <summary>
        /// Re-runs discovery and claim on an open application connection. When discovery fails but
        /// an id is already known, a plain handshake with at least 3000 ms per wait confirms the
        /// MCU still answers, and the role is then taken from the requested role.
        /// </summary>
        internal bool TryRefreshMcuIdentity(int timeout = 5000)
        {
            if (!IsPortOpen || IsBootloaderMode)
            {
                return false;
            }
            lock (_syncCommandLock)
            {
                int discoveryTimeout = Math.Max(timeout, 1000);
                if (TryDiscoverAndClaimPort(discoveryTimeout))
                {
                    return true;
                }
                if (string.IsNullOrWhiteSpace(McuUniqueId) ||
                    !SendCommandSync((byte)MotionCommandId.HANDSHAKE, Array.Empty<byte>(),
                        timeout: Math.Max(discoveryTimeout, 3000)))
                {
                    return false;
                }

                // The legacy handshake does not transmit the physical role; use
                // the role this channel was configured to request.
                McuUartRole = _requestedMcuUartRole;
                RaiseComLog(
                    "PORT discovery unsupported; legacy MCU handshake confirmed");
                return true;
            }
        }

        /// <summary>
        /// Fetches the per-UART role table with the ASCII tag MTGQ. The reply must be version 1
        /// with exactly 5 entries, so its length is 6 + 5 × 3 = 21, and each entry needs a distinct
        /// port id 0..4 and a role value 0..4. Nothing is stored unless every entry passes; the
        /// revision is read big-endian from bytes 1..4.
        /// </summary>
        internal bool TryRefreshMcuUartRoles(int timeout = 1500)
        {
            lock (_syncCommandLock)
            {
                if (!IsPortOpen || IsBootloaderMode || string.IsNullOrWhiteSpace(McuUniqueId))
                {
                    return false;
                }
                var query = "MTGQ"u8.ToArray();
                if (!SendCommandSync((byte)MotionCommandId.PORT_ROLE_QUERY, query, Math.Max(timeout, 1000)))
                {
                    return false;
                }
                var response = GetLastResultPayloadSnapshot();
                if (response.Length < PORT_ROLE_SNAPSHOT_HEADER_LENGTH ||
                    response[0] != PORT_ROLE_SNAPSHOT_VERSION ||
                    response[5] != MCU_UART_PORT_COUNT ||
                    response.Length != PORT_ROLE_SNAPSHOT_HEADER_LENGTH
                    + response[5] * PORT_ROLE_SNAPSHOT_ENTRY_LENGTH)
                {
                    LastSyncError = "Invalid MCU UART role snapshot";
                    return false;
                }
                var bindings = new MCU_UART_BINDING[response[5]];
                var ports = new HashSet<byte>();
                for (int index = 0; index < bindings.Length; index++)
                {
                    int offset = PORT_ROLE_SNAPSHOT_HEADER_LENGTH
                        + index * PORT_ROLE_SNAPSHOT_ENTRY_LENGTH;
                    byte port = response[offset];
                    var role = (MCU_UART_ROLE)response[offset + 1];
                    if (port >= MCU_UART_PORT_COUNT || !ports.Add(port) ||
                        response[offset + 1] > 4)
                    {
                        LastSyncError = "Invalid MCU UART role snapshot entry";
                        return false;
                    }
                    bindings[index] = new MCU_UART_BINDING(
                        port, role, response[offset + 2]);
                }
                McuUartRoleRevision = ReadUInt32Be(response, 1);
                // Sorted by port id so McuUartBindings has the same order whatever order the MCU
                // sent.
                _mcuUartBindings = bindings.OrderBy(item => item.PortId).ToArray();
                SupportsMcuUartRoleSnapshot = true;
                RaiseComLog(
                    $"UART role snapshot revision={McuUartRoleRevision}: " +
                    string.Join(", ", _mcuUartBindings.Select(item =>
                        $"{FormatMcuUartPort(item.PortId)}={item.Role}")));
                return true;
            }
        }

        /// <summary>
        /// Locked wrapper used by AutoConnectCore; when the MCU does not answer BOOT_INFO,
        /// IsBootloaderMode is left unchanged.
        /// </summary>
        internal bool TryDetectBootloader(int timeout = 1500)
        {
            lock (_syncCommandLock)
            {
                return TryDetectBootloaderCore(timeout);
            }
        }

        /// <summary>
        /// Probe for a port that is open but has no connection, no identity and no firmware update
        /// running. It does not wait for the lock, so a busy channel returns false. After detection
        /// the state is checked again; if the channel became connected or gained an identity, the
        /// detection is cleared and false returned.
        /// </summary>
        internal bool TryDetectUnidentifiedBootloader(int timeout = 2500)
        {
            if (!Monitor.TryEnter(_syncCommandLock))
            {
                return false;
            }
            try
            {
                if (!IsPortOpen || IsConnected || IsFirmwareUpdateInProgress ||
                    IsBootloaderMode ||
                    !string.IsNullOrWhiteSpace(McuUniqueId))
                {
                    return false;
                }
                if (TryDetectBootloaderCore(timeout))
                {
                    // Only a port that is still unconnected and without identity
                    // is reported as an unidentified BOOTLOADER.
                    if (!IsConnected && string.IsNullOrWhiteSpace(McuUniqueId))
                    {
                        return true;
                    }
                    ClearBootloaderDetection();
                    return false;
                }
                return false;
            }
            finally
            {
                Monitor.Exit(_syncCommandLock);
            }
        }

        /// <summary>
        /// Resets only the bootloader fields; identity and connection state are not touched.
        /// </summary>
        internal void ClearBootloaderDetection()
        {
            IsBootloaderMode = false;
            BootloaderState = null;
            BootloaderApplicationValid = null;
            BootloaderResumeOffset = null;
        }

        /// <summary>
        /// The BOOT_INFO reply must be at least 33 bytes with version 1 at index 0. Index 1 is
        /// stored as the state, a nonzero index 2 means a valid application, and bytes 12..15 read
        /// big-endian give the resume offset.
        /// </summary>
        private bool TryDetectBootloaderCore(int timeout)
        {
            if (!SendCommandSync((byte)MotionCommandId.BOOT_INFO, Array.Empty<byte>(), timeout))
            {
                return false;
            }
            var response = GetLastResultPayloadSnapshot();
            if (response.Length < 33 || response[0] != 1)
            {
                LastSyncError = "Invalid bootloader information response";
                return false;
            }
            IsBootloaderMode = true;
            BootloaderState = response[1];
            BootloaderApplicationValid = response[2] != 0;
            BootloaderResumeOffset = ReadUInt32Be(response, 12);
            return true;
        }

        /// <summary>
        /// Most significant byte first: bytes 12 34 56 78 give 0x12345678. There is no bounds
        /// check, so fewer than four bytes from offset throws IndexOutOfRangeException.
        /// </summary>
        private static uint ReadUInt32Be(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
                ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Inverse of ReadUInt32Be: 0x12345678 is written as 12 34 56 78.
        /// </summary>
        private static void WriteUInt32Be(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Display names for MCU port ids; ids 3 and 4 map to UART5 and UART4, and anything outside
        /// 0..4 prints UART?.
        /// </summary>
        internal static string FormatMcuUartPort(byte portId)
        {
            return portId switch
            {
                0 => "UART1",
                1 => "UART2",
                2 => "UART3",
                DedicatedBleUartPortId => "UART4",
                DedicatedBackendUartPortId => "UART5",
                _ => "UART?",
            };
        }

        /// <summary>
        /// Mutes open-error events for one attempt and restores them in finally, so a throwing open
        /// cannot leave them muted.
        /// </summary>
        private bool TryOpenPortForAutoConnect(string portName)
        {
            _suppressOpenPortErrorEvents = true;
            try
            {
                return OpenPort(portName);
            }
            finally
            {
                _suppressOpenPortErrorEvents = false;
            }
        }

        /// <summary>
        /// Clears framing buffers and connection, bootloader, UART and capability state without
        /// raising events; McuUniqueId is kept.
        /// </summary>
        private void ResetState_NoEvent()
        {
            _rxCount = 0;
            _frameQueue.Clear();
            _handshakeEvent.Reset();
            IsConnected = false;
            IsBootloaderMode = false;
            McuUartPortId = null;
            McuUartRole = MCU_UART_ROLE.UNKNOWN;
            ResetHardwareCapability();
            _mcuUartBindings = Array.Empty<MCU_UART_BINDING>();
            McuUartRoleRevision = 0;
            SupportsMcuUartRoleSnapshot = false;
            BootloaderState = null;
            BootloaderApplicationValid = null;
            BootloaderResumeOffset = null;
            _lastHeartbeatUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Clears the heartbeat input snapshot before announcing, so the interlock needs a
        /// heartbeat from the new session.
        /// </summary>
        private void RaiseConnected(string port)
        {
            ClearRunSafetySnapshot();
            _log.Log("PROTO-DIAG", DiagnosticContext + " event=connected port=" + port);
            OnConnected?.Invoke(port);
            OnConnectedEx?.Invoke(ChannelID, port);
        }

        /// <summary>
        /// Also clears the input snapshot; listeners run on the caller's thread, which is a pool
        /// thread when reached from HandleDisconnect.
        /// </summary>
        private void RaiseDisconnected()
        {
            ClearRunSafetySnapshot();
            _log.Log("PROTO-DIAG", DiagnosticContext + " event=disconnected");
            OnDisconnected?.Invoke();
            OnDisconnectedEx?.Invoke(ChannelID);
        }

        /// <summary>
        /// Every error is logged with DiagnosticContext before both error events are raised.
        /// </summary>
        private void RaiseError(string msg)
        {
            _log.Log("PROTO-DIAG", DiagnosticContext + " event=error message=" + msg);
            OnError?.Invoke(msg);
            OnErrorEx?.Invoke(ChannelID, msg);
        }

        private void RaiseComLog(string msg)
        {
            OnComLog?.Invoke(msg);
        }


        /// <summary>
        /// CRC-16 with reflected polynomial 0xA001, start value 0xFFFF and no final XOR, the Modbus
        /// form; SendFrameCore stores it low byte first and ParseBuffer reads it back the same way.
        /// </summary>
        private ushort CRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[offset + i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
    }
}
