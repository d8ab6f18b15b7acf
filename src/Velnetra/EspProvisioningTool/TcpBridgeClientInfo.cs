namespace Velnetra.EspProvisioningTool;

/// <summary>
/// A snapshot of one ESP bridge connected to the local test server, as the client list and the
/// self-test window show it; the same shape as the host backend's RawBridgeDiagnosticClientInfo.
/// </summary>
internal sealed record TcpBridgeClientInfo(Guid Id, string RemoteEndPoint, DateTime ConnectedAt, long ReceivedBytes, long SentBytes)
{
    /// <summary>The text of the client choice box.</summary>
    public override string ToString() => $"{RemoteEndPoint} · {ConnectedAt:HH:mm:ss}";
}
