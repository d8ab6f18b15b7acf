/*
 * Provides two transport channels behind one interface. The first drives a local serial port at
 * 115200 baud, 8N1, and raises BytesReceived with each chunk it reads. The second wraps
 * caller-supplied open-state, write and close delegates, and emits bytes only when a caller pushes
 * them through Feed. On the serial side the DataReceived event normally drives reads, but when the
 * Mono runtime is detected, Open also starts a polling thread that calls the same handler. Read
 * errors reach Faulted only while the port is still open.
 */
using System.IO.Ports;

namespace SyneRex;

internal sealed class SerialMachineTransportChannel : ISelectableSerialTransportChannel
{
    private readonly SerialPort _port = new()
    {
        BaudRate = 115200,
        Parity = Parity.None,
        DataBits = 8,
        StopBits = StopBits.One,
    };

    /// <summary>
    /// Incremented each time a Mono reader starts; a polling thread runs only while this still
    /// equals the value it captured, so reopening the port retires earlier threads.
    /// </summary>
    private int _readerGeneration;

    internal SerialMachineTransportChannel()
    {
        _port.DataReceived += HandleDataReceived;
    }

    public MachineTransportKind Kind => MachineTransportKind.Serial;

    public string DisplayName => _port.IsOpen ? _port.PortName : "本地串口";

    public bool IsOpen => _port.IsOpen;

    public event Action<byte[]>? BytesReceived;

    public event Action<Exception>? Faulted;

    public IReadOnlyList<string> GetAvailableEndpoints() => SerialPort.GetPortNames();

    public void Open(string endpoint, bool assertControlLines)
    {
        // Reopening closes any current connection first, since SerialPort rejects a PortName
        // change while open.
        if (_port.IsOpen)
            _port.Close();

        _port.PortName = endpoint;
        _port.DtrEnable = assertControlLines;
        _port.RtsEnable = assertControlLines;
        _port.Open();
        // Drops anything already buffered at open so stale bytes are not delivered as received
        // data.
        DiscardBuffers();
        // The presence of the Mono.Runtime type marks Mono, where the polling reader stands in for
        // DataReceived.
        if (Type.GetType("Mono.Runtime") is not null)
            StartMonoReader();
    }

    /// <summary>
    /// Mono never raises DataReceived, so under Mono a background thread polls the port and feeds
    /// the same handler until the port is closed or reopened.
    /// </summary>
    private void StartMonoReader()
    {
        int generation = Interlocked.Increment(ref _readerGeneration);
        new Thread(() =>
        {
            try
            {
                while (generation == Volatile.Read(ref _readerGeneration) && _port.IsOpen)
                {
                    // Sleeps 5 ms when idle; null event args are passed because the handler never
                    // reads them.
                    if (_port.BytesToRead > 0)
                        HandleDataReceived(_port, null!);
                    else
                        Thread.Sleep(5);
                }
            }
            catch (Exception ex) when (_port.IsOpen)
            {
                // An exception while the port is still open is reported; one thrown after closing
                // falls to the bare catch and is ignored.
                Faulted?.Invoke(new InvalidOperationException("读取本地串口失败。", ex));
            }
            catch
            {
                // The port closed while it was being polled.
            }
        })
        { IsBackground = true, Name = "Serial reader " + _port.PortName }.Start();
    }

    public void DiscardBuffers()
    {
        if (!_port.IsOpen)
            return;

        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        if (!_port.IsOpen)
            throw new InvalidOperationException("本地串口未打开。");

        // SerialPort.Write takes an array, so the span is copied first.
        var buffer = data.ToArray();
        _port.Write(buffer, 0, buffer.Length);
    }

    public void Close()
    {
        if (_port.IsOpen)
            _port.Close();
    }

    private void HandleDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Reads exactly what is buffered right now; a zero count, as when a poll follows a
            // read that drained the buffer, raises nothing.
            var count = _port.BytesToRead;
            if (count <= 0)
                return;

            var buffer = new byte[count];
            var read = _port.Read(buffer, 0, count);
            // Read may return fewer bytes than asked; a full read passes the buffer as is, a short
            // one a trimmed copy, and zero bytes raise nothing.
            if (read == buffer.Length)
                BytesReceived?.Invoke(buffer);
            else if (read > 0)
                BytesReceived?.Invoke(buffer.AsSpan(0, read).ToArray());
        }
        catch (Exception ex)
        {
            // Errors thrown because the port was closing are swallowed; only failures on an open
            // port reach Faulted.
            if (_port.IsOpen)
                Faulted?.Invoke(new InvalidOperationException("读取本地串口失败。", ex));
        }
    }
}

internal sealed class ExternalMachineTransportChannel : IExternallyFedTransportChannel
{
    private readonly Func<bool> _isOpen;
    private readonly Action<byte[]> _write;
    private readonly Action? _close;

    internal ExternalMachineTransportChannel(MachineTransportKind kind, string displayName, Func<bool> isOpen, Action<byte[]> write, Action? close = null)
    {
        Kind = kind;
        DisplayName = displayName;
        _isOpen = isOpen ?? throw new ArgumentNullException(nameof(isOpen));
        _write = write ?? throw new ArgumentNullException(nameof(write));
        _close = close;
    }

    public MachineTransportKind Kind { get; }

    public string DisplayName { get; }

    public bool IsOpen => _isOpen();

    public event Action<byte[]>? BytesReceived;

    /// <summary>
    /// Handlers added here are dropped, so this channel never raises Faulted.
    /// </summary>
    public event Action<Exception>? Faulted
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Each write hands the delegate its own array copy of the span.
    /// </summary>
    public void Write(ReadOnlySpan<byte> data) => _write(data.ToArray());

    public void Close() => _close?.Invoke();

    public void Feed(ReadOnlySpan<byte> data)
    {
        // Empty input raises no event; other data is copied so listeners get an array independent
        // of the caller's span.
        if (data.Length > 0)
            BytesReceived?.Invoke(data.ToArray());
    }
}
