/*
 * Runs a two-way pass-through test of an ESP TCP-to-serial bridge on one machine: a local serial
 * port plays the MCU and a TcpBridgeTestServer plays the server. When the window is shown, it
 * either adopts a port handed over already open or opens a fresh one at 115200 8N1. Buttons send a
 * HEX frame from the server to the selected client, write a frame to the serial port and wait for
 * the server to receive it, or run both directions in order, comparing bytes within timeouts. A
 * single _running flag keeps actions from overlapping, and together with the grid selection and
 * port state it decides which buttons are enabled. Closing cancels a shared lifetime token that
 * every action's timeout is linked to, and after close the server handlers are detached and the
 * port and token source disposed.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Velnetra.EspProvisioningTool;

internal sealed class BridgeSelfTestForm : Form
{
    private readonly string _portName;
    private readonly TcpBridgeTestServer _server;
    /// <summary>
    /// Cancelled in FormClosing and disposed in ReleaseResources; each action links its timeout
    /// source to it, so a catch filter can tell a closing window (stay silent) from an expired
    /// timeout (report a failure).
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Label _serialStatus = new();
    private readonly Label _serverStatus = new();
    private readonly Label _resultStatus = new();
    private readonly DataGridView _clients = new();
    private readonly Button _refreshClients = new();
    private readonly TextBox _serverSent = CreateDataBox(readOnly: false);
    private readonly TextBox _serverReceived = CreateDataBox(readOnly: true);
    private readonly TextBox _mcuSent = CreateDataBox(readOnly: false);
    private readonly TextBox _mcuReceived = CreateDataBox(readOnly: true);
    private readonly Button _sendFromServer = new();
    private readonly Button _sendFromMcu = new();
    private readonly Button _start = new();
    private readonly TextBox _log = new();
    /// <summary>
    /// Starts as the port passed in by the caller, if any; OpenRawSerialAsync keeps or replaces it,
    /// and ReleaseResources disposes it and sets it to null, so actions check IsOpen rather than
    /// only null.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Checked and set on the UI thread before the first await of each action, so a second click
    /// while an action is pending returns at once.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Default frame placed in the Server send box; the user may edit the text before sending.
    /// </summary>
    private static readonly byte[] DownlinkFrame = [0x55, 0xAA, 0xD1, 0x08,
        0x10, 0x21, 0x32, 0x43, 0x54, 0x65, 0x76, 0x87];
    /// <summary>
    /// Default frame placed in the MCU send box.
    /// </summary>
    private static readonly byte[] UplinkFrame = [0x55, 0xAA, 0xE2, 0x08,
        0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 0x07, 0x18];

    /// <summary>
    /// Builds a three-column grid (label, content, optional action button) with ten rows and wires
    /// all events; opening the serial port is deferred to Shown. The two server subscriptions made
    /// here are removed again in ReleaseResources.
    /// </summary>
    public BridgeSelfTestForm(string portName, TcpBridgeTestServer server, SerialPort? transferredPort = null)
    {
        _portName = portName;
        _server = server;
        _serialPort = transferredPort;
        Text = "ESP 透传测试（Server 收发 / 本机串口模拟 MCU）";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 630);
        MinimumSize = new Size(720, 540);
        Font = new Font("Microsoft YaHei UI", 9F);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 3, RowCount = 10 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
        // Rows 0 to 7 are fixed height; row 2 holds the client grid and gets 128 pixels, the
        // others 34. Row 8 (log) takes the remaining space and row 9 holds the bottom buttons.
        for (var i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 2 ? 128 : 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        AddRow(layout, "模拟 MCU 串口", _serialStatus, 0);
        AddRow(layout, "Server 状态", _serverStatus, 1);
        _refreshClients.Text = "刷新列表";
        _refreshClients.Dock = DockStyle.Fill;
        AddRow(layout, "ESP Client", _clients, 2, _refreshClients);
        ConfigureSendButton(_sendFromServer, "Server发送");
        ConfigureSendButton(_sendFromMcu, "MCU发送");
        AddRow(layout, "Server 发送", _serverSent, 3, _sendFromServer);
        AddRow(layout, "Server 接收到", _serverReceived, 4);
        AddRow(layout, "MCU 发送", _mcuSent, 5, _sendFromMcu);
        AddRow(layout, "MCU 接收到", _mcuReceived, 6);
        AddRow(layout, "测试结果", _resultStatus, 7);
        _serverSent.PlaceholderText = "HEX，例如：55 AA 01 02";
        _mcuSent.PlaceholderText = "HEX，例如：55 AA 03 04";
        SetData(_serverSent, DownlinkFrame);
        SetData(_mcuSent, UplinkFrame);
        ConfigureStatusLabel(_serialStatus);
        ConfigureStatusLabel(_serverStatus);
        ConfigureStatusLabel(_resultStatus);
        ConfigureClientGrid();
        _log.Dock = DockStyle.Fill;
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Font = new Font("Consolas", 9F);
        layout.Controls.Add(_log, 0, 8);
        layout.SetColumnSpan(_log, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var close = new Button { Text = "关闭", Width = 100, Height = 32 };
        _start.Text = "同机双向自检";
        _start.Width = 160;
        _start.Height = 32;
        _start.BackColor = Color.FromArgb(113, 72, 170);
        _start.ForeColor = Color.White;
        _start.FlatStyle = FlatStyle.Flat;
        // Stays disabled until UpdateActionButtons sees an open port and exactly one selected
        // client.
        _start.Enabled = false;
        buttons.Controls.Add(close);
        // With RightToLeft flow the first control added (close) sits rightmost and the start
        // button to its left.
        buttons.Controls.Add(_start);
        layout.Controls.Add(buttons, 0, 9);
        layout.SetColumnSpan(buttons, 3);
        Controls.Add(layout);
        _start.Click += async (_, _) => await RunSelfTestAsync();
        _sendFromServer.Click += async (_, _) => await SendServerOnlyAsync();
        _sendFromMcu.Click += async (_, _) => await SendMcuOnlyAsync();
        _refreshClients.Click += (_, _) => RefreshClients();
        close.Click += (_, _) => Close();
        Shown += async (_, _) => await OpenRawSerialAsync();
        // FormClosing runs before FormClosed, so pending actions see cancellation before the port
        // and token source are disposed.
        FormClosing += (_, _) => _lifetime.Cancel();
        FormClosed += (_, _) => ReleaseResources();
        _server.ClientsChanged += OnClientsChanged;
        _server.BusinessDataReceived += OnBusinessDataReceived;
        RefreshClients();
    }

    /// <summary>
    /// An open transferred port is kept as is, with no close or reopen, and only its timeouts are
    /// reset. Otherwise a new port is opened with DTR and RTS off and both buffers cleared. On
    /// failure the status turns red and a message box appears; the port is then not open, so the
    /// MCU and self-test buttons stay disabled.
    /// </summary>
    private async Task OpenRawSerialAsync()
    {
        // 确保窗口先显示，避免设备初始化、串口待机等耗时操作阻塞首屏。
        await Task.Yield();
        try
        {
            var port = _serialPort;
            var alreadyOpen = port?.IsOpen == true;
            if (!alreadyOpen)
            {
                // The transferred port is either null or not open here; it is disposed before
                // being replaced.
                port?.Dispose();
                port = new SerialPort(_portName, 115200, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    DtrEnable = false,
                    RtsEnable = false,
                    ReadTimeout = 100,
                    WriteTimeout = 1000
                };
                port.Open();
                // Clearing stale bytes keeps earlier traffic from being taken as part of a test
                // frame.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
            }
            else
            {
                // The 100 ms read timeout lets the WaitForSerialSequenceAsync loop recheck its
                // deadline and token between reads.
                port!.ReadTimeout = 100;
                port.WriteTimeout = 1000;
            }
            _serialPort = port;
            _serialStatus.Text = alreadyOpen ? $"{_portName} 原句柄已接管 · 未关闭/重开 · TCP保持" : $"{_portName} 已独占打开 · 115200/8N1 · DTR/RTS关闭";
            _serialStatus.ForeColor = Color.ForestGreen;
            _resultStatus.Text = "准备就绪";
            _resultStatus.ForeColor = Color.DimGray;
            AppendLog(alreadyOpen ? $"测试窗口已接管 {_portName} 原句柄；未发送配网命令，既有 ESP Client Socket 保持不变。 " : $"测试窗口已打开 {_portName}；主窗口不再占用该串口。 ");
            UpdateActionButtons();
        }
        catch (Exception ex)
        {
            _serialStatus.Text = $"{_portName} 打开失败：{ex.Message}";
            _serialStatus.ForeColor = Color.Firebrick;
            AppendLog(_serialStatus.Text);
            ProvisioningMessageBox.Show(this, _serialStatus.Text, "串口打开失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// One-way send: the frame goes from the server to the selected client and nothing is read
    /// back, so an open serial port is not required. The send has 15 seconds, and the window
    /// closing also cancels it.
    /// </summary>
    private async Task SendServerOnlyAsync()
    {
        if (_running) return;
        _running = true;
        SetActionButtonsEnabled(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            var frame = ParseHexInput(_serverSent.Text, "Server发送");
            var client = GetSelectedClient();
            await _server.SendAsync(client.Id, frame, timeout.Token);
            _resultStatus.Text = $"已发送 {frame.Length} 字节 · 请在 MCU 端确认";
            _resultStatus.ForeColor = Color.FromArgb(28, 112, 201);
            AppendLog($"Server已向 {client.RemoteEndPoint} 发送 {frame.Length} 字节：{Convert.ToHexString(frame)}；" +
                "远端 MCU 串口请人工确认。 ");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_lifetime.IsCancellationRequested)
        {
            // The filter lets a cancellation escape only when the lifetime token fired; any other
            // cancellation came from the 15-second CancelAfter and is reported as a timeout.
            var message = ex is OperationCanceledException ? "Server发送超时。 " : ex.Message;
            AppendLog("FAIL  " + message);
            _resultStatus.Text = "FAIL · " + message;
            _resultStatus.ForeColor = Color.Firebrick;
            ProvisioningMessageBox.Show(this, message, "Server发送失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _running = false;
            // The form may already be disposed if it closed while the send was awaited.
            if (!IsDisposed) UpdateActionButtons();
        }
    }

    /// <summary>
    /// Clears the Server received box, writes the frame to the serial port and waits for the
    /// selected client to deliver the same bytes. OnBusinessDataReceived may append chunks to the
    /// box meanwhile; on success SetData replaces them with the matched frame.
    /// </summary>
    private async Task SendMcuOnlyAsync()
    {
        if (_running || _serialPort?.IsOpen != true) return;
        _running = true;
        SetActionButtonsEnabled(false);
        _serverReceived.Clear();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            var frame = ParseHexInput(_mcuSent.Text, "MCU发送");
            var client = GetSelectedClient();
            var received = await SendMcuToServerAsync(client, frame, timeout.Token);
            SetData(_serverReceived, received);
            _resultStatus.Text = "PASS · MCU发送 = Server接收到";
            _resultStatus.ForeColor = Color.ForestGreen;
            AppendLog("PASS  MCU发送 = Server接收到：" + Convert.ToHexString(received));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_lifetime.IsCancellationRequested)
        {
            ShowTestFailure(ex is OperationCanceledException ? "MCU发送测试超时。 " : ex.Message);
        }
        finally
        {
            _running = false;
            if (!IsDisposed) UpdateActionButtons();
        }
    }

    /// <summary>
    /// Re-reads the server's current clients by Id, so a grid row left over from a disconnected
    /// client raises an error instead of being used. Both error paths throw
    /// InvalidOperationException, whose message the callers show as the failure text.
    /// </summary>
    private TcpBridgeClientInfo GetSelectedClient()
    {
        if (_clients.SelectedRows.Count == 1 &&
            _clients.SelectedRows[0].Tag is TcpBridgeClientInfo selected)
        {
            return _server.GetClients().FirstOrDefault(item => item.Id == selected.Id) ??
                throw new InvalidOperationException("选中的 ESP Client 已断开，请重新选择。 ");
        }
        throw new InvalidOperationException("请先在 ESP Client 列表中选择一台已连接的 ESP。 ");
    }

    /// <summary>
    /// The input buffer is cleared and the serial reader started before the server sends, so a fast
    /// reply cannot arrive before anyone is reading. A null result means six seconds passed without
    /// a full match.
    /// </summary>
    private async Task<byte[]> SendServerToMcuAsync(
        TcpBridgeClientInfo client, byte[] frame, CancellationToken cancellationToken)
    {
        var port = _serialPort ?? throw new InvalidOperationException("模拟 MCU 串口尚未打开。 ");
        port.DiscardInBuffer();
        var serialRead = WaitForSerialSequenceAsync(port, frame, TimeSpan.FromSeconds(6), cancellationToken);
        await _server.SendAsync(client.Id, frame, cancellationToken);
        return await serialRead ?? throw new InvalidOperationException(
            "Server发送完成，但MCU串口没有收到逐字节一致的数据。 ");
    }

    /// <summary>
    /// The local handler is subscribed before the serial write so no early reply is missed, and the
    /// finally block always removes it. Only data from the chosen client counts; the frame may
    /// appear anywhere in the accumulated bytes. A six-second WaitAsync timeout becomes an
    /// InvalidOperationException, while cancellation passes through unchanged.
    /// </summary>
    private async Task<byte[]> SendMcuToServerAsync(
        TcpBridgeClientInfo client, byte[] frame, CancellationToken cancellationToken)
    {
        var port = _serialPort ?? throw new InvalidOperationException("模拟 MCU 串口尚未打开。 ");
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // handler while it holds the lock.
        var receivedSource = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new List<byte>();
        var receivedSync = new object();
        void Handle(TcpBridgeClientInfo source, byte[] data)
        {
            if (source.Id != client.Id) return;
            // The lock serialises the handler if the server raises the event from more than one
            // thread.
            lock (receivedSync)
            {
                received.AddRange(data);
                // Returns a copy of the expected frame; the match proves the received bytes are
                // equal. For example, a buffer of 00 followed by the frame matches at offset 1.
                if (ContainsSequence(received, frame)) receivedSource.TrySetResult(frame.ToArray());
                // Only the last 4096 bytes are kept; since ParseHexInput limits frames to 2048
                // bytes, any partial frame still fits in the kept tail.
                if (received.Count > 4096) received.RemoveRange(0, received.Count - 4096);
            }
        }
        _server.BusinessDataReceived += Handle;
        try
        {
            // Synchronous write on the UI thread, bounded by the 1000 ms WriteTimeout set when the
            // port was opened or adopted.
            port.Write(frame, 0, frame.Length);
            return await receivedSource.Task.WaitAsync(TimeSpan.FromSeconds(6), cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("MCU发送完成，但Server没有收到逐字节一致的数据。 ");
        }
        finally
        {
            _server.BusinessDataReceived -= Handle;
        }
    }

    /// <summary>
    /// Downlink runs first, then uplink, under one 30-second budget, with six seconds per
    /// direction. Both inputs are parsed before the client is looked up, so input errors are
    /// reported first; a downlink failure skips the uplink step.
    /// </summary>
    private async Task RunSelfTestAsync()
    {
        if (_running || _serialPort?.IsOpen != true) return;
        _running = true;
        SetActionButtonsEnabled(false);
        _serverReceived.Clear();
        _mcuReceived.Clear();
        _resultStatus.Text = "测试中...";
        _resultStatus.ForeColor = Color.DarkOrange;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var downlinkFrame = ParseHexInput(_serverSent.Text, "Server发送");
            var uplinkFrame = ParseHexInput(_mcuSent.Text, "MCU发送");
            AppendLog("开始双向逐字节验证。 ");
            var client = GetSelectedClient();
            AppendLog($"使用 ESP Client {client.RemoteEndPoint}。 ");
            var mcuReceivedFrame = await SendServerToMcuAsync(client, downlinkFrame, timeout.Token);
            SetData(_mcuReceived, mcuReceivedFrame);
            AppendLog("PASS  Server发送 = MCU接收到。 ");
            var serverReceivedFrame = await SendMcuToServerAsync(client, uplinkFrame, timeout.Token);
            SetData(_serverReceived, serverReceivedFrame);
            AppendLog("PASS  MCU发送 = Server接收到。 ");
            AppendLog("PASS  双向透传的两个方向均逐字节一致。 ");
            _resultStatus.Text = "PASS · 双向透传正常";
            _resultStatus.ForeColor = Color.ForestGreen;
            ProvisioningMessageBox.Show(this, "双向透传验证通过。\n\nServer发送 = MCU接收到\nMCU发送 = Server接收到", "双向透传自检", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            // The catch order matters: timeouts are caught first, closing-window cancellations are
            // swallowed next, and only then does the general handler run.
            ShowTestFailure("自检超时。请确认 ESP 已连接本窗口使用的测试 Server 端口。 ");
        }
        catch (OperationCanceledException)
        {
            // The window is closing, so nothing is reported.
        }
        catch (Exception ex)
        {
            ShowTestFailure(ex.Message);
        }
        finally
        {
            _running = false;
            if (!IsDisposed) UpdateActionButtons();
        }
    }

    /// <summary>
    /// Runs on the thread pool and reads one byte at a time; each 100 ms read timeout is swallowed
    /// so the loop can recheck its deadline and token. A mismatch restarts the count at 1 if the
    /// byte equals the first expected byte. For example, with 55 AA D1 expected, input 55 55 AA D1
    /// counts 1, 1, 2, 3 and matches. It returns a copy of the expected bytes, or null at the
    /// deadline; cancellation surfaces as OperationCanceledException when awaited.
    /// </summary>
    private static Task<byte[]?> WaitForSerialSequenceAsync(
        SerialPort port, byte[] expected, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var watch = Stopwatch.StartNew();
            var matched = 0;
            while (watch.Elapsed < timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var value = port.ReadByte();
                    // ReadByte returns -1 at end of stream; the byte is skipped and the deadline
                    // check continues.
                    if (value < 0) continue;
                    if ((byte)value == expected[matched])
                    {
                        matched++;
                        if (matched == expected.Length) return expected.ToArray();
                    }
                    else matched = (byte)value == expected[0] ? 1 : 0;
                }
                catch (TimeoutException) { }
            }
            return null;
        }, CancellationToken.None);
    }

    /// <summary>
    /// Naive search over every start offset. An empty pattern always matches; a source shorter than
    /// the pattern runs no iteration and returns false. With 5 source bytes and a 3-byte pattern,
    /// offsets 0 to 2 are tried.
    /// </summary>
    private static bool ContainsSequence(IReadOnlyList<byte> source, IReadOnlyList<byte> expected)
    {
        if (expected.Count == 0) return true;
        for (var start = 0; start <= source.Count - expected.Count; start++)
        {
            var matched = true;
            for (var index = 0; index < expected.Count; index++)
            {
                if (source[start + index] != expected[index]) { matched = false; break; }
            }
            if (matched) return true;
        }
        return false;
    }

    private static byte[] ParseHexInput(string text, string fieldName)
    {
        // 0x prefixes are removed first, then any character that is not a hex digit (spaces, commas)
        // is dropped. For example, "0x55, AA" becomes "55AA".
        var hex = new string(Regex.Replace(text, @"\b0[xX]", "").Where(Uri.IsHexDigit).ToArray());
        // Rejects an empty result, an odd digit count (for example "55 A" leaves "55A", three
        // digits) and more than 4096 digits, which is the 2048-byte limit.
        if (hex.Length == 0) throw new InvalidOperationException($"{fieldName}不能为空。 ");
        if ((hex.Length & 1) != 0) throw new InvalidOperationException($"{fieldName}的HEX字符数量必须为偶数。 ");
        if (hex.Length > 4096) throw new InvalidOperationException($"{fieldName}最多发送2048字节。 ");
        // Any remaining format error is turned into a user-facing message.
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { throw new InvalidOperationException($"{fieldName}只能输入十六进制字节，例如 55 AA 01 02。 "); }
    }
    /// <summary>
    /// Writes two uppercase hex digits per byte, space separated, which ParseHexInput accepts back:
    /// {0x55, 0xAA} becomes "55 AA".
    /// </summary>
    private static void SetData(TextBox target, byte[] data) =>
        target.Text = string.Join(' ', data.Select(value => value.ToString("X2")));

    /// <summary>
    /// The event may be raised off the UI thread, so the refresh goes through UiInvoke.
    /// </summary>
    private void OnClientsChanged() => UiInvoke(RefreshClients);

    /// <summary>
    /// Every received chunk is logged, but only data from the single selected client is appended to
    /// the Server received box and updates the result label.
    /// </summary>
    private void OnBusinessDataReceived(TcpBridgeClientInfo source, byte[] data)
    {
        UiInvoke(() =>
        {
            if (_clients.SelectedRows.Count != 1 ||
                _clients.SelectedRows[0].Tag is not TcpBridgeClientInfo selected ||
                selected.Id != source.Id)
            {
                AppendLog($"Server收到未选中 ESP {source.RemoteEndPoint} 的 {data.Length} 字节：{Convert.ToHexString(data)}");
                return;
            }
            AppendData(_serverReceived, data);
            _resultStatus.Text = $"Server已收到 {data.Length} 字节";
            _resultStatus.ForeColor = Color.ForestGreen;
            AppendLog($"Server收到 {source.RemoteEndPoint} 的 {data.Length} 字节：{Convert.ToHexString(data)}");
        });
    }

    /// <summary>
    /// Rebuilds the rows from a server snapshot and reselects the previously chosen client by Id if
    /// it is still connected. ClearSelection runs first, so no row is selected unless that client
    /// remains, and the user must pick a target explicitly.
    /// </summary>
    private void RefreshClients()
    {
        if (IsDisposed) return;
        // Null when no single row is selected or the row has no client Tag.
        var selectedId = _clients.SelectedRows.Count == 1 ? (_clients.SelectedRows[0].Tag as TcpBridgeClientInfo)?.Id : null;
        var clients = _server.GetClients().ToArray();
        _clients.SuspendLayout();
        _clients.Rows.Clear();
        DataGridViewRow? selectedRow = null;
        foreach (var client in clients)
        {
            var rowIndex = _clients.Rows.Add(client.RemoteEndPoint, client.ConnectedAt.ToString("HH:mm:ss"), client.ReceivedBytes, client.SentBytes);
            var row = _clients.Rows[rowIndex];
            row.Tag = client;
            if (selectedId == client.Id) selectedRow = row;
        }
        _clients.ClearSelection();
        if (selectedRow is not null) { selectedRow.Selected = true; _clients.CurrentCell = selectedRow.Cells[0]; }
        _clients.ResumeLayout();
        _serverStatus.Text = clients.Length == 0 ? "服务正常，等待 ESP Client" : $"已连接 {clients.Length} 个 ESP Client；请选择测试目标";
        _serverStatus.ForeColor = clients.Length == 0 ? Color.DarkOrange : Color.ForestGreen;
        UpdateActionButtons();
    }

    private void ShowTestFailure(string message)
    {
        AppendLog("FAIL  " + message);
        _resultStatus.Text = "FAIL · " + message;
        _resultStatus.ForeColor = Color.Firebrick;
        ProvisioningMessageBox.Show(this, message, "双向透传自检失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Skipped after disposal, because finally blocks and queued callbacks can still run after the
    /// form closes.
    /// </summary>
    private void AppendLog(string message)
    {
        if (IsDisposed) return;
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {ProvisioningMessageBox.Translate(message)}{Environment.NewLine}");
    }

    /// <summary>
    /// Calls are dropped before the handle exists or after disposal. BeginInvoke queues the action
    /// without waiting, so the thread raising the server event is not blocked.
    /// </summary>
    private void UiInvoke(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// Runs on FormClosed and disposes the serial port even when it was handed in, so the form owns
    /// that port from construction on.
    /// </summary>
    private void ReleaseResources()
    {
        _server.ClientsChanged -= OnClientsChanged;
        _server.BusinessDataReceived -= OnBusinessDataReceived;
        _serialPort?.Dispose();
        _serialPort = null;
        _lifetime.Dispose();
    }

    /// <summary>
    /// Static because it is called from field initializers, before the constructor body runs.
    /// </summary>
    private static TextBox CreateDataBox(bool readOnly)
    {
        var box = new TextBox { Dock = DockStyle.Fill };
        box.ReadOnly = readOnly;
        box.Font = new Font("Consolas", 9F);
        box.BackColor = readOnly ? SystemColors.Control : Color.White;
        return box;
    }

    /// <summary>
    /// Keeps only the last 8192 characters so a long stream cannot grow the box without limit, and
    /// moves the caret to the end after trimming.
    /// </summary>
    private static void AppendData(TextBox target, byte[] data)
    {
        var hex = string.Join(' ', data.Select(value => value.ToString("X2")));
        target.AppendText(target.TextLength == 0 ? hex : " " + hex);
        if (target.TextLength > 8192)
        {
            target.Text = target.Text[^8192..];
            target.SelectionStart = target.TextLength;
        }
    }

    private static void ConfigureStatusLabel(Label label)
    {
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.ForeColor = Color.DimGray;
    }

    private void ConfigureClientGrid()
    {
        _clients.Dock = DockStyle.Fill;
        _clients.ReadOnly = true;
        _clients.MultiSelect = false;
        _clients.AllowUserToAddRows = false;
        _clients.AllowUserToDeleteRows = false;
        _clients.AllowUserToResizeRows = false;
        _clients.RowHeadersVisible = false;
        _clients.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _clients.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _clients.BackgroundColor = Color.White;
        _clients.BorderStyle = BorderStyle.FixedSingle;
        _clients.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "远端 IP : 端口", FillWeight = 44 });
        _clients.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "连接时间", FillWeight = 20 });
        _clients.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Server收到", FillWeight = 18 });
        _clients.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Server发送", FillWeight = 18 });
        _clients.SelectionChanged += (_, _) => UpdateActionButtons();
    }

    private static void ConfigureSendButton(Button button, string text)
    {
        button.Text = text;
        button.Dock = DockStyle.Fill;
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(28, 112, 201);
        button.ForeColor = Color.White;
        button.Enabled = false;
    }

    /// <summary>
    /// Server send needs only a selected client; MCU send and the self-test also need an open port.
    /// Passing false disables all three while an action runs.
    /// </summary>
    private void SetActionButtonsEnabled(bool enabled)
    {
        var hasClient = _clients.SelectedRows.Count == 1 && _clients.SelectedRows[0].Tag is TcpBridgeClientInfo;
        var hasSerial = _serialPort?.IsOpen == true;
        _sendFromServer.Enabled = enabled && hasClient;
        _sendFromMcu.Enabled = enabled && hasClient && hasSerial;
        _start.Enabled = enabled && hasClient && hasSerial;
    }

    /// <summary>
    /// Re-enables buttons according to current conditions once no action is running.
    /// </summary>
    private void UpdateActionButtons() => SetActionButtonsEnabled(!_running);

    /// <summary>
    /// Without an action button the value control spans columns 1 and 2.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, string label, Control value, int row, Button? action = null)
    {
        var text = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        layout.Controls.Add(text, 0, row);
        layout.Controls.Add(value, 1, row);
        if (action is null) layout.SetColumnSpan(value, 2);
        else layout.Controls.Add(action, 2, row);
    }
}
