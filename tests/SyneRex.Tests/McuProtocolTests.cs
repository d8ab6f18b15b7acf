/*
 * Tests SerialPortManager's MCU protocol: how frames are built and checked, how synchronous
 * commands wait for ACK and RESULT, versioned discovery and claim, and the run interlock on
 * emergency-stop inputs. Most tests attach the manager to a FakeMcu whose Handler turns each
 * received command into reply frames and which records every command it gets. Discovery stands in
 * for the MCU side of the discovery handshake, and Heartbeat and Slot build the raw heartbeat and
 * configuration payloads the interlock reads.
 */
namespace SyneRex.Tests;

public sealed class McuProtocolTests
{
    /// <summary>
    /// Twelve bytes that the manager reports as the hex string "102132435465768798A9BACB" once the
    /// board is claimed.
    /// </summary>
    private static readonly byte[] Uid = [0x10, 0x21, 0x32, 0x43, 0x54, 0x65, 0x76, 0x87, 0x98, 0xA9, 0xBA, 0xCB];

    [Fact]
    public void FrameIsBuiltWithModbusCrcAndABadCrcFrameIsDropped()
    {
        var written = new List<byte[]>();
        var manager = new SerialPortManager(0, "fake", "TCP fake", () => true, written.Add);
        var fromMcu = new List<(byte Command, byte[] Data)>();
        var errors = new List<string>();
        manager.OnCommandFromMcu += (command, data) => fromMcu.Add((command, data));
        manager.OnError += errors.Add;

        Assert.True(manager.SendCommand(0x01, [0x36]));
        // CRC-16/MODBUS over type, len, data = 01 01 36 is 0x86A1, sent low byte first.
        Assert.Equal(new byte[] { 0x55, 0xAA, 0x01, 0x01, 0x36, 0xA1, 0x86 }, Assert.Single(written));

        byte[] good = FakeMcu.Frame(0x05, [0x3D, 0x01, 0x03, .. Uid]);
        byte[] corrupt = FakeMcu.Frame(0x05, 0x27);
        corrupt[^1] ^= 0xFF;
        // A stray 0x00 and a lone 0x55 before the frames make the parser find the next frame start
        // on its own.
        byte[] stream = [0x00, 0x55, .. corrupt, .. good];
        // Holding back the last 5 bytes splits the good frame over two reads, so nothing is
        // delivered until its end arrives.
        manager.FeedExternalData(stream.AsSpan(0, stream.Length - 5));
        Assert.Empty(fromMcu);
        manager.FeedExternalData(stream.AsSpan(stream.Length - 5));

        var (command, data) = Assert.Single(fromMcu);
        Assert.Equal(0x3D, command);
        byte[] expected = [0x01, 0x03, .. Uid];
        Assert.Equal(expected, data);
        // Only the bad CRC is reported; the stray leading bytes are skipped and raise no error.
        Assert.Equal("CRC error frame dropped", Assert.Single(errors));
    }

    [Fact]
    public void SyncCommandIsAnsweredByAckThenResult()
    {
        var (manager, mcu) = FakeMcu.Attach();
        mcu.Handler = (command, _) => FakeMcu.Reply(command, 0, [0xC0, 0xA8]);

        Assert.True(manager.SendCommandSync(0x36, [], 1000));

        Assert.Equal(new byte[] { 0xC0, 0xA8 }, manager.GetLastResultPayloadSnapshot());
        Assert.Equal(RESULT_STATUS.RES_OK, manager.LastResultStatus);
        Assert.Equal(SyncCommandFailureKind.None, manager.LastSyncFailureKind);
        Assert.Equal(0x36, Assert.Single(mcu.Commands).Command);
    }

    [Fact]
    public void SyncCommandTimesOutWithoutResultAndIsRefusedByAResultStatus()
    {
        var (manager, mcu) = FakeMcu.Attach();
        // A null result status makes the fake send the ACK but no RESULT, so the wait ends at the
        // 200 ms limit.
        mcu.Handler = (command, _) => FakeMcu.Reply(command, null, []);

        Assert.False(manager.SendCommandSync(0x36, [], 200));
        Assert.Equal(SyncCommandFailureKind.Timeout, manager.LastSyncFailureKind);
        Assert.Equal("等待RESULT超时(200ms)", manager.LastSyncError);

        mcu.Handler = (command, _) => FakeMcu.Reply(command, (byte)RESULT_STATUS.RES_DENY, [7]);
        Assert.False(manager.SendCommandSync(0x36, [], 1000));
        Assert.Equal(SyncCommandFailureKind.ResultRejected, manager.LastSyncFailureKind);
        // MainForm compares this text.
        Assert.Equal("RESULT=RES_DENY", manager.LastSyncError);
        Assert.True(manager.LastSyncResponseRejected);

        mcu.Handler = (command, _) => FakeMcu.Reply(command, null, [], ackStatus: (byte)ACK_STATUS.ACK_INVALID);
        Assert.False(manager.SendCommandSync(0x36, [], 1000));
        Assert.Equal(SyncCommandFailureKind.AckRejected, manager.LastSyncFailureKind);
        Assert.Equal("ACK=ACK_INVALID", manager.LastSyncError);
    }

