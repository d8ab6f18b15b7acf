namespace SyneRex;

/// <summary>
/// Which exit a synchronous command took. Timeout is a RESULT timeout (the command was
/// acknowledged, so it may have run); a rejected RESULT is ResultStatus/Rejected; a run-start
/// refused by the e-stop interlock is Denied, with its message in LastSyncError.
/// </summary>
internal enum SyncCommandFailureKind
{
    None,
    CommandBlocked,
    TransportUnavailable,
    SendFailed,
    AckTimeout,
    AckRejected,
    ResultTimeout,
    Timeout = ResultTimeout,
    ResultRejected,
    ResultStatus = ResultRejected,
    Rejected = ResultRejected,
    RunSafetyInterlock,
    Denied = RunSafetyInterlock,
    Busy,
    ChecksumMismatch,
}
