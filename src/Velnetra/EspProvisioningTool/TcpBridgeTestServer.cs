/*
 * Runs a local TCP listener that ESP bridges connect to, and tracks each connection as a
 * BridgeClient in a dictionary guarded by _sync. Start launches an accept loop; for each
 * connection it registers the client and starts a receive loop that reports every chunk read and
 * unregisters the client when the stream ends. SendAsync writes to a single client, with a
 * per-client semaphore serialising writes. StopAsync cancels, stops the listener, closes every
 * client and waits for all loops to finish; after that, Start may be called again.
 */
using System.Net;
using System.Net.Sockets;

namespace Velnetra.EspProvisioningTool;

/// <summary>
/// The tool's own Server Socket: a local TCP listener that ESP bridges connect to as clients, in
/// place of the backend. It never echoes: it counts the bytes of each client, raises every chunk a
/// client sends (chunks may split a frame) and sends to one client on request. Events are raised on
/// pool threads.
/// </summary>
internal sealed class TcpBridgeTestServer : IAsyncDisposable
{
    /// <summary>
    /// Guards only _clients; the listener and the token source are used without it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// An entry is removed by whichever comes first, StopAsync or the client's own receive loop,
    /// and only the one that removes it reports the disconnect.
    /// </summary>
    private readonly Dictionary<Guid, BridgeClient> _clients = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;
    private Task _acceptLoop = Task.CompletedTask;

    public event Action<string>? Log;
    public event Action? ClientsChanged;
    public event Action<TcpBridgeClientInfo, byte[]>? BusinessDataReceived;

    public bool IsListening => _listener is not null;

    /// <summary>Binds at once, so a port in use throws here.</summary>
    public void Start(IPAddress address, int port)
    {
        // A second Start without a StopAsync in between throws; StopAsync resets _listener to
        // null, which allows a restart.
        if (_listener is not null)
            throw new InvalidOperationException("Server Socket 已在运行。");
        var listener = new TcpListener(address, port);
        listener.Start();
        _listener = listener;
        _stopping = new CancellationTokenSource();
        _acceptLoop = AcceptClientsAsync(listener, _stopping.Token);
        Log?.Invoke($"[Server Socket] 测试服务已开启 {listener.LocalEndpoint}，等待 ESP 连接。");
    }

    public async Task StopAsync()
    {
        var listener = _listener;
        if (listener is null)
            return;
        // Clearing _listener first makes IsListening false at once, and a second StopAsync returns
        // without doing anything.
        _listener = null;
        _stopping!.Cancel();
        // Stopping the listener makes the pending accept throw; the token is already cancelled, so
        // the accept loop's filter returns quietly.
        listener.Stop();
        BridgeClient[] clients;
        lock (_sync)
        {
            // Clients are taken out under the lock and closed outside it; their receive loops then
            // find their entries gone and stay silent, leaving one ClientsChanged at the end.
            clients = _clients.Values.ToArray();
            _clients.Clear();
        }
        foreach (var client in clients)
            client.Connection.Close();
        // Waits for every receive loop and for the accept loop before the token source is
        // disposed.
        await Task.WhenAll(clients.Select(client => client.Receiving).Append(_acceptLoop)).ConfigureAwait(false);
        _stopping.Dispose();
        _stopping = null;
        Log?.Invoke("[Server Socket] 测试服务已停止，ESP 连接已关闭。");
        ClientsChanged?.Invoke();
    }

    public IEnumerable<TcpBridgeClientInfo> GetClients()
    {
        lock (_sync)
            return _clients.Values.OrderBy(client => client.ConnectedAt).Select(client => client.Snapshot()).ToArray();
    }

