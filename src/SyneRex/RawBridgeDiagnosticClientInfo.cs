/*
 * Immutable snapshot of one bridge client connection and its byte counters.
 */
namespace SyneRex
{
    internal sealed record RawBridgeDiagnosticClientInfo(Guid Id, string RemoteEndPoint, DateTime ConnectedAt, long ReceivedBytes, long SentBytes);
}
