/*
 * Holds the main window's shared state: protocol constants for the MCU link, the byte layout of
 * the heartbeat frame, command timeouts, default motion and homing settings, per-slot arrays for
 * the program slots, and the controls and flags that the form's other methods read and write.
 * Almost every member is a constant or a field with an initial value, so the order of declaration
 * carries no logic. Several constants do depend on each other. The heartbeat offsets chain end to
 * end up to 93 bytes, the per-slot arrays are all sized by ProgramSlotCount, and the program value
 * indices fall into separate ranges (60..61, 64..87, 88..95, 96 upward). Three lock objects, one
 * semaphore and two cancellation sources are created together with the form.
 */
using OpenCvSharp;
using OpenCvSharp.Flann;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dalbezo.Accounts;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using SyneRex.Updates;
using Npgsql;
using Dalbezo.Data;
using Clipboard = System.Windows.Forms.Clipboard;
using Color = System.Drawing.Color;
using ColorDialog = System.Windows.Forms.ColorDialog;
using IComparer = System.Collections.IComparer;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using DragAction = System.Windows.Forms.DragAction;
using DragEventArgs = System.Windows.Forms.DragEventArgs;
using Encoding = System.Text.Encoding;
using MessageBox = System.Windows.Forms.MessageBox;
using Path = System.IO.Path;
using SchemaColumnPair = System.ValueTuple<string, string>;
using System.Threading.Tasks;
namespace SyneRex;
public partial class MainForm : Form
{
    /// <summary>
    /// Created together with the form, so this field is never null before the constructor body
    /// runs.
    /// </summary>
    private AffineData affineData = new AffineData();
    /// <summary>
    /// Ordinary commands wait 2 s. Configuration writes, homing and reinitialization get 10 s, 30 s
    /// and 120 s respectively.
    /// </summary>
    private const int CMD_TIMEOUT_MS = 2000;
    private const int CMD_TIMEOUT_SET_CONFIG_MS = 10000;
    /// <summary>
    /// At DefaultHomeSearchRateHz (4000 Hz), 30 s covers 120000 pulses, which is close to four
    /// times the 31360-pulse X and Y travel.
    /// </summary>
    private const int CMD_TIMEOUT_HOMING_MS = 30000;
    /// <summary>
    /// 120000 ms is 2 minutes, far longer than the 2-second default used for ordinary commands.
    /// </summary>
    private const int CMD_TIMEOUT_SYSTEM_REINITIALIZE_MS = 120000;
    /// <summary>
    /// This is 500 ms shorter than CMD_TIMEOUT_MS. One timed-out attempt plus the 200 ms retry
    /// delay takes 1.7 s, which still fits inside the 3000 ms ROI_OFFSET_MAX_WAIT_MS.
    /// </summary>
    private const int ROI_OFFSET_SEND_TIMEOUT_MS = 1500;
    private const int ROI_OFFSET_RETRY_DELAY_MS = 200;
    /// <summary>
    /// The two run-all modes are 1 and 2, so a mode byte of 0 matches neither of them.
    /// </summary>
    private const byte PROGRAM_RUN_ALL_MODE_SINGLE = 1;
    private const byte PROGRAM_RUN_ALL_MODE_CONTINUOUS = 2;
    private const int ROI_OFFSET_DEBOUNCE_MS = 600;
    /// <summary>
    /// The 3000 ms maximum wait is five times the 600 ms debounce, so a stream of changes still
    /// gets sent within 3 s.
    /// </summary>
    private const int ROI_OFFSET_MAX_WAIT_MS = 3000;
    private const byte ROI_OFFSET_RECORD_TYPE = 1;
    private const byte ROI_OFFSET_RECORD_TOTAL_COUNT = 1;
    /// <summary>
    /// Both signs are +1, so multiplying an offset by them leaves it unchanged. Setting either one
    /// to -1 would invert that axis.
    /// </summary>
    private const int ROI_OFFSET_SIGN_X = 1;
    private const int ROI_OFFSET_SIGN_Y = 1;
    /// <summary>
    /// "PCBROI" does not begin with "MROI", so a prefix test for material ROIs can never pick up
    /// the PCB ROI.
    /// </summary>
    private const string ROI_NAME_PCB = "PCBROI";
    private const string ROI_NAME_MATERIAL_PREFIX = "MROI";
    /// <summary>
    /// Zero is reserved for "no request", so a real request id must be non-zero to be told apart
    /// from it.
    /// </summary>
    private const int ROI_REQUEST_NONE_ID = 0;
    /// <summary>
    /// These must agree with DefaultAxisMaxX/Y/Z below, which hold the same numbers.
    /// </summary>
    private const int AXIS_MAX_X = 31360;
    /// <summary>
    /// Y has the same travel as X. Z's 10240 is about a third of that (10240 / 31360 ≈ 0.33).
    /// </summary>
    private const int AXIS_MAX_Y = 31360;
    private const int AXIS_MAX_Z = 10240;
    /// <summary>
    /// A reentrancy flag. It starts false and is meant to stop changes to the button from feeding
    /// back into its own handlers.
    /// </summary>
    private bool _updatingMaintainedOperationButton;
    /// <summary>
    /// Starts false. It pairs with _homeCommandStartedUtc, which records a UTC timestamp so elapsed
    /// time is not affected by local clock changes.
    /// </summary>
    private bool _homeCommandInFlight;
    private DateTime _homeCommandStartedUtc;
    /// <summary>
    /// Rectangle is a struct, so this starts as an empty rectangle at (0,0) with size 0×0, never
    /// null.
    /// </summary>
    private Rectangle selectedBaseRoiRect;
    private const string SingleTaskTemplateScope = "Slot";
    private const string WholeMachineTemplateScope = "Project";
    /// <summary>
    /// There are 16 slots, one per picture box pbCalib01..pbCalib16, and every element starts null.
    /// Valid indices are 0..15, and calibIdx starts at 0.
    /// </summary>
    private readonly Mat[] calibImgs = new Mat[16];
    private int calibIdx;
    /// <summary>
    /// Both are OpenCvSharp Mat references and stay null until a calibration result is assigned.
    /// </summary>
    private Mat cameraMatrix;
    private Mat distCoeffs;
    /// <summary>
    /// Both lists start empty. When they are passed to OpenCV camera calibration, they must hold
    /// one entry per view, in the same order.
    /// </summary>
    private List<Mat> objPtsList = [];
    private List<Mat> imgPtsList = [];
    /// <summary>
    /// These section keys are dotted names and all differ from each other, so no two template kinds
    /// share a section.
    /// </summary>
    private const string PointMatrixTemplateSection = "Program.Points";
    private const string DisplayNameTemplateSection = "Dictionary.DisplayNames";
    private const string CommonMotionTemplateSection = "Motion.Common";
    private const string InterpolationMotionTemplateSection = "Motion.Interpolation";
    private const string NonInterpolationMotionTemplateSection = "Motion.NonInterpolation";
    /// <summary>
    /// These buttons are created in code instead of being declared by the designer. Because the
    /// fields are readonly, the button instances are never replaced.
    /// </summary>
    private readonly Button _btnSavePointMatrixTemplate = new();
    private readonly Button _btnSaveDisplayNameTemplate = new();
    private readonly Button _btnReadDisplayNamesFromMcu = new();
    private readonly Button _btnSavePixelRatioTemplate = new();
    private readonly Button _btnLoadPixelRatioTemplate = new();
    private bool _configurationTemplateUiInitialized;
    private readonly ConnectionDurationTracker _connectionDuration = new();
    /// <summary>
    /// Starts null, unlike roiList, which begins as an empty BindingList.
    /// </summary>
    private List<VisionROIDefine> _roiDefines;
    private string dataDir;
    /// <summary>
    /// 16 bytes give one 32-bit value to each of the four axes X, Y, Z and R.
    /// </summary>
    private const int HEARTBEAT_AXIS_BYTES = 16;
    /// <summary>
    /// One 4-byte word holds 32 bits, which exactly covers the 32 Y outputs. The 40 X inputs need
    /// more than one word.
    /// </summary>
    private const int HEARTBEAT_IO_WORD_BYTES = 4;
    /// <summary>
    /// 8 bytes give 64 bits per group, which covers both the 40 X inputs and the 32 Y outputs.
    /// </summary>
    private const int HEARTBEAT_IO_GROUP_BYTES = 8;
    /// <summary>
    /// These buffers are 16 bytes even though each I/O group in the frame is only 8 bytes wide.
    /// </summary>
    private const int HEARTBEAT_IO_BYTES = 16;
    /// <summary>
    /// The 32 Y outputs take 4 of the 8 bytes in this group (bytes 16..19 if packed from the
    /// start).
    /// </summary>
    private const int HEARTBEAT_Y_STATUS_OFFSET = 16;
    /// <summary>
    /// The 40 X inputs take 5 of the 8 bytes in this group (bytes 24..28 if packed from the start).
    /// </summary>
    private const int HEARTBEAT_X_STATUS_OFFSET = 24;
    private const int HEARTBEAT_LCM_INFO_OFFSET = 32;
    /// <summary>
    /// Two bytes is the combined size of the two byte fields heartbeatLcmId and heartbeatLcState.
    /// </summary>
    private const int HEARTBEAT_LCM_INFO_BYTES = 2;
    /// <summary>
    /// With one byte per slot, slot n's state byte sits at 34 + n. For example, test slot 10 is at
    /// byte 44.
    /// </summary>
    private const int HEARTBEAT_PROGRAM_TASK_STATE_OFFSET = 34;
    /// <summary>
    /// This matches ProgramSlotCount, so there is one state byte per slot, including test slot 10.
    /// </summary>
    private const int HEARTBEAT_PROGRAM_TASK_STATE_COUNT = 11;
    /// <summary>
    /// Only one byte lies between the task states (ending at 44) and the counter (starting at 46),
    /// so the system error has to fit in a single byte here.
    /// </summary>
    private const int HEARTBEAT_SYS_ERROR_OFFSET = 45;
    private const int HEARTBEAT_COUNTER_OFFSET = 46;
    /// <summary>
    /// Eight bytes is the combined size of the two int fields heartbeatCountFrom and
    /// heartbeatTotalCount.
    /// </summary>
    private const int HEARTBEAT_COUNTER_BYTES = 8;
    /// <summary>
    /// The 11 rows of 2 bytes fill bytes 54..75, which ends exactly where the error summary starts
    /// at 76.
    /// </summary>
    private const int HEARTBEAT_PROGRAM_TASK_ROW_OFFSET = 54;
    /// <summary>
    /// Two bytes is the size of a ushort, matching HEARTBEAT_PROGRAM_TASK_ROW_NONE. Slot n's row
    /// sits at 54 + 2n, so slot 10 uses bytes 74..75.
    /// </summary>
    private const int HEARTBEAT_PROGRAM_TASK_ROW_BYTES = 2;
    private const int HEARTBEAT_ERROR_SUMMARY_OFFSET = 76;
    /// <summary>
    /// The nine bytes 76..84 end one byte before the mode field at 85.
    /// </summary>
    private const int HEARTBEAT_ERROR_SUMMARY_BYTES = 9;
    private const int HEARTBEAT_SYSTEM_MODE_OFFSET = 85;
    private const int HEARTBEAT_MODE_BYTES = 2;
    private const int HEARTBEAT_MACHINE_ACCESS_OFFSET = 87;
    /// <summary>
    /// Six bytes from offset 87 reach byte 92, the last byte counted in HEARTBEAT_BASELINE_BYTES.
    /// </summary>
    private const int HEARTBEAT_MACHINE_ACCESS_BYTES = 6;
    /// <summary>
    /// The heartbeat frame is laid out back to back, so each offset is the previous offset plus its
    /// field size: 16 axis bytes (0..15), Y status 8 bytes (16..23), X status 8 bytes (24..31), LCM
    /// info 2 bytes (32..33), 11 task states (34..44), system error (45), counter 8 bytes (46..53),
    /// 11 task rows of 2 bytes each (54..75), error summary 9 bytes (76..84), mode 2 bytes (85..86)
    /// and machine access 6 bytes (87..92). That totals 93 bytes, and changing any one size shifts
    /// every later offset.
    /// </summary>
    private const int HEARTBEAT_BASELINE_BYTES = 93;
    private const byte ERROR_PROTOCOL_VERSION = 1;
    /// <summary>
    /// The fixed codes are 1..4, all well below ERROR_CODE_CUSTOM_FIRST.
    /// </summary>
    private const ushort ERROR_CODE_LEGACY_CONDITION_TIMEOUT = 1;
    private const ushort ERROR_CODE_PROGRAM_EXECUTION = 2;
    private const ushort ERROR_CODE_MOTION_LIMIT = 3;
    private const ushort ERROR_CODE_COUNTER_FLASH = 4;
    /// <summary>
    /// Custom codes occupy 128..255 (128 codes starting at 128), leaving everything below 128 for
    /// the fixed codes above.
    /// </summary>
    private const ushort ERROR_CODE_CUSTOM_FIRST = 128;
    /// <summary>
    /// 128 codes starting at 128 run up to 255, so every custom code fits in one byte even though
    /// the type is ushort.
    /// </summary>
    private const int ERROR_CODE_CUSTOM_COUNT = 128;
    /// <summary>
    /// A row value of 0xFFFF cannot be a real row index here, so it marks a task with no current
    /// row.
    /// </summary>
    private const ushort HEARTBEAT_PROGRAM_TASK_ROW_NONE = 0xFFFF;
    /// <summary>
    /// Runner statuses 2..5 are named here, and values 0 and 1 have no constant in this list.
    /// </summary>
    private const byte PROGRAM_RUNNER_STATUS_RUNNING = 2;
    private const byte PROGRAM_RUNNER_STATUS_DONE = 3;
    private const byte PROGRAM_RUNNER_STATUS_ERROR = 4;
    private const byte PROGRAM_RUNNER_STATUS_STOPPED = 5;
    private const int MONITOR_HOME_PRECISION_AXIS_BYTES = 10;
    private const int MONITOR_STACK_ITEM_BYTES = 5;
    /// <summary>
    /// This equals DisplayUartPortCount (5).
    /// </summary>
    private const int MonitorUartTaskCount = 5;
    private const int X_IO_STATUS_COUNT = 40;
    /// <summary>
    /// The X inputs number 40 and the Y outputs 32, which sets the sizes of xStateCheckBoxes and
    /// yStateButtons.
    /// </summary>
    private const int Y_IO_STATUS_COUNT = 32;
    /// <summary>
    /// At 8 columns, 24 legacy outputs fill 3 rows and 32 outputs fill 4.
    /// </summary>
    private const int LEGACY_Y_IO_STATUS_COUNT = 24;
    /// <summary>
    /// At 8 columns, output n falls in row n / 8 and column n % 8. For example, Y18 is in row 2,
    /// column 2.
    /// </summary>
    private const int Y_IO_STATUS_COLUMNS = 8;
    /// <summary>
    /// LSB-first means bit 0 of each byte is the lowest-numbered point. For example, input 9 is
    /// byte 9 / 8 = 1, bit 9 % 8 = 1.
    /// </summary>
    private const bool IO_BIT_LSB_FIRST = true;
    /// <summary>
    /// This has the same value as IO_SWITCH_TOGGLE (2).
    /// </summary>
    private const byte IO_SWITCH_VALUE = 2;
    /// <summary>
    /// Close, open and toggle are 0, 1 and 2.
    /// </summary>
    private const byte IO_SWITCH_CLOSE = 0;
    private const byte IO_SWITCH_OPEN = 1;
    private const byte IO_SWITCH_TOGGLE = 2;
    /// <summary>
    /// Index 10 refers to X10, the input shown by checkBoxX10.
    /// </summary>
    private const int ROI_MATERIAL_SEND_REQUIRED_X_INDEX = 10;
    /// <summary>
    /// A maximum of 3 puts four outputs, Y0..Y3, in this range.
    /// </summary>
    private const int Y_READONLY_MAX_INDEX = 3;
    /// <summary>
    /// This is the same output index as DefaultPickIoIndex (18).
    /// </summary>
    private const int VACUUM_Y_IO_INDEX = 18;
    /// <summary>
    /// These section keys are all distinct strings, so each kind of setting has its own section.
    /// </summary>
    private const string UiSettingsDatabaseSection = "Ui.Preferences";
    private const string UiTextDatabaseSection = "Ui.TextResources";
    private const string PixelPulseRatioDatabaseSection = "Vision.PixelPulseRatio";
    private const string RoiDatabaseSection = "Vision.RoiDefinitions";
    private const string AffineDatabaseSection = "Vision.AffineCalibration";
    /// <summary>
    /// Version text kept as a literal string.
    /// </summary>
    private const string AppFallbackVersion = "4.15";
    private const string AutomaticUpdateCheckDatabaseSection = "Updates.LastAutomaticCheck";

