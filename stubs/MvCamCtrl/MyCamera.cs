// Stand-in for the camera maker's .NET SDK (namespace MvCamCtrl.NET, class MyCamera), which can't be
// had here: a virtual camera with only the members CameraManager.cs calls. It enumerates one device
// (no discovery, no network traffic) and serves packed Mono8 frames at 20 fps: the image file named by
// the environment variable SYNEREX_VCAM_IMAGE, read as grey through OpenCvSharp, or without it a
// generated 640x480 pattern: light grey (200) with a dark (40) 120x60 rectangle at (100,100) and a
// dark circle of radius 40 centred at (400,300). An unreadable image file makes OpenDevice fail.
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace MvCamCtrl.NET;

public class MyCamera
{
    public const int MV_OK = 0;
    public const int MV_GIGE_DEVICE = 1;
    public const int MV_USB_DEVICE = 2;

    private const int ErrorCallOrder = unchecked((int)0x80000001);
    private const int ErrorNoData = unchecked((int)0x80000002);
    private const int ErrorImageFile = unchecked((int)0x80000003);
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(50);

    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CC_DEVICE_INFO
    {
        public uint nTLayerType;
    }

    public struct MV_CC_DEVICE_INFO_LIST
    {
        public uint nDeviceNum;
        public IntPtr[] pDeviceInfo;
    }

    public struct MV_FRAME_OUT_INFO_EX
    {
        public ushort nWidth;
        public ushort nHeight;
    }

    public struct MV_FRAME_OUT
    {
        public IntPtr pBufAddr;
        public MV_FRAME_OUT_INFO_EX stFrameInfo;
    }

    // The one virtual device, in unmanaged memory as enumeration hands devices out.
    private static readonly IntPtr VirtualDevice = AllocateDeviceInfo();

    private readonly object _sync = new();
    private readonly Dictionary<string, uint> _values = new();
    private bool _created;
    private bool _opened;
    private bool _grabbing;
    private byte[]? _image;
    private int _width;
    private int _height;
    private DateTime _nextFrameUtc;

    private static IntPtr AllocateDeviceInfo()
    {
        IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CC_DEVICE_INFO>());
        Marshal.StructureToPtr(new MV_CC_DEVICE_INFO { nTLayerType = MV_USB_DEVICE }, info, false);
        return info;
    }

    public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
    {
        bool listed = (nTLayerType & MV_USB_DEVICE) != 0;
        stDevList.nDeviceNum = listed ? 1u : 0u;
        stDevList.pDeviceInfo = listed ? [VirtualDevice] : [];
        return MV_OK;
    }

    public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
    {
        lock (_sync)
        {
            if (_created || stDevInfo.nTLayerType != MV_USB_DEVICE) return ErrorCallOrder;
            _created = true;
            return MV_OK;
        }
    }

    public int MV_CC_OpenDevice_NET()
    {
        lock (_sync)
        {
            if (!_created || _opened) return ErrorCallOrder;
            string? path = Environment.GetEnvironmentVariable("SYNEREX_VCAM_IMAGE");
            using Mat frame = string.IsNullOrEmpty(path) ? CreatePattern() : Cv2.ImRead(path, ImreadModes.Grayscale);
            if (frame.Empty() || frame.Width > ushort.MaxValue || frame.Height > ushort.MaxValue)
                return ErrorImageFile;
            _width = frame.Width;
            _height = frame.Height;
            _image = new byte[_width * _height];
            Marshal.Copy(frame.Data, _image, 0, _image.Length);
            _opened = true;
            return MV_OK;
        }
    }

    private static Mat CreatePattern()
    {
        Mat pattern = new(480, 640, MatType.CV_8UC1, Scalar.All(200));
        // Thickness -1 fills the shape.
        Cv2.Rectangle(pattern, new Rect(100, 100, 120, 60), Scalar.All(40), -1);
        Cv2.Circle(pattern, 400, 300, 40, Scalar.All(40), -1);
        return pattern;
    }

    public int MV_CC_SetIntValue_NET(string strKey, uint nValue) => SetValue(strKey, nValue);

    public int MV_CC_SetEnumValue_NET(string strKey, uint nValue) => SetValue(strKey, nValue);

    private int SetValue(string key, uint value)
    {
        lock (_sync)
        {
            if (!_opened) return ErrorCallOrder;
            _values[key] = value;
            return MV_OK;
        }
    }

    public int MV_CC_StartGrabbing_NET()
    {
        lock (_sync)
        {
            if (!_opened || _grabbing) return ErrorCallOrder;
            _grabbing = true;
            _nextFrameUtc = DateTime.UtcNow;
            return MV_OK;
        }
    }

    public int MV_CC_StopGrabbing_NET()
    {
        lock (_sync)
        {
            if (!_grabbing) return ErrorCallOrder;
            _grabbing = false;
            return MV_OK;
        }
    }

    /// <summary>
    /// Waits for the next frame (one each 50 ms) and hands out a copy in unmanaged memory that the
    /// caller frees with MV_CC_FreeImageBuffer_NET. With TriggerMode on no frame ever comes, as this
    /// camera gets no trigger.
    /// </summary>
    public int MV_CC_GetImageBuffer_NET(ref MV_FRAME_OUT pFrame, int nMsec)
    {
        lock (_sync)
        {
            if (!_grabbing || _image == null) return ErrorCallOrder;
            TimeSpan wait = _nextFrameUtc - DateTime.UtcNow;
            bool triggered = _values.TryGetValue("TriggerMode", out uint mode) && mode != 0;
            if (!triggered && wait <= TimeSpan.FromMilliseconds(nMsec))
            {
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                _nextFrameUtc = DateTime.UtcNow + FrameInterval;
                pFrame.pBufAddr = Marshal.AllocHGlobal(_image.Length);
                Marshal.Copy(_image, 0, pFrame.pBufAddr, _image.Length);
                pFrame.stFrameInfo = new MV_FRAME_OUT_INFO_EX { nWidth = (ushort)_width, nHeight = (ushort)_height };
                return MV_OK;
            }
        }
        Thread.Sleep(nMsec);
        return ErrorNoData;
    }

    public int MV_CC_FreeImageBuffer_NET(ref MV_FRAME_OUT pFrame)
    {
        if (pFrame.pBufAddr == IntPtr.Zero) return ErrorCallOrder;
        Marshal.FreeHGlobal(pFrame.pBufAddr);
        pFrame.pBufAddr = IntPtr.Zero;
        return MV_OK;
    }

    public int MV_CC_CloseDevice_NET()
    {
        lock (_sync)
        {
            if (!_opened) return ErrorCallOrder;
            _grabbing = false;
            _opened = false;
            _image = null;
            _values.Clear();
            return MV_OK;
        }
    }

    public int MV_CC_DestroyDevice_NET()
    {
        lock (_sync)
        {
            if (!_created || _opened) return ErrorCallOrder;
            _created = false;
            return MV_OK;
        }
    }
}
