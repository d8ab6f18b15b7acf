// Stand-in (MCU board): the payload layouts the MCU stand-in speaks, in one place. Command ids come
// from src/SyneRex/McuProtocolIds.cs; frames are SerialPortManager's. Where the host
// builds or parses a payload today, the layout below is that code's (named); where the host side
// is still pending, the layout is the one written here, derived from the constants
// and the neighbouring commands it names, and the host side is to match it.
using System.Buffers.Binary;

namespace SyneRex.McuStand;

internal static class McuWireLayout
{
    // ---- Heartbeat (type 0x04, data [HeartbeatCommand 0x00, p…]); p is 93 bytes (MainForm.cs
    // HEARTBEAT_* constants, MachineHeartbeatParser).
    internal const int HeartbeatBytes = 93;
    internal const int AxisOffset = 0;            // X, Y, Z, R positions, uint32 LE each
    internal const int YOutputOffset = 16;        // 8 bytes, bit i = Y i on
    internal const int XInputOffset = 24;         // 8 bytes, bit i = X i released (a cleared bit is pressed)
    internal const int LongCommandOffset = 32;    // id of the long command in progress, then its state
    internal const int TaskStateOffset = 34;      // 11 bytes, low nibble task state, high nibble runner
    internal const int SystemErrorOffset = 45;    // non-zero: a fault (MachineHeartbeatParser), as an e-stop until reset
    internal const int CounterOffset = 46;        // baseline int32 LE, then total int32 LE
    internal const int TaskRowOffset = 54;        // 11 × uint16 LE current row, 0xFFFF none
    internal const int ErrorSummaryOffset = 76;   // 0 = compact: 8 active error code bytes follow
    internal const int SystemModeOffset = 85;     // SYSTEM_MODE, then CONFIG_OWNER
    internal const int MachineAccessOffset = 87;  // active state, pending state, active revision BE32

    // Task state bytes (MainForm.ProjectText ApplyProgramSlotStatesFromHeartbeat, MachineHeartbeatParser).
    internal const byte TaskIdle = 0x00;
    internal const byte TaskRunning = 0x12;
    internal const byte TaskPaused = 0x22;
    internal const byte TaskDone = 0x03;
    internal const byte TaskStopped = 0x05;
    internal const int TaskCount = 11;
    internal const int RunAllSlotCount = 10;      // a run of all tasks takes slots 0..9, not the test slot 10

    /// <summary>The system error byte from EMERGENCY_STOP until SYSTEM_RESET (or SYSTEM_REINITIALIZE): the
    /// host reads any non-zero value as Fault, for which the machine list offers 复位. SysErrorCode names
    /// no e-stop code (1..11 are reserved); the controller window shows the byte only without the
    /// error summary, which the stand-in always sends.</summary>
    internal const byte EmergencyStopSystemError = 1;

    /// <summary>Config owner byte of the UART a host speaks on (MainForm.ConfigModeSession GetConnectedConfigOwner).</summary>
    internal static CONFIG_OWNER OwnerOfPort(byte port) => port switch
    {
        0 => CONFIG_OWNER.UART1,
        1 => CONFIG_OWNER.UART2,
        2 => CONFIG_OWNER.UART3,
        3 => CONFIG_OWNER.UART5,
        4 => CONFIG_OWNER.UART4,
        _ => CONFIG_OWNER.NONE,
    };

    internal const byte BackendUartPort = SerialPortManager.DedicatedBackendUartPortId; // the ESP (Wi-Fi) UART
    internal const byte HostSerialUartPort = 0;                                          // the PC's USB-serial UART
    internal const byte WifiUartRole = 2;                                                 // ManagedMachineConnection's Wi-Fi role

    // ---- Configuration records. CONFIG_WRITE [type, count, index, body…]; CONFIG_READ [type] or
    // [type, index] answers [type, body…]: "the send layout without the count and index bytes"
    // (MainForm.McuConfigRecords/.HomeProfile). CONFIG_READ [HOME_PROFILE, 0xFF] answers [HOME_PROFILE, format byte] (MainForm.HomeProfile
    // CheckHomeProfileFirmware). The factory records below are the values MainForm.DisplayNameEditor
    // CreateDefaultMotionSystemConfig starts from.