    /// <summary>
    /// MCU side of discovery (0x06) and claim (0x07) up to <paramref name="maxVersion"/>, answering
    /// newer requests as bad parameters (0x04), as the simulator does.
    /// </summary>
    private static byte[][] Discovery(byte command, byte[] parameters, int maxVersion, int nonceOffset = 0)
    {
        if (command == 0x06)
        {
            // The request length gives its version: 10 bytes is version 3, 9 is version 2 and 8 is
            // version 1.
            int version = parameters.Length - 7;
            if (version > maxVersion)
                return FakeMcu.Reply(command, 0x04, []);
            // The nonce is read big-endian from bytes 4 to 7 and echoed; a nonce offset makes the
            // echo differ from what the manager sent.
            uint nonce = (uint)((parameters[4] << 24) | (parameters[5] << 16) | (parameters[6] << 8) | parameters[7]) + (uint)nonceOffset;
            // The 1 after the version comes back as McuUartPortId and the 9 at offset 9 must
            // reappear in the claim; version 3 adds two more bytes at the end.
            byte[] reply = [(byte)version, 1, (byte)(nonce >> 24), (byte)(nonce >> 16), (byte)(nonce >> 8), (byte)nonce, 0, 0, 0, 9, .. Uid];
            return FakeMcu.Reply(command, 0, version == 3 ? [.. reply, 2, 32] : reply);
        }
        // A claim is accepted only if it carries the UID at bytes 12 to 23 and the 9 from the
        // reply at byte 11; a 25-byte claim gets its last byte echoed back.
        if (command == 0x07 && parameters.Skip(12).Take(12).SequenceEqual(Uid) && parameters[11] == 9)
            return FakeMcu.Reply(command, 0, parameters.Length == 25 ? [1, 0xFF, parameters[24]] : [1, 0xFF]);
        // Anything else, including a claim with the wrong UID, gets result status 0x02.
        return FakeMcu.Reply(command, 0x02, []);
    }

    /// <summary>
    /// Each refusal with 0x04 makes the manager retry one byte shorter, so the discovery lengths
    /// show the fallback; the UART role is known only from version 2 up and 32Y is reported only by
    /// a version 3 reply, and a version 1 claim is 24 bytes instead of 25.
    /// </summary>
    [Theory]
    [InlineData(3, new[] { 10 }, MCU_UART_ROLE.HOST_DIRECT, MCU_HARDWARE_VARIANT.MODEL_32Y)]
    [InlineData(2, new[] { 10, 9 }, MCU_UART_ROLE.HOST_DIRECT, MCU_HARDWARE_VARIANT.MODEL_24Y)]
    [InlineData(1, new[] { 10, 9, 8 }, MCU_UART_ROLE.UNKNOWN, MCU_HARDWARE_VARIANT.MODEL_24Y)]
    public void DiscoveryAndClaimFallBackFromV3ToV1(int maxVersion, int[] discoverLengths, MCU_UART_ROLE role, MCU_HARDWARE_VARIANT variant)
    {
        var (manager, mcu) = FakeMcu.Attach(MCU_UART_ROLE.HOST_DIRECT);
        mcu.Handler = (command, parameters) => Discovery(command, parameters, maxVersion);

        Assert.True(manager.TryRefreshMcuIdentity(1000));

        Assert.Equal("102132435465768798A9BACB", manager.McuUniqueId);
        Assert.Equal((byte)1, manager.McuUartPortId);
        Assert.Equal(role, manager.McuUartRole);
        Assert.Equal(variant, manager.McuHardwareVariant);
        Assert.Equal(discoverLengths, mcu.Commands.Where(item => item.Command == 0x06).Select(item => item.Parameters.Length));
        var claim = Assert.Single(mcu.Commands, item => item.Command == 0x07);
        Assert.Equal(maxVersion == 1 ? 24 : 25, claim.Parameters.Length);
    }

    [Fact]
    public void DiscoveryReplyWithAStaleNonceIsNotClaimed()
    {
        var (manager, mcu) = FakeMcu.Attach(MCU_UART_ROLE.HOST_DIRECT);
        mcu.Handler = (command, parameters) => Discovery(command, parameters, 3, nonceOffset: 1);

        // Because the echoed nonce is off by one, the reply is ignored: no claim is sent and no
        // identity is recorded.
        Assert.False(manager.TryRefreshMcuIdentity(1000));

        Assert.Null(manager.McuUniqueId);
        Assert.DoesNotContain(mcu.Commands, item => item.Command == 0x07);
    }

