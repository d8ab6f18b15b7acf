/*
 * Wraps one camera device, reached through the MvCamCtrl SDK, as a lazily created process-wide
 * singleton. Callers open the first enumerated GigE or USB device, start acquisition, and then
 * pull frames either on demand or from a background thread that keeps the newest frame cached.
 * Shutdown stops that thread first, then stops grabbing, closes the device and destroys it. One
 * lock object guards the device handle, the state flags and the cached frame.
 */
using MvCamCtrl.NET;
using OpenCvSharp;
using System;
using System.Runtime.InteropServices;
using System.Threading;

public sealed class CameraManager
{
    private static readonly Lazy<CameraManager> _instance =
        new(() => new CameraManager());

    public static CameraManager Instance => _instance.Value;

    private MyCamera _camera;
    private readonly object _lock = new();

    private bool _opened;
    private bool _grabbing;

    private Thread _grabThread;
    /// <summary>
    /// Marked volatile so the grab loop sees the cleared flag without taking the lock.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Upper bound on how long StopAutoGrab and Shutdown block while waiting for the grab thread to
    /// end.
    /// </summary>
    private const int GrabThreadExitTimeoutMs = 3000;
    /// <summary>
    /// Deep copy of the newest auto-grabbed frame, owned by this class and replaced or disposed
    /// only under _lock.
    /// </summary>
    private Mat _latestFrame;

    private CameraManager() { }

    public bool IsOpened => _opened;
    public bool IsGrabbing => _grabbing;

    /// <summary>
    /// Shows the signed code and its 32-bit pattern in hex, e.g. -1 becomes "-1 (0xFFFFFFFF)".
    /// </summary>
    private static string FormatMvError(int ret)
    {
        return $"{ret} (0x{unchecked((uint)ret):X8})";
    }