    /// <summary>Factory bodies by (type, index).</summary>
    internal static Dictionary<(byte Type, byte Index), byte[]> FactoryConfiguration()
    {
        var records = new Dictionary<(byte, byte), byte[]>
        {
            // 0x07: 26 words, the 105-byte layout of MainForm.McuConfigRecords TryApplyMotorSpeedConfigPayload: start,
            // end, acceleration, home search, backoff, latch, home init enabled, X, Y, Z, R, run end
            // enabled, X, Y, Z, R, axis max X, Y, Z, (R), vision, arc acceleration, pulse equivalent,
            // reset rate, R angle pulse equivalent, pause deceleration.
            [((byte)DATA_TYPE.MOTION_BASE, 0)] = Words(400, 32000, 320000, 4000, 2000, 1000, 1, 0, 0, 0, 0,
                0, 0, 0, 0, 0, 31360, 31360, 10240, 0, 0, 100000, 9375, 4000, 17778, 960000),
            // 0x09: arc max rate, axis max rates X, Y, Z, R.
            [((byte)DATA_TYPE.MOTION_RATE_LIMIT, 0)] = Words(10000, 32000, 32000, 32000, 32000),
            // 0x0A: CNC interpolation, R axis, R limit, auto multi-axis reset (17-byte reply).
            [((byte)DATA_TYPE.MACHINE_MODE, 0)] = Words(0, 0, 0, 0),
            // 0x0B: protocol port Uart3 (2), trace port Uart1 (0) (MainForm.LookupTables MtgmCommPort).
            [((byte)DATA_TYPE.COMM_PORT, 0)] = Words(2, 0),
            // 0x0D: default rates of motors 0..7.
            [((byte)DATA_TYPE.MOTOR_DEFAULT_RATE, 0)] = Words(4000, 4000, 4000, 4000, 4000, 4000, 4000, 4000),
            // 0x0F: format 2, 4 axes × (search, backoff, latch) rates, reset order 9, 4 backoff pulses.
            [((byte)DATA_TYPE.HOME_PROFILE, 0)] = [2, .. Words(4000, 2000, 1000, 4000, 2000, 1000, 4000, 2000, 1000,
                4000, 2000, 1000, 9, 0, 0, 0, 0)],
        };
        // 0x0C: two chunks [chunk, 2, 8 × (enabled, input, type) words] of the 16 button slots, all
        // unassigned (input uint.MaxValue, enabled 0), so no input is an e-stop (MachineRunInterlock).
        for (byte chunk = 0; chunk < 2; chunk++)
            records[((byte)DATA_TYPE.SYSTEM_BUTTON, chunk)] =
                [chunk, 2, .. Enumerable.Range(0, 8).SelectMany(_ => Words(0, uint.MaxValue, 0))];
        return records;
    }

    private static byte[] Words(params uint[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (int index = 0; index < values.Length; index++)
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(index * 4), values[index]);
        return bytes;
    }

    // ---- Project text (MainForm.ProjectText.Image/.ProjectText): CONFIG_WRITE [PROJECT_TEXT, chunkCount, chunkIndex, object
    // type, object index, total BE16, offset BE16, length, data ≤ 70]; CONFIG_READ [PROJECT_TEXT, object
    // type, object index, bank (0 newest, 1 A, 2 B), offset BE16, chunk limit] answers [PROJECT_TEXT,
    // type, index, bank, total BE16, offset BE16, count, data]. A completed write goes to the bank
    // that does not hold the newest record (generation: uint32 LE at 12 of the record).
    internal static int ProjectTextBankSize(byte objectType) => objectType switch
    {
        1 => 4096,   // program
        2 => 12288,  // point
        3 => 16384,  // dictionary
        _ => 0,
    };

    // ---- Program slot and point table images (host: MainForm.ProgramImage). The sizes are MainForm.cs
    // ProgramOpSlotMaxImageSize, ProgramPointTableMaxImageSize, ProgramOpChunkDataMaxLen and
    // ProgramOpReadChunkDataMaxLen.
    //   write: LOAD_PROGRAM (slot image) / LOAD_PROGRAM_DATA (point table, slot byte 0)
    //          [slot, chunkCount, chunkIndex, total BE16, offset BE16, length, data ≤ 71]; chunk 0
    //          starts the image, each chunk continues where the last ended, the last one replaces
    //          the kept image; total 0 with chunk count 0 erases it. RESULT has no payload.
    //   read:  CONFIG_READ [ReadProgramSlotImage | ReadPointTableImage, slot, offset BE16, chunk limit]
    //          answers [sub, slot, total BE16, offset BE16, count, data ≤ limit]; total 0 = empty.
    internal const int SlotImageMaximum = 2048;
    internal const int PointTableMaximum = 4096;
    internal const int WriteChunkMaximum = 71;
    internal const int ImageWriteHeaderBytes = 8;
    internal const byte FunctionRecord = 41;

    // ---- Flash fingerprints (MainForm.McuUpgrade): MCU_INFO [MCU_INFO_FEATURE_MASK] answers [1, 1, mask];
    // MCU_INFO [MCU_INFO_FLASH_IMAGE_SIGNATURE, kind, index] answers [2, kind, index, size BE16,
    // CRC-32 LE]. Kinds: 1 program slot, 2 point table, object type + 2 for project text.
    internal const byte FeatureFlashFingerprints = 0x20;
    internal const byte FingerprintSlot = 1;
    internal const byte FingerprintPointTable = 2;

    // CONFIG_READ [QueryFeatureFlags] answers [16, 1, flags]: conditional wait 1, wait without
    // output 4, timer control 8, wait error codes 16 (MainForm.ServerDrafts, MainForm.TimerTask).
    internal const byte ProgramFeatureFlags = 1 | 4 | 8 | 16;

