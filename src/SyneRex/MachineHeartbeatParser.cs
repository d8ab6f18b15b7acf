/*
 * Turns a heartbeat payload into a snapshot of operating state, counters and system error, and
 * maps states to Chinese display labels. TryParse reads eleven packed task bytes, a system error
 * byte and two little-endian counters, then picks one state by a fixed priority.
 */
using System.Buffers.Binary;

namespace SyneRex;

internal sealed record MachineRuntimeSnapshot(
    MachineOperatingState State,
    long? CurrentCount,
    long? TotalCount,
    byte SystemError,
    DateTime? ReceivedAt)
{
    /// <summary>
    /// Default snapshot, also left in the out parameter when TryParse rejects a payload.
    /// </summary>
    internal static readonly MachineRuntimeSnapshot Empty = new(
        MachineOperatingState.Unknown,
        null,
        null,
        0,
        null);
}

internal static class MachineHeartbeatParser
{
    private const int ProgramTaskStateOffset = 34;
    private const int ProgramTaskStateCount = 11;
    private const int SystemErrorOffset = 45;
    private const int CounterOffset = 46;
    private const int CounterBytes = 8;
    private const byte RunnerRunning = 2;
    private const byte RunnerDone = 3;
    private const byte RunnerError = 4;
    private const byte RunnerStopped = 5;
    private const byte RunnerStoppedCompat = 6;

    internal static bool TryParse(byte[] payload, out MachineRuntimeSnapshot snapshot)
    {
        snapshot = MachineRuntimeSnapshot.Empty;
        // Needs at least 54 bytes, so every fixed offset up to the end of the counters is in
        // range.
        if (payload.Length < CounterOffset + CounterBytes)
            return false;

        bool hasRunning = false;
        bool hasWarning = false;
        bool hasPaused = false;
        bool hasStopped = false;
        bool hasError = false;

        for (int index = 0; index < ProgramTaskStateCount; ++index)
        {
            byte packedState = payload[ProgramTaskStateOffset + index];
            // The low nibble is the task state and the high nibble the runner; 0x12 gives task 2
            // with runner 1 and counts as running, while 0x22 counts as a warning.
            byte task = (byte)(packedState & 0x0F);
            byte runner = (byte)((packedState >> 4) & 0x0F);

            hasError |= task == RunnerError;
            hasRunning |= task == RunnerRunning && runner == 1;
            hasWarning |= task == RunnerRunning && runner == RunnerRunning;
            hasPaused |= task == RunnerStopped || task == RunnerStoppedCompat;
            hasStopped |= task == RunnerDone;
        }

        byte systemError = payload[SystemErrorOffset];
        int rawCurrent = BinaryPrimitives.ReadInt32LittleEndian(
            payload.AsSpan(CounterOffset, 4));
        int rawTotal = BinaryPrimitives.ReadInt32LittleEndian(
            payload.AsSpan(CounterOffset + 4, 4));
        long totalCount = Math.Max(0, (long)rawTotal);
        // The first counter is subtracted from the total, each clamped at zero: a total of 100 and
        // a raw value of 30 give a current of 70, and a negative raw value gives 100.
        long currentCount = Math.Max(0, totalCount - Math.Max(0, (long)rawCurrent));
        MachineOperatingState state;
        // A nonzero system error or any task in the error state wins; running beats warning, which
        // beats paused tasks, and Idle is the fallback.
        if (systemError != 0 || hasError)
            state = MachineOperatingState.Fault;
        else if (hasRunning)
            state = MachineOperatingState.Running;
        else if (hasWarning)
            state = MachineOperatingState.ShortPaused;
        else if (hasPaused)
            state = MachineOperatingState.Stopped;
        else
            state = MachineOperatingState.Idle;

        snapshot = new MachineRuntimeSnapshot(
            state,
            currentCount,
            totalCount,
            systemError,
            DateTime.UtcNow);
        return true;
    }
}

internal static class MachineStateText
{
    internal static string Chinese(MachineOperatingState state) => state switch
    {
        MachineOperatingState.Idle => "空闲",
        MachineOperatingState.Running => "运行",
        MachineOperatingState.ShortPaused => "暂停",
        MachineOperatingState.Stopped => "停机",
        MachineOperatingState.EmergencyStopped => "急停",
        MachineOperatingState.Fault => "故障",
        MachineOperatingState.Offline => "离线",
        _ => "状态未知",
    };
}
