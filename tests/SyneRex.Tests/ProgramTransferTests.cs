/*
 * Tests the controller window's MCU transfers by calling its private members and nested model
 * types through reflection helpers. Window signs in, shows the form, marks the serial manager as
 * connected, puts the form in configuration mode with an authorized session, and answers every
 * modal dialog while recording its text, so tests can show that no dialog appeared. The round-trip
 * tests build a slot image, parse it and rebuild it byte for byte. The transfer tests run against
 * a FakeMcu with a scripted handler or against McuStandIn: they download, reset the window's
 * state, read back and compare text descriptions of the models.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using SyneRex.McuStand;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The controller window's transfers with the MCU: slot images built and parsed for every
/// operation type, chunked writes read back against a fed transport, and the window's download and
/// read jobs against the MCU stand-in.
/// </summary>
// Signing in sets the shared UI language, so this runs apart from the language tests.
[Collection(nameof(LocalizationTests))]
public sealed class ProgramTransferTests
{
    /// <summary>A controller window on <paramref name="manager"/>, connected and holding the
    /// configuration mode; the dialogs it opens are answered Yes/OK and their texts kept.</summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// The window under test; its private members are reached through Run, Call, Get and Set.
        /// </summary>
        internal readonly MainForm Form;
        /// <summary>
        /// Text of each dialog answered, with its controls' texts and string fields joined by
        /// spaces; transfer asserts print it and expect it to be empty.
        /// </summary>
        internal readonly List<string> Dialogs = new();
        private readonly System.Windows.Forms.Timer _dialogs = new() { Interval = 50 };

        internal Window(SerialPortManager manager)
        {
            // Signs in before the form is built.
            SignInBuiltIn();
            Form = new MainForm(manager, "test", () => { });
            Form.Show();
            // Pump lets the form finish showing before its state is changed.
            Pump(0.5);
            // IsConnected is set by reflection, so the window sees a connection even when there is
            // no port behind it.
            typeof(SerialPortManager).GetProperty(nameof(SerialPortManager.IsConnected))!.SetValue(manager, true);
            // Configuration mode and an authorized session are set directly, so configuration
            // actions can run without a mode switch on the MCU.
            Set(Form, "_mcuSystemMode", SYSTEM_MODE.MODE_CONFIG);
            Set(Form, "_hostConfigSessionAuthorized", true);
            _dialogs.Tick += (_, _) =>
            {
                // ToList takes a snapshot, because setting DialogResult closes the dialog and
                // changes OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    Dialogs.Add(string.Join(" ", dialog.Controls.Cast<Control>().Select(control => control.Text).Concat(StringFields(dialog))));
                    // A dialog that asks yes or no is answered Yes; any other is answered OK.
                    dialog.DialogResult = AsksYesNo(dialog) ? DialogResult.Yes : DialogResult.OK;
                }
            };
            _dialogs.Start();
        }

        /// <summary>
        /// Calls a private MainForm method by name and casts its result.
        /// </summary>
        internal T Run<T>(string method, params object?[] args) => (T)Call(Form, method, args)!;

        public void Dispose()
        {
            _dialogs.Dispose();
            Form.Close();
            Form.Dispose();
        }
    }

    private static object Operation(string type)
    {
        // Starts from the form's own default model for the type, so only the values the writer
        // refuses need to be changed.
        object model = Call(null, "CreateDefaultProgramOperationModel", type)!;
        var parameters = (Dictionary<string, string>)model.GetType().GetProperty("Parameters")!.GetValue(model)!;
        // Defaults that the writer refuses (an ellipse whose start is not on it, a three-point arc
        // through one point, a fixed count of zero pulses) are given values it takes.
        switch (type)
        {
            case "ELLIPSE_XY":
                parameters["i"] = "-1000";
                break;
            case "ARC_THREE_POINT_XY":
                parameters["via_x"] = "1000"; parameters["via_y"] = "1000"; parameters["end_x"] = "2000";
                break;
            // The timer preset is given a nonzero value.
            case "TIMER_START":
                parameters["preset_ms"] = "2500";
                break;
            // 200 is the user error code that the catalog round-trip test registers before it
            // builds any image.
            case "WAIT_FOR_SIGNAL":
                parameters["timeout_error_code"] = "200";
                break;
            // The jump's own mark and its target are both "A", so its target is found inside the
            // one-operation slot.
            case "JUMP":
                model.GetType().GetProperty("Mark")!.SetValue(model, "A");
                parameters["target_mark"] = "A";
                break;
        }
        return model;
    }

    private static object Slot(IEnumerable<object> operations)
    {
        // The slot model is a nested type that may have a non-public constructor, hence the true
        // argument.
        object slot = Activator.CreateInstance(Nested("ProgramSlotModel"), true)!;
        var list = (System.Collections.IList)slot.GetType().GetProperty("Operations")!.GetValue(slot)!;
        foreach (object operation in operations) list.Add(operation);
        return slot;
    }

    private static byte[]? Build(Window window, object slot, out string error)
    {
        // Reflection writes the out values back into the argument array: the image to the second
        // element and the error to the third.
        object?[] args = [slot, null, null];
        bool built = (bool)Call(window.Form, "TryBuildProgramSlotImage", args)!;
        error = (string)args[2]!;
        return built ? (byte[])args[1]! : null;
    }

    [Fact]
    public void EveryOperationTypeComesBackFromItsSlotImage()
    {
        using var window = new Window(new SerialPortManager());
        // Error code 200 with its two texts; the last element receives the error message if the
        // add fails.
        object?[] code = [(ushort)200, "超时", "Timeout", null];
        Assert.True((bool)Call(window.Form, "TryAddUserErrorCode", code)!, (string?)code[3]);
        var failures = new List<string>();
        // Goes through every type in the form's operation catalog and collects failures, so one
        // run reports all of them.
        foreach (string type in (string[])typeof(MainForm).GetField("ProgramOperationCatalogTypes", Any)!.GetValue(null)!)
        {
            byte[]? image = Build(window, Slot([Operation(type)]), out string error);
            if (image == null)
            {
                failures.Add($"{type}: build {error}");
                continue;
            }
            object?[] args = [image, null, null];
            if (!(bool)Call(window.Form, "TryParseProgramSlotImage", args)!)
            {
                failures.Add($"{type}: parse {args[2]}");
                continue;
            }
            byte[]? again = Build(window, args[1]!, out error);
            // Rebuilding the parsed model must give the same bytes; a mismatch shows both images
            // in hex.
            if (again == null || !again.SequenceEqual(image))
                failures.Add($"{type}: rebuilt {(again == null ? error : BitConverter.ToString(again))} != {BitConverter.ToString(image)}");
        }
        Assert.Empty(failures);
    }

    private static object Function(int id, params object[] operations)
    {
        object function = Activator.CreateInstance(Nested("ProgramFunctionModel"), true)!;
        function.GetType().GetProperty("FunctionId")!.SetValue(function, id);
        var list = (System.Collections.IList)function.GetType().GetProperty("Operations")!.GetValue(function)!;
        foreach (object operation in operations) list.Add(operation);
        return function;
    }

    private static object Point(int x, int y, int z, int r)
    {
        object point = Activator.CreateInstance(Nested("ProgramPointFileItem"), true)!;
        foreach (var (name, value) in new[] { ("X", x), ("Y", y), ("Z", z), ("R", r) })
            point.GetType().GetProperty(name)!.SetValue(point, value);
        return point;
    }

    private static System.Collections.IList List(object owner, string property) =>
        (System.Collections.IList)owner.GetType().GetProperty(property)!.GetValue(owner)!;

    private static string Describe(object operation) =>
        operation.GetType().GetProperty("Type")!.GetValue(operation) + "(" + string.Join(",",
            ((Dictionary<string, string>)operation.GetType().GetProperty("Parameters")!.GetValue(operation)!).OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value)) + ")";

    [Fact]
    public void FunctionsTheirJumpsAndTheSlotsPointsComeBack()
    {
        using var window = new Window(new SerialPortManager());
        // Calls function 3, whose body is a delay marked "B", a plain delay, and a jump to "B"
        // with no mark of its own.
        object call = Operation("CALL_FUNCTION");
        ((Dictionary<string, string>)call.GetType().GetProperty("Parameters")!.GetValue(call)!)["function_id"] = "3";
        object delay = Operation("DELAY_MS");
        delay.GetType().GetProperty("Mark")!.SetValue(delay, "B");
        object jump = Operation("JUMP");
        ((Dictionary<string, string>)jump.GetType().GetProperty("Parameters")!.GetValue(jump)!)["target_mark"] = "B";
        jump.GetType().GetProperty("Mark")!.SetValue(jump, "");
        object slot = Slot([call, Operation("END")]);
        List(slot, "Functions").Add(Function(3, delay, Operation("DELAY_MS"), jump));
        // Function 0 has no operations; it is added after function 3 so the parsed order can be
        // checked.
        List(slot, "Functions").Add(Function(0));
        List(slot, "Points").Add(Point(100, 200, 300, 4));
        // 31360 is the largest coordinate the writer accepts (the error below reads 31361/31360).
        List(slot, "Points").Add(Point(31360, 0, 10240, 0));

        byte[] image = Build(window, slot, out string error) ?? throw new Xunit.Sdk.XunitException(error);
        object?[] args = [image, null, null];
        Assert.True((bool)Call(window.Form, "TryParseProgramSlotImage", args)!, (string?)args[2]);
        object parsed = args[1]!;

        // The parsed model must rebuild to the same image.
        Assert.Equal(image, Build(window, parsed, out error));
        var functions = List(parsed, "Functions").Cast<object>().ToList();
        // Functions come back in id order, 0 then 3, although they were added as 3 then 0.
        Assert.Equal(new[] { 0, 3 }, functions.Select(function => (int)function.GetType().GetProperty("FunctionId")!.GetValue(function)!));
        var f3 = List(functions[1], "Operations").Cast<object>().ToList();
        Assert.Equal(3, f3.Count);
        // The jump comes back to the function's own first row, not to a row of the stream.
        Assert.Equal(0, f3[2].GetType().GetProperty("ImportedTargetRow")!.GetValue(f3[2]));
        // The mark put back on the target row equals the jump's target_mark, so the jump resolves
        // again when rebuilt.
        Assert.Equal(f3[0].GetType().GetProperty("Mark")!.GetValue(f3[0]), ((Dictionary<string, string>)f3[2].GetType().GetProperty("Parameters")!.GetValue(f3[2])!)["target_mark"]);
        Assert.Equal(new[] { "100,200,300,4", "31360,0,10240,0" }, List(parsed, "Points").Cast<object>().Select(point =>
            string.Join(",", new[] { "X", "Y", "Z", "R" }.Select(name => point.GetType().GetProperty(name)!.GetValue(point)))));

        // A point past the axis travel is refused by the writer.
        List(slot, "Points").Add(Point(31361, 0, 0, 0));
        Assert.Null(Build(window, slot, out error));
        Assert.Contains("31361/31360", error);
    }

    [Fact]
    public void ChunkedWriteIsReadBackAndAChangedByteFailsTheVerify()
    {
        // A fed transport with a recording MCU; the handler below decides each reply.
        var (manager, mcu) = FakeMcu.Attach();
        var stored = new List<byte>();
        // LOAD_PROGRAM chunks are kept; CONFIG_READ 0x12 reads them back; MCU_INFO has no flash
        // fingerprints, so the host compares the bytes it reads.
        mcu.Handler = (command, p) =>
        {
            if (command == (byte)MotionCommandId.LOAD_PROGRAM)
            {
                // Chunk index 0 starts a new image; the data follows an 8-byte header of slot,
                // chunk count, chunk index, total length (two bytes), offset (two bytes) and
                // length.
                if (p[2] == 0) stored.Clear();
                stored.AddRange(p.Skip(8));
            }
            if (command != (byte)MotionCommandId.CONFIG_READ || p[0] != (byte)ProgramOpApi.ReadProgramSlotImage)
                return FakeMcu.Reply(command, 0, []);
            // A read gives a two-byte offset and a one-byte length; the reply echoes the first two
            // bytes and carries the total size, the offset, the length and the data.
            int offset = (p[2] << 8) | p[3];
            byte[] data = stored.Skip(offset).Take(p[4]).ToArray();
            return FakeMcu.Reply(command, 0, [p[0], p[1], (byte)(stored.Count >> 8), (byte)stored.Count, p[2], p[3], (byte)data.Length, .. data]);
        };
        using var window = new Window(manager);
        // Ten moves and an END make the image long enough to need several chunks.
        byte[] image = Build(window, Slot(Enumerable.Range(0, 10).Select(_ => Operation("MOVE_XYZR")).Append(Operation("END"))), out string error)
            ?? throw new Xunit.Sdk.XunitException(error);

        Assert.True(window.Run<bool>("TrySendProgramSlotImage", 4, image));
        var writes = mcu.Commands.Where(c => c.Command == (byte)MotionCommandId.LOAD_PROGRAM).Select(c => c.Parameters).ToList();
        // Chunks hold at most 71 bytes, so the count is rounded up: a 150-byte image gives
        // (150+70)/71 = 3 chunks of 71, 71 and 8.
        Assert.Equal((image.Length + 70) / 71, writes.Count);
        for (int chunk = 0; chunk < writes.Count; chunk++)
        {
            int offset = chunk * 71, length = Math.Min(71, image.Length - offset);
            // Each chunk's header holds slot 4, the chunk count and index, the total length, the
            // offset and the length, followed by that slice of the image.
            byte[] expected = [4, (byte)writes.Count, (byte)chunk, (byte)(image.Length >> 8), (byte)image.Length, (byte)(offset >> 8), (byte)offset, (byte)length, .. image.Skip(offset).Take(length)];
            Assert.Equal(expected, writes[chunk]);
        }
        object?[] args = [4, image, null];
        Assert.True((bool)Call(window.Form, "TryVerifyProgramSlotImage", args)!, (string?)args[2]);
        // Every read-back asks for 64 bytes.
        Assert.All(mcu.Commands.Where(c => c.Command == (byte)MotionCommandId.CONFIG_READ).Select(c => c.Parameters), p => Assert.Equal(64, p[4]));

        // Flipping one bit 30 bytes from the end of the stored copy must fail the verify, with the
        // message in either UI language.
        stored[image.Length - 30] ^= 0x01;
        Assert.False((bool)Call(window.Form, "TryVerifyProgramSlotImage", args)!);
        Assert.Contains((string)args[2]!, new[] { "MCU 回读内容与下发内容不一致", "The MCU's image differs from the one sent" });
    }

    private static object Labelled(object operation, string label)
    {
        operation.GetType().GetProperty("Label")!.SetValue(operation, label);
        return operation;
    }

    /// <summary>
    /// Describes a slot of the window's own slot list as "label:type(params)" per operation, so
    /// labels are compared as well.
    /// </summary>
    private static string Describe(MainForm form, int slot) => string.Join(" ",
        List(((System.Collections.IList)Get(form, "_programSlots")!)[slot]!, "Operations").Cast<object>()
            .Select(operation => operation.GetType().GetProperty("Label")!.GetValue(operation) + ":" + Describe(operation)));

    [Fact]
    public void CurrentTaskAndPointTableDownloadedToTheStandInReadBackEqual()
    {
        using var standIn = new McuStandIn();
        using var window = new Window(standIn.Host);
        var slots = (System.Collections.IList)Get(window.Form, "_programSlots")!;
        // Slot 2 gets a labelled move, a timer, a labelled delay and END, and is loaded into the
        // UI as the active task.
        slots[2] = Slot([Labelled(Operation("MOVE_XYZR"), "start"), Operation("TIMER_START"), Labelled(Operation("DELAY_MS"), "wait"), Operation("END")]);
        Call(window.Form, "LoadProgramSlotIntoUi", 2);
        // ReplaceProgramPoints takes a typed list of the nested point type, so the points are
        // copied into one built by CastList.
        Call(window.Form, "ReplaceProgramPoints", new[] { Point(10, 20, 30, 0), Point(31360, 31360, 10240, 90) }
            .Select((point, index) => { point.GetType().GetProperty("Label")!.SetValue(point, "P" + index); return point; })
            .ToList().ConvertAll(point => point) is var points ? CastList(points) : null);
        Call(window.Form, "LoadProgramPointsIntoUi");

        // The failure message lists any dialogs the download raised.
        Assert.True(window.Run<bool>("DownloadActiveProgramSlotToMcu", true, true), string.Join(" / ", window.Dialogs));
        Assert.True(window.Run<bool>("DownloadProgramPointsToMcu", true), string.Join(" / ", window.Dialogs));
        string task = Describe(window.Form, 2);
        // Slot 2 and the point table are reset to defaults, so only the read-back can bring their
        // contents back.
        slots[2] = Call(null, "CreateDefaultProgramSlotModel");
        Call(window.Form, "LoadProgramSlotIntoUi", 2);
        Call(window.Form, "ReplaceProgramPoints", CastList(new List<object>()));
        Call(window.Form, "LoadProgramPointsIntoUi");

        Assert.True(window.Run<bool>("ReadActiveProgramSlotFromMcu"), string.Join(" / ", window.Dialogs));
        Assert.True(window.Run<bool>("ReadProgramPointsFromMcu"), string.Join(" / ", window.Dialogs));
        Assert.Equal(task, Describe(window.Form, 2));
        Assert.Equal(new[] { "P0 10,20,30,0", "P1 31360,31360,10240,90" }, ((System.Collections.IEnumerable)Get(window.Form, "_programPoints")!).Cast<object>()
            .Select(point => point.GetType().GetProperty("Label")!.GetValue(point) + " " + string.Join(",", new[] { "X", "Y", "Z", "R" }.Select(name => point.GetType().GetProperty(name)!.GetValue(point)))));
        // No dialog appeared during the download or the read-back.
        Assert.Empty(window.Dialogs);
    }

    private static object CastList(List<object> items)
    {
        // Builds a List of the nested point type, which the form's methods need instead of a List
        // of object.
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Nested("ProgramPointFileItem")))!;
        foreach (object item in items) list.Add(item);
        return list;
    }

    [Fact]
    public void AllTasksPointsAndDictionaryDownloadedToTheStandInAreReadBack()
    {
        using var standIn = new McuStandIn();
        using var window = new Window(standIn.Host);
        var slots = (System.Collections.IList)Get(window.Form, "_programSlots")!;
        slots[0] = Slot([Labelled(Operation("IO_WRITE"), "on"), Operation("END")]);
        // Slots 0, 7 and 10 get programs; the other slots keep their defaults and are compared as
        // they are.
        slots[7] = Slot([Operation("HOME"), Operation("SAFE_MOVE_POINT"), Operation("END")]);
        slots[10] = Slot([Operation("DELAY_MS"), Operation("END")]);
        Call(window.Form, "LoadProgramSlotIntoUi", 0);
        Call(window.Form, "ReplaceProgramPoints", CastList([Point(5, 6, 7, 8)]));
        Call(window.Form, "LoadProgramPointsIntoUi");
        object names = Get(window.Form, "displayNames")!;
        var x = (Dictionary<string, string>)names.GetType().GetProperty("X")!.GetValue(names)!;
        string key = x.Keys.First();
        // Renames the first X display name to "Door", so the read-back shows whether the name
        // dictionary went to the MCU.
        x[key] = "Door";

        Assert.True(window.Run<bool>("DownloadAllProgramSlotsToMcu", false), string.Join(" / ", window.Dialogs));
        Assert.True(window.Run<bool>("DownloadProgramPointsToMcu", false), string.Join(" / ", window.Dialogs));
        // Snapshots all 11 slots before they are reset to defaults.
        string[] tasks = Enumerable.Range(0, 11).Select(slot => Describe(window.Form, slot)).ToArray();
        for (int slot = 0; slot < 11; slot++)
            slots[slot] = Call(null, "CreateDefaultProgramSlotModel");
        Call(window.Form, "LoadProgramSlotIntoUi", 0);
        Call(window.Form, "ReplaceProgramPoints", CastList([]));
        Call(window.Form, "LoadProgramPointsIntoUi");
        // Changed locally after the download; only reading the dictionary back from the MCU can
        // restore "Door".
        x[key] = "changed";

        Assert.True(window.Run<bool>("ReadAllProgramSlotsFromMcu", false, false), string.Join(" / ", window.Dialogs));
        Assert.Equal(tasks, Enumerable.Range(0, 11).Select(slot => Describe(window.Form, slot)).ToArray());
        object point = Assert.Single(((System.Collections.IEnumerable)Get(window.Form, "_programPoints")!).Cast<object>());
        Assert.Equal(8, point.GetType().GetProperty("R")!.GetValue(point));
        // The read-back of the name dictionary reports success and restores the downloaded name.
        Assert.True((bool)Get(window.Form, "_lastMcuDictionaryReadOk")!);
        names = Get(window.Form, "displayNames")!;
        Assert.Equal("Door", ((Dictionary<string, string>)names.GetType().GetProperty("X")!.GetValue(names)!)[key]);
        Assert.Empty(window.Dialogs);
    }

    private static void Click(MainForm form, string button)
    {
        // The system configuration tab is selected and the configuration-mode lock reapplied, so
        // the button's enabled state matches that mode before it is clicked.
        var tabs = (TabControl)Get(form, "tabMain")!;
        tabs.SelectedTab = (TabPage)Get(form, "tabSysConfig")!;
        Call(form, "ApplyConfigurationModeUiLock");
        Pump(0.1);
        ((Button)Get(form, button)!).PerformClick();
        // Replies reach the window through its message loop.
        Pump(0.5);
    }


    [Fact]
    public void SystemConfigurationIsDownloadedReadBackAndRefusedOutOfRange()
    {
        using var standIn = new McuStandIn();
        using var window = new Window(standIn.Host);
        var startRate = (TextBox)Get(window.Form, "txtMotorStartRate")!;
        var multiAxis = (RadioButton)Get(window.Form, "radioButtonMultiAxisInterpolationMode")!;
        int MotionWrites() => standIn.Log.Count(line => line.StartsWith("0x03 07-01-00-", StringComparison.Ordinal));
        Click(window.Form, "btnReadMotorSpeedConfig");
        Assert.Equal("400", startRate.Text);

        startRate.Text = "500";
        Click(window.Form, "btnSaveMotorSpeedConfig");
        Assert.Equal(1, MotionWrites());
        // 777 is typed but never saved, so reading back shows the saved 500.
        startRate.Text = "777";
        Click(window.Form, "btnReadMotorSpeedConfig");
        Assert.Equal("500", startRate.Text);

        // The mode switch is downloaded at once and read back.
        Assert.False(multiAxis.Checked);
        Click(window.Form, "btnSwitchSystemMode");
        Assert.Equal(2, MotionWrites());
        Assert.True(multiAxis.Checked);
        // The confirmed mode is cleared and general mode chosen on screen only; the read puts
        // multi-axis back from the MCU.
        Set(window.Form, "_confirmedMcuInterpolationMode", null);
        ((RadioButton)Get(window.Form, "radioButtonGeneralMode")!).Checked = true;
        Click(window.Form, "btnReadMotorSpeedConfig");
        Assert.True(multiAxis.Checked);

        window.Dialogs.Clear();
        // A start rate of 0 is refused: no write is sent and the dialog gives the allowed range
        // 1-4294967295.
        startRate.Text = "0";
        Click(window.Form, "btnSaveMotorSpeedConfig");
        Assert.Equal(2, MotionWrites());
        Assert.Contains(window.Dialogs, text => text.Contains("1-4294967295"));
    }
}