    // ---- Program control (host: MainForm.RunControl, MainForm.InstructionTest).
    //   RUN [slot, mode]: mode 1 runs once, 2 repeats (MainForm.cs PROGRAM_RUN_ALL_MODE_SINGLE /
    //       _CONTINUOUS); slot 0xFF runs every kept slot 0..9. Refused (DENY_MOTOR_NOT_IDLE) while
    //       a motor test runs, as STEP is.
    //   STEP [slot, row BE32] answers [done, next row BE32] (MainForm.InstructionTest).
    //   SHORT_PAUSE, RESUME: [slot] for one task, [] for all; RESUME is busy while an error is active.
    //   CMD_PROGRAM_STOP [slot] (MainForm.InstructionTest); PROGRAM_STOP_ALL, RUN_OR_RESUME, CONTROLLED_STOP,
    //   EMERGENCY_STOP, SYSTEM_RESET, SYSTEM_REINITIALIZE: [].
    //   OUTPUT_6_SET [Y index, value]: 0 close, 1 open, 2 toggle (MainForm.cs IO_SWITCH_*).
    //   ACK_ERROR [action, …] (MainForm.Heartbeat/.SystemReinitialize/.Firmware): 2 ends all tasks, 1 and 3 continue; a
    //   stop (any of the stops above) ends the alarms with the tasks.
    //   Errors go in the heartbeat's compact error summary: byte 76 is 0, bytes 77..84 hold the
    //   active codes (0 = none); GET_ERROR_LIST stays empty (MainForm.Heartbeat).
    //   Notice TEST_PRECISION [motor, 0, cycles BE16, done BE16, pulses BE32, early, compensated
    //   (count BE16, average BE32, maximum BE32 each), exact count BE16] (MainForm.DisplayNameEditor).
    //   CONFIG_READ [QueryTaskTimers, slot] answers [0x11, 1, slot, 4, 4 × (index, state, 0, 0,
    //   value LE32, preset LE32)]; state 1 timing, 3 expired, 4 paused, 8 stopped (MainForm.SystemReinitialize).
    internal const byte RunOnce = 1;
    internal const byte RunRepeat = 2;
    internal const byte AllSlots = 0xFF;
    internal const int InputCount = 40;
    internal const byte ConditionTimeoutCode = 1;   // MainForm.cs ERROR_CODE_LEGACY_CONDITION_TIMEOUT
    internal const byte TimersPerTask = 4;
    internal const byte TimerTiming = 1, TimerExpired = 3, TimerPaused = 4, TimerStopped = 8;

    // Task records the stand-in acts on (op codes of MainForm.ProgramImage): precision test [19, 12,
    // 0, 0, motor, 0, cycles LE16, pulses LE32]; timer start [43, 12, 0, 0, timer, 0, 0, 0, preset
    // LE32] and control [52, …, timer, action]; conditional wait [51, 20, 0, 0, input, compare
    // source, condition, parameter, value LE32, timeout ms LE32, output, error code, 0, 0].
    internal const byte PrecisionTestRecord = 19;
    internal const byte TimerStartRecord = 43;
    internal const byte SignalWaitRecord = 51;
    internal const byte TimerControlRecord = 52;

    /// <summary>Rows of a program slot image's task: a 20-byte header whose uint32 LE at 8 counts the
    /// bytes after it, then records whose byte 1 is their length (MainForm.ServerDrafts, MainForm.TimerTask);
    /// the task's rows end where the first function record (op 41, MainForm.ProgramImage) begins.</summary>
    internal static int CountProgramRecords(byte[] image)
    {
        int count = 0;
        while (RecordOffset(image, count) >= 0)
            count++;
        return count;
    }

    /// <summary>Where the task's record <paramref name="row"/> starts in the image, -1 past its last.</summary>
    internal static int RecordOffset(byte[] image, int row)
    {
        if (image.Length < 20 || row < 0) return -1;
        long end = Math.Min(image.Length, 20L + BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(8)));
        for (int offset = 20; offset + 4 <= end && image[offset + 1] >= 4 && image[offset] != FunctionRecord; offset += image[offset + 1], row--)
            if (row == 0) return offset + image[offset + 1] <= end ? offset : -1;
        return -1;
    }

    // ---- Vision compensation (host: MainForm.RoiManagement). A running task that reaches REQUEST_ROI_OFFSET (op 8,
    // ROI id uint32 LE at 4 of the record, MainForm.Operation.Serialization) sends ROI_OFFSET_REQUEST
    // [slot, ROI id BE32] unasked (type 0x05); the host answers with ROI_OFFSET [1, 1, requested ROI
    // BE32, ROI BE32, dX BE32, dY BE32, dA×10 BE32] (pulses; ROI 0 and zeros when it has no offset).
    internal const byte RoiOffsetRequestRecord = 8;
    internal const int RoiOffsetBytes = 22;
}
