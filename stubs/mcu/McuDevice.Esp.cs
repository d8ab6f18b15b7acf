// Stand-in (MCU board), its UART5: the ESP Wi-Fi bridge module (stubs/esp/EspModule.cs) on UART id 3.
// The host reaches the ESP through the tunnel (0x35), reads the board's view of it (0x36), keeps a
// network profile on the board (0x37; saved by 0x2A, 0x38-0x3B, 0x2B), which the board applies to
// the ESP by TLV requests of its own while the tunnel is free, and restarts it (0x3C, the PD7 line).
// Outside the tunnel the ESP's UART is a host link too: what the ESP's server sends over TCP are
// host frames for this board, which reports its MCU ID there once the ESP is connected; a
// configuration session held there ends when that server connection is lost or replaced.
// Layouts: the tunnel ops and the save session are SerialPortManager's; the 0x36 status, the 0x37
// profile and the saved profile are the provisioning tool's (EspProvisioningTool/MainForm.McuSession.cs
// DescribeMcuWirelessStatus, ApplyMcuNetworkProfile, BuildMcuNetworkProfile).
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using EspStandIn;
using static SyneRex.McuStand.McuWireLayout;

namespace SyneRex.McuStand;

internal sealed partial class McuDevice
{
    /// <summary>The saved profile: servers 0x01 local / 0x02 remote enabled.</summary>
    private sealed record NetworkProfile(byte Servers, string Ssid, string Password, byte Channel, byte[]? Bssid,
        string Host, ushort Port, string RemoteHost, ushort RemotePort);

    private sealed class ProfileSave
    {
        internal uint Session;
        internal int Length;
        internal uint Crc;
        internal readonly List<byte> Data = new();
    }

    private const int TunnelPollMaximum = 240;
    private const int EspCheckTicks = 4;

    private EspModule? _esp;
    private Link? _espLink;
    private List<byte>? _espCapture;
    private readonly List<byte> _tunnelReceived = new();
    private bool _tunnelOpen;
    private int _espTicks;
    private byte[]? _espStatus;   // the last TLV 0x86 value, null when the ESP did not answer
    private byte[]? _espProfile;  // the last TLV 0x93 value
    private int _espConnectionsAnnounced;
    private NetworkProfile? _profile;
    private uint _profileRevision, _appliedRevision, _failedRevision;
    private ProfileSave? _profileSave;
    private bool _applying;

    /// <summary>Puts an ESP module on UART5.</summary>
    internal void AttachEsp()
    {
        lock (_sync)
        {
            var link = new Link { Port = BackendUartPort, AnnounceIdentity = true, Open = true };
            var esp = new EspModule(FromEsp);
            esp.Log += line => Log?.Invoke("ESP " + line);
            link.Codec = NewCodec(link, esp.FromUart);
            (_esp, _espLink) = (esp, link);
        }
    }

    private IEnumerable<Link> Links() => _espLink is null ? [_host] : [_host, _espLink];

    /// <summary>Bytes on UART5 from the ESP: a reply to the board's own request, the tunnel's, or host frames.</summary>
    private void FromEsp(byte[] bytes)
    {
        lock (_sync)
        {
            if (_espCapture is not null)
                _espCapture.AddRange(bytes);
            else if (_tunnelOpen)
                _tunnelReceived.AddRange(bytes);
            else
                _espLink!.Codec.FeedExternalData(bytes);
        }
    }

