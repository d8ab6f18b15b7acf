using System;

namespace SyneRex;

/// <summary>
/// Positional record struct: value equality, ToString and Deconstruct come generated.
/// </summary>
internal readonly record struct ProtocolSessionOpenAttempt(
    bool Opened,
    SerialPortManager? ProtocolManager,
    IDisposable? Lease,
    string Error,
    bool HandshakeAttempted,
    SyncCommandFailureKind FailureKind)
{
    /// <summary>The link the session was opened on (the hub's answer to a controller window).</summary>
    internal IMachineChannelConnection? Connection { get; init; }

    internal bool Success => Opened;

    internal SerialPortManager? Manager => ProtocolManager;

    internal IDisposable? Disposable => Lease;

    internal string FailureReason => Error;
}