    private const int DisplayUartPortCount = 5;
    /// <summary>
    /// This is one more than the 40 physical X inputs (PhysicalXInputCount).
    /// </summary>
    private const int DisplayXNameCount = 41;
    /// <summary>
    /// This matches the eight designer buttons buttonM0..buttonM7 and the length of
    /// motorStateButtons.
    /// </summary>
    private const int DisplayMotorNameCount = 8;
    /// <summary>
    /// Variable indices therefore run 0..19, and ProgramMotionModeVariableIndex is the last of
    /// them.
    /// </summary>
    private const int ProgramVariableCount = 20;
    /// <summary>How many detail lines a mismatch or compatibility message lists before it
    /// summarises the rest as a count.</summary>
    private const int ListedDetailLineLimit = 20;
    /// <summary>
    /// This is the last of the 20 regular variable indices (0..19).
    /// </summary>
    private const byte ProgramMotionModeVariableIndex = 19;
    /// <summary>
    /// Index 255 lies outside the 20 regular variables (0..19), so it cannot collide with them.
    /// </summary>
    private const byte ProgramSystemCountVariableIndex = 255;
    /// <summary>
    /// This is the text form paired with ProgramSystemCountVariableIndex (255).
    /// </summary>
    private const string ProgramSystemCountVariableText = "system_count";
    /// <summary>
    /// The high bit marks a point index that comes from a variable, and the low 8 bits hold the
    /// variable number. For example, 0x80000005 refers to variable 5.
    /// </summary>
    private const uint ProgramPointIndexVariableFlag = 0x80000000;
    /// <summary>
    /// The mask keeps the low 8 bits, so variable numbers 0..255 can be expressed, and the 20
    /// regular variables (0..19) fit well inside that. For example, 0x80000013 &amp; 0xFF gives 19.
    /// </summary>
    private const uint ProgramPointIndexVariableMask = 0x000000FF;
    /// <summary>
    /// Offset ids run 0..7. NoCompensationIdText, being all ones, lies far outside that range.
    /// </summary>
    private const uint OffsetIdCount = 8;
    /// <summary>
    /// This is the decimal text of uint.MaxValue (0xFFFFFFFF), the same all-ones value used by
    /// ProgramJumpIfInputCurrentRowTarget and SystemButtonInputUnused.
    /// </summary>
    private const string NoCompensationIdText = "4294967295";