    /// <summary>Heartbeat (type 0x04, command 0) whose X inputs have only X3 low (pressed) or none.</summary>
    private static byte[] Heartbeat(bool x3Pressed)
    {
        var data = new byte[55];
        // Bytes 25 to 32 hold the X inputs active-low, so 0xFF everywhere means no input is
        // pressed.
        for (int index = 25; index < 33; index++)
            data[index] = 0xFF;
        if (x3Pressed)
            data[25] = 0xF7;
        return FakeMcu.Frame(0x04, data);
    }

    [Fact]
    public void RunIsRefusedWhileTheEmergencyStopConfigurationCannotBeReadOrIsPressed()
    {
        var (manager, mcu) = FakeMcu.Attach();
        var blocked = new List<string>();
        manager.OnRunSafetyBlocked += blocked.Add;
        // X3 configured as emergency stop: 33-byte layout, kind at 25, channel at 29.
        var configuration = new byte[33];
        configuration[0] = 0x0C;
        // Index 28 is the kind at 25 + 3 and index 32 the channel at 25 + 7, the same offsets Slot
        // uses.
        configuration[28] = 1;
        configuration[32] = 3;
        bool configurationReadable = false;
        // Command 0x04 reads the configuration; until configurationReadable is set it fails with
        // RES_FAIL and no payload.
        mcu.Handler = (command, parameters) => command == 0x04
            ? FakeMcu.Reply(command, configurationReadable ? (byte)0 : (byte)RESULT_STATUS.RES_FAIL, configurationReadable ? configuration : [])
            : FakeMcu.Reply(command, 0, []);

        // New motion commands are blocked on a fresh manager, so the run is refused locally and
        // nothing reaches the fake MCU.
        Assert.False(manager.SendCommandSync(0x20, [], 500));
        Assert.Equal(SyncCommandFailureKind.CommandBlocked, manager.LastSyncFailureKind);
        Assert.Empty(mcu.Commands);

        manager.BlockNewMotionCommands = false;
        // With the block lifted, a configuration that cannot be read is turned into RES_DENY, and
        // the reason goes to OnRunSafetyBlocked.
        Assert.False(manager.SendCommandSync(0x20, [], 500));
        Assert.Equal(SyncCommandFailureKind.Denied, manager.LastSyncFailureKind);
        Assert.Equal(RESULT_STATUS.RES_DENY, manager.LastResultStatus);
        Assert.Equal("无法确认急停开关配置，请检查连接后重试。", Assert.Single(blocked));

        configurationReadable = true;
        manager.FeedExternalData(Heartbeat(x3Pressed: true));
        Assert.False(manager.SendCommandSync(0x20, [], 500));
        Assert.Contains("X3", blocked.Last());

        manager.FeedExternalData(Heartbeat(x3Pressed: false));
        Assert.True(manager.SendCommandSync(0x20, [], 500));
        // Across all four attempts, only the last run with X3 released reached the MCU.
        Assert.Equal(1, mcu.Commands.Count(item => item.Command == 0x20));
    }

    private static byte[] Slot(int offset, int length, int kind, int channel)
    {
        var payload = new byte[length];
        payload[0] = 0x0C;
        payload[offset + 3] = (byte)kind;
        payload[offset + 7] = (byte)channel;
        return payload;
    }

    [Fact]
    public void EmergencyInputsAreReadFromEachConfigurationLayout()
    {
        // The wide layout has a 1-byte header and 16 slots of 12 bytes: slot 9 starts at 1 + 108 =
        // 109 with channel 5, and slot 15 at 181 with channel 7.
        byte[] wide = Slot(1 + 9 * 12, 1 + 16 * 12, 1, 5);
        wide[1 + 15 * 12 + 3] = 1;
        wide[1 + 15 * 12 + 7] = 7;
        byte[] full = Slot(15, 99, 1, 2);
        full[1] = 1;
        full[2] = 2;
        full[87 + 3] = 1;
        full[87 + 7] = 8;

        Assert.True(MachineRunInterlock.TryReadEmergencyInputs(wide, out var wideInputs));
        Assert.Equal(new[] { 5, 7 }, wideInputs);
        Assert.True(MachineRunInterlock.TryReadEmergencyInputs(full, out var fullInputs));
        Assert.Equal(new[] { 2, 8 }, fullInputs);
        // Ten 8-byte slots with no input assigned still read successfully and give an empty list.
        Assert.True(MachineRunInterlock.TryReadEmergencyInputs(Slot(1 + 9 * 8, 1 + 10 * 8, 0, 0), out var unassigned));
        Assert.Empty(unassigned);
        // A 33-byte layout with channel 40, or a 40-byte payload, makes the read fail instead of
        // returning inputs.
        Assert.False(MachineRunInterlock.TryReadEmergencyInputs(Slot(25, 33, 1, 40), out _));
        Assert.False(MachineRunInterlock.TryReadEmergencyInputs(Slot(1, 40, 0, 0), out _));
    }
}