    private (RESULT_STATUS, byte[]) HandleEsp(MotionCommandId command, byte[] p)
    {
        if (_esp is null) return Fail;
        switch (command)
        {
            case MotionCommandId.ESP_TUNNEL:
                return Tunnel(p);
            case MotionCommandId.WIRELESS_STATUS when p.Length == 0:
                return Ok(WirelessStatus());
            case MotionCommandId.NETWORK_PROFILE_READ when p.Length == 0:
                return Ok(ProfileReply());
            case MotionCommandId.NETWORK_PROFILE_BEGIN:
                return BeginProfileSave(p);
            case MotionCommandId.NETWORK_PROFILE_CHUNK:
                if (_profileSave is not { } save || p.Length < 7 || ReadUInt32(p, 0) != save.Session
                    || ((p[4] << 8) | p[5]) != save.Data.Count || save.Data.Count + p.Length - 6 > save.Length)
                    return Fail;
                save.Data.AddRange(p.Skip(6));
                return Ok();
            case MotionCommandId.NETWORK_PROFILE_COMMIT:
                return CommitProfileSave(p);
            case MotionCommandId.NETWORK_PROFILE_ABORT:
                _profileSave = null;
                return Ok();
            case MotionCommandId.ESP_RESET:
                // PD7: only while the board is stopped and the tunnel is free; the ESP's flash stays.
                if (!p.SequenceEqual("LYXR"u8.ToArray()) || _tunnelOpen || AnyTaskActive()) return Fail;
                _esp.Restart();
                _applying = _espLink!.ProtocolConnected = false;
                return Ok();
            default:
                return Fail;
        }
    }

    // ---- The tunnel: [00, uart] takes the ESP's UART, [01, bytes…] writes to it, [02] returns what
    // it sent since the last poll, [03] releases it.
    private (RESULT_STATUS, byte[]) Tunnel(byte[] p)
    {
        switch (p.FirstOrDefault())
        {
            case 0x00 when p.Length == 2:
                // Only UART5's ESP, never from a host speaking through it, and only while stopped.
                if (p[1] != BackendUartPort || _port == BackendUartPort || AnyTaskActive()) return Fail;
                _tunnelOpen = true;
                _applying = false;
                _tunnelReceived.Clear();
                return Ok();
            case 0x01 when p.Length > 1 && _tunnelOpen:
                _esp!.FromUart(p.Skip(1).ToArray());
                return Ok();
            case 0x02 when p.Length == 1 && _tunnelOpen:
                byte[] bytes = _tunnelReceived.Take(TunnelPollMaximum).ToArray();
                _tunnelReceived.RemoveRange(0, bytes.Length);
                return Ok(bytes);
            case 0x03 when p.Length == 1:
                _tunnelOpen = false;
                _tunnelReceived.Clear();
                return Ok();
            default:
                return Fail;
        }
    }

    /// <summary>A TLV request of the board's own; the value of the reply of <paramref name="replyType"/>, else null.</summary>
    private byte[]? AskEsp(byte type, byte replyType, params byte[] value)
    {
        var captured = _espCapture = new List<byte>();
        try { _esp!.FromUart(EspModule.Frame(type, value)); }
        finally { _espCapture = null; }
        for (int offset = 0; offset + 8 <= captured.Count;)
        {
            int length = captured[offset + 4] | captured[offset + 5] << 8;
            if (captured[offset] != 0xA5 || captured[offset + 1] != 0x5A || offset + 8 + length > captured.Count)
            {
                offset++;
                continue;
            }
            byte[] body = captured.GetRange(offset + 2, length + 4).ToArray();
            int crc = captured[offset + length + 6] | captured[offset + length + 7] << 8;
            if (crc == EspModule.Crc16(body) && body[1] == replyType)
                return body.Skip(4).ToArray();
            offset += length + 8;
        }
        return null;
    }

    private void ReadEsp()
    {
        _espStatus = AskEsp(0x04, 0x86);
        _espProfile = _espStatus is null ? null : AskEsp(0x12, 0x93);
    }

    /// <summary>Every few heartbeats while the tunnel is free: the ESP's state, the MCU ID reported
    /// on each new server connection of the ESP, and a saved profile not yet applied.</summary>
    private void TickEsp()
    {
        if (_esp is null || _tunnelOpen || _mode != Mode.Application || ++_espTicks % EspCheckTicks != 0) return;
        ReadEsp();
        bool connected = _espProfile is { Length: > 1 } && (_espProfile[1] & 0x10) != 0;
        // A lost or new server connection is the ESP link going down: a configuration session on it ends.
        if (!connected)
        {
            _espLink!.ProtocolConnected = false;
            EndConfigSessionOf(_espLink, "the ESP's server connection went down");
        }
        else if (_esp.ServerConnections != _espConnectionsAnnounced)
        {
            _espConnectionsAnnounced = _esp.ServerConnections;
            _espLink!.ProtocolConnected = false;
            EndConfigSessionOf(_espLink, "the ESP's server connection was replaced");
            AnnounceIdentity(_espLink);
        }
        if (_profile is not null && _profileRevision != _appliedRevision && _profileRevision != _failedRevision)
            ApplyProfile(_profile);
    }

