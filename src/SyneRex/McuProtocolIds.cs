// MCU protocol ids used by the controller window (SyneRex.MainForm), in one place so that the MCU
// stand-in (stubs/) takes the same values. Where the code shows a value (a literal command byte,
// a cast, a payload byte, SerialPortManager, MachineRunInterlock or the machine simulator in
// MachineClientSimulator.cs), that value is used and its source is named; where nothing shows one, the member
// has one distinct value of its own.
global using CMD_ID_LONG = SyneRex.MotionCommandId;

namespace SyneRex;

/// <summary>
/// Application command ids: the first byte of a type 0x01 frame (SerialPortManager.SendCommandSync).
/// MachineRunInterlock.IsRunStartCommand lists the run-start ids 9-13, 15, 18, 19, 23, 25, 26, 32
/// and 37; the program run and step commands take the free ones among them.
/// </summary>
public enum MotionCommandId : byte
{
    HANDSHAKE = 0x01,              // SerialPortManager handshake, simulator
    CONFIG_WRITE = 0x03,           // configuration records (MainForm.McuConfigRecords/.RoiRecords/.ProjectText)
    CONFIG_READ = 0x04,            // configuration read, sub-command first (UartCommand)
    RESET_COUNT = 0x05,            // simulator: counter baseline reset
    PORT_DISCOVER = 0x06,          // SerialPortManager discovery
    PORT_CLAIM = 0x07,             // SerialPortManager claim
    ROI_OFFSET = 8,                // MainForm.RoiManagement ROI offset reply
    MOVE_TO = 9,                   // Jog, MainForm.Calibration move to ROI
    HOME = 10,                     // MainForm.Calibration home, result handled in OnSerialCommandResult
    RUN = 11,
    ROI_OFFSET_REQUEST = 12,       // sent by the MCU (OnSerialCommandFromMcu)
    STEP = 13,
    CMD_PROGRAM_SINGLE_STEP = STEP,
    CMD_PROGRAM_STOP = 14,
    AUTO_T0 = 15,
    PROGRAM_STOP_ALL = 16,
    LOAD_PROGRAM = 17,
    OUTPUT_6_SET = 18,
    TEST_PRECISION = 19,           // MainForm.Calibration precision test result
    LOAD_PROGRAM_DATA = 20,
    LOAD_PROJECT = 21,
    LOAD_PROJECT_TEXT = 22,
    CLR_SYSTEM_MONITOR_STATS = 28,
    MCU_INFO = 29,
    GET_SYSTEM_MONITOR_STATS = 30,
    MOTOR_TEST_RUN = 23,           // mainform.Config.Motors
    MOTOR_TEST_STOP = 24,          // mainform.Config.Motors
    POINT_ST_CMD = 25,
    HOME_MOTOR = 26,               // MainForm.InstructionTest post-reset homing
    GLOBAL_VARIABLES = 27,         // MainForm.Program.Sync read/write/clear
    RUN_OR_RESUME = 0x20,          // MachineRuntimeSession, simulator
    EMERGENCY_STOP = 0x21,         // MachineRuntimeSession, MainForm.SystemReinitialize (inside a 0x01 frame)
    SHORT_PAUSE = 0x23,            // MachineRuntimeSession, simulator
    RESUME = 0x25,                 // run-start id next to pause
    SYSTEM_RESET = 0x26,           // MachineRuntimeSession, MainForm.Calibration ApplySystemResetCommandResult
    SYSTEM_RESET_STARTED = 0x27,   // sent by the MCU (SerialPortManager, MainForm.Calibration)
    GET_ERROR_LIST = 40,
    ACK_ERROR = 41,                // MainForm.SystemReinitialize/.Firmware continue or end after an alarm
    ENTER_CONFIG_MODE = 0x2A,      // SerialPortManager
    EXIT_CONFIG_MODE = 0x2B,       // SerialPortManager, MainForm.PointMatrixTemplates
    CONFIG_MODE_KEEPALIVE = 44,    // MainForm.SequenceProgram keep-alive, owner byte
    FIRMWARE_INFO = 45,            // McuFirmwareUpdater: running application version
    ENTER_BOOTLOADER = 46,         // McuFirmwareUpdater
    QUERY_MACHINE_ACCESS = 47,     // MainForm.MachineAccess
    SYSTEM_REINITIALIZE = 49,
    PORT_ROLE_QUERY = 0x32,        // SerialPortManager, simulator
    CONTROLLED_STOP = 0x33,        // MachineRuntimeSession, simulator
    WIFI_PROVISIONING = 52,        // MachineRuntimeSession
    ESP_TUNNEL = 0x35,             // SerialPortManager.ExchangeEspTunnel: ops 00 uart, 01 bytes, 02 poll, 03 release
    WIRELESS_STATUS = 0x36,        // SerialPortManager.ReadMcuWirelessStatus
    NETWORK_PROFILE_READ = 0x37,   // SerialPortManager.ReadMcuNetworkProfile
    NETWORK_PROFILE_BEGIN = 0x38,  // SerialPortManager.SaveMcuNetworkProfile (0x38-0x3B)
    NETWORK_PROFILE_CHUNK = 0x39,
    NETWORK_PROFILE_COMMIT = 0x3A,
    NETWORK_PROFILE_ABORT = 0x3B,
    ESP_RESET = 0x3C,              // SerialPortManager.ResetEspViaMcu, "LYXR"
    REQUEST_HOST_REGISTER = 61,    // MachineRuntimeSession
    BOOT_INFO = 0x70,              // SerialPortManager, McuFirmwareUpdater (0x70-0x75)
    BOOT_BEGIN = 0x71,
    BOOT_DATA = 0x72,
    BOOT_FINISH = 0x73,
    BOOT_ABORT = 0x74,
    BOOT_RUN = 0x75,
}

