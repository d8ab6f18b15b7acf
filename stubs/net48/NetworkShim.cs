// net48 shim: IPEndPoint.TryParse and the TCP keep-alive socket options (.NET Core 3.0 members).
// Framework code net48 can't have; Polyfill does not supply it.
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Polyfills;

internal static class NetworkShim
{
    extension(IPEndPoint)
    {
        /// <summary>"address", "address:port" or "[IPv6 address]:port".</summary>
        public static bool TryParse(string s, out IPEndPoint result)
        {
            result = null!;
            int colon = s.LastIndexOf(':');
            int bracket = s.LastIndexOf(']');
            // The last colon starts a port unless it belongs to a bare IPv6 address.
            bool hasPort = colon > bracket && (bracket >= 0 || s.IndexOf(':') == colon);
            int port = 0;
            if (hasPort && (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                            || port > IPEndPoint.MaxPort))
                return false;
            string address = hasPort ? s.Substring(0, colon) : s;
            if (address.StartsWith("[", StringComparison.Ordinal) && address.EndsWith("]", StringComparison.Ordinal))
                address = address.Substring(1, address.Length - 2);
            if (!IPAddress.TryParse(address, out var parsed))
                return false;
            result = new IPEndPoint(parsed, port);
            return true;
        }
    }

    extension(SocketOptionName)
    {
        public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;

        public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;

        public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
    }
}