    /// <summary>
    /// Both buffers start zeroed. Because the fields are readonly, the array references never
    /// change and only their contents can be overwritten.
    /// </summary>
    private readonly byte[] heartbeatYBytes = new byte[HEARTBEAT_IO_BYTES];
    private readonly byte[] heartbeatXBytes = new byte[HEARTBEAT_IO_BYTES];
    /// <summary>
    /// This stays false until the first I/O snapshot has been stored, so the zeroed buffers above
    /// should not be read as real input states before then.
    /// </summary>
    private bool hasHeartbeatIoSnapshot;
    private byte heartbeatLcmId;
    private byte heartbeatLcState;
    private SysErrorCode heartbeatSysError;
    /// <summary>
    /// Starting at NoError means any other system error counts as not yet prompted.
    /// </summary>
    private SysErrorCode lastPromptedHeartbeatSysError = SysErrorCode.NoError;
    private ushort _heartbeatErrorSequence;
    private byte _heartbeatErrorCount;
    private ushort _heartbeatPrimaryErrorCode;
    private byte _heartbeatPrimaryErrorSeverity;
    /// <summary>
    /// All three start false, so the error protocol is treated as unavailable and no fetch or
    /// dialog is active until they are set.
    /// </summary>
    private bool _errorProtocolAvailable;
    private bool _errorFetchInProgress;
    private bool _errorDialogShowing;
    /// <summary>
    /// Guards _errorFetchInProgress, so that only one error-list fetch runs at a time.
    /// </summary>
    private readonly object _errorFetchSync = new();
    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    private List<HostErrorEvent> _activeErrorEvents = [];
    private int heartbeatCountFrom;
    private int heartbeatTotalCount;
    /// <summary>
    /// yStateButtons and yStateButtonActive are both sized Y_IO_STATUS_COUNT, so index n in one
    /// matches output n in the other.
    /// </summary>
    private readonly Button[] yStateButtons = new Button[Y_IO_STATUS_COUNT];
    private readonly bool[] yStateButtonActive = new bool[Y_IO_STATUS_COUNT];
    private readonly CheckBox[] xStateCheckBoxes = new CheckBox[X_IO_STATUS_COUNT];
    /// <summary>
    /// Both motor arrays are sized DisplayMotorNameCount (8), so index n in one matches index n in
    /// the other.
    /// </summary>
    private readonly Button[] motorStateButtons = new Button[DisplayMotorNameCount];
    private readonly bool[] motorStateButtonActive = new bool[DisplayMotorNameCount];

    // ---------------------- 全局状态 ----------------------
    private SerialPortManager serial;
    /// <summary>
    /// Defaults to false. It is a separate flag from the serial field itself.
    /// </summary>
    private bool _ownsSerialTransport;
    /// <summary>
    /// Created together with the form, so this is never null at first use.
    /// </summary>
    private MachinePosition machinePos = new MachinePosition();
    private bool _firmwareRecoveryMode;
    private bool _templateEditorMode;
    private Guid? _openedTemplateId;
    private Button _btnDownloadTemplateToMcuMachine;
    private Action _showFarmWindow;
    private Guid? _backendMachineId;
    private string _connectedMachineDisplayName;
    private string _connectedMcuUid;
    /// <summary>
    /// Starts as MachineAccessRoute.None until a route is chosen.
    /// </summary>
    private MachineAccessRoute _machineAccessRoute = MachineAccessRoute.None;
    private string _machineConnectionEndpoint = "";
    /// <summary>
    /// Each button's Name matches its field name without the leading underscore, so lookups by
    /// control name find it.
    /// </summary>
    private readonly Button _btnProgramReadFromBackend = new() { Name = "btnProgramReadFromBackend" };
    private readonly Button _btnProgramBackupToBackend = new() { Name = "btnProgramBackupToBackend" };
    private readonly Button _btnProjectReadFromBackend = new() { Name = "btnProjectReadFromBackend" };
    private readonly Button _btnProjectBackupToBackend = new() { Name = "btnProjectBackupToBackend" };
    /// <summary>
    /// Both configuration objects are created up front instead of starting null.
    /// </summary>
    private PixelPulseRatioConfig pixelPulseRatio = new PixelPulseRatioConfig();
    private DisplayNameConfig displayNames = new DisplayNameConfig();
    /// <summary>
    /// Lookups here are ordinal and case-sensitive, unlike the mirror dictionaries below.
    /// </summary>
    private Dictionary<string, UiTextEntry> uiTextResources = new(StringComparer.Ordinal);
    /// <summary>
    /// The UI language starts as Chinese.
    /// </summary>
    private UiLanguage _uiLanguage = UiLanguage.Chinese;
    private bool _displayNameSelectionLoading;
    private StartupLoadProgressForm _startupLoadProgressForm;
    private bool _startupMcuLoadStarted;
    private bool _startupMcuLoadInProgress;
    private bool _startupMcuProgramsReadOk;
    private string _pendingStartupLocalLoadMessage;
    private string _lastMachinePortName = "";
    /// <summary>
    /// A limit of -1 cannot be a real output count, so the first real limit applied is always
    /// different from it.
    /// </summary>
    private int _lastAppliedYOutputLimit = -1;
    /// <summary>
    /// Three progress marks out of a 0..100 scale: program loading starts at 30, per-slot loading
    /// at 35, and both end at 95. That leaves 60 points for the slot phase.
    /// </summary>
    private const int StartupLoadProgramProgressStart = 30;
    private const int StartupLoadSlotProgressStart = 35;
    private const int StartupLoadProgramProgressEnd = 95;
    private GroupBox ratioGroupBox;
    private TextBox txtRatioPixels;
    private TextBox txtRatioPulses;
    private Label lblPulsePerPixelValue;

