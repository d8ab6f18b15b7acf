/*
 * Declares the slot-0 radio button, the two jump-target keys removed from WAIT_FOR_SIGNAL rows,
 * and the case-sensitive set of operation types that are rejected when M0-M3 are not in
 * coordinate-axis mode.
 */
namespace SyneRex
{
    partial class MainForm
    {
        private RadioButton rbProgram0;
        private const string ProgramJumpTargetMarkParameter = "target_mark";
        private const string ProgramLegacyJumpTargetRowParameter = "target_row";
        private static readonly HashSet<string> MultiAxisInterpolationOperationTypes = new(new[]
        {
            "MOVE_ABSOLUTE",
            "MOVE_RELATIVE",
            "HOMING",
            "PICK",
            "PLACE",
            "SYSTEM_HOMING",
            "Move_X",
            "Move_Y",
            "Move_Z",
            "Move_R",
            "Move_XY",
            "Move_YZ",
            "Move_XZ",
            "Move_RZ",
            "Move_XYZ",
            "Move_XYZR",
            "DL_Trajectory_Mode",
            "DL_Trajectory_Start",
            "DL_Trajectory_Stop"
        }, StringComparer.Ordinal);
    }
}
