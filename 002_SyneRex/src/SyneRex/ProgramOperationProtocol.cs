namespace SyneRex;

// The program-operation request path that MainForm.28.cs (QueueTaskTimerRefresh) uses: a
// coordinator that serialises program operations, their acknowledgement payload, and the recovery
// state of the last confirmed outcome. Their behaviour is written with the task timers (M6).

/// <summary>Outcome of one synchronous command.</summary>
internal sealed class SyncCommandResult
{
    public bool Success { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();
    public SyncCommandFailureKind Failure { get; init; }
    public string Detail { get; init; } = string.Empty;
}

/// <summary>Acknowledgement of a program operation: the sub-command, the action taken and a recovery hint.</summary>
internal readonly struct ProgramOpAckPayload
{
    public byte SubCommand { get; init; }
    public byte Action { get; init; }
    public byte RecoveryHint { get; init; }
}

internal sealed record ProgramOpAckResolution(string SuggestedAction);

internal static class ProgramSlotOperationAcknowledgement
{
    public static bool TryParse(byte[] payload, byte subCommand, out ProgramOpAckPayload ack, out int dataOffset) => throw new NotImplementedException("pending: M6");
    public static ProgramOpAckResolution Resolve(ProgramOpAckPayload ack, string detail) => throw new NotImplementedException("pending: M6");
    public static bool TryGetSignature(byte[] payload, int dataOffset, out uint signature) => throw new NotImplementedException("pending: M6");
}

internal static class CommandRecoveryState
{
    public static bool TryRecordResult(byte command, byte subCommand, object? outcome, SerialPortManager manager) => throw new NotImplementedException("pending: M6");
    public static void InvalidateOutcomeProof() => throw new NotImplementedException("pending: M6");
}

/// <summary>Runs one program operation at a time on the MCU link.</summary>
internal sealed class ProgramOperationCoordinator
{
    public Task<(SyncCommandResult Result, (ProgramOpAckPayload Ack, int AckDataOffset) Data)> QueryAsync(
        bool hostOwner, Func<(SyncCommandResult Result, ProgramOpAckPayload Ack, int AckDataOffset)?> execute)
        => throw new NotImplementedException("pending: M6");
}

internal static class ProgramOperationSerialExtensions
{
    public static SyncCommandResult SendCommandSync(this SerialPortManager manager, byte command, byte[] parameters, int timeoutMs,
        RESULT_STATUS expectedStatus, int expectedPayloadLength, bool serialOperation, Func<byte[], bool> extendedResponse,
        Func<bool> ownerValidator) => throw new NotImplementedException("pending: M6");

    public static bool ValidateCurrentProgramSlotSignature(this SerialPortManager manager, uint signature) => throw new NotImplementedException("pending: M6");

    public static void SetConfirmedProgramSlotOutcome(this SerialPortManager manager, bool snapshot, int slot, Enum state, bool running,
        bool overrideRuntimeState, bool signatureKnown) => throw new NotImplementedException("pending: M6");
}