    /// <summary>
    /// -1 means no source row is selected.
    /// </summary>
    private int _programParamSourceRowIndex = -1;
    /// <summary>
    /// These booleans are reentrancy guards. Each starts false and marks a refresh or load in
    /// progress so that change events raised during it can be told apart from user edits.
    /// </summary>
    private bool _programUiLoading;
    private bool _programParamGridRefreshing;
    private bool _programOperationTreeRefreshing;
    private readonly ToolTip _programOperationHoverToolTip = new();
    private bool _programParamTextSanitizing;
    private const uint DefaultMotorStartRateHz = 400;
    /// <summary>
    /// The end rate is 80 times the 400 Hz start rate.
    /// </summary>
    private const uint DefaultMotorEndRateHz = 32000;
    /// <summary>
    /// Ramping from 400 Hz to 32000 Hz at this rate takes (32000 − 400) / 320000 ≈ 0.099 s.
    /// </summary>
    private const uint DefaultMotorAccelerationStepsPerS2 = 320000;
    /// <summary>
    /// This is three times the normal acceleration, so stopping from 32000 Hz takes about 33 ms.
    /// </summary>
    private const uint DefaultPauseDecelerationStepsPerS2 = 960000;
    /// <summary>
    /// The default pause deceleration of 960000 is above this floor of 500000.
    /// </summary>
    private const uint MinimumPauseDecelerationStepsPerS2 = 500000;
    /// <summary>
    /// At this acceleration, reaching the 10000 Hz arc maximum from rest takes 0.1 s.
    /// </summary>
    private const uint DefaultArcAccelerationStepsPerS2 = 100000;
    private const uint DefaultArcMaxRateHz = 10000;
    /// <summary>
    /// All four axis maxima equal MotorPulseBaseFrequencyHz (32000).
    /// </summary>
    private const uint DefaultAxisMaxRateX = 32000;
    private const uint DefaultAxisMaxRateY = 32000;
    private const uint DefaultAxisMaxRateZ = 32000;
    private const uint DefaultAxisMaxRateR = 32000;
    /// <summary>
    /// At 9375 nm per pulse, the default X/Y travel of 31360 pulses is 294 mm and the Z travel of
    /// 10240 pulses is 96 mm.
    /// </summary>
    private const uint DefaultPulseEquivalentNm = 9375;
    /// <summary>
    /// The value is stored times 1000, so 17778 means 17.778 after dividing by
    /// RAnglePulseEquivalentScale.
    /// </summary>
    private const uint DefaultRAnglePulseEquivalentX1000 = 17778;
    /// <summary>
    /// Because the scale is a double, 17778 / 1000.0 gives 17.778. Integer division would drop the
    /// fraction and give 17.
    /// </summary>
    private const double RAnglePulseEquivalentScale = 1000.0;
    /// <summary>
    /// The all-ones value lies far outside the valid input range 0..39, so it cannot be confused
    /// with a real input.
    /// </summary>
    private const uint SystemButtonInputUnused = 0xFFFFFFFF;
    /// <summary>
    /// Valid input numbers are therefore 0..39.
    /// </summary>
    private const uint PhysicalXInputCount = 40;
    /// <summary>
    /// Three button types are named: momentary 0, hold 1 and reset-count 2.
    /// </summary>
    private const uint PhysicalButtonTypeMomentary = 0;
    private const uint PhysicalButtonTypeHold = 1;
    private const uint PhysicalButtonTypeResetCount = 2;
    /// <summary>
    /// The 16 wire slots are sent as 2 chunks of 8 buttons each, so these three values must satisfy
    /// 2 × 8 = 16.
    /// </summary>
    private const int PhysicalSystemButtonWireSlotCount = 16;
    private const int PhysicalSystemButtonChunkCount = 2;
    private const int PhysicalSystemButtonsPerChunk = 8;
    /// <summary>
    /// Each homing rate is half the one before it: search 4000, backoff 2000, latch 1000 Hz.
    /// </summary>
    private const uint DefaultHomeSearchRateHz = 4000;
    private const uint DefaultHomeBackoffRateHz = 2000;
    private const uint DefaultHomeLatchRateHz = 1000;
    private const bool DefaultHomeInitEnabled = true;
    /// <summary>
    /// Both home-init and run-end positions default to the origin (0,0,0,0). Home-init starts
    /// enabled and run-end starts disabled.
    /// </summary>
    private const int DefaultHomeInitX = 0;
    private const int DefaultHomeInitY = 0;
    private const int DefaultHomeInitZ = 0;
    private const int DefaultHomeInitR = 0;
    private const bool DefaultRunEndEnabled = false;
    private const int DefaultRunEndX = 0;
    private const int DefaultRunEndY = 0;
    private const int DefaultRunEndZ = 0;
    private const int DefaultRunEndR = 0;
    private const uint DefaultAxisMaxX = 31360;
    private const uint DefaultAxisMaxY = 31360;
    private const uint DefaultAxisMaxZ = 10240;
    /// <summary>
    /// The R axis is the only axis whose default maximum is 0.
    /// </summary>
    private const uint DefaultAxisMaxR = 0;
    /// <summary>
    /// All of these feature switches default to off.
    /// </summary>
    private const bool DefaultVisionEnabled = false;
    private const bool DefaultCncInterpolationEnabled = false;
    private const bool DefaultRAxisEnabled = false;
    private const bool DefaultRAxisLimitEnabled = false;
    private const bool DefaultAutoMultiAxisResetAfterSystemReset = false;
    /// <summary>
    /// The protocol and trace defaults are different ports, UART3 and UART1.
    /// </summary>
    private const MtgmCommPort DefaultProtocolPort = MtgmCommPort.Uart3;
    private const MtgmCommPort DefaultTracePort = MtgmCommPort.Uart1;
    /// <summary>
    /// With a minor radius of at least 10 steps and an axis ratio of at most 10, the shortest axis
    /// is never under 10 steps and the longest is never more than 10 times it. Both are capped at
    /// 1,000,000 steps.
    /// </summary>
    private const uint MinEllipseMinorRadiusSteps = 10u;
    private const uint MaxEllipseAxisRatio = 10u;
    /// <summary>
    /// With the 10-step minimum minor radius and a ratio cap of 10, the largest allowed major axis
    /// over a minimum minor axis is 100 steps, far under this 1,000,000-step ceiling.
    /// </summary>
    private const uint MaxEllipseRadiusSteps = 1_000_000u;
    private const string DefaultTestPrecisionAxis = "X";
    /// <summary>
    /// At 9375 nm per pulse, 10000 pulses is 93.75 mm, within the 294 mm default X travel.
    /// </summary>
    private const uint DefaultTestPrecisionPulseCount = 10000;
    private const ushort DefaultTestPrecisionCount = 10;
    /// <summary>
    /// Precision tests default to 10 repetitions, and 100 is the upper bound.
    /// </summary>
    private const ushort MaxTestPrecisionCount = 100;
    private const uint DefaultPickSafeZ = 0;
    private const uint DefaultPickIoIndex = 18;
    /// <summary>
    /// Both pick delays are 100 ms.
    /// </summary>
    private const uint DefaultPickIoOpenDelayMs = 100;
    private const uint DefaultPickIoCloseDelayMs = 100;
    /// <summary>
    /// Output indices start at 64. With 24 outputs they span 64..87, which ends where the timer
    /// values begin at 88.
    /// </summary>
    private const byte ProgramYOutputIndexBase = 64;
    /// <summary>
    /// False and true sit at 60 and 61, below the output range that starts at 64. Indices 62 and 63
    /// are not named in this list.
    /// </summary>
    private const byte ProgramValueFalseIndex = 60;
    private const byte ProgramValueTrueIndex = 61;
    /// <summary>
    /// This count sets the width of both timer ranges, 88..91 and 92..95.
    /// </summary>
    private const int ProgramTaskTimerCount = 4;
    /// <summary>
    /// There are 4 task timers, so timer values use 88..91 and timeouts use 92..95, leaving 96
    /// upward free for the extended outputs.
    /// </summary>
    private const byte ProgramTimerValueIndexBase = 88;
    private const byte ProgramTimerTimeoutIndexBase = 92;
    /// <summary>
    /// This range starts just after the last timer-timeout index (95).
    /// </summary>
    private const byte ProgramExtendedYOutputIndexBase = 96;
    /// <summary>
    /// int.MaxValue milliseconds is about 24.8 days. The cap keeps a preset representable as a
    /// signed 32-bit value.
    /// </summary>
    private const uint ProgramTimerMaxPresetMs = int.MaxValue;
    /// <summary>
    /// Compare sources 5, 6 and 7 are a separate number space from the 60+ value indices.
    /// </summary>
    private const byte ProgramCompareSourceValueIndex = 5;
    private const byte ProgramCompareSourceYStateClose = 6;
    private const byte ProgramCompareSourceYStateOpen = 7;
    /// <summary>
    /// These are the stored mode keys. The Chinese constants ProgramRunMotorModeContinuousText and
    /// ProgramRunMotorModeFixedPulsesText are their paired display text.
    /// </summary>
    private const string ProgramRunMotorModeContinuous = "continuous";
    private const string ProgramRunMotorModeFixedPulses = "fixed_pulses";
    /// <summary>
    /// These two special parameter texts are written in upper case.
    /// </summary>
    private const string ProgramSystemDefaultParameterText = "DEFAULT";
    private const string ProgramUseCurrentParameterText = "CURRENT";
    private const string ProgramRunMotorModeContinuousText = "连续模式";
    private const string ProgramRunMotorModeFixedPulsesText = "固定脉冲模式";
    /// <summary>
    /// X and Y each have a close text and an open text, and all four strings differ.
    /// </summary>
    private const string ProgramXStateCloseText = "XSTATE_CLOSE";
    private const string ProgramXStateOpenText = "XSTATE_OPEN";
    private const string ProgramYStateCloseText = "YSTATE_CLOSE";
    private const string ProgramYStateOpenText = "YSTATE_OPEN";
    private const string ProgramJumpIfManualValueText = "手动输入";
    private const string ProgramJumpTargetCurrentRowText = "本行";
    /// <summary>
    /// The all-ones value cannot be a real row index, so it marks "this row" as a jump target.
    /// </summary>
    private const uint ProgramJumpIfInputCurrentRowTarget = 0xFFFFFFFF;
    /// <summary>
    /// The program-operation flash magic and ProjectTextMagic are different values, so the two
    /// image kinds cannot be mistaken for each other.
    /// </summary>
    private const uint ProgramOpFlashMagic = 0x4D54474F;
    private const ushort ProgramOpFlashVersion = 5;
    /// <summary>
    /// The function image version is one above the plain image version.
    /// </summary>
    private const ushort ProgramOpFlashFunctionVersion = 6;
    /// <summary>
    /// If the 20-byte header is counted inside the 2048-byte slot image, 2028 bytes remain for the
    /// payload.
    /// </summary>
    private const ushort ProgramOpFlashHeaderSize = 20;
    /// <summary>
    /// A 2048-byte slot image sent in 71-byte chunks takes 29 chunks, and read back in 64-byte
    /// chunks takes 32.
    /// </summary>
    private const int ProgramOpSlotMaxImageSize = 2 * 1024;
    /// <summary>
    /// A slot can hold at most 16 functions.
    /// </summary>
    private const int ProgramFunctionMaxCount = 16;
    private const string FunctionDebugSlot10BackupDatabaseSection = "Program.FunctionDebugSlot10Backup";
    /// <summary>
    /// The point table can be up to 4096 bytes. That is 58 write chunks of at most 71 bytes, or 64
    /// read chunks of 64 bytes.
    /// </summary>
    private const int ProgramPointTableMaxImageSize = 64 * 64;
    /// <summary>
    /// Writes use up to 71 bytes per chunk and reads 64. That is why the same image needs a
    /// different number of chunks in each direction.
    /// </summary>
    private const int ProgramOpChunkDataMaxLen = 71;
    private const int ProgramOpReadChunkDataMaxLen = 64;
    /// <summary>
    /// These error strings mark a slot or point table that the MCU reports as empty, as distinct
    /// from a failed read.
    /// </summary>
    private const string ProgramSlotEmptyReadError = "MCU_EMPTY_SLOT";
    /// <summary>
    /// 4000 Hz is also the run-motor maximum speed and the default home search rate.
    /// </summary>
    private const uint MotorDefaultRateHz = 4000;
    /// <summary>
    /// This equals the default end rate and the default per-axis maximum rates (32000 Hz).
    /// </summary>
    private const uint MotorPulseBaseFrequencyHz = 32000;
    private const uint ProgramRunMotorMaxSpeedHz = 4000;
    /// <summary>
    /// Accelerating from 0 to the 4000 Hz run maximum at this rate takes 0.125 s.
    /// </summary>
    private const uint ProgramRunMotorDefaultAccelerationStepsS2 = 32000;
    /// <summary>
    /// This is twice MotorPulseBaseFrequencyHz (32000).
    /// </summary>
    private const uint ProgramHomeMaxSpeedHz = 64000;
    private const int SystemProgramSlotCount = 10;
    /// <summary>
    /// The test slot index equals SystemProgramSlotCount, so it is the first index after system
    /// slots 0..9.
    /// </summary>
    private const int ProgramTestSlotIndex = 10;
    /// <summary>
    /// This is 10 system slots (0..9) plus the test slot at index 10. Arrays sized from it must
    /// keep index 10 valid.
    /// </summary>
    private const int ProgramSlotCount = 11;
    /// <summary>
    /// The global variable debug actions are read 0, write 1 and clear 2.
    /// </summary>
    private const byte GlobalVariableDebugReadAction = 0;
    private const byte GlobalVariableDebugWriteAction = 1;
    private const byte GlobalVariableDebugClearAction = 2;

