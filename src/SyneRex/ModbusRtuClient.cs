/*
 * Polls one Modbus RTU slave over a serial port on a background thread and keeps the latest
 * results in caches that the UI reads without touching the port. Each cycle sends a function 02
 * request for a block of discrete inputs and a function 03 request for holding registers, both
 * from the same unit and start address. Connect reconfigures and reopens a single reused
 * SerialPort, and StartPolling starts the loop, which idles while the port is closed. Every
 * exchange runs under _lock inside Transact, so Connect, DisconnectInternal and Dispose cannot
 * close the port in the middle of a request and its reply.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;

namespace SyneRex
{
    /// <summary>
    /// 极简 Modbus RTU 轮询客户端。
    /// 后台线程循环读远端"输入建议值"区，更新本地缓存；UI 通过 GetRegister() 读缓存。
    /// </summary>
    public sealed class ModbusRtuClient : IDisposable
    {
        private const int MaxBitCoils = 64;
        /// <summary>
        /// Size of the register cache: replies with more registers are cut to this many, and
        /// GetRegister returns 0 for any index outside it.
        /// </summary>
        private const int MaxRegs = 16;

        /// <summary>
        /// Serializes every use of _port between the UI-thread calls and the poller thread.
        /// </summary>
        private readonly object _lock = new();
        private SerialPort? _port;
        private Thread? _thread;
        /// <summary>
        /// Written by Dispose and read by Loop on each pass without taking the lock; volatile lets
        /// the poller see the change.
        /// </summary>
        private volatile bool _stop;

        // 本地缓存（线程安全）
        private readonly ConcurrentDictionary<(byte, ushort), bool> _coilsCache = new();
        /// <summary>
        /// Written one element at a time by the poller and read by GetRegister without a lock, so a
        /// read may combine values from two different cycles.
        /// </summary>
        private readonly short[] _regsCache = new short[MaxRegs];

        /// <summary>
        /// Goes back to 0 after any cycle in which both reads return without throwing. A reply that
        /// fails its CRC or times out returns an empty frame without throwing, so it does not raise
        /// this count.
        /// </summary>
        public int ConsecutiveErrors { get; private set; }
        public int CycleCount { get; private set; }
        public int TxBytes { get; private set; }
        public int RxBytes { get; private set; }
        public string LastTxHex { get; private set; } = string.Empty;
        public string LastRxHex { get; private set; } = string.Empty;
        public string LastError { get; private set; } = string.Empty;

        public bool IsOpen => _port?.IsOpen == true;

        // ---------- 缓存读接口 ----------
        public bool GetCoil(byte unitId, ushort addr)
        {
            // When the key is missing, TryGetValue leaves v at false, so an address that was never
            // read reports false.
            _coilsCache.TryGetValue((unitId, addr), out var v);
            return v;
        }
        public short GetRegister(int index)
            => index >= 0 && index < MaxRegs ? _regsCache[index] : (short)0;

        // ---------- 连接 ----------
        /// <summary>
        /// 打开（或重新打开）串口连接。
        /// 复用已有 SerialPort 对象，只做参数切换和 Open/Close，不销毁对象。
        /// </summary>
        public bool Connect(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int timeoutMs, out string error)
        {
            // The old connection is closed first, so if Open below throws, the client is left
            // disconnected and not on the old port.
            DisconnectInternal();
            lock (_lock)
            {
                try
                {
                    if (_port == null)
                    {
                        // 只有第一次才创建实例
                        _port = new SerialPort();
                    }
                    else
                    {
                        if (_port.IsOpen) _port.Close();
                    }

                    _port.PortName     = portName;
                    _port.BaudRate     = baudRate;
                    _port.Parity       = parity;
                    _port.DataBits     = dataBits;
                    _port.StopBits     = stopBits;
                    // Timeouts have a floor of 100 ms, so a timeoutMs of 20 becomes 100. These
                    // only bound ReadByte and Write; Transact applies its own 200 ms wait for a
                    // reply.
                    _port.ReadTimeout  = Math.Max(timeoutMs, 100);
                    _port.WriteTimeout = Math.Max(timeoutMs, 100);
                    _port.DtrEnable    = false;
                    _port.RtsEnable    = false;
                    _port.WriteBufferSize = 512;
                    _port.ReadBufferSize  = 512;
                    _port.PinChanged  += (_, _) => { };

                    // Open can throw if the port is missing, already in use or given invalid
                    // settings; the catch below returns the message and false.
                    _port.Open();
                    error = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>断开串口但保留 SerialPort 对象（IsOpen = false）。</summary>
        public void DisconnectInternal()
        {
            lock (_lock)
            {
                // Errors from Close are ignored. The object is kept so that Connect can reuse it.
                try { if (_port?.IsOpen == true) _port.Close(); }
                catch { }
            }
        }

        // ---------- 线程控制 ----------
        public void StartPolling()
        {
            // Any call made while a thread reference is held does nothing. Dispose clears that
            // reference, so a later call starts a new poller.
            if (_thread != null) return;
            _stop = false;
            // A background thread, so it does not keep the process alive after the UI exits.
            _thread = new Thread(Loop)
            {
                IsBackground = true,
                Name = "ModbusRtu.Poller"
            };
            _thread.Start();
        }

        public void Terminate() => Dispose();

        public void Dispose()
        {
            // The poller sees the flag at its next check, after its current exchange or sleep,
            // which can take up to 1 s.
            _stop = true;
            // 尽量不 Join —— 让后台线程自己退出，避免主线程关窗时卡顿
            lock (_lock)
            {
                // Taking _lock here waits for any Transact in progress to finish before the port
                // is closed and released.
                try { if (_port?.IsOpen == true) _port.Close(); } catch { }
                try { _port?.Dispose(); } catch { }
                _port = null;
            }
            _thread = null;
        }

        // =============================================================
        // 后台主循环
        // =============================================================
        private void Loop()
        {
            while (!_stop)
            {
                // With no open port the loop checks again every second, so a later Connect resumes
                // polling without a new thread.
                if (_port?.IsOpen != true)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    ReadDiscreteInputs(HardwareSerialProtocol.RemoteSuggestionUnit);
                    ReadHoldingRegisters(HardwareSerialProtocol.RemoteSuggestionUnit);
                    ConsecutiveErrors = 0;
                    CycleCount++;
                }
                catch (Exception ex)
                {
                    // Timeouts and I/O errors are recorded here and the loop keeps going.
                    LastError = ex.Message;
                    ConsecutiveErrors++;
                }

                Thread.Sleep(15);
            }
        }

        // =============================================================
        // 读输入建议值 (Function Code 02)
        // =============================================================
        private void ReadDiscreteInputs(byte unitId)
        {
            // Frame layout: unit, function, start address high then low, count high then low, then
            // the CRC low byte first. For a start address of 0x0010, req[2]=0x00 and req[3]=0x10.
            byte[] req = new byte[8];
            req[0] = unitId;
            req[1] = HardwareSerialProtocol.FcReadDiscrete;
            req[2] = (byte)(HardwareSerialProtocol.RemoteSuggestionStartAddress >> 8);
            req[3] = (byte)(HardwareSerialProtocol.RemoteSuggestionStartAddress & 0xFF);
            req[4] = (byte)(HardwareSerialProtocol.RemoteSuggestionDiscreteCount >> 8);
            req[5] = (byte)(HardwareSerialProtocol.RemoteSuggestionDiscreteCount & 0xFF);
            ushort crc = Crc16(req, 0, 6);
            req[6] = (byte)(crc & 0xFF);
            req[7] = (byte)(crc >> 8);

            var resp = Transact(req);
            // Frames shorter than 8 bytes, including the empty array Transact returns on failure,
            // leave the cache unchanged.
            if (resp.Length < 8) return;
            if (resp[1] != HardwareSerialProtocol.FcReadDiscrete) { LastError = $"FC={resp[1]:X2} (want 02)"; return; }
            int byteCount = resp[2];

            // 按 bit 逐位解包，与 MainForm 布局保持一致
            for (int bitIdx = 0; bitIdx < HardwareSerialProtocol.RemoteSuggestionDiscreteCount; bitIdx++)
            {
                // Bits are packed least significant first: for bitIdx 10, byteOff = 3 + 1 = 4 and
                // the shift is 10 % 8 = 2.
                int byteOff = 3 + bitIdx / 8;
                // If the reply carries fewer data bytes than requested, the remaining addresses
                // keep their earlier cached values.
                if (byteOff >= 3 + byteCount) break;
                bool val = ((resp[byteOff] >> (bitIdx % 8)) & 1) != 0;
                // The key uses the absolute address (start + offset), so GetCoil callers pass the
                // real Modbus address and not the offset.
                _coilsCache[(unitId, (ushort)(HardwareSerialProtocol.RemoteSuggestionStartAddress + bitIdx))] = val;
            }
        }

        // =============================================================
        // 读保持寄存器 (Function Code 03)
        // =============================================================
        private void ReadHoldingRegisters(byte unitId)
        {
            byte[] req = new byte[8];
            req[0] = unitId;
            req[1] = HardwareSerialProtocol.FcReadRegisters;
            req[2] = (byte)(HardwareSerialProtocol.RemoteSuggestionStartAddress >> 8);
            req[3] = (byte)(HardwareSerialProtocol.RemoteSuggestionStartAddress & 0xFF);
            req[4] = (byte)(HardwareSerialProtocol.RemoteSuggestionRegisterCount >> 8);
            req[5] = (byte)(HardwareSerialProtocol.RemoteSuggestionRegisterCount & 0xFF);
            ushort crc = Crc16(req, 0, 6);
            req[6] = (byte)(crc & 0xFF);
            req[7] = (byte)(crc >> 8);

            var resp = Transact(req);
            if (resp.Length < 5) return;
            if (resp[1] != HardwareSerialProtocol.FcReadRegisters) return;
            // Each register is two big-endian bytes. For example, hi=0xFF and lo=0xFE give 0xFFFE,
            // which is stored as -2.
            int n = resp[2] / 2;
            for (int i = 0; i < Math.Min(n, MaxRegs); i++)
            {
                int hi = resp[3 + i * 2],
                    lo = resp[4 + i * 2];
                _regsCache[i] = unchecked((short)((hi << 8) | lo));
            }
        }

        // =============================================================
        // 事务：发请求 → 等响应（带超时）→ 校验 CRC
        // =============================================================
        private byte[] Transact(byte[] request)
        {
            // These are updated before the exchange, so every request is counted even if it gets
            // no valid reply.
            LastTxHex = Convert.ToHexString(request);
            TxBytes += request.Length;

            lock (_lock)
            {
                // Drops bytes left from earlier replies so they are not read as the start of this
                // one.
                _port!.ReadExisting();
                _port.Write(request, 0, request.Length);

                // 等待响应，最长 200ms（容忍串口驱动延迟）
                var resp = new byte[64];
                int got = 0;
                long deadline = Environment.TickCount64 + 200;
                while (Environment.TickCount64 < deadline && got < resp.Length)
                {
                    // Collects bytes until the frame length given by the byte count (or a 5-byte
                    // exception reply) has arrived, up to 64 bytes.
                    while (_port.BytesToRead > 0 && got < resp.Length)
                        resp[got++] = (byte)_port.ReadByte();
                    // A normal reply echoes the function code and is 3 header bytes + byteCount +
                    // 2 CRC bytes. For example, 4 registers give byteCount 8, so the frame is 13
                    // bytes. Any other function byte is treated as a 5-byte exception frame.
                    if (got >= 5 && got >= (resp[1] == request[1] ? 5 + resp[2] : 5)) break;
                    Thread.Sleep(1);
                }
                // Picks up any bytes that were already buffered when the wait loop ended.
                while (_port.BytesToRead > 0 && got < resp.Length)
                    resp[got++] = (byte)_port.ReadByte();

                // Exception replies, mismatched replies and frames under 5 bytes fall through to
                // the empty result.
                if (got >= 5 && resp[1] == request[1])
                {
                    // The CRC covers every byte except the last two. Those two hold the received
                    // CRC, low byte first.
                    ushort crc = Crc16(resp, 0, got - 2);
                    if (crc == (resp[got - 2] | (resp[got - 1] << 8)))
                    {
                        RxBytes += got;
                        // The diagnostic hex shows at most the first 16 bytes of the frame.
                        LastRxHex = Convert.ToHexString(resp, 0, Math.Min(got, 16));
                        var result = new byte[got];
                        Buffer.BlockCopy(resp, 0, result, 0, got);
                        return result;
                    }
                }
                // An empty array stands for a timeout, a wrong function code or a bad CRC; callers
                // catch it with their length checks.
                return Array.Empty<byte>();
            }
        }

        // =============================================================
        // CRC16
        // =============================================================
        private static ushort Crc16(byte[] data, int start, int length)
        {
            // Standard Modbus CRC-16: start at 0xFFFF, shift right, and XOR with the reflected
            // polynomial 0xA001 whenever the low bit is set.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[start + i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