/// <summary>System mode byte of the heartbeat (offset 85); a raw value above MODE_CONFIG is invalid.</summary>
public enum SYSTEM_MODE : byte
{
    MODE_NORMAL = 0,
    RUN = MODE_NORMAL,
    MANUAL = MODE_NORMAL,
    /// <summary>The mode byte 1 that the enter-config command carries (SerialPortManager 0x2A).</summary>
    MODE_CONFIG = 1,
    CFG = MODE_CONFIG,
    CONFIG_DEBUG = MODE_CONFIG,
    CONFIGURATION = MODE_CONFIG,
    MODE_CONFIGURE = MODE_CONFIG,
    SYSTEM_MODE_CONFIGURATION = MODE_CONFIG,
    Unknown = 0xFF,
    SYS_BOOT = Unknown,
}

/// <summary>Configuration owner byte of the heartbeat (offset 86); CONFIG_OWNER_SAVING is the highest valid value.</summary>
public enum CONFIG_OWNER : byte
{
    NONE = 0,
    None = NONE,
    OWNER_NONE = NONE,
    UART1 = 1,
    UART2 = 2,
    UART3 = 3,
    UART4 = 4,
    UART5 = 5,
    CONFIG_OWNER_SAVING = 6,
}

/// <summary>First payload byte of a denied result.</summary>
public enum DENY_REASON : byte
{
    DENY_UNKNOWN = 0,
    DENY_BUTTON_PRESSED = 1,
    DENY_OTHER_CMD_RUNNING = 2,
    DENY_MOTOR_NOT_IDLE = 3,
    DENY_SYSTEM_RESET_REQUIRED = 4,
    DENY_BY_INTERLOCK = 5,
    DENY_MACHINE_LOCKED = 6,
    DENY_PROG_SESSION_ACTIVE = 7,
    DENY_PROG_SESSION_OWNED_BY_OTHER = 8,
    DENY_PROG_SESSION_DISABLED = 9,
}