    /// <summary>Throws when the client is gone.</summary>
    public async Task SendAsync(Guid clientId, byte[] payload, CancellationToken token)
    {
        BridgeClient? client;
        lock (_sync)
            _clients.TryGetValue(clientId, out client);
        if (client is null)
            throw new InvalidOperationException("该 ESP Client 已断开。");
        // One writer per client at a time, so two payloads can't interleave; the token cancels
        // both the wait and the write.
        await client.Sending.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await client.Connection.GetStream().WriteAsync(payload, 0, payload.Length, token).ConfigureAwait(false);
        }
        finally
        {
            client.Sending.Release();
        }
        // Counted only after the write succeeds; a throwing write leaves the counter and the log
        // unchanged.
        Interlocked.Add(ref client.SentBytes, payload.Length);
        Log?.Invoke($"[Server Socket] 已向 {client.RemoteEndPoint} 发送 {payload.Length} 字节：{Convert.ToHexString(payload)}");
        ClientsChanged?.Invoke();
    }

    /// <summary>
    /// The host backend's raw-bridge diagnostics channel. The backend offers no such endpoint, so
    /// the caller reports that and asks for this tool's own Server Socket.
    /// </summary>
    public Task ConnectToBackendDiagnosticsAsync(Uri endpoint, CancellationToken token) =>
        Task.FromException(new NotSupportedException("后台没有双向透传诊断通道 " + endpoint + "。"));

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private async Task AcceptClientsAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient connection;
            try
            {
                connection = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException exception)
            {
                Log?.Invoke("[Server Socket] 接受连接失败：" + exception.Message);
                continue;
            }
            // Turning off Nagle's algorithm sends small frames at once instead of holding them
            // back.
            connection.NoDelay = true;
            var client = new BridgeClient(connection);
            // Registered before the receive loop starts, so that loop's removal always finds the
            // entry.
            lock (_sync)
                _clients.Add(client.Id, client);
            client.Receiving = ReceiveAsync(client);
            Log?.Invoke($"[Server Socket] ESP {client.RemoteEndPoint} 已连接。");
            ClientsChanged?.Invoke();
        }
    }

    private async Task ReceiveAsync(BridgeClient client)
    {
        var buffer = new byte[4096];
        try
        {
            var stream = client.Connection.GetStream();
            int count;
            // A read returning 0 means the peer closed the connection; each chunk is whatever one
            // read returned, up to 4096 bytes, so frames may be split or merged.
            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                Interlocked.Add(ref client.ReceivedBytes, count);
                // Copied because the buffer is reused on the next read.
                var chunk = buffer.Take(count).ToArray();
                Log?.Invoke($"[Server Socket] 收到 {client.RemoteEndPoint} 的 {count} 字节：{Convert.ToHexString(chunk)}");
                BusinessDataReceived?.Invoke(client.Snapshot(), chunk);
                ClientsChanged?.Invoke();
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or SocketException or InvalidOperationException)
        {
        }
        // Removal under the lock decides who reports the disconnect: if StopAsync took the entry
        // first, this loop just closes the connection and returns.
        bool removed;
        lock (_sync)
            removed = _clients.Remove(client.Id);
        client.Connection.Close();
        if (!removed)
            return;
        Log?.Invoke($"[Server Socket] ESP {client.RemoteEndPoint} 已断开。");
        ClientsChanged?.Invoke();
    }

    /// <summary>
    /// Per-connection state; the counters change through Interlocked and are read through
    /// Interlocked.Read, so 64-bit values aren't torn across pool threads.
    /// </summary>
    private sealed class BridgeClient(TcpClient connection)
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly TcpClient Connection = connection;
        public readonly string RemoteEndPoint = connection.Client.RemoteEndPoint?.ToString() ?? "?";
        public readonly DateTime ConnectedAt = DateTime.Now;
        public readonly SemaphoreSlim Sending = new(1, 1);
        /// <summary>
        /// Assigned by the accept loop right after construction; StopAsync awaits it.
        /// </summary>
        public Task Receiving = Task.CompletedTask;
        public long ReceivedBytes;
        public long SentBytes;

        public TcpBridgeClientInfo Snapshot() =>
            new(Id, RemoteEndPoint, ConnectedAt, Interlocked.Read(ref ReceivedBytes), Interlocked.Read(ref SentBytes));
    }
}