    /// <summary>The steps of the tool's save: test the Wi-Fi, then stage the servers and commit.</summary>
    private void ApplyProfile(NetworkProfile profile)
    {
        if (!_applying)
        {
            byte[] ssid = Encoding.UTF8.GetBytes(profile.Ssid), password = Encoding.UTF8.GetBytes(profile.Password);
            bool targeted = profile.Channel is >= 1 and <= 14;
            AskEsp(0x0D, 0x8F);
            _applying = (targeted
                ? AskEsp(0x08, 0x85, [profile.Channel, .. profile.Bssid ?? new byte[6], (byte)ssid.Length, .. ssid, .. password])
                : AskEsp(0x03, 0x85, [(byte)ssid.Length, .. ssid, .. password])) is not null;
            if (!_applying) _failedRevision = _profileRevision;
            return;
        }
        byte? state = _espStatus?[0];
        if (state is not (4 or 5)) return;
        _applying = false;
        bool saved = state == 4 && AskEsp(0x0D, 0x8F) is not null
            && AskEsp(0x09, 0x8B, EspModule.EncodeServers([((profile.Servers & 1) != 0, profile.Port, profile.Host),
                ((profile.Servers & 2) != 0, profile.RemotePort, profile.RemoteHost)])) is not null
            && AskEsp(0x05, 0x87) is not null;
        if (saved) _appliedRevision = _profileRevision;
        else _failedRevision = _profileRevision;
        Log?.Invoke($"profile revision {_profileRevision} {(saved ? "applied to" : "refused by")} the ESP");
    }

