/*
 * Simulates a networked machine controller over TCP, speaking a framed binary protocol to a host.
 * ConnectAsync opens the socket, sends an identity announcement, then starts two background loops:
 * one sends heartbeats once per second after the handshake, the other parses incoming frames and
 * answers each command with an acknowledgement followed by a result. Both loops share a write
 * semaphore so their frames never interleave on the stream, and a lock guards the operating state
 * and counters that commands change and heartbeats report. DisposeAsync cancels the shared token,
 * closes the socket and waits for both loops before releasing resources.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SyneRex;

/// <summary>
/// Independent Peer client that speaks the production PLC↔Peer TCP protocol.
/// It connects as a client, announces the stable MCU unique identity, and then
/// handles real server-to-peer commands including heartbeat, status and counter control.
/// </summary>
internal sealed class MachineClientSimulator : IAsyncDisposable
{
    private const byte SimulatedMcuPort = 1;
    /// <summary>
    /// Frames from the heartbeat loop and the receive loop both go through this client's stream,
    /// serialized by _writeGate.
    /// </summary>
    private readonly TcpClient _client = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly byte[] _mcuUniqueId;
    /// <summary>
    /// Guards _operatingState, _countFrom and _totalCount, which the receive loop writes and the
    /// heartbeat loop reads and increments.
    /// </summary>
    private readonly object _runtimeSync = new();
    private MachineOperatingState _operatingState = MachineOperatingState.Offline;
    private Task? _heartbeatTask;
    private Task? _receiveTask;
    /// <summary>
    /// _hostNonce and _challenge are set by a discover command and checked by a later claim
    /// command; both run on the receive loop, so they need no lock.
    /// </summary>
    private uint _hostNonce;
    private uint _challenge;
    private readonly bool _acceptClaim;
    /// <summary>
    /// Volatile because the receive loop sets it and the heartbeat loop polls it; heartbeats are
    /// sent only once it is true.
    /// </summary>
    private volatile bool _protocolConnected;
    private int _countFrom;
    private int _totalCount;
    private int _discoverCount;
    private int _claimCount;
    internal string DeviceId { get; }

    private MachineClientSimulator(string deviceId, bool acceptClaim)
    {
        DeviceId = deviceId;
        _acceptClaim = acceptClaim;
        // The identity is the first 12 bytes of SHA-256 over the UTF-8 device ID, so the same
        // machine name and sequence always yield the same identity across runs.
        byte[] uniqueIdentifier = SHA256.HashData(Encoding.UTF8.GetBytes(deviceId));
        _mcuUniqueId = uniqueIdentifier.AsSpan(0, 12).ToArray();
    }

    internal string McuUniqueIdHex => Convert.ToHexString(_mcuUniqueId);
    internal int DiscoverCount => Volatile.Read(ref _discoverCount);
    internal int ClaimCount => Volatile.Read(ref _claimCount);

    internal static async Task<MachineClientSimulator> ConnectAsync(
        IPAddress address,
        int port,
        int sequence,
        bool acceptClaim = true)
    {
        // For example, sequence 7 gives a device ID ending in "-007".
        string deviceId = $"SIM-{Environment.MachineName}-{sequence:000}";
        var simulator = new MachineClientSimulator(deviceId, acceptClaim);
        try
        {
            await simulator._client.ConnectAsync(address, port, simulator._lifetime.Token).ConfigureAwait(false);
            // The announcement is written before either loop starts, so it is always the first
            // frame the host receives.
            await simulator.WriteAsync(simulator.BuildIdentityAnnouncementFrame()).ConfigureAwait(false);
            simulator._heartbeatTask = Task.Run(simulator.SendHeartbeatsAsync);
            simulator._receiveTask = Task.Run(simulator.ReceiveCommandsAsync);
            return simulator;
        }
        catch
        {
            // Disposal here cancels and closes the half-built client; the loop tasks are still
            // null, so nothing is awaited.
            await simulator.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task SendHeartbeatsAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // The loop keeps ticking before the handshake but writes nothing until command
                // 0x01 or an accepted claim sets the flag.
                if (_protocolConnected)
                {
                    await WriteAsync(BuildHeartbeatFrame()).ConfigureAwait(false);
                }
                await Task.Delay(TimeSpan.FromSeconds(1), _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { }
    }

    private async Task ReceiveCommandsAsync()
    {
        byte[] readBuffer = new byte[2048];
        List<byte> pending = new(4096);
        try
        {
            NetworkStream stream = _client.GetStream();
            while (!_lifetime.IsCancellationRequested)
            {
                int bytesRead = await stream.ReadAsync(readBuffer, _lifetime.Token).ConfigureAwait(false);
                // A zero-byte read means the host closed the connection, so the loop stops.
                if (bytesRead == 0)
                {
                    break;
                }
                // Bytes accumulate in pending until ProcessFramesAsync finds complete frames; a
                // partial frame stays buffered for the next read.
                pending.AddRange(readBuffer.AsSpan(0, bytesRead).ToArray());
                await ProcessFramesAsync(pending).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { }
    }

    private async Task ProcessFramesAsync(List<byte> pending)
    {
        int offset = 0;
        // Six bytes is the smallest frame: two header bytes, type, length, and a two-byte CRC.
        while (pending.Count - offset >= 6)
        {
            if (pending[offset] != 0x55 || pending[offset + 1] != 0xAA)
            {
                // On a header mismatch the parser slides forward one byte to resynchronize on the
                // next 0x55 0xAA.
                offset++;
                continue;
            }
            int payloadLength = pending[offset + 3];
            int frameLength = 6 + payloadLength;
            if (pending.Count - offset < frameLength)
            {
                break;
            }
            byte[] frame = pending.GetRange(offset, frameLength).ToArray();
            ushort actualCrc = (ushort)(frame[^2] | (frame[^1] << 8));
            // The CRC covers type, length and payload, that is 2 + payloadLength bytes starting at
            // index 2.
            ushort expectedCrc = CalculateCrc16(frame, 2, 2 + payloadLength);
            // Frames with a bad CRC, a type other than 0x01, or an empty payload are consumed but
            // ignored. In accepted frames, payload byte 0 is the command and the rest are its
            // parameters.
            if (actualCrc == expectedCrc && frame[2] == 0x01 && payloadLength >= 1)
            {
                await HandleCommandAsync(frame[4], frame.AsMemory(5, payloadLength - 1)).ConfigureAwait(false);
            }
            offset += frameLength;
        }
        if (offset > 0)
        {
            // Consumed and skipped bytes are dropped in one call after the loop.
            pending.RemoveRange(0, offset);
        }
    }

    private async Task HandleCommandAsync(byte command, ReadOnlyMemory<byte> parameters)
    {
        // Every command, including unknown ones, is acknowledged with status 0x00 before its
        // result frame is sent.
        await SendAckAsync(command, 0x00).ConfigureAwait(false);

        if (command == 0x01)
        {
            bool valid = parameters.Length == 0;
            if (valid)
            {
                _protocolConnected = true;
            }
            // Command 0x01 takes no parameters; with any parameters it answers status 0x04 and
            // does not enable heartbeats.
            byte[] result = valid ? [0x01, 0x02, 0x20] : [];
            await SendResultAsync(command, valid ? (byte)0x00 : (byte)0x04, result).ConfigureAwait(false);
            return;
        }

        if (command == 0x06)
        {
            Interlocked.Increment(ref _discoverCount);
            ReadOnlySpan<byte> value = parameters.Span;
            // Accepted discover parameters are "MTGD", a 4-byte big-endian nonce, then optionally
            // one byte and, in the 10-byte form, a final byte that must be 0x01.
            if (value.Length is not (8 or 9 or 10)
                || !value[..4].SequenceEqual("MTGD"u8)
                || (value.Length == 10 && value[9] != 0x01))
            {
                await SendResultAsync(command, 0x04, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
                return;
            }
            _hostNonce = ReadUInt32Be(value[4..]);
            _challenge = _hostNonce ^ ReadUInt32Be(_mcuUniqueId) ^ 0x53494D31;
            bool supportsTransactions = value.Length == 10 && value[9] == 0x01;
            var result = new byte[supportsTransactions ? 24 : 22];
            // The first result byte reflects the request form: 8 bytes gives 0x01, 9 gives 0x02,
            // 10 gives 0x03. For example, a 9-byte request yields a 22-byte result starting with
            // 0x02.
            result[0] = supportsTransactions ? (byte)0x03 : value.Length == 9 ? (byte)0x02 : (byte)0x01;
            result[1] = 0x01;
            WriteUInt32Be(result.AsSpan(2), _hostNonce);
            WriteUInt32Be(result.AsSpan(6), _challenge);
            _mcuUniqueId.CopyTo(result, 10);
            if (supportsTransactions)
            {
                result[22] = 0x02;
                result[23] = 32;
            }
            await SendResultAsync(command, 0x00, result).ConfigureAwait(false);
            return;
        }

        if (command == 0x07)
        {
            Interlocked.Increment(ref _claimCount);
            ReadOnlySpan<byte> value = parameters.Span;
            byte status = 0x02;
            // A claim succeeds only if it carries "MTGC", the nonce and challenge from the latest
            // discover, this simulator's 12-byte identity, and, when 25 bytes long, a final byte
            // of 0x02.
            bool accepted = _acceptClaim
                && value.Length is 24 or 25
                && value[..4].SequenceEqual("MTGC"u8)
                && ReadUInt32Be(value[4..]) == _hostNonce
                && ReadUInt32Be(value[8..]) == _challenge
                && value[12..24].SequenceEqual(_mcuUniqueId)
                && (value.Length == 24 || value[24] == 0x02);
            status = accepted ? (byte)0x00 : (byte)0x02;
            if (accepted)
            {
                _protocolConnected = true;
            }
            // An accepted 25-byte claim echoes its last byte as the third result byte.
            byte[] claimResult = accepted
                ? value.Length == 25 ? [0x01, 0xFF, value[24]] : [0x01, 0xFF]
                : [];
            await SendResultAsync(command, status, claimResult).ConfigureAwait(false);
            return;
        }

        if (command == 0x32)
        {
            ReadOnlySpan<byte> request = parameters.Span;
            if (request.Length != 4 || !request.SequenceEqual("MTGQ"u8))
            {
                await SendResultAsync(command, 0x04, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
                return;
            }

            // The result is 1 byte, a big-endian 4-byte value, a count of 5, then five 3-byte
            // entries: 6 + 5 × 3 = 21 bytes.
            var result = new byte[21];
            result[0] = 0x01;
            WriteUInt32Be(result.AsSpan(1), 2);
            result[5] = 5;
            for (byte pin = 0; pin < 5; pin++)
            {
                int offset = 6 + pin * 3;
                result[offset] = pin;
                result[offset + 1] = pin switch { 1 => 0x02, 3 => 0x03, _ => 0x00 };
                // Entries whose second byte is zero get 0xFF as the third byte; pins 1 and 3 get
                // 0x00.
                result[offset + 2] = result[offset + 1] == 0 ? byte.MaxValue : (byte)0x00;
            }
            await SendResultAsync(command, 0x00, result).ConfigureAwait(false);
            return;
        }

        MachineOperatingState? nextState = command switch
        {
            0x20 => MachineOperatingState.Running,
            0x23 => MachineOperatingState.Paused,
            0x33 => MachineOperatingState.ActionOutput,
            0x21 => MachineOperatingState.Stopped,
            0x26 => MachineOperatingState.Offline,
            _ => null,
        };
        if (nextState is { } state)
        {
            lock (_runtimeSync) { _operatingState = state; }
            await SendResultAsync(command, 0x00, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
            return;
        }

        if (command == 0x05)
        {
            // Moves the count baseline to the current total, so a later heartbeat reports both
            // counters as equal until counting resumes.
            lock (_runtimeSync) { _countFrom = _totalCount; }
            await SendResultAsync(command, 0x00, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
            return;
        }

        // Unrecognized commands get status 0x02 with no result data.
        await SendResultAsync(command, 0x02, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
    }

    private byte[] BuildHeartbeatFrame()
    {
        var data = new byte[94];
        data[0] = 0x00;
        MachineOperatingState state;
        int countFrom;
        int totalCount;
        lock (_runtimeSync)
        {
            if (_operatingState == MachineOperatingState.Running)
            {
                // The total advances by one per heartbeat while Running, so it rises about once
                // per second only after the handshake.
                _totalCount++;
            }
            state = _operatingState;
            countFrom = _countFrom;
            totalCount = _totalCount;
        }
        byte mcuState = state switch
        {
            MachineOperatingState.Running => 0x12,
            MachineOperatingState.Paused => 0x22,
            MachineOperatingState.ActionOutput or MachineOperatingState.Stopped => 0x05,
            _ => 0x03,
        };
        // The same state byte fills payload offsets 35 through 45; unset bytes of the 94-byte
        // payload stay zero.
        for (int pin = 0; pin < 11; pin++)
        {
            data[35 + pin] = mcuState;
        }
        // Unlike the big-endian handshake fields, both counters are written little-endian at
        // offsets 47 and 51.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(47, 4), countFrom);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(51, 4), totalCount);
        return BuildFrame(0x04, data);
    }

    private byte[] BuildIdentityAnnouncementFrame()
    {
        byte[] data = new byte[15];
        // The payload is three fixed bytes followed by the 12-byte identity, filling exactly 15
        // bytes.
        data[0] = 0x3D;
        data[1] = 0x01;
        data[2] = 0x03;
        _mcuUniqueId.CopyTo(data, 3);
        return BuildFrame(0x05, data);
    }

    private Task SendAckAsync(byte command, byte status)
        => WriteAsync(BuildFrame(0x02, [command, status]));

    private Task SendResultAsync(byte command, byte status, ReadOnlyMemory<byte> result)
    {
        // Result payloads begin with the command and status, followed by any result bytes.
        byte[] payload = new byte[2 + result.Length];
        payload[0] = command;
        payload[1] = status;
        result.CopyTo(payload.AsMemory(2));
        return WriteAsync(BuildFrame(0x03, payload));
    }

    private async Task WriteAsync(ReadOnlyMemory<byte> data)
    {
        // The flag keeps Release from running when WaitAsync was cancelled before the semaphore
        // was taken.
        bool acquired = false;
        try
        {
            await _writeGate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            acquired = true;
            NetworkStream stream = _client.GetStream();
            await stream.WriteAsync(data, _lifetime.Token).ConfigureAwait(false);
            await stream.FlushAsync(_lifetime.Token).ConfigureAwait(false);
        }
        finally
        {
            if (acquired)
            {
                _writeGate.Release();
            }
        }
    }

    /// <summary>
    /// Reads the first four bytes of the span as a big-endian value; applied to the identity, it
    /// uses only its first four bytes.
    /// </summary>
    private static uint ReadUInt32Be(ReadOnlySpan<byte> data)
        => (uint)data[0] << 24 | (uint)data[1] << 16 | (uint)data[2] << 8 | data[3];

    private static void WriteUInt32Be(Span<byte> destination, uint value)
    {
        destination[0] = (byte)(value >> 24);
        destination[1] = (byte)(value >> 16);
        destination[2] = (byte)(value >> 8);
        destination[3] = (byte)value;
    }

    private static byte[] BuildFrame(byte type, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[6 + payload.Length];
        frame[0] = 0x55;
        frame[1] = 0xAA;
        frame[2] = type;
        // The length field is one byte, so a payload over 255 bytes throws OverflowException
        // instead of wrapping.
        frame[3] = checked((byte)payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        ushort crc = CalculateCrc16(frame, 2, 2 + payload.Length);
        // The CRC is stored low byte first, matching how ProcessFramesAsync reads it back.
        frame[^2] = (byte)(crc & 0xFF);
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    private static ushort CalculateCrc16(byte[] data, int offset, int length)
    {
        // A reflected CRC-16 with initial value 0xFFFF and polynomial 0xA001, processed bit by bit
        // from the least significant bit.
        ushort crc = 0xFFFF;
        for (int index = offset; index < offset + length; index++)
        {
            crc ^= data[index];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (ushort)((crc & 0x0001) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
        }
        return crc;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first and then closing the socket unblocks both loops' pending waits, reads
        // and writes so the awaits below can complete.
        _lifetime.Cancel();
        _client.Close();
        if (_heartbeatTask is not null)
        {
            try { await _heartbeatTask.ConfigureAwait(false); } catch { }
        }
        if (_receiveTask is not null)
        {
            try { await _receiveTask.ConfigureAwait(false); } catch { }
        }
        // The client, semaphore and token source are disposed only after both loops have ended,
        // since the loops still use them.
        _client.Dispose();
        _writeGate.Dispose();
        _lifetime.Dispose();
    }
}