    /// <summary>
    /// Filled at construction by CreateDefaultProgramSlots. The list reference is readonly and
    /// never replaced.
    /// </summary>
    private readonly List<ProgramSlotModel> _programSlots = CreateDefaultProgramSlots();
    private readonly List<ProgramPointFileItem> _programPoints = [];
    /// <summary>
    /// Mismatch rows are grouped per slot. Each slot number maps to its own set of row indices, and
    /// a HashSet drops duplicate rows.
    /// </summary>
    private readonly HashSet<int> _programLabelMismatchSlots = [];
    private readonly Dictionary<int, HashSet<int>> _programLabelMismatchRowsBySlot = [];
    private readonly HashSet<int> _programPointLabelMismatchRows = [];
    /// <summary>
    /// These three arrays hold 11 entries each, one for each of the eleven radio buttons
    /// rbProgram0..rbProgram9 and rbProgramTest and for each of the eleven label pairs 0..10.
    /// </summary>
    private readonly RadioButton[] _programSelectors = new RadioButton[ProgramSlotCount];
    private readonly Label[] _programSelectorNameLabels = new Label[ProgramSlotCount];
    private readonly Label[] _programSelectorStatusLabels = new Label[ProgramSlotCount];
    /// <summary>
    /// One UI state per slot, all starting as Idle. The array length must stay equal to
    /// ProgramSlotCount.
    /// </summary>
    private readonly ProgramSlotUiState[] _programSlotUiStates = [.. Enumerable.Repeat(ProgramSlotUiState.Idle, ProgramSlotCount)];
    /// <summary>
    /// A null entry means that slot has no pending stop state.
    /// </summary>
    private readonly ProgramSlotUiState?[] _programSlotPendingStopStates = new ProgramSlotUiState?[ProgramSlotCount];
    /// <summary>
    /// Every slot starts at row -1, meaning no current row.
    /// </summary>
    private readonly int[] _programCurrentRows = [.. Enumerable.Repeat(-1, ProgramSlotCount)];
    /// <summary>
    /// Keyed by a byte task id, holding a ushort free-word count for each task.
    /// </summary>
    private readonly Dictionary<byte, ushort> _taskStackBaselineFreeWords = [];
    private readonly ToolStripDropDownButton _statusMenu = new();
    private readonly ToolStripMenuItem _menuExit = new();
    private readonly ToolStripMenuItem _menuEditTask = new();
    private readonly ToolStripMenuItem _menuOpenOperationPanel = new();
    private readonly ToolStripMenuItem _menuSoftwareUpdate = new();
    private readonly ToolStripMenuItem _menuAutomaticUpdate = new();
    private readonly ToolStripMenuItem _menuManualFirmwareUpdate = new();
    private readonly ToolStripSeparator _menuFirmwareMaintenanceSeparator = new();
    private readonly ToolStripMenuItem _menuClearFirmwareUpdateRecord = new();
    private readonly ToolStripMenuItem _menuAbout = new();
    private readonly ToolStripMenuItem _menuEnterConfigMode = new();
    private readonly ToolStripMenuItem _menuExitConfigMode = new();
    private readonly ToolStripMenuItem _menuLanguage = new();
    private readonly ToolStripMenuItem _menuLanguageChinese = new();
    private readonly ToolStripMenuItem _menuLanguageEnglish = new();
    private readonly ToolStripStatusLabel _tsLblMcuMode = new();
    private readonly ToolStripStatusLabel _tsLblCounterTotalTitle = new();
    private readonly ToolStripStatusLabel _tsLblCounterTotalValue = new();
    private readonly ToolStripStatusLabel _tsLblCounterFromTitle = new();
    private readonly ToolStripStatusLabel _tsLblCounterFromValue = new();
    /// <summary>
    /// The host wraps a plain Button so that a button can sit in the status strip.
    /// </summary>
    private readonly ToolStripControlHost _tsBtnCounterReset = new(new Button());
    /// <summary>
    /// Starts at 0, the first system slot.
    /// </summary>
    private int _activeProgramIndex;
    private int _editingFunctionId;
    private int _functionEditSlotIndex;
    private ProgramFunctionModel _functionEditWorkingCopy;
    private TreeView _treeProgramTypes;
    /// <summary>
    /// The double-underscore prefix sets this root key apart from ordinary node names.
    /// </summary>
    private const string ProgramFunctionTreeRootName = "__slot_functions";
    private int _contextProgramFunctionId;
    private FunctionEditorForm _functionEditorForm;
    private OperationGroupSettings _operationGroupSettings;
    private string _operationCatalogTreeContent;
    private readonly List<ProgramOperationTypeOption> _availableProgramOperations = [];
    private readonly List<ProgramModeCompatibilityIssue> _programModeCompatibilityIssues = [];
    /// <summary>
    /// The flag that blocks on compatibility issues and the flag for the prompt currently showing
    /// both start false.
    /// </summary>
    private bool _programModeCompatibilityBlocked;
    private bool _programModeCompatibilityPromptShowing;
    /// <summary>
    /// The cancellation source lives as long as the form, so update checks tied to its token can be
    /// cancelled together.
    /// </summary>
    private readonly CancellationTokenSource _updateCheckLifetime = new();
    private readonly ToolStripStatusLabel _tsLblUpdateAvailable = new();
    /// <summary>
    /// The MCU mode starts Unknown and the config owner None until the MCU reports them.
    /// </summary>
    private SYSTEM_MODE _mcuSystemMode = SYSTEM_MODE.Unknown;
    private CONFIG_OWNER _mcuConfigOwner = CONFIG_OWNER.None;
    private bool _hostConfigSessionAuthorized;
    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so no confirmation deadline is pending at
    /// first.
    /// </summary>
    private DateTime _configModeConfirmationDeadlineUtc = DateTime.MinValue;
    private ConfigurationModeKeepAlive _configModeKeepAlive;
    private string _configEntrySnapshot = "";
    /// <summary>
    /// Each entry records a control's owner, location, parent index and anchor, which is enough to
    /// put the control back where it came from.
    /// </summary>
    private readonly List<(Control Owner, Control Control, System.Drawing.Point Location, int Parent, AnchorStyles Anchor)> _functionEditorControlHomes = [];
    private readonly List<(PictureBox Picture, Bitmap Placeholder)> _functionEditorPlaceholders = [];
    private bool _functionDebugActive;
    private byte[] _functionDebugSavedSlot10Image;
    private bool _functionDebugRestorePending;
    private bool _functionDebugSourceDirty;
    /// <summary>
    /// These highlight indices start at 0, which is a valid row, unlike the -1 used by
    /// _programCurrentRows.
    /// </summary>
    private int _highlightedProgramRowIndex;
    private int _highlightedInstructionTestRowIndex;
    private bool _programSlotSwitching;
    private bool _programTransferBusy;
    private bool _programEmergencyResetLatched;
    private bool _programRequiresSystemReset;
    private bool _programPointGridLoading;
    private bool _instructionTestGridLoading;
    private bool _captureTaskStackBaseline;
    private Updates.UpdateCheckResult _availableUpdate;
    private bool _manualUpdateInProgress;
    private bool _visionEnabled = DefaultVisionEnabled;
    private string _lastVisionInitError;
    private MotionSystemConfigModel? _savedMotionSystemConfig;
    private bool _motionSystemUiLoading;
    /// <summary>
    /// The nullable bool has three states: null means not yet confirmed, and true or false hold the
    /// confirmed mode.
    /// </summary>
    private bool? _confirmedMcuInterpolationMode = null;
    private GroupBox _groupBoxGeneralMotorSettings;
    private GroupBox _groupBoxMultiAxisAuxMotorSettings;
    private GroupBox _groupBoxMultiAxisHomingSettings;
    private OperationPanelForm _operationPanelForm;
    private TaskEditorFloatingForm _taskEditorWindow;
    private bool _rebuildingDisplayNameTree;
    private System.Windows.Forms.Timer timerUI;
    /// <summary>
    /// This is the designer's component container, null until assigned.
    /// </summary>
    private IContainer components = null;
    private System.Windows.Forms.TabControl tabMain;
    private System.Windows.Forms.TabPage tabpageCalib;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.StatusStrip statusStripMain;
    private System.Windows.Forms.ToolStripStatusLabel tsLblStatus;
    private System.Windows.Forms.ToolStripStatusLabel tsLblTestPrecisionResult;
    private System.Windows.Forms.ToolStripStatusLabel tsLblMachineConn;
    private System.Windows.Forms.ToolStripStatusLabel tsLblHeartbeat;
    private System.Windows.Forms.ToolStripStatusLabel tsLblLcState;
    private System.Windows.Forms.TabPage tabpageMonitor;
    private System.Windows.Forms.TabPage tabSysConfig;
    private System.Windows.Forms.TextBox txtCalibSize;
    private System.Windows.Forms.TextBox txtCalibRows;
    private System.Windows.Forms.Label lblPickCount;
    private System.Windows.Forms.TextBox txtCalibCols;
    private System.Windows.Forms.SplitContainer splitContainer6;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
    private System.Windows.Forms.PictureBox pbCalib11;
    private System.Windows.Forms.PictureBox pbCalib01;
    private System.Windows.Forms.PictureBox pbCalib02;
    private System.Windows.Forms.PictureBox pbCalib03;
    private System.Windows.Forms.PictureBox pbCalib04;
    private System.Windows.Forms.PictureBox pbCalib05;
    private System.Windows.Forms.PictureBox pbCalib06;
    private System.Windows.Forms.PictureBox pbCalib07;
    private System.Windows.Forms.PictureBox pbCalib08;
    private System.Windows.Forms.PictureBox pbCalib09;
    private System.Windows.Forms.PictureBox pbCalib10;
    private System.Windows.Forms.PictureBox pbCalib12;
    private System.Windows.Forms.PictureBox pbCalib13;
    private System.Windows.Forms.PictureBox pbCalib14;
    private System.Windows.Forms.PictureBox pbCalib15;
    private System.Windows.Forms.PictureBox pbCalib16;
    private System.Windows.Forms.Button btnCalibClear;
    private System.Windows.Forms.Button btnCalibGrab;
    private System.Windows.Forms.Button btnCalibRun;
    private System.Windows.Forms.TabPage tabpageVision;
    private System.Windows.Forms.SplitContainer splitContainerVision;
    private System.Windows.Forms.SplitContainer splitContainer9;
    private System.Windows.Forms.TabPage MotorAcc;
    private System.Windows.Forms.SplitContainer splitContainer10;
    private System.Windows.Forms.SplitContainer splitContainer11;
    private System.Windows.Forms.SplitContainer splitContainer12;
    private VisionControl UserVisionControl;
    private SplitContainer splitContainer13;
    private Button btnClearMatrixToZero;
    private TabControl tabCalAffine;
    private TabPage tabpageV2W;
    private Label lblTestV2W;
    private Label lblMatrixV2W;
    private TabPage tabpageV2M;
    private Label lblTestV2M;
    private Button btnTestMatrixV2M;
    private Button btnCalMatrixV2M;
    private Label lblMatrixV2M;
    private TabPage tabpageW2M;
    private Label lblTestW2M;
    private Button btnTestMatrixW2M;
    private Button btnCalMatrixW2M;
    private Label lblMatrixW2M;
    private Button btnTestMatrix;
    private Button btnSaveAffineToFile;
    private Button btnCalAffineMatrix;
    private Button btnAddMxy;
    private Button btnAddVxy;
    private Button btnLoadAffineFromFile;
    private System.Windows.Forms.DataGridView dgvMatrixPoints;
    private GroupBox groupBox5;
    private Button btnLoadRoiFromFile;
    private Button btnDeleteRoi;
    private Button btnSaveRoiToFile;
    private Button btnAddRoi;
    private PropertyGrid pgRoiRule;
    private Button btnEvaluateRoi;
    private GroupBox groupBox7;
    private TableLayoutPanel tableLayoutPanel4;
    private CheckBox checkBoxX0;
    private CheckBox checkBoxX31;
    private CheckBox checkBoxX30;
    private CheckBox checkBoxX29;
    private CheckBox checkBoxX28;
    private CheckBox checkBoxX27;
    private CheckBox checkBoxX26;
    private CheckBox checkBoxX25;
    private CheckBox checkBoxX24;
    private CheckBox checkBoxX23;
    private CheckBox checkBoxX22;
    private CheckBox checkBoxX21;
    private CheckBox checkBoxX20;
    private CheckBox checkBoxX19;
    private CheckBox checkBoxX18;
    private CheckBox checkBoxX17;
    private CheckBox checkBoxX16;
    private CheckBox checkBoxX15;
    private CheckBox checkBoxX14;
    private CheckBox checkBoxX13;
    private CheckBox checkBoxX12;
    private CheckBox checkBoxX11;
    private CheckBox checkBoxX10;
    private CheckBox checkBoxX9;
    private CheckBox checkBoxX8;
    private CheckBox checkBoxX7;
    private CheckBox checkBoxX6;
    private CheckBox checkBoxX5;
    private CheckBox checkBoxX4;
    private CheckBox checkBoxX3;
    private CheckBox checkBoxX2;
    private CheckBox checkBoxX1;
    private GroupBox groupBox8;
    private TableLayoutPanel tableLayoutPanel5;
    private Button buttonY23;
    private Button buttonY22;
    private Button buttonY21;
    private Button buttonY20;
    private Button buttonY19;
    private Button buttonY18;
    private Button buttonY17;
    private Button buttonY16;
    private Button buttonY15;
    private Button buttonY14;
    private Button buttonY13;
    private Button buttonY12;
    private Button buttonY11;
    private Button buttonY10;
    private Button buttonY9;
    private Button buttonY8;
    private Button buttonY7;
    private Button buttonY6;
    private Button buttonY5;
    private Button buttonY4;
    private Button buttonY3;
    private Button buttonY2;
    private Button buttonY1;
    private Button buttonY0;
    private GroupBox groupBox9;
    private TableLayoutPanel tableLayoutPanel6;
    private Button buttonM7;
    private Button buttonM6;
    private Button buttonM5;
    private Button buttonM4;
    private Button buttonM3;
    private Button buttonM2;
    private Button buttonM1;
    private Button buttonM0;