/// <summary>Error and monitor commands (MainForm.Heartbeat).</summary>
public enum Command : byte
{
    GET_ERROR_LIST = MotionCommandId.GET_ERROR_LIST,
    ACK_ERROR = MotionCommandId.ACK_ERROR,
    GET_SYSTEM_MONITOR_STATS = MotionCommandId.GET_SYSTEM_MONITOR_STATS,
    CLR_SYSTEM_MONITOR_STATS = MotionCommandId.CLR_SYSTEM_MONITOR_STATS,
}

public enum PktId : byte
{
    CMD_ENTER_CONFIG_MODE = MotionCommandId.ENTER_CONFIG_MODE,
    CMD_EXIT_CONFIG_MODE = MotionCommandId.EXIT_CONFIG_MODE,
}

public enum UartCommand : byte
{
    CMD_0x04_SETTING_MODE = MotionCommandId.CONFIG_READ,
}

public enum MCU_COMMAND : byte
{
    MCU_CMD_GET_MCU_INFO = MotionCommandId.MCU_INFO,
}

/// <summary>Sub-commands of MCU_CMD_GET_MCU_INFO; the reply echoes the sub-command first (MainForm.McuUpgrade).</summary>
public enum MCU_SUB_CMD : byte
{
    MCU_INFO_FEATURE_MASK = 1,
    MCU_INFO_FLASH_IMAGE_SIGNATURE = 2,
}

/// <summary>Axis numbers (DataManagementService.PlcActionCommands maps X/Y/Z/R to 0-3).</summary>
public enum MTGM_AXIS : uint
{
    MTGM_AXIS_X = 0,
    MTGM_AXIS_Y = 1,
    MTGM_AXIS_Z = 2,
    MTGM_AXIS_R = 3,
}

/// <summary>First byte of a configuration record (CONFIG_WRITE / CONFIG_READ).</summary>
public enum DATA_TYPE : byte
{
    MOTION_SPEED = 0x06,           // MainForm.McuConfigRecords TryApplyMotorSpeedConfigPayload
    MOTION_BASE = 0x07,            // MainForm.McuConfigRecords RequestMotorSpeedConfigFromMcu
    MOTION_RATE_LIMIT = 0x09,      // MainForm.McuConfigRecords
    MACHINE_MODE = 0x0A,           // MainForm.McuConfigRecords, SerialPortManager.ProbeApplicationReadiness
    COMM_PORT = 0x0B,              // MainForm.McuConfigRecords SendCommPortConfig
    SYSTEM_BUTTON = 0x0C,          // MainForm.McuConfigRecords SendSystemButtonConfig
    MOTOR_DEFAULT_RATE = 0x0D,     // MainForm.McuConfigRecords SendRunMotorDefaultRateConfig
    PROJECT_TEXT = 0x0E,           // MainForm.ProjectText.Image/.ProjectText project text chunks
    HOME_PROFILE = 0x0F,           // MainForm.McuConfigRecords TryApplyHomeProfilePayload
}

/// <summary>Program operations under CONFIG_READ; SerialPortManager.TryReadTaskTimers sends 0x11 and the slot.
/// The payload layouts of the image reads are in stubs/mcu/McuWireLayout.cs (the MCU stand-in).</summary>
public enum ProgramOpApi : byte
{
    QueryFeatureFlags = 0x10,      // MainForm.ServerDrafts/.TimerTask capability query 16
    QueryTaskTimers = 0x11,
    ReadProgramSlotImage = 0x12,   // chunked reads of the program slot and point table images
    ReadPointTableImage = 0x13,
}

/// <summary>Bootloader session state: byte 1 of the BOOT_INFO reply (McuFirmwareUpdater).</summary>
public enum FirmwareUpdateSessionState : byte
{
    Idle = 0,
    Receiving = 1,
    ImageCommitted = 2,
}
