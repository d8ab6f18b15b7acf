/*
 * Tests the vision feature measurement and the vision page of the controller window.
 * VisionFeatureTests draws grey images with OpenCV, measures them through CvHelper, and checks
 * which rule check fails first. VisionWindowTests drives a real MainForm through reflection, the
 * WindowDriver helpers and private members. Its Window helper writes PNG frames for the virtual
 * camera through the SYNEREX_VCAM_IMAGE variable, feeds heartbeats and requests through a FakeMcu,
 * and answers modal dialogs from a timer. Each window test builds its own Window, turns vision on
 * for one frame file, drags a rectangle, and then asserts on the ROIs, the MCU commands or the
 * labels.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SyneRex.Common;
using static SyneRex.Tests.WindowDriver;
using Cv = OpenCvSharp;

namespace SyneRex.Tests;

/// <summary>
/// The module initializer runs once when the test assembly loads, before any test in it, so the
/// variable is in place before WinForms or OpenCV is touched.
/// </summary>
internal static class VisionProcessSetup
{
    /// <summary>Mono's WinForms reads GTK 2's colours unless the desktop is KDE, and OpenCV's runtime
    /// brings GTK 3: the two in one process abort it, whichever test loads first.</summary>
    [ModuleInitializer]
    internal static void UseKdeColours() => Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
}

/// <summary>CvHelper's feature extraction and rule evaluation on generated images.</summary>
public sealed class VisionFeatureTests
{
    /// <summary>
    /// OpenCV's Mat constructor takes rows before columns, so height comes first; every pixel
    /// starts at grey 200 on one 8-bit channel.
    /// </summary>
    internal static Cv.Mat Canvas(int width, int height) => new(height, width, Cv.MatType.CV_8UC1, Cv.Scalar.All(200));

    /// <summary>
    /// Draws on a 200 x 160 canvas and measures the whole image; the Mat is disposed after
    /// extraction, so only the returned feature outlives it.
    /// </summary>
    private static RoiFeature Extract(Action<Cv.Mat> draw)
    {
        using Cv.Mat image = Canvas(200, 160);
        draw(image);
        return CvHelper.ExtractRoiFeatureFull(image);
    }

    /// <summary>
    /// A filled dark rectangle (thickness -1, value 40) covering pixels 50..149 by 55..104: 100 x
    /// 50 = 5000 pixels, aspect 2, centre near (99.5, 79.5).
    /// </summary>
    private static RoiFeature Bar() => Extract(image => Cv.Cv2.Rectangle(image, new Cv.Rect(50, 55, 100, 50), Cv.Scalar.All(40), -1));

    [Fact]
    public void ShapesAreMeasuredAndCutOffOnesRefused()
    {
        RoiFeature bar = Bar();
        Assert.True(bar.IsValid);
        Assert.Equal(RoiShapeType.Rectangle, bar.ShapeType);
        // The ranges sit at or below the drawn 5000 pixels and around the drawn centre, allowing
        // for how the contour is measured.
        Assert.InRange(bar.Area, 4600, 5000);
        Assert.InRange(bar.Aspect, 1.9, 2.1);
        Assert.InRange(bar.Center.X, 99, 100);
        Assert.InRange(bar.Center.Y, 79, 80);

        // A filled disc of radius 40 centred at (100, 80); the circularity floor of 0.82 leaves
        // room for a pixelated circle.
        RoiFeature disc = Extract(image => Cv.Cv2.Circle(image, 100, 80, 40, Cv.Scalar.All(40), -1));
        Assert.Equal(RoiShapeType.Circle, disc.ShapeType);
        Assert.InRange(disc.Circularity, 0.82, 1.0);
        Assert.InRange(disc.Center.X, 99, 101);

        // The same bar moved to x = 0 touches the left edge, which must make the feature invalid
        // with the edge or incomplete reason.
        RoiFeature cut = Extract(image => Cv.Cv2.Rectangle(image, new Cv.Rect(0, 55, 100, 50), Cv.Scalar.All(40), -1));
        Assert.False(cut.IsValid);
        Assert.Equal("目标贴边或残缺", cut.FailReason);

        // A canvas with nothing drawn yields no target, and the feature is invalid.
        Assert.False(Extract(_ => { }).IsValid);
    }

    [Fact]
    public void EvaluationNamesTheFirstFailedCheck()
    {
        // Builds a rule with tight limits around the measured feature, so the unchanged bar
        // passes. The standard centre (90, 85) and the standard angle of Angle - 2 give known
        // offsets to assert.
        DetectRule Rule(RoiFeature feature) => new()
        {
            ExpectedShape = RoiShapeType.Rectangle,
            EnableAspectRatio = true,
            MinArea = feature.Area - 10, MaxArea = feature.Area + 10,
            MinCircularity = feature.Circularity - 0.01,
            MinAspect = feature.Aspect - 0.1, MaxAspect = feature.Aspect + 0.1,
            StandardCenterX = 90, StandardCenterY = 85, StandardAngle = feature.Angle - 2,
        };
        RoiFeature bar = Bar();
        Assert.True(CvHelper.EvaluateRoiFeature(bar, Rule(bar)));
        // The offsets are the measured centre minus the standard centre, compared to 6 decimals;
        // for example, a centre X of 99.5 gives 9.5.
        Assert.Equal(bar.Center.X - 90, bar.OffsetX, 6);
        Assert.Equal(bar.Center.Y - 85, bar.OffsetY, 6);
        // The angle offset is the measured angle minus the standard angle, and the rule set the
        // standard 2 below, so the offset is 2.
        Assert.Equal(2, bar.AngleOffset, 6);

        // Each case changes one thing in an otherwise passing rule and names the reason text
        // expected first. The angle case turns the angle check on with a window of Angle + 1 to
        // Angle + 2, which excludes the measured angle.
        var failures = new (string Reason, Action<DetectRule> Change)[]
        {
            // The shape is checked before the area, so with both wrong the shape is named.
            ("形状不匹配", rule => { rule.ExpectedShape = RoiShapeType.Circle; rule.MinArea = 1e9; }),
            ("面积超限", rule => rule.MinArea = bar.Area + 1),
            ("圆度过低", rule => rule.MinCircularity = 0.99),
            ("长宽比超限", rule => rule.MaxAspect = 1.5),
            ("角度超限", rule => { rule.EnableAngle = true; rule.MinAngle = bar.Angle + 1; rule.MaxAngle = bar.Angle + 2; }),
        };
        foreach (var (reason, change) in failures)
        {
            // Evaluation writes its result onto the feature, so every case measures a fresh bar
            // and builds its rule from that bar.
            RoiFeature feature = Bar();
            DetectRule rule = Rule(feature);
            change(rule);
            Assert.False(CvHelper.EvaluateRoiFeature(feature, rule), reason);
            // Only the leading reason text is compared, so anything appended after it does not
            // matter.
            Assert.StartsWith(reason, feature.FailReason);
        }
        // The null-forgiving operator lets a null rule through the compiler; the call must still
        // fail and record its reason on the bar.
        Assert.False(CvHelper.EvaluateRoiFeature(bar, null!));
        Assert.Equal("规则为空", bar.FailReason);
        // An invalid feature fails before its rule is looked at, even though the rule would pass
        // the bar.
        RoiFeature nothing = Extract(_ => { });
        Assert.False(CvHelper.EvaluateRoiFeature(nothing, Rule(bar)));
        Assert.Equal("目标无效", nothing.FailReason);
    }
}

/// <summary>
/// The vision page of the controller window on the virtual camera (stubs/MvCamCtrl), whose frames
/// are image files written here; the MCU is a fed transport.
/// </summary>
// Signing in sets the shared UI language, so this runs apart from the language tests.
[Collection(nameof(LocalizationTests))]
public sealed class VisionWindowTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so frame files of tests running in parallel do not
    /// collide.
    /// </summary>
    private readonly string _folder = TestFolders.Create();

    public void Dispose()
    {
        // Clears the camera image variable so the virtual camera in a later test does not serve
        // this test's deleted file.
        Environment.SetEnvironmentVariable("SYNEREX_VCAM_IMAGE", null);
        TestFolders.Delete(_folder);
    }

    /// <summary>A 640x480 frame with a dark bar of the given size at the given place.</summary>
    private string Frame(string name, int x, int y, int width = 120, int height = 60)
    {
        using Cv.Mat image = VisionFeatureTests.Canvas(640, 480);
        // Thickness -1 fills the rectangle. With the defaults, a frame at (100, 100) holds a bar
        // covering 100..219 by 100..159, centred at (160, 130).
        Cv.Cv2.Rectangle(image, new Cv.Rect(x, y, width, height), Cv.Scalar.All(40), -1);
        string path = Path.Combine(_folder, name + ".png");
        Cv.Cv2.ImWrite(path, image);
        return path;
    }

    /// <summary>The controller window on a fake MCU, connected, holding the configuration mode, on
    /// the vision page; message boxes are answered and their texts kept.</summary>
    private sealed class Window : IDisposable
    {
        /// <summary>
        /// Manager and Mcu come as a pair from FakeMcu.Attach. Commands the window sends are read
        /// back from Mcu.Commands, and frames from the MCU are fed through Manager.
        /// </summary>
        internal readonly SerialPortManager Manager;
        internal readonly FakeMcu Mcu;
        internal readonly MainForm Form;
        /// <summary>
        /// Every modal dialog seen adds one entry, joining its string field values and control
        /// texts; the tests assert on these texts, for example that none appeared.
        /// </summary>
        internal readonly List<string> Dialogs = new();
        internal string TemplateName = "";
        /// <summary>
        /// A WinForms timer ticks on the UI thread, including inside a dialog's modal loop, so the
        /// blocking ShowDialog calls the window makes can be answered.
        /// </summary>
        private readonly System.Windows.Forms.Timer _dialogs = new() { Interval = 50 };

        internal Window()
        {
            // The built-in user is signed in before the form is built; signing in sets the shared
            // UI language.
            SignInBuiltIn();
            (Manager, Mcu) = FakeMcu.Attach();
            // The fed MCU is given the NoEStopButtons handler before the form starts talking to
            // it.
            Mcu.Handler = FakeMcu.NoEStopButtons();
            Form = new MainForm(Manager, "test", () => { });
            Form.Show();
            // The startup-load and session flags are private fields and are set by reflection, in
            // this order: the load flag, then the external connection, then the session
            // authorization.
            Set("_startupMcuLoadStarted", true);
            Manager.MarkExternalConnected(mcuUartPortId: 0);
            Set("_hostConfigSessionAuthorized", true);
            // A first heartbeat at (0, 0) reports configuration mode held by this link.
            Heartbeat(0, 0);
            Find<TabControl>("tabMain").SelectedTab = Find<TabPage>("tabpageVision");
            // Two screen pixels an image pixel, from the corner: a drag hits the pixels it names.
            Camera.Dock = DockStyle.None;
            Camera.Bounds = new Rectangle(0, 0, 1280, 960);
            // Each tick looks only at modal open forms, so the main window itself is never
            // recorded or closed.
            _dialogs.Tick += (_, _) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    var controls = dialog.Controls.Cast<Control>().ToList();
                    Dialogs.Add(string.Join(" ", dialog.GetType().GetFields(Any).Where(field => field.FieldType == typeof(string))
                        .Select(field => (string?)field.GetValue(dialog)).Concat(controls.Select(control => control.Text))));
                    // Template dialogs are filled or picked by TemplateName. Any other dialog gets
                    // Yes if it has a Yes button and OK otherwise, which closes it.
                    if (dialog is ProgramTemplateSaveDialog)
                        SaveOrPickTemplate(dialog, TemplateName);
                    else
                        dialog.DialogResult = AsksYesNo(dialog) ? DialogResult.Yes : DialogResult.OK;
                }
            };
            _dialogs.Start();
            // Half a second of pumping lets the form finish showing and handle the first heartbeat
            // before a test acts.
            Pump(0.5);
        }

        internal VisionControl Camera => Find<VisionControl>("UserVisionControl");

        /// <summary>
        /// Single throws if the name is missing or matches more than one control, so a renamed
        /// control fails loudly.
        /// </summary>
        internal T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        internal object? Get(string field) => WindowDriver.Get(Form, field);

        internal void Set(string field, object? value) => WindowDriver.Set(Form, field, value);

        internal object? Call(string method, params object?[] args) => WindowDriver.Call(Form, method, args);

        internal void Click(string name)
        {
            // PerformClick runs the click handler synchronously; the pump afterwards lets posted
            // work and dialogs complete.
            Find<Button>(name).PerformClick();
            Pump(0.3);
        }

        /// <summary>A heartbeat at machine position X, Y, in configuration mode held by this link.</summary>
        internal void Heartbeat(int x, int y)
        {
            // Only the fields the code sets carry values: X and Y are written in the machine's
            // byte order at the start, and the two bytes near the end hold the mode and the owning
            // UART.
            var payload = new byte[93];
            BitConverter.GetBytes(x).CopyTo(payload, 0);
            BitConverter.GetBytes(y).CopyTo(payload, 4);
            BitConverter.GetBytes(ulong.MaxValue).CopyTo(payload, 24);
            for (int offset = 54; offset < 76; offset++)
                payload[offset] = 0xFF;
            payload[85] = (byte)SYSTEM_MODE.MODE_CONFIG;
            payload[86] = (byte)CONFIG_OWNER.UART1;
            // Frame 0x04 wraps the payload after a leading zero byte and is delivered as if it
            // came from the link.
            Manager.FeedExternalData(FakeMcu.Frame(0x04, [0x00, .. payload]));
            Pump(0.3);
        }

        /// <summary>Vision on (as a saved or read configuration turns it on) with the camera serving
        /// <paramref name="image"/>; the live view has shown a frame.</summary>
        internal void EnableVision(string image)
        {
            // Vision is switched off first, which drops the last viewed frame, so the wait below
            // sees a frame from the new image and not the old one.
            Call("ApplyVisionEnabledRuntime", false);
            Pump(0.2);
            // The image path must be set before vision turns on, because the virtual camera is
            // opened by the enabling call.
            Environment.SetEnvironmentVariable("SYNEREX_VCAM_IMAGE", image);
            Find<CheckBox>("checkBoxVisionEnabled").Checked = true;
            Call("ApplyVisionEnabledRuntime", true);
            // Waits up to 5 seconds for the view's private bitmap to appear; on timeout the loop
            // simply ends and later assertions fail.
            for (var until = DateTime.UtcNow.AddSeconds(5); ViewedFrame() == null && DateTime.UtcNow < until;)
                Pump(0.1);
        }

        internal Bitmap? ViewedFrame() => (Bitmap?)typeof(VisionControl).GetField("_bitmap", Any)!.GetValue(Camera);

        /// <summary>A left drag on the view from one image point to another.</summary>
        internal void Drag(Rectangle imageRect)
        {
            // The view was sized to 1280 x 960 over a 640 x 480 frame, so image point (80, 80) is
            // client point (160, 160) and (250, 180) is (500, 360).
            static Point Client(int x, int y) => new(2 * x, 2 * y);
            // The protected mouse handlers are invoked by reflection with a left-button event, so
            // no real input device is needed.
            void Mouse(string handler, Point at) =>
                typeof(VisionControl).GetMethod(handler, Any)!.Invoke(Camera, [new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0)]);
            Mouse("OnMouseDown", Client(imageRect.Left, imageRect.Top));
            Mouse("OnMouseMove", Client(imageRect.Right, imageRect.Bottom));
            Mouse("OnMouseUp", Client(imageRect.Right, imageRect.Bottom));
            Pump(0.2);
        }

        /// <summary>
        /// Reads the form's private roiList and returns a copy, so later changes to the form's list
        /// do not show in it.
        /// </summary>
        internal List<VisionROIDefine> Rois => ((IEnumerable<VisionROIDefine>)Get("roiList")!).ToList();

        public void Dispose()
        {
            // The dialog timer stops first, so nothing answers dialogs while the window closes.
            _dialogs.Dispose();
            // Closes at once, not after giving the configuration mode back.
            Set("_hostConfigSessionAuthorized", false);
            // Close runs the form's closing logic; Dispose then releases the handle and controls.
            Form.Close();
            Form.Dispose();
        }
    }

    [Fact]
    public void LiveViewShowsTheCameraUntilVisionIsDisabled()
    {
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        Assert.True(CameraManager.Instance.IsGrabbing);
        Bitmap frame = window.ViewedFrame()!;
        Assert.Equal(new Size(640, 480), frame.Size);
        // In the 640 x 480 frame, (150, 130) lies inside the bar at 100..219 by 100..159 and reads
        // dark 40, while (50, 50) lies outside and reads grey 200.
        Assert.Equal(40, frame.GetPixel(150, 130).R);
        Assert.Equal(200, frame.GetPixel(50, 50).R);

        window.Call("ApplyVisionEnabledRuntime", false);
        Pump(0.3);
        // Turning vision off must close the camera as well as stop it grabbing, and it clears the
        // viewed bitmap.
        Assert.False(CameraManager.Instance.IsOpened);
        Assert.Null(window.ViewedFrame());
        Assert.Empty(window.Dialogs);
    }

    [Fact]
    public void RoiFromTheDrawnRectanglePassesOnItsFrameAndFailsOnAChangedOneOrAStricterRule()
    {
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        // The heartbeat position (1200, 3400) becomes the new ROI's machine coordinates Mx and My.
        window.Heartbeat(1200, 3400);
        // The dragged rectangle 80..250 by 80..180 encloses the whole bar with a margin on every
        // side, so the bar does not touch the ROI's edge.
        window.Drag(new Rectangle(80, 80, 170, 100));
        window.Click("btnAddRoi");

        VisionROIDefine roi = Assert.Single(window.Rois);
        Assert.Equal((0, "PCBROI", new Rectangle(80, 80, 170, 100), 1200d, 3400d),
            (roi.Id, roi.Name, new Rectangle(roi.X, roi.Y, roi.Width, roi.Height), roi.Mx, roi.My));
        Assert.Equal(RoiShapeType.Rectangle, roi.Rule.ExpectedShape);
        // The property grid shows the ROI's own rule object, so editing the grid edits the ROI.
        Assert.Same(roi.Rule, window.Find<PropertyGrid>("pgRoiRule").SelectedObject);

        window.Click("btnEvaluateRoi");
        Assert.True(roi.Feature.Passed, roi.Feature.FailReason);
        // On the frame the ROI was taken from, the offset from its standard centre is zero.
        Assert.Equal(0, roi.Feature.OffsetX, 6);

        // The same bar seen a little larger on the next frame still passes.
        window.EnableVision(Frame("larger", 100, 100, 122, 61));
        // The rule accepts the 122 x 61 bar of 7442 pixels against the original 7200.
        window.Click("btnEvaluateRoi");
        Assert.True(roi.Feature.Passed, roi.Feature.FailReason);

        // A longer bar on the next frame.
        window.EnableVision(Frame("longer", 100, 100, 140));
        // The 140 x 60 bar of 8400 pixels falls outside the rule's area limits, so the area reason
        // comes first.
        window.Click("btnEvaluateRoi");
        Assert.False(roi.Feature.Passed);
        Assert.StartsWith("面积超限", roi.Feature.FailReason);

        // Back on the first frame, a rule edited in the grid to a round target fails it.
        window.EnableVision(Frame("a", 100, 100));
        ((DetectRule)window.Find<PropertyGrid>("pgRoiRule").SelectedObject).ExpectedShape = RoiShapeType.Circle;
        // The grid's rule was changed to expect a circle, so the shape check fails first on the
        // same frame that passed before.
        window.Click("btnEvaluateRoi");
        Assert.StartsWith("形状不匹配", roi.Feature.FailReason);
        Assert.Empty(window.Dialogs);
    }

    [Fact]
    public void McuRoiOffsetRequestIsAnsweredInPulsesOfTheRatio()
    {
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        window.Drag(new Rectangle(80, 80, 170, 100));
        window.Click("btnAddRoi");
        VisionROIDefine roi = Assert.Single(window.Rois);
        // The standard angle is set to the measured angle, so the angle does not affect the
        // offsets tested below.
        roi.Rule.StandardAngle = roi.Feature.Angle;
        // The ratio's boxes are on the calibration page, which the window keeps hidden.
        ((TextBox)window.Get("txtRatioPixels")!).Text = "100";
        ((TextBox)window.Get("txtRatioPulses")!).Text = "250";
        // The ratio is 250 pulses for 100 pixels, which is 2.5 pulses per pixel.
        window.Call("ApplyPixelPulseRatioFromUi", false);

        byte[] Request(int roiId)
        {
            // Only commands sent after this count are searched, so earlier replies are not matched
            // twice.
            int before = window.Mcu.Commands.Count;
            // From the transport's own thread, as a link delivers it (the window answers on its UI thread).
            new Thread(() => window.Manager.FeedExternalData(FakeMcu.Frame(0x05, [12, 0, .. BigEndian(roiId)]))).Start();
            // The feeding thread returns at once, and the pump gives the window time to marshal
            // the request and answer it.
            Pump(0.8);
            // Exactly one command 8 must follow each request; its parameters are returned for
            // exact byte comparison.
            var sent = Assert.Single(window.Mcu.Commands.Skip(before), command => command.Command == 8);
            return sent.Parameters;
        }

        // The bar moved 12 px right and 6 px down: 2.5 pulses a pixel.
        window.EnableVision(Frame("moved", 112, 106));
        // The bar moved from (100, 100) to (112, 106), so the pixel offsets 12 and 6 become 30 and
        // 15 pulses at 2.5 per pixel; the ROI id 0 is echoed.
        Assert.Equal<byte[]>([1, 1, .. BigEndian(0), .. BigEndian(0), .. BigEndian(30), .. BigEndian(15), .. BigEndian(0)], Request(0));
        // A bar that fails its rule gets a zero offset, and so does every request with vision off.
        window.EnableVision(Frame("longer", 100, 100, 140));
        // The longer bar fails its area check, so all 16 offset bytes are zero while the id is
        // still echoed.
        Assert.Equal<byte[]>([1, 1, .. BigEndian(0), .. new byte[16]], Request(0));
        window.Find<CheckBox>("checkBoxVisionEnabled").Checked = false;
        // With vision off, the request for id 3 is echoed with a zero offset, even though only the
        // ROI with id 0 exists.
        Assert.Equal<byte[]>([1, 1, .. BigEndian(3), .. new byte[16]], Request(3));
        Assert.Empty(window.Dialogs);
    }

    /// <summary>
    /// Most significant byte first; for example, 30 becomes 0, 0, 0, 30.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    [Fact]
    public void MoveToRoiSendsItsMachinePositionAndRefreshesTheImage()
    {
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        window.Heartbeat(1200, 3400);
        window.Drag(new Rectangle(80, 80, 170, 100));
        window.Click("btnAddRoi");
        window.EnableVision(Frame("moved", 112, 106));

        // Command 9 carries 15 and then the ROI's stored machine position, 1200 and 3400, each
        // big-endian.
        window.Click("btnRunToSelectedRoi");
        Assert.Equal<byte[]>([15, .. BigEndian(1200), .. BigEndian(3400)], window.Mcu.Commands.Last(command => command.Command == 9).Parameters);
        // The moved bar spans x 112..231, so pixel (225, 160) is dark only if the image was taken
        // again after the move; the first bar ended at x 219.
        Assert.Equal(40, window.ViewedFrame()!.GetPixel(225, 160).R);
    }

    /// <summary>Six point pairs of Machine = [2 0 10; 0 3 -5] · vision, exactly.</summary>
    internal static void FillExactPointPairs(DataGridView points)
    {
        (double X, double Y)[] vision = [(0, 0), (100, 0), (0, 100), (100, 100), (50, 20), (300, 200)];
        // Only the existing rows 0 to 5 are written; the grid must already hold six rows, since
        // none are added here.
        for (int row = 0; row < vision.Length; row++)
        {
            points.Rows[row].Cells["Vx"].Value = vision[row].X;
            points.Rows[row].Cells["Vy"].Value = vision[row].Y;
            // Machine X = 2 · Vx + 10 and machine Y = 3 · Vy − 5; for example, (300, 200) becomes
            // (610, 595).
            points.Rows[row].Cells["Mx"].Value = 2 * vision[row].X + 10;
            points.Rows[row].Cells["My"].Value = 3 * vision[row].Y - 5;
        }
    }

    [Fact]
    public void AffineMatricesFromExactPointPairsMapTheDrawnCentre()
    {
        using var window = new Window();
        FillExactPointPairs(window.Find<DataGridView>("dgvMatrixPoints"));
        TabControl directions = window.Find<TabControl>("tabCalAffine");
        // The V2M tab is selected before calculating, so the vision-to-machine matrix is the one
        // computed.
        directions.SelectedTab = window.Find<TabPage>("tabpageV2M");
        window.Click("btnCalAffineMatrix");

        var matrix = ((AffineData)window.Get("affineData")!).affineMatrixVtoM!;
        double[] expected = [2, 0, 10, 0, 3, -5];
        // The six matrix entries are read row by row and each must be within 1e-6 of 2, 0, 10, 0,
        // 3, −5.
        Assert.All(matrix.SelectMany(row => row).Zip(expected, (actual, wanted) => actual - wanted), error => Assert.InRange(error, -1e-6, 1e-6));
        Assert.Contains("10.0000", window.Find<Label>("lblMatrixV2M").Text);

        // The centre of the bar drawn on the image goes into the test: (160, 130) → (330, 385).
        window.EnableVision(Frame("a", 100, 100));
        window.Drag(new Rectangle(80, 80, 170, 100));
        window.Click("btnTestMatrix");
        // The tested point is the bar's measured centre (160, 130), not the dragged rectangle's
        // centre (165, 130): 2 · 160 + 10 = 330 and 3 · 130 − 5 = 385.
        Assert.Equal("M_X:330.0000  M_Y:385.0000", window.Find<Label>("lblTestV2M").Text);

    }

    [Fact]
    public void ResetVisionGoesLiveAndForgetsTheCentre()
    {
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        window.Drag(new Rectangle(80, 80, 170, 100));
        // After a drag, the stored centre is the bar's measured X of 160.
        Assert.Equal(160, window.Get("latestSelectedCvCenterX"));

        // The view's second context-menu item is clicked directly; the pump lets its handler run.
        window.Camera.ContextMenuStrip!.Items[1].PerformClick();
        Pump(0.3);
        Assert.Equal(0, window.Get("latestSelectedCvCenterX"));
        // The live view must be unfrozen after the reset, read from the view's private field.
        Assert.False((bool)typeof(VisionControl).GetField("_frozen", Any)!.GetValue(window.Camera)!);
        Assert.False(window.Camera.TryGetCurrentRoiResult(out _, out _, out _));
    }

    [Fact]
    public void JogMovesByTheChosenStepAndShowsTheHeartbeatPosition()
    {
        using var window = new Window();
        var editor = (TaskEditorFloatingForm)window.Get("_taskEditorWindow")!;
        editor.Show();
        Pump(0.3);
        T Part<T>(string name) where T : Control => (T)editor.JogControl.Controls.Find(name, true).Single();
        Part<RadioButton>("rbStep100").Checked = true;
        Part<Button>("btnYMinus").PerformClick();
        Pump(0.3);
        // With the 100 step chosen, pressing Y minus sends command 9 with exactly these four
        // bytes.
        Assert.Equal<byte[]>([1, 0, 0, 100], window.Mcu.Commands.Last(command => command.Command == 9).Parameters);

        window.Heartbeat(1200, 3400);
        // The jog panel's position labels show the heartbeat's X and Y as plain integers.
        Assert.Equal(("1200", "3400"), (Part<Label>("lblXValue").Text, Part<Label>("lblYValue").Text));
    }

    /// <summary>In a test host process of its own: the templates go to that process's own data folder.</summary>
    [Fact]
    public void RoiAffineAndRatioTemplatesComeBack() => OwnHostProcess.Run(typeof(VisionWindowTests), nameof(RoiAffineAndRatioTemplatesComeBack), () =>
    {
        // This runs in a child process, so the templates saved here go to that process's data
        // folder and not the main run's.
        using var window = new Window();
        window.EnableVision(Frame("a", 100, 100));
        window.Drag(new Rectangle(80, 80, 170, 100));
        window.Click("btnAddRoi");
        DataGridView points = window.Find<DataGridView>("dgvMatrixPoints");
        // The grid keeps the rows that have a vision X.
        window.Click("btnAddVxy");
        points.Rows[0].Cells["Wx"].Value = 12.5;
        var pixels = (TextBox)window.Get("txtRatioPixels")!;
        var pulses = (TextBox)window.Get("txtRatioPulses")!;
        (pixels.Text, pulses.Text) = ("100", "250");
        // Each kind is saved through its private Save method, with TemplateName set first so the
        // save dialog is typed that name.
        foreach (string kind in new[] { "Roi", "Affine", "PixelRatio" })
        {
            window.TemplateName = "v1-" + kind;
            window.Call("Save" + kind + "Template");
        }

        // The ROI, the matrix points and the ratio are cleared or reset, so each value asserted
        // after loading must have come from the templates.
        window.Click("btnDeleteRoi");
        window.Click("btnClearMatrixToZero");
        (pixels.Text, pulses.Text) = ("1", "1");
        Assert.Empty(window.Rois);

        window.TemplateName = "v1-Roi";
        // On loading, the dialog's read-only box makes the handler pick the row whose first cell
        // equals TemplateName.
        window.Click("btnLoadRoiFromFile");
        VisionROIDefine roi = Assert.Single(window.Rois);
        Assert.Equal((0, "PCBROI", new Rectangle(80, 80, 170, 100), RoiShapeType.Rectangle),
            (roi.Id, roi.Name, new Rectangle(roi.X, roi.Y, roi.Width, roi.Height), roi.Rule.ExpectedShape));
        window.TemplateName = "v1-Affine";
        window.Click("btnLoadAffineFromFile");
        // Both the vision X from the drawn centre and the typed Wx of 12.5 come back in row 0.
        Assert.Equal((160d, 12.5), (Convert.ToDouble(points.Rows[0].Cells["Vx"].Value), Convert.ToDouble(points.Rows[0].Cells["Wx"].Value)));
        // The ratio's load button stands on the hidden calibration page.
        window.TemplateName = "v1-PixelRatio";
        window.Call("LoadPixelRatioTemplate");
        // Loaded ratio values are shown with four decimals.
        Assert.Equal(("100.0000", "250.0000"), (pixels.Text, pulses.Text));
        // No dialog text may contain a failure word, in Chinese or English.
        Assert.DoesNotContain(window.Dialogs, text => text.Contains("失败") || text.Contains("failed"));
    });
}