    // ================= OPEN =================
    public void OpenCamera()
    {
        lock (_lock)
        {
            if (_opened) return;

            // Kept in a local until every step succeeds, so _camera is only published for a fully
            // configured device; on any failure the catch closes and destroys it.
            MyCamera camera = null;
            try
            {
                camera = new MyCamera();

                MyCamera.MV_CC_DEVICE_INFO_LIST devList = new();
                int ret = MyCamera.MV_CC_EnumDevices_NET(
                    MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE,
                    ref devList);

                if (ret != MyCamera.MV_OK)
                    throw new Exception("EnumDevices failed: " + FormatMvError(ret));

                if (devList.nDeviceNum == 0)
                    throw new Exception("未找到相机");

                // Only the first enumerated device is used; its list entry is a pointer that must
                // be marshalled into the managed struct.
                MyCamera.MV_CC_DEVICE_INFO devInfo =
                    (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(
                        devList.pDeviceInfo[0],
                        typeof(MyCamera.MV_CC_DEVICE_INFO));

                ret = camera.MV_CC_CreateDevice_NET(ref devInfo);
                if (ret != MyCamera.MV_OK)
                    throw new Exception("CreateDevice failed: " + FormatMvError(ret));

                ret = camera.MV_CC_OpenDevice_NET();
                if (ret != MyCamera.MV_OK)
                    throw new Exception("OpenDevice failed: " + FormatMvError(ret));

                // Its result is not checked, so a failure here does not abort opening.
                camera.MV_CC_SetIntValue_NET("GevHeartbeatTimeout", 1000);

                ret = camera.MV_CC_SetEnumValue_NET("TriggerMode", 0);
                if (ret != MyCamera.MV_OK)
                    throw new Exception("Set TriggerMode failed: " + FormatMvError(ret));

                _camera = camera;
                _opened = true;
            }
            catch
            {
                // Errors during cleanup are swallowed so the original exception is the one
                // rethrown.
                try
                {
                    camera?.MV_CC_CloseDevice_NET();
                    camera?.MV_CC_DestroyDevice_NET();
                }
                catch
                {
                }

                _camera = null;
                _opened = false;
                _grabbing = false;
                throw;
            }
        }
    }

    // ================= START / STOP GRAB =================
    public void StartGrabbing()
    {
        lock (_lock)
        {
            if (_camera == null || !_opened)
                throw new Exception("Camera not opened");

            if (_grabbing) return;

            int ret = _camera.MV_CC_StartGrabbing_NET();
            if (ret != MyCamera.MV_OK)
                throw new Exception("StartGrabbing failed: " + ret);

            _grabbing = true;
        }
    }

    public void StopGrabbing()
    {
        lock (_lock)
        {
            // Calling this before opening, or when not grabbing, does nothing.
            if (_camera == null || !_grabbing) return;

            _camera.MV_CC_StopGrabbing_NET();
            _grabbing = false;
        }
    }

    // ================= SNAP =================
    public Mat GetLatestFrame()
    {
        lock (_lock)
        {
            // Returns a copy the caller owns and may dispose freely; null until the auto-grab
            // thread has stored a frame.
            return _latestFrame?.Clone();
        }
    }

    public Mat GrabOneFrame()
    {
        lock (_lock)
        {
            if (!_opened || !_grabbing || _camera == null)
                return null;

            MyCamera.MV_FRAME_OUT frame = new();
            // Waits up to 1000 ms; a timeout or SDK error yields null rather than an exception.
            if (_camera.MV_CC_GetImageBuffer_NET(ref frame, 1000) != MyCamera.MV_OK)
                return null;

            try
            {
                // The Mat wraps the SDK buffer as single-channel 8-bit pixels without copying, so
                // it is cloned before the finally block hands the buffer back.
                int w = (int)frame.stFrameInfo.nWidth;
                int h = (int)frame.stFrameInfo.nHeight;

                using Mat raw = Mat.FromPixelData(h, w, MatType.CV_8UC1, frame.pBufAddr);
                return raw.Clone();
            }
            finally
            {
                _camera.MV_CC_FreeImageBuffer_NET(ref frame);
            }
        }
    }

    // ================= AUTO GRAB =================
    public void StartAutoGrab()
    {
        lock (_lock)
        {
            if (_running) return;

            _running = true;
            // A background thread does not keep the process alive on exit.
            _grabThread = new Thread(GrabLoop);
            _grabThread.IsBackground = true;
            _grabThread.Start();
        }
    }

    public void StopAutoGrab()
    {
        // Clears the flag and waits up to GrabThreadExitTimeoutMs for the loop to finish its
        // current iteration.
        _running = false;
        WaitForGrabThreadExit();
    }

    private void GrabLoop()
    {
        while (_running)
        {
            // Until the device is open and grabbing, the loop polls every 10 ms instead of
            // spinning.
            if (!_opened || !_grabbing || _camera == null)
            {
                Thread.Sleep(10);
                continue;
            }

            MyCamera.MV_FRAME_OUT frame = new();
            // The short 100 ms timeout makes the loop recheck _running often; a missed frame just
            // retries.
            if (_camera.MV_CC_GetImageBuffer_NET(ref frame, 100) != MyCamera.MV_OK)
                continue;

            try
            {
                int w = (int)frame.stFrameInfo.nWidth;
                int h = (int)frame.stFrameInfo.nHeight;

                using Mat raw = Mat.FromPixelData(
                    h, w, MatType.CV_8UC1, frame.pBufAddr);

                // The lock is held only for the swap, so GetLatestFrame never clones a disposed
                // Mat.
                lock (_lock)
                {
                    _latestFrame?.Dispose(); // old frame
                    _latestFrame = raw.Clone(); // deep copy
                }
            }
            finally
            {
                _camera.MV_CC_FreeImageBuffer_NET(ref frame);
            }
        }
    }

    // ================= SHUTDOWN =================
    public void Shutdown()
    {
        lock (_lock)
        {
            _running = false;
        }

        // If the thread does not end within the timeout, the method returns without touching the
        // device, which stays open and grabbing.
        if (!WaitForGrabThreadExit())
            return;

        lock (_lock)
        {
            if (_camera != null && _grabbing)
            {
                _camera.MV_CC_StopGrabbing_NET();
                _grabbing = false;
            }

            if (_camera != null && _opened)
            {
                _camera.MV_CC_CloseDevice_NET();
                _opened = false;
            }
            if (_camera != null)
                _camera.MV_CC_DestroyDevice_NET();

            _latestFrame?.Dispose();
            _latestFrame = null;
            _camera = null;
            _grabThread = null;
        }
    }

    private bool WaitForGrabThreadExit()
    {
        Thread thread = _grabThread;
        // True when no thread was started, it has already finished, or it ends within the timeout.
        return thread is null || !thread.IsAlive ||
            thread.Join(GrabThreadExitTimeoutMs);
    }
}