    /// <summary>
    /// These ints start at 0, and latestRoiMat starts null.
    /// </summary>
    private int latestSelectedCvCenterX;
    private int latestSelectedCvCenterY;
    private int latestRx;
    private int latestRy;
    private int latestRw;
    private int latestRh;
    private Mat latestRoiMat;
    /// <summary>
    /// The ROI list starts empty, while the binding sources bsRoi and bsRule start null.
    /// </summary>
    private BindingList<VisionROIDefine> roiList = new();
    private BindingSource bsRoi;
    private BindingSource bsRule;
    private DataGridView dgvRoi;
    private Button btnRunToSelectedRoi;
    private Button button7;
    private GroupBox groupBox14;
    private NumericUpDown npdNumOfSAccTable;
    private TextBox txtSAccStartFreq;
    private TextBox txtSAccMaxAcc;
    private TextBox txtSAccTargetFreq;
    private Label label2;
    private Label label3;
    private Label label4;
    private Label label5;
    private TextBox txtSAccJ;
    private Label label6;
    private DataGridView dgvSAccTable;
    private Button btnGenSAccTable;
    private Button btnLoadSAccTableFromFile;
    private Button btnSaveSAccTableToFile;
    private DataGridView dgvCAccTable;
    private GroupBox groupBox15;
    private NumericUpDown numericUpDown1;
    private TextBox txtCAccFirstFreq;
    private TextBox txtCAccMaxS;
    private TextBox txtCAccTargetFreq;
    private Label label7;
    private Label label8;
    private Label label9;
    private Label label10;
    private RadioButton rdCAccNumOfTable;
    private RadioButton rdCAcc;
    private Button btnCopySAccArray;
    private Button btnCopyCAccArray;
    private Button btnLoadCAccTableFromFile;
    private Button btnSaveCAccTableToFile;
    private Button btnGenCAccTable;
    private GroupBox groupBox17;
    private GroupBox groupBox16;
    private GroupBox groupBox18;
    private RadioButton rdbtnUseCAccTable;
    private RadioButton rdbtnUseSAccTable;
    private Label label11;
    private Label label12;
    private GroupBox groupDisplayNames;
    private TreeView treeDisplayNames;
    private Label lblSelectedDisplayKeyCaption;
    private Label lblSelectedDisplayKey;
    private Label lblSelectedDisplayName;
    private TextBox txtSelectedDisplayName;
    private Button btnReloadDisplayNames;
    private Button btnSaveDisplayNames;
    private Button btnReadMotorSpeedConfig;
    private Button btnSaveMotorSpeedConfig;
    private Button btnLoadMotorSpeedConfigFromFile;
    private CheckBox checkBoxVisionEnabled;
    private GroupBox groupBoxSystemMode;
    private Button btnSwitchSystemMode;
    private RadioButton radioButtonGeneralMode;
    private RadioButton radioButtonMultiAxisInterpolationMode;
    private TabControl tabControlSystemModeSettings;
    private TabPage tabPageCommonSettings;
    private TabPage tabPageGeneralModeSettings;
    private TabPage tabPageMultiAxisModeSettings;
    private GroupBox groupBoxGeneralMotorSettings;
    private DataGridView _generalMotorSettingsGrid;
    private GroupBox groupBoxMultiAxisAuxMotorSettings;
    private DataGridView _multiAxisAuxMotorSettingsGrid;
    private GroupBox groupBoxInterpolationParameters;
    private GroupBox groupBoxMultiAxisHomingSettings;
    private GroupBox groupBoxSystemButtons;
    private Button lblPhysicalStopButton;
    private ComboBox comboPhysicalStopInput;
    private ComboBox comboPhysicalStopBtnType;
    private Button lblPhysicalResetCountButton;
    private ComboBox comboPhysicalResetCountInput;
    private ComboBox comboPhysicalResetCountBtnType;
    private Button lblPhysicalPauseButton;
    private ComboBox comboPhysicalPauseInput;
    private ComboBox comboPhysicalPauseBtnType;
    private Button lblPhysicalResumeButton;
    private ComboBox comboPhysicalResumeInput;
    private ComboBox comboPhysicalResumeBtnType;
    private Button lblPhysicalSystemResetButton;
    private ComboBox comboPhysicalSystemResetInput;
    private ComboBox comboPhysicalSystemResetBtnType;
    private Button lblPhysicalRunPauseResumeButton;
    private ComboBox comboPhysicalRunPauseResumeInput;
    private ComboBox comboPhysicalRunPauseResumeBtnType;
    private Button lblPhysicalEmergencyResetButton;
    private ComboBox comboPhysicalEmergencyResetInput;
    private ComboBox comboPhysicalEmergencyResetBtnType;
    private Button lblPhysicalPauseResumeButton;
    private ComboBox comboPhysicalPauseResumeInput;
    private ComboBox comboPhysicalPauseResumeBtnType;
    private Button btnSaveMotorSpeedConfigToFile;
    private CheckBox checkBoxRAxisEnabled;
    private CheckBox checkBoxRAxisLimitEnabled;
    private CheckBox checkBoxAutoMultiAxisResetAfterSystemReset;
    private Label lblVisionEnabled;
    private TextBox txtAxisMaxZ;
    private TextBox txtAxisMaxY;
    private TextBox txtAxisMaxX;
    private TextBox txtAxisMaxR;
    private Label lblAxisMax;
    private TextBox txtHomeLatchSpeed;
    private TextBox txtHomeBackoffSpeed;
    private Label lblHomeLatchSpeed;
    private Label lblHomeBackoffSpeed;
    private TextBox txtRunEndZ;
    private TextBox txtRunEndY;
    private TextBox txtRunEndX;
    private TextBox txtRunEndR;
    private CheckBox checkBoxRunEndEnabled;
    private Label lblRunEndPos;
    private TextBox txtHomeInitZ;
    private TextBox txtHomeInitY;
    private TextBox txtHomeInitX;
    private TextBox txtHomeInitR;
    private CheckBox checkBoxHomeInitEnabled;
    private Label lblHomeInitPos;
    private TextBox txtHomeSpeed;
    private Label lblHomeSpeed;
    private TextBox txtArcAcceleration;
    private Label lblArcAcceleration;
    private TextBox txtPulseEquivalentNm;
    private Label lblPulseEquivalent;
    private TextBox txtRAnglePulseEquivalent;
    private Label lblRAnglePulseEquivalent;
    private TextBox txtPauseDeceleration;
    private Label lblPauseDeceleration;
    private TextBox txtArcMaxSpeed;
    private Label lblArcMaxSpeed;
    private Label lblMotorAcceleration;
    private Label lblMotorEndRate;
    private Label lblMotorStartRate;
    private TextBox txtMotorAcceleration;
    private TextBox txtMotorEndRate;
    private TextBox txtMotorStartRate;
    private CheckBox checkBoxX32;
    private CheckBox checkBoxX33;
    private CheckBox checkBoxX34;
    private CheckBox checkBoxX35;
    private CheckBox checkBoxX36;
    private CheckBox checkBoxX37;
    private CheckBox checkBoxX38;
    private CheckBox checkBoxX39;
    private TabPage tabpageProgram;
    private GroupBox groupBoxProgramTypes;
    private TreeView treeProgramTypes;
    private ContextMenuStrip contextMenuProgramFunction;
    private ToolStripMenuItem menuEditProgramFunction;
    private ToolStripMenuItem menuRenameProgramFunction;
    private ToolStripMenuItem menuClearProgramFunction;
    private Button btnProgramAddSelectedOp;
    private DataGridView dgvProgramTypes;
    private DataGridViewTextBoxColumn colProgramTypeCommand;
    private DataGridViewTextBoxColumn colProgramTypeDescription;
    private GroupBox groupBoxProgramSequence;
    private Button btnProgramSeqDown;
    private Button btnProgramSeqUp;
    private Button btnProgramSeqInsert;
    private Button btnProgramSeqDelete;
    private DataGridView dgvProgramSequence;
    private DataGridViewTextBoxColumn colProgramSeqIndex;
    private DataGridViewTextBoxColumn colProgramSeqType;
    private DataGridViewTextBoxColumn colProgramSeqMark;
    private DataGridViewTextBoxColumn colProgramSeqLabel;
    private DataGridViewTextBoxColumn colProgramSeqSummary;
    private DataGridViewTextBoxColumn colProgramSeqSize;
    private GroupBox groupBoxProgramParams;
    private DataGridView dgvProgramParams;
    private DataGridViewTextBoxColumn colProgramParamName;
    private DataGridViewTextBoxColumn colProgramParamValue;
    private DataGridViewTextBoxColumn colProgramParamDescription;
    private GroupBox groupBoxProgramPoints;
    private Button btnProgramPointDownloadToMcu;
    private Button btnProgramPointReadFromMcu;
    private Button btnProgramPointLoadFromLocal;
    private Button btnProgramPointSelectAll;
    private Button btnProgramPointDelete;
    private Button btnProgramPointInsert;
    private Button btnProgramPointAdd;
    private DataGridView dgvProgramPoints;
    private DataGridViewTextBoxColumn colProgramPointLabel;
    private DataGridViewTextBoxColumn colProgramPointIndex;
    private DataGridViewTextBoxColumn colProgramPointX;
    private DataGridViewTextBoxColumn colProgramPointY;
    private DataGridViewTextBoxColumn colProgramPointZ;
    private DataGridViewTextBoxColumn colProgramPointR;
    private Button btnProgramDownloadToMcu;
    private Button btnProgramReadFromMcu;
    private Button btnProgramReadAllFromMcu;
    private Button btnProgramSaveToFile;
    private CheckBox checkBoxFollowProgramExecution;
    private Button btnProgramSaveSlotToLocal;
    private Button btnProgramLoadSlotFromLocal;
    private GroupBox groupBoxProgramPointMatrix;
    private NumericUpDown nudProgramPointCount;
    private TextBox txtProgramPointStartX;
    private TextBox txtProgramPointStartY;
    private Button btnProgramGeneratePointMatrix;
    private TextBox txtProgramPointEndX;
    private Label lblProgramPointStartY;
    private Label lblProgramPointCount;
    private Label lblProgramPointEndX;
    private Label lblProgramPointStartX;
    private TextBox txtProgramPointEndY;
    private Label lblProgramPointEndY;
    private Button btnProgramMoveToSelectedPoint;
    private Button btnProgramRunReset;
    private Button btnProgramRunStopPrimary;
    private Button btnProgramRunSingle;
    private Button btnProgramSetCurrentPoint;
    private GroupBox groupBoxProgramOffsets;
    private TextBox txtProgramOffsetZ;
    private Label lblProgramOffsetZ;
    private TextBox txtProgramOffsetR;
    private Label lblProgramOffsetR;
    private Button btnProgramApplyOffsetMinus;
    private TextBox txtProgramOffsetY;
    private TextBox txtProgramOffsetX;
    private Label lblProgramOffsetX;
    private Label lblProgramOffsetY;
    private Button btnProgramApplyOffsetPlus;
    private Button btnProgramRunSingleStep;
    private Button btnSystemStart;
    private Button btnSystemStop;
    private Button btnSystemStopCompat;
    private Button btnSystemPause;
    private Button btnSystemPauseCompat;
    private Button btnSystemReset;
    private GroupBox groupBoxSelectProgram;
    private RadioButton rbProgram0;
    private RadioButton rbProgramTest;
    private RadioButton rbProgram9;
    private RadioButton rbProgram3;
    private RadioButton rbProgram2;
    private RadioButton rbProgram7;
    private RadioButton rbProgram8;
    private RadioButton rbProgram6;
    private RadioButton rbProgram5;
    private RadioButton rbProgram4;
    private RadioButton rbProgram1;
    private Label lblProgramSlotName0;
    private Label lblProgramSlotStatus0;
    private Label lblProgramSlotName1;
    private Label lblProgramSlotStatus1;
    private Label lblProgramSlotName2;
    private Label lblProgramSlotStatus2;
    private Label lblProgramSlotName3;
    private Label lblProgramSlotStatus3;
    private Label lblProgramSlotName4;
    private Label lblProgramSlotStatus4;
    private Label lblProgramSlotName5;
    private Label lblProgramSlotStatus5;
    private Label lblProgramSlotName6;
    private Label lblProgramSlotStatus6;
    private Label lblProgramSlotName7;
    private Label lblProgramSlotStatus7;
    private Label lblProgramSlotName8;
    private Label lblProgramSlotStatus8;
    private Label lblProgramSlotName9;
    private Label lblProgramSlotStatus9;
    private Label lblProgramSlotName10;
    private Label lblProgramSlotStatus10;
    private GroupBox groupBox1;
    private Button btnTaskPageMultiAxisReset;
    private Button btnTaskPageSystemReset;
    private GroupBox groupBoxProgramUsage;
    private GroupBox groupBoxMachineAccessStatus;
    private Label lblMachineAccessServerStatus;
    private Label lblMachineAccessMcuStatus;
    private Label lblMachineAccessSyncStatus;
    private Label lblMachineAccessDetail;
    private Button btnMachineAccessRefresh;
    private Button btnProgramUsageStatFromMcu;
    private Button btnClearSystemMonitorStats;
    private DataGridView dgvProgramUsage;
    private Label lblProgramUsageTotal;
    private GroupBox groupBoxInstructionTest;
    private Button btnInstructionTestDelete;
    private Button btnInstructionTestInsert;
    private Button btnInstructionTestUp;
    private Button btnInstructionTestDown;
    private Button btnInstructionTestRead;
    private Button btnInstructionTestDownload;
    private Button btnInstructionTestLoadLocal;
    private Button btnInstructionTestSaveLocal;
    private GroupBox groupBoxInstructionTestRun;
    private Button btnInstructionTestRun;
    private Button btnInstructionTestStep;
    private Button btnInstructionTestPause;
    private Button btnInstructionTestResume;
    private Button btnInstructionTestStop;
    private Label lblInstructionTestStatus;
    private DataGridView dgvInstructionTestSequence;
    private DataGridViewTextBoxColumn colInstructionTestSeqIndex;
    private DataGridViewTextBoxColumn colInstructionTestSeqType;
    private DataGridViewTextBoxColumn colInstructionTestSeqSummary;
    private DataGridViewTextBoxColumn colInstructionTestSeqSize;
    private GroupBox groupBoxTaskStackStats;
    private DataGridView dgvTaskStackStats;
    private GroupBox groupBoxPulseIsrStats;
    private DataGridView dgvPulseIsrStats;
    private GroupBox groupBoxGlobalVariables;
    private DataGridView dgvGlobalVariables;
    private Button btnGlobalVariablesRead;
    private Button btnGlobalVariableWrite;
    private Button btnGlobalVariablesClear;
    private Button lblPhysicalRunButton;
    private ComboBox comboPhysicalRunInput;
    private ComboBox comboRunBtnType;
    private ComboBox comboPhysicalSingleRunBtnType;
    private Button lblPhysicalSingleRunButton;
    private ComboBox comboPhysicalSingleRunInput;
    private Button _btnAddUserErrorCode;
    private Button _btnDeleteUserErrorCode;
    private bool _compactErrorsAvailable;
    /// <summary>
    /// The compact error signature starts as an empty string, and the flag for compact errors
    /// starts false.
    /// </summary>
    private string _compactErrorSignature = "";
    private readonly ToolStripMenuItem _menuWifiProvisioning = new();
    private Velnetra.EspProvisioningTool.MainForm _espProvisioningForm;
    private bool _mcuFirmwareUpdateRunning;
    private int _bootloaderOnlyUpdateCheckRunning;
    /// <summary>
    /// This Chinese message and the English message below carry the same notice, so a change to one
    /// belongs in the other.
    /// </summary>
    private const string Model32YModel24YFirmwareBlockMessageZh = "当前通道仅提供24Y固件；32Y请使用明确标记的固件，或等待按硬件型号分流的manifest";
    private const string Model32YModel24YFirmwareBlockMessageEn = "This channel provides 24Y firmware only. For 32Y, use an explicitly marked firmware image or wait for a hardware-model-specific manifest.";
    /// <summary>
    /// Keyed by image type and id, so each type keeps its own id space.
    /// </summary>
    private readonly Dictionary<(byte Type, int Id), byte[]> _verifiedFlashImages = [];
    /// <summary>
    /// A type byte of 18 marks a storage fingerprint.
    /// </summary>
    private const byte StorageFingerprintType = 18;
    private SerialPortManager _flashCacheManager;
    private int _flashCacheSession;
    /// <summary>
    /// The nullable bool has three states: null means not yet known, and true or false hold the
    /// answer.
    /// </summary>
    private bool? _flashFingerprintsSupported;
    private bool _flashSignatureQueryFailed;
    /// <summary>
    /// Guards _pendingUiHeartbeat and _heartbeatUiQueued, which are shared between the heartbeat
    /// source and the UI thread.
    /// </summary>
    private readonly object _heartbeatUiSync = new();
    /// <summary>
    /// The latest heartbeat waits here, and the queued flag tells whether a UI update has already
    /// been posted.
    /// </summary>
    private byte[] _pendingUiHeartbeat;
    private bool _heartbeatUiQueued;
    /// <summary>
    /// 0x80 is the high bit of a byte, leaving the low 7 bits for other values.
    /// </summary>
    private const byte MultiAxisHomeSingleStageFlag = 0x80;
    private readonly System.Windows.Forms.DataGridView _axisHomeDefaultsGrid = new();
    private readonly System.Windows.Forms.ComboBox _homeResetOrderCombo = new();
    private readonly Label _homeResetOrderLabel = new();
    private bool _homeProfileUiInitialized;
    /// <summary>
    /// volatile makes each read see the latest write from any thread. The int holds one bit per
    /// task, up to 32 tasks.
    /// </summary>
    private volatile int _homeTaskActiveMask;
    private bool _hostClosePreparationPending;
    private bool _hostClosePreparationComplete;
    /// <summary>
    /// The close timeout of 3000 ms matches ROI_OFFSET_MAX_WAIT_MS.
    /// </summary>
    private const int HostCloseExitTimeoutMs = 3000;
    /// <summary>
    /// "target_mark" is the current jump parameter and "target_row" is the legacy one.
    /// </summary>
    private const string ProgramJumpTargetMarkParameter = "target_mark";
    private const string ProgramLegacyJumpTargetRowParameter = "target_row";
    /// <summary>
    /// 8 characters of at most 4 UTF-8 bytes each need up to 32 bytes, so the byte cap still lets
    /// any 8-character mark through.
    /// </summary>
    private const int ProgramMarkMaxCharacters = 8;
    private const int ProgramMarkMaxUtf8Bytes = 32;
    private bool _responsiveHostLayoutReady;
    private bool _responsiveHostLayoutBusy;
    /// <summary>
    /// With an initial and maximum count of 1, at most one machine-access sync holds this lock at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _machineAccessSyncLock = new(1, 1);
    /// <summary>
    /// This cancellation source ends together with the form, which cancels machine-access work tied
    /// to its token.
    /// </summary>
    private readonly CancellationTokenSource _machineAccessLifetime = new();
    /// <summary>
    /// Starts in the Idle phase.
    /// </summary>
    private MachineAccessPhase _machineAccessPhase = MachineAccessPhase.Idle;
    private MachineAccessSnapshot _machineAccessSnapshot;
    private MachineAccessExpectedState _machineAccessExpected;
    private string _machineAccessStatusDetail = "";
    private bool _machineAccessLocked;
    private bool _machineAccessPendingLocked;
    private bool _machineAccessSyncRequired;
    /// <summary>
    /// The revision starts at 0.
    /// </summary>
    private uint _machineAccessRevision;
    /// <summary>
    /// Keys are compared ignoring case, so keys that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _mcuMirror = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This uses the same case-insensitive comparer as _mcuMirror, so a key matches across both
    /// dictionaries regardless of case.
    /// </summary>
    private readonly Dictionary<string, string> _pendingMirror = new(StringComparer.OrdinalIgnoreCase);
    private bool _mirrorFlushQueued;
    private bool _mirrorRetryNeedsConfirmation;
    private McuSaveProgressForm _mcuSaveProgress;
    /// <summary>
    /// This depth counter allows nested save-progress sections, and the window list records whether
    /// each form was enabled so that state can be restored.
    /// </summary>
    private int _mcuSaveProgressDepth;
    private readonly List<(Form Form, bool WasEnabled)> _mcuSaveWindows = [];
    private string _mcuSaveResultDetails = "";
    private string _mcuSaveResultSummary = "";
    private readonly List<Action> _mcuSaveDatabaseWrites = [];
    private bool _mcuSaveDatabaseInProgress;
    private bool _mcuSaveTransferBusyAtStart;
    /// <summary>
    /// Task.CompletedTask is already finished, so awaiting this before any save returns at once.
    /// </summary>
    private Task _mcuSaveCompletion = Task.CompletedTask;
    private bool _mcuSaveDatabaseSucceeded;
    private int _mcuStartupEpoch;
    private Task<bool> _mcuApplicationReadyTask;
    /// <summary>
    /// The progress bar starts hidden, right-aligned, in marquee style at animation speed 20.
    /// </summary>
    private readonly ToolStripProgressBar _ioProgress = new() { Visible = false, Alignment = ToolStripItemAlignment.Right, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 20 };
    /// <summary>
    /// This depth counter allows I/O operations to nest.
    /// </summary>
    private int _ioOperationDepth;
    private readonly Dictionary<(int Slot, int Row), int> _programRowSelections = [];
    /// <summary>
    /// (-1, -1) means no slot and row context is selected.
    /// </summary>
    private (int Slot, int Row) _programSelectionContext = (-1, -1);
    private Stopwatch _precisionResultTimer;
    private TestPrecisionResultForm _precisionResultForm;
    private const uint ProjectTextMagic = 0x5458504D;
    private const ushort ProjectTextVersion = 1;
    private const ushort ProjectTextHeaderSize = 32;
    /// <summary>
    /// The flag value 1 is bit 0, meaning the JSON is deflate-compressed.
    /// </summary>
    private const ushort ProjectTextFlagDeflateJson = 1;
    /// <summary>
    /// The CRC field sits at offset 28 inside the 32-byte header.
    /// </summary>
    private const int ProjectTextCrcOffset = 28;
    /// <summary>
    /// This write chunk is one byte smaller than the 71-byte program-operation chunk, while reads
    /// use 128 bytes.
    /// </summary>
    private const int ProjectTextChunkDataMaxLen = 70;
    private const int ProjectTextReadChunkDataMaxLen = 128;
    /// <summary>
    /// The program, point and dictionary banks take 4096, 12288 and 16384 bytes, which is 32768
    /// bytes in all.
    /// </summary>
    private const int ProjectTextProgramBankSize = 4096;
    /// <summary>
    /// The point bank is three times the program bank and the dictionary bank four times.
    /// </summary>
    private const int ProjectTextPointBankSize = 12288;
    private const int ProjectTextDictionaryBankSize = 16384;
    /// <summary>
    /// These use the same 8-character and 32-byte limits as program marks.
    /// </summary>
    private const int ProjectTextRemarkMaxCharacters = 8;
    private const int ProjectTextRemarkMaxUtf8Bytes = 32;
    private readonly Dictionary<int, bool> _programTextMetadataApplied = [];
    private readonly HashSet<int> _programTextProtocolAvailableSlots = [];
    /// <summary>
    /// The metadata and protocol flags for points and the dictionary all start false.
    /// </summary>
    private bool _pointTextMetadataAuthoritative;
    private bool _pointTextProtocolAvailable;
    private bool _dataDictionaryMetadataAuthoritative;
    private bool _dataDictionaryProtocolAvailable;
    private const string ProgramPointTableEmptyReadError = "MCU_POINT_TABLE_CONFIRMED_EMPTY";
    /// <summary>
    /// This starts false, so reset task states wait on nothing until it is set.
    /// </summary>
    private bool _resetTaskStatesAwaitingApplicationConnection;
    /// <summary>
    /// This is indexed by slot number, so it has the same length as the other per-slot arrays.
    /// </summary>
    private readonly bool[] _resetTaskPendingStops = new bool[ProgramSlotCount];
    private bool _runSafetyPromptShowing;
    /// <summary>
    /// Drafts and baselines are both keyed by string and start empty.
    /// </summary>
    private readonly Dictionary<string, HostEditorDraft> _serverDrafts = [];
    private readonly Dictionary<string, string> _editorBaseline = [];
    private bool _editorServerBusy;
    private bool _serverEditorReady;
    private bool _draftsLoaded;
    private bool _editorClosing;
    private string _templateSaveBaseline;
    /// <summary>
    /// This epoch counter starts at 0.
    /// </summary>
    private int _editorSessionEpoch;
    private int _programDataWriteDepth;
    private string _editorMcuUid;
    private Guid? _editorMachineId;
    private Guid? _editorDraftUser;
    /// <summary>
    /// Initialised to the UTC time at construction, so the time since the last editor input counts
    /// from when the form was created.
    /// </summary>
    private DateTime _lastEditorInput = DateTime.UtcNow;
    private EditorInputFilter _editorInputFilter;
    private bool _startupSystemConfigReadOk;
    private bool _lastMcuPointsReadOk;
    private bool _lastMcuDictionaryReadOk;
    /// <summary>
    /// 0xFF lies outside the 0..31 Y output range, so it marks a signal wait with no output.
    /// </summary>
    private const byte SignalWaitNoOutput = 0xFF;
    private string _keptPausedSignalTimeout = "";
    private ushort _activeErrorListSequence;
    private int _signalWaitSession;
    private bool _systemReinitializeInFlight;
    private readonly object _systemInitializeLifecycleLock = new();
    /// <summary>
    /// The heartbeat time is stored as a long of UTC ticks instead of a DateTime.
    /// </summary>
    private long _systemInitializeHeartbeatUtcTicks;
    private int _systemInitializeLongCommandId;
    private int _systemInitializeConnectionGeneration;
    private TabControl _runtimeTaskTabs;
    private TabPage _taskTimerPage;
    private TabPage _taskUsagePage;
    private ComboBox _taskTimerSlot;
    private DataGridView _taskTimerGrid;
    private Button _taskTimerRead;
    private Label _taskTimerHint;
    private Label _taskTimerTaskLabel;
    /// <summary>
    /// An int busy flag, which starts at 0.
    /// </summary>
    private int _taskTimerFetchBusy;
    private bool _taskTimerUnsupported;
    private int _taskTimerSelectionVersion;
    /// <summary>
    /// One snapshot per int key, starting empty.
    /// </summary>
    private readonly Dictionary<int, TaskTimerSnapshot> _taskTimerSnapshots = [];
    private ushort _lastTelemetryErrorSequence;
    private bool _hasReportedTelemetryErrorSequence;
    private bool _templateDownloadInProgress;
    private ProgramLoadRequest _initialWorkspaceLoad;
    private bool _workspaceBusy;
    private bool _workspaceSaveInProgress;
    private bool _workspaceDataLoaded;
    private bool _workspaceClosePending;
    private bool _workspaceCloseApproved;
    private bool _workspaceExitAfterSave;
    /// <summary>
    /// A null version means none is known yet.
    /// </summary>
    private int? _workspaceDatabaseVersion;
    private bool _workspaceCaptureConfig;
    private MotionSystemConfigModel? _workspaceReadConfig;
    /// <summary>
    /// Config types are held in a HashSet, so a repeated type byte is stored only once.
    /// </summary>
    private readonly HashSet<byte> _workspaceReadConfigTypes = [];
    private int _workspaceProgressDepth;
    private Action _templateWorkspaceDownload;
    private ContextMenuStrip _workspaceMoreMenu;
}
