/*
 * Declares private enums and a motion configuration struct nested in MainForm, plus two helper
 * classes. ConfigurationModeKeepAlive calls a supplied renew action once a second on a thread-pool
 * timer, lets no two calls overlap, and stops calling once disposed. ConnectionDurationTracker
 * builds a connected-time span from heartbeat timestamps on a monotonic clock. A gap longer than
 * the caller's timeout starts a new span.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.Drawing;
using System.Text.Json;
using System.Runtime.Versioning;
using SyneRex.Updates;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;
using Npgsql;
using OpenCvSharp;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;

namespace SyneRex;

public partial class MainForm : Form
{
    /// <summary>
    /// PendingNone takes the top byte value, 255, which keeps it well apart from Normal (0) and
    /// Locked (1).
    /// </summary>
    private enum MachineAccessState : byte
    {
        Normal,
        Locked,
        PendingNone = byte.MaxValue
    }

    private enum ProgramSlotUiState
    {
        Empty,
        Stopped,
        Running,
        Paused,
        Done,
        Error,
        /// <summary>
        /// Idle is an alias with the same value as Stopped (1), so the two compare equal and cannot
        /// be told apart once stored.
        /// </summary>
        Idle = Stopped
    }

    /// <summary>
    /// Numbering starts at 1, so a default or zeroed value (0) matches no named member.
    /// </summary>
    private enum ProjectTextObjectType : byte
    {
        Program = 1,
        Point = 2,
        Dictionary = 3
    }

    private enum UiLanguage
    {
        Chinese,
        English
    }

    /// <summary>
    /// The array fields are references, so copying this struct shares the arrays, and in a default
    /// instance they are null.
    /// </summary>
    private struct MotionSystemConfigModel
    {
        public uint StartRateHz;

        public uint EndRateHz;

        public uint AccelerationStepsPerS2;

        public uint PauseDecelerationStepsPerS2;

        public uint HomeSearchRateHz;

        public uint HomeBackoffRateHz;

        public uint HomeLatchRateHz;

        public uint ResetRateHz;

        public uint[] AxisHomeStageRateHz;

        public uint HomeResetOrder;

        public uint[] AxisHomeBackoffPulses;

        public bool HomeInitEnabled;

        public int HomeInitX;

        public int HomeInitY;

        public int HomeInitZ;

        public int HomeInitR;

        public bool RunEndEnabled;

        public int RunEndX;

        public int RunEndY;

        public int RunEndZ;

        public int RunEndR;

        public uint AxisMaxX;

        public uint AxisMaxY;

        public uint AxisMaxZ;

        public uint AxisMaxR;

        public bool VisionEnabled;

        public uint ArcAccelerationStepsPerS2;

        public uint ArcMaxRateHz;

        public uint AxisMaxRateX;

        public uint AxisMaxRateY;

        public uint AxisMaxRateZ;

        public uint AxisMaxRateR;

        public bool CncInterpolationEnabled;

        public bool RAxisEnabled;

        public bool RAxisLimitEnabled;

        public bool AutoMultiAxisResetAfterSystemReset;

        public MtgmCommPort ProtocolPort;

        public MtgmCommPort TracePort;

        public uint PulseEquivalentNm;

        public uint RAnglePulseEquivalentX1000;

        public uint Motor0DefaultRateHz;

        public uint Motor1DefaultRateHz;

        public uint Motor2DefaultRateHz;

        public uint Motor3DefaultRateHz;

        public uint Motor4DefaultRateHz;

        public uint Motor5DefaultRateHz;

        public uint Motor6DefaultRateHz;

        public uint Motor7DefaultRateHz;

        public uint[] MultiAxisAuxMotorDefaultRateHz;

        public bool[] MotorHomeEnabled;

        public uint[] MotorHomeRateHz;

        public uint[] MotorHomeMaxTravel;

        public uint[] MotorPostResetPosition;

        public bool[] MultiAxisAuxMotorHomeEnabled;

        public uint[] MultiAxisAuxMotorHomeRateHz;

        public uint[] MultiAxisAuxMotorHomeMaxTravel;

        public uint[] MultiAxisAuxMotorPostResetPosition;

        public bool PhysicalRunResumeEnabled;

        public uint PhysicalRunResumeInput;

        public bool PhysicalPauseEnabled;

        public uint PhysicalPauseInput;

        public bool PhysicalEmergencyResetEnabled;

        public uint PhysicalEmergencyResetInput;

        public uint[] PhysicalButtonInputs;

        public uint[] PhysicalButtonTypes;
    }
}

internal sealed class ConfigurationModeKeepAlive : System.ComponentModel.Component
{
    private readonly Action _renew;

    private readonly System.Threading.Timer _timer;

    /// <summary>
    /// Set to 1 while a renew call is running, and to 0 otherwise.
    /// </summary>
    private int _sending;

    /// <summary>
    /// Cleared to 0 on dispose so that later timer ticks do nothing.
    /// </summary>
    private int _active = 1;

    internal ConfigurationModeKeepAlive(Action renew)
    {
        _renew = renew;
        // The first tick comes after 1000 ms, then one every 1000 ms on a thread-pool thread.
        _timer = new System.Threading.Timer(Renew, null, 1000, 1000);
    }

    private void Renew(object? state)
    {
        // Returns at once if disposed or if the previous call is still running. CompareExchange
        // claims the flag atomically, so a slow renew makes the next ticks skip instead of
        // stacking up.
        if (System.Threading.Volatile.Read(ref _active) == 0 || System.Threading.Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
        {
            return;
        }
        try
        {
            // Checked again because Dispose may have run between the first check and claiming the
            // flag.
            if (System.Threading.Volatile.Read(ref _active) != 0)
            {
                _renew();
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed so it does not escape the timer callback, and
            // the next tick tries again.
            SerialLogger.Shared.Log("CONFIG", "Configuration keepalive failed: " + ex.Message);
        }
        finally
        {
            // Released in finally so that a throwing renew does not block every later tick.
            System.Threading.Volatile.Write(ref _sending, 0);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clearing the flag first makes any tick that is still queued return early.
            System.Threading.Interlocked.Exchange(ref _active, 0);
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal sealed class ConnectionDurationTracker
{
    private readonly Func<TimeSpan> _clock;

    private TimeSpan? _startedAt;

    private TimeSpan _lastHeartbeatAt;

    internal ConnectionDurationTracker()
        : this(CreateClock())
    {
    }

    internal ConnectionDurationTracker(Func<TimeSpan> clock)
    {
        _clock = clock;
    }

    private static Func<TimeSpan> CreateClock()
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Stopwatch time is monotonic, so wall-clock changes do not affect the measured spans.
        return () => clock.Elapsed;
    }

    internal void Reset()
    {
        _startedAt = null;
    }

    internal void RecordHeartbeat(TimeSpan timeout)
    {
        TimeSpan now = _clock();
        // With a 5 s timeout and heartbeats at 0, 2 and 4 s, the start stays at 0. A heartbeat at
        // 12 s comes after an 8 s gap, which is more than 5 s, so the start moves to 12.
        if (!_startedAt.HasValue || now - _lastHeartbeatAt > timeout)
        {
            _startedAt = now;
        }
        _lastHeartbeatAt = now;
    }

    internal TimeSpan? GetElapsed(bool connected, TimeSpan timeout)
    {
        // Disconnected, never started, or silent for longer than the timeout all return null.
        if (!connected || !_startedAt.HasValue || _clock() - _lastHeartbeatAt > timeout)
        {
            // The reset makes the next heartbeat open a fresh span.
            Reset();
            return null;
        }
        // Measured up to the last heartbeat rather than to now. With a start at 10 s, a last
        // heartbeat at 18 s and the time now 20 s, the result is 8 s.
        return _lastHeartbeatAt - _startedAt.Value;
    }
}