    /// <summary>0x36: [1, 0, phase, flags, 0, server state, last error, 0, ESP IPv4, revision BE32,
    /// applied revision BE32, 0]. Phase 0 none, 2 preparing, 3 ready, 4 fault, 5 link lost; flags 0x02
    /// on an AP, 0x04 Wi-Fi ready, 0x10 server connected; server 0 none, 1 connecting, 2 online, 3 retrying.</summary>
    private byte[] WirelessStatus()
    {
        if (!_tunnelOpen) ReadEsp();
        var reply = new byte[21];
        reply[0] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(12), _profileRevision);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(16), _appliedRevision);
        if (_espStatus is not { Length: 10 } status || _espProfile is not { Length: > 1 } profile)
        {
            reply[2] = 5;
            return reply;
        }
        bool failed = status[0] == 5 || (_failedRevision == _profileRevision && _appliedRevision != _profileRevision);
        reply[2] = failed ? (byte)4 : _applying || status[0] is 1 or 3 ? (byte)2 : (byte)3;
        bool joined = (profile[1] & 0x08) != 0, server = (profile[1] & 0x10) != 0;
        reply[3] = (byte)((joined ? 0x02 : 0) | (joined && status[6] != 0 ? 0x04 : 0) | (server ? 0x10 : 0));
        reply[5] = !AnyServerSaved(profile) ? (byte)0 : server ? (byte)2 : joined ? (byte)1 : (byte)3;
        reply[6] = status[3];
        Array.Copy(status, 6, reply, 8, 4);
        return reply;
    }

    /// <summary>Whether the saved servers of a TLV 0x93 profile enable one.</summary>
    private static bool AnyServerSaved(byte[] profile) =>
        EspModule.DecodeServers(profile.Skip(11 + profile[9] + profile[10]).ToArray())?.Any(server => server.Enabled) == true;

    /// <summary>0x37: [1, saved, password saved, servers, revision BE32, SSID length, host length,
    /// remote host length, channel, BSSID valid, BSSID, port BE16, remote port BE16, SSID, host,
    /// remote host]; with nothing saved [1, 0, 0, 0, revision BE32].</summary>
    private byte[] ProfileReply()
    {
        if (_profile is not { } profile) return [1, 0, 0, 0, .. BigEndian(_profileRevision)];
        byte[] ssid = Encoding.UTF8.GetBytes(profile.Ssid), host = Encoding.UTF8.GetBytes(profile.Host),
            remote = Encoding.UTF8.GetBytes(profile.RemoteHost);
        var reply = new byte[23];
        reply[0] = 1;
        reply[1] = 1;
        reply[2] = profile.Password.Length > 0 ? (byte)1 : (byte)0;
        reply[3] = profile.Servers;
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), _profileRevision);
        (reply[8], reply[9], reply[10], reply[11]) = ((byte)ssid.Length, (byte)host.Length, (byte)remote.Length, profile.Channel);
        if (profile.Bssid is { } bssid)
        {
            reply[12] = 1;
            bssid.CopyTo(reply, 13);
        }
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(19), profile.Port);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(21), profile.RemotePort);
        return [.. reply, .. ssid, .. host, .. remote];
    }

    /// <summary>0x38 [session BE32, baseline revision BE32, length BE16, CRC-32 BE32], in config mode;
    /// the baseline must be the revision kept now (another save since makes it stale).</summary>
    private (RESULT_STATUS, byte[]) BeginProfileSave(byte[] p)
    {
        if (p.Length != 14 || _systemMode != SYSTEM_MODE.MODE_CONFIG || ReadUInt32(p, 0) == 0
            || ReadUInt32(p, 4) != _profileRevision || ((p[8] << 8) | p[9]) is < 18 or > 239)
            return Fail;
        _profileSave = new ProfileSave { Session = ReadUInt32(p, 0), Length = (p[8] << 8) | p[9], Crc = ReadUInt32(p, 10) };
        return Ok();
    }

    /// <summary>0x3A [session BE32]: the whole profile, its CRC and its layout are checked, then it is
    /// kept under the next revision and applied to the ESP.</summary>
    private (RESULT_STATUS, byte[]) CommitProfileSave(byte[] p)
    {
        if (_profileSave is not { } save || p.Length != 4 || ReadUInt32(p, 0) != save.Session) return Fail;
        _profileSave = null;
        byte[] wire = save.Data.ToArray();
        if (wire.Length != save.Length || Crc32.HashToUInt32(wire) != save.Crc || ParseProfile(wire) is not { } profile)
            return Fail;
        _profile = profile;
        _profileRevision++;
        _applying = false;
        return Ok();
    }

    /// <summary>[1, servers | 0x80 keep the saved password, SSID, password, host and remote host lengths,
    /// channel, BSSID valid, BSSID, port BE16, remote port BE16, SSID, password, host, remote host].</summary>
    private NetworkProfile? ParseProfile(byte[] w)
    {
        int ssidLength = w[2], passwordLength = w[3], hostLength = w[4], remoteLength = w[5];
        if (w[0] != 1 || ssidLength is < 1 or > 32 || passwordLength is > 63 or (> 0 and < 8) || hostLength > 63
            || remoteLength > 63 || w.Length != 18 + ssidLength + passwordLength + hostLength + remoteLength)
            return null;
        int offset = 18;
        string Next(int length)
        {
            offset += length;
            return Encoding.UTF8.GetString(w, offset - length, length);
        }
        string ssid = Next(ssidLength), password = Next(passwordLength), host = Next(hostLength), remote = Next(remoteLength);
        if (passwordLength == 0 && (w[1] & 0x80) != 0) password = _profile?.Password ?? "";
        return new NetworkProfile((byte)(w[1] & 0x03), ssid, password, w[6], w[7] != 0 ? w.Skip(8).Take(6).ToArray() : null,
            host, (ushort)((w[14] << 8) | w[15]), remote, (ushort)((w[16] << 8) | w[17]));
    }

    private static uint ReadUInt32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));
}
