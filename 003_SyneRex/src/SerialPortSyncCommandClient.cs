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
    SyncCommandFailureKind FailureKind);
