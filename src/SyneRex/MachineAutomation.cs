/*
 * Defines linear automation programs whose rows test a machine's state, online status or counters,
 * wait, jump, or send run, pause and stop commands, together with SQLite storage and an
 * interpreter for them. Programs are held as MachineAutomationProgram objects, and
 * MachineAutomationRepository stores them as JSON with a history row per save.
 * MachineAutomationEngine runs them. RunAsync first calls TryValidate, which trims and uppercases
 * row fields in place. It then steps a program counter through the rows, reading machine data from
 * the listener service's snapshots and sending commands through it. Each run is logged through the
 * store in order: BeginRun, one RecordEvent per executed row, then CompleteRun with the outcome.
 */
using Dalbezo.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyneRex;

/// <summary>
/// Names the instruction strings a row may carry; TryValidate uppercases a row's instruction before
/// comparing it with these constants, and RunAsync switches on them directly.
/// </summary>
internal static class MachineAutomationInstructions
{
    internal const string IfMachineState = "IF_MACHINE_STATE", IfMachineOnline = "IF_MACHINE_ONLINE",
        IfMachineCount = "IF_MACHINE_COUNT",
        WaitStateChange = "WAIT_MACHINE_STATE_CHANGE", MachineRun = "MACHINE_RUN", MachinePause = "MACHINE_PAUSE",
        MachineStop = "MACHINE_STOP", MachineEmergencyStop = "MACHINE_ESTOP",
        Timer = "TIMER", Jump = "JUMP", End = "END";

    /// <summary>
    /// Whitelist used by TryValidate; any instruction not in it is rejected before a run starts.
    /// </summary>
    internal static readonly string[] All = [IfMachineState, IfMachineOnline, IfMachineCount, WaitStateChange, MachineRun, MachinePause,
        MachineStop, MachineEmergencyStop, Timer, Jump, End];

    /// <summary>
    /// True for the three IF tests, WAIT_MACHINE_STATE_CHANGE and the four control commands; TIMER,
    /// JUMP and END run without a machine, so their MachineId is ignored.
    /// </summary>
    internal static bool RequiresMachine(string instruction) => instruction is IfMachineState or IfMachineCount or IfMachineOnline or WaitStateChange or MachineRun or MachinePause or MachineEmergencyStop or MachineStop;
    /// <summary>
    /// True for the three IF tests and JUMP, the rows that move the program counter to another
    /// row's Mark; the IF rows go there only when their test matches and otherwise continue with
    /// the next row.
    /// </summary>
    internal static bool RequiresTargetMark(string instruction) => instruction is IfMachineState or IfMachineOnline or IfMachineCount or Jump;
}

/// <summary>
/// One program line. Every field exists on every row, but each instruction reads only some of them;
/// the defaults describe an END row, so a fresh row ends the program when run.
/// </summary>
internal sealed class MachineAutomationRow(
)
{
    /// <summary>
    /// Right-hand side of the IF_MACHINE_COUNT comparison; validation rejects negative values for
    /// that instruction only.
    /// </summary>
    public long CompareValue
    {
        get;
        set;
    }

    /// <summary>
    /// Optional label that jump targets point to; compared case-insensitively and checked for shape
    /// and uniqueness by TryValidate.
    /// </summary>
    public string Mark
    {
        get;
        set;
    } = string.Empty;

    public string Comment
    {
        get;
        set;
    } = string.Empty;

    public string Instruction
    {
        get;
        set;
    } = MachineAutomationInstructions.End;

    public string MachineId
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// Only the text "NotEquals", in any case, inverts the state and online tests; every other
    /// value means equals.
    /// </summary>
    public string Condition
    {
        get;
        set;
    } = "Equals";

    /// <summary>
    /// Held as text and parsed into MachineOperatingState, with Enum.TryParse during validation and
    /// Enum.Parse at run time.
    /// </summary>
    public string MachineState
    {
        get;
        set;
    } = MachineOperatingState.Stopped.ToString();

    /// <summary>
    /// Only "Offline", in any case, expects the machine to be offline; any other text expects it
    /// online.
    /// </summary>
    public string Connectivity
    {
        get;
        set;
    } = "Online";

    /// <summary>
    /// "Total", in any case, selects the machine's total count; any other text selects its current
    /// count.
    /// </summary>
    public string CountKind
    {
        get;
        set;
    } = "Current";

    /// <summary>
    /// Matched case-sensitively in TryEvaluateCount; unrecognised text, including this default,
    /// falls back to greater-or-equal.
    /// </summary>
    public string Comparison
    {
        get;
        set;
    } = "GreaterOrEqual";

    public string TargetMark
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// How long a matched IF test must still hold before the jump is taken; 0 skips the recheck,
    /// and TryValidate allows 0 to 60000 on every row.
    /// </summary>
    public int StableMilliseconds
    {
        get;
        set;
    } = 500;

    /// <summary>
    /// Together with TimerUnit gives the TIMER delay; the defaults, 1 and Seconds, wait one second.
    /// </summary>
    public decimal TimerValue
    {
        get;
        set;
    } = 1m;

    public string TimerUnit
    {
        get;
        set;
    } = "Seconds";
    /// <summary>
    /// Limit for WAIT_MACHINE_STATE_CHANGE, five minutes by default; it must be positive for that
    /// instruction.
    /// </summary>
    public int TimeoutMilliseconds
    {
        get;
        set;
    } = 300_000;
}

/// <summary>
/// Serialised whole to JSON by the repository; the Rows list and every row field live inside that
/// JSON rather than in table columns.
/// </summary>
internal sealed class MachineAutomationProgram
{
    /// <summary>
    /// A new identifier per construction; deserialisation replaces it with the stored one, so a
    /// reloaded program keeps its identity and Save upserts the same row.
    /// </summary>
    public Guid ProgramId
    {
        get;
        set;
    } = Guid.NewGuid();

    public string Name
    {
        get;
        set;
    } = "新联动程序";

    public bool Enabled
    {
        get;
        set;
    }

    /// <summary>
    /// Starts at 0 and is raised by each Save, so the first stored version is 1.
    /// </summary>
    public int Version
    {
        get;
        set;
    }

    /// <summary>
    /// Starts with one default END row, so a new program passes the row-count check and ends at
    /// once.
    /// </summary>
    public List<MachineAutomationRow> Rows
    {
        get;
        set;
    } = [new()];
}

/// <summary>
/// Stores program definitions, their save history, runs and per-row events in one SQLite file. Each
/// method opens and disposes its own connection, so an instance holds only paths and the connection
/// string.
/// </summary>
internal sealed class MachineAutomationRepository : IAutomationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _dataDirectory, _databasePath, _connectionString;

    /// <summary>
    /// Resolves the directory to a full path and creates it if needed. It then builds a
    /// read-write-create, shared-cache connection string and creates the schema, so a fresh
    /// directory yields a usable database on first construction.
    /// </summary>
    internal MachineAutomationRepository(string? dataDirectory = null)
    {
        _dataDirectory = Path.GetFullPath(dataDirectory ?? AppPaths.DataDirectory);
        _databasePath = Path.Combine(_dataDirectory, "machine_farm.db");
        Directory.CreateDirectory(_dataDirectory);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        }.ToString();
        Initialize();
    }

    /// <summary>
    /// Returns programs ordered by the trimmed Name column. A row whose JSON fails to deserialise,
    /// or deserialises to null, is skipped without error, so the list can be shorter than the
    /// table.
    /// </summary>
    public IReadOnlyList<MachineAutomationProgram> LoadPrograms()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT ProgramJson FROM FarmPrograms ORDER BY Name;";
        using var r = cmd.ExecuteReader();
        var list = new List<MachineAutomationProgram>();
        while (r.Read()) try
            {
                var p = JsonSerializer.Deserialize<MachineAutomationProgram>(r.GetString(0));
                if (p is not null) list.Add(p);
            }
            catch
            {
            }

        return list;
    }

    /// <summary>
    /// Raises Version before serialising, so the stored JSON and the Version column agree. For
    /// example, 0 becomes 1 and 5 becomes 6, while a negative value such as -3 is lifted to 1. The
    /// caller's object is changed in place.
    /// </summary>
    public void Save(MachineAutomationProgram program)
    {
        program.Version = Math.Max(1, program.Version + 1);
        var json = JsonSerializer.Serialize(program, JsonOptions);
        // One UTC round-trip timestamp is shared by the program row and its history row.
        var changed = DateTime.UtcNow.ToString("O");
        using var c = Open();
        // The upsert and the history insert run in one transaction and become visible together at
        // Commit.
        using var tx = c.BeginTransaction();
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                INSERT INTO FarmPrograms
                    (ProgramId, Name, Enabled, Version, ProgramJson, UpdatedAt)
                VALUES ($id, $name, $enabled, $version, $json, $updated)
                ON CONFLICT(ProgramId) DO UPDATE SET
                    Name = excluded.Name,
                    Enabled = excluded.Enabled,
                    Version = excluded.Version,
                    ProgramJson = excluded.ProgramJson,
                    UpdatedAt = excluded.UpdatedAt;
                """;
            cmd.Parameters.AddWithValue("$id", program.ProgramId.ToString("D"));
            // Only the column copy of the name is trimmed; the JSON keeps the name as given.
            cmd.Parameters.AddWithValue("$name", program.Name.Trim());
            cmd.Parameters.AddWithValue("$enabled", program.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$version", program.Version);
            cmd.Parameters.AddWithValue("$json", json);
            cmd.Parameters.AddWithValue("$updated", changed);
            cmd.ExecuteNonQuery();
            using var version = c.CreateCommand();
            version.Transaction = tx;
            // Every save adds a history row with a fresh HistoryId. Because of
            // UNIQUE(ProgramId,Version), REPLACE removes an older history row that already holds
            // the same program and version.
            version.CommandText =
                "INSERT OR REPLACE INTO FarmProgramHistory (HistoryId,ProgramId,Version,ProgramJson,SavedAtUtc) VALUES($history,$program,$version,$json,$saved);";
            version.Parameters.AddWithValue("$history", Guid.NewGuid().ToString("D"));
            version.Parameters.AddWithValue("$program", program.ProgramId.ToString("D"));
            version.Parameters.AddWithValue("$version", program.Version);
            version.Parameters.AddWithValue("$json", json);
            version.Parameters.AddWithValue("$saved", changed);
            version.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Inserts a run marked Running and returns its id for RecordEvent and CompleteRun. With
    /// foreign keys on, the ProgramId must already exist in FarmPrograms, so the program must have
    /// been saved or the insert fails.
    /// </summary>
    public Guid BeginRun(MachineAutomationProgram program)
    {
        var runId = Guid.NewGuid();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "INSERT INTO FarmProgramRuns (RunId, ProgramId, StartedAt, Result) VALUES ($runId, $programId, $startedAt, 'Running');";
        cmd.Parameters.AddWithValue("$runId", runId.ToString("D"));
        cmd.Parameters.AddWithValue("$programId", program.ProgramId.ToString("D"));
        cmd.Parameters.AddWithValue("$startedAt", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
        return runId;
    }

    /// <summary>
    /// Stamps the completion time and final result on the run row; an unknown runId updates
    /// nothing.
    /// </summary>
    public void CompleteRun(Guid runId, string result)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
                          UPDATE FarmProgramRuns
                          SET CompletedAt = $completedAt, Result = $result
                          WHERE RunId = $runId;
                          """;
        cmd.Parameters.AddWithValue("$runId", runId.ToString("D"));
        cmd.Parameters.AddWithValue("$completedAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$result", result);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds one row per executed program step; RunId must reference an existing run under the
    /// foreign key.
    /// </summary>
    public void RecordEvent(Guid runId, int rowIndex, string detail)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "INSERT INTO FarmProgramEvents (EventId, RunId, RowIndex, OccurredAt, Detail) VALUES ($eventId, $runId, $rowIndex, $occurredAt, $detail);";
        cmd.Parameters.AddWithValue("$eventId", Guid.NewGuid().ToString("D"));
        cmd.Parameters.AddWithValue("$runId", runId.ToString("D"));
        cmd.Parameters.AddWithValue("$rowIndex", rowIndex);
        cmd.Parameters.AddWithValue("$occurredAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$detail", detail);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Switches the database to WAL journaling, a setting kept in the file. It creates the four
    /// tables only if they are absent, so repeated construction leaves existing data untouched.
    /// </summary>
    private void Initialize()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS FarmPrograms (
                ProgramId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Enabled INTEGER NOT NULL DEFAULT 0,
                Version INTEGER NOT NULL,
                ProgramJson TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS FarmProgramHistory (
                HistoryId TEXT PRIMARY KEY,
                ProgramId TEXT NOT NULL,
                Version INTEGER NOT NULL,
                ProgramJson TEXT NOT NULL,
                SavedAtUtc TEXT NOT NULL,
                UNIQUE(ProgramId,Version)
            );
            CREATE TABLE IF NOT EXISTS FarmProgramRuns (
                RunId TEXT PRIMARY KEY,
                ProgramId TEXT NOT NULL REFERENCES FarmPrograms(ProgramId),
                StartedAt TEXT NOT NULL,
                CompletedAt TEXT,
                Result TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS FarmProgramEvents (
                EventId TEXT PRIMARY KEY,
                RunId TEXT NOT NULL REFERENCES FarmProgramRuns(RunId),
                RowIndex INTEGER NOT NULL,
                OccurredAt TEXT NOT NULL,
                Detail TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    private DatabaseConnection Open()
    {
        var connection = new DatabaseConnection(_connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return connection;
    }
}

/// <summary>
/// Validates and interprets programs. Machine state, online status and counters are read fresh from
/// the service's farm snapshot at each check, and control commands are sent through the same
/// service.
/// </summary>
internal sealed class MachineAutomationEngine(MachineTcpListenerService service, IAutomationStore repository)
{
    /// <summary>
    /// A mark starts with a Unicode letter or underscore and continues with letters, decimal digits
    /// or underscores; "Loop_1" matches, "1Loop" does not.
    /// </summary>
    private static readonly Regex MarkPattern = new("^[\\p{L}_][\\p{L}\\p{Nd}_]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Raised with the current row index and a message for each step, and once with -1 and the
    /// final result when a run ends.
    /// </summary>
    internal event Action<int, string>? StatusChanged;

    /// <summary>
    /// Returns the first problem found as a message with its 1-based row number. Rows are
    /// normalised in place, trimmed and with the instruction uppercased, so validation also changes
    /// the caller's program. A first pass checks each row alone and collects mark positions. A
    /// second pass checks targets and backward loops once every mark is known.
    /// </summary>
    internal static bool TryValidate(MachineAutomationProgram program, IReadOnlyCollection<Guid> knownMachines,
        out string error)
    {
        if (string.IsNullOrWhiteSpace(program.Name))
        {
            error = "联动程序名称不能为空。";
            return false;
        }

        if (program.Rows is null || program.Rows.Count == 0)
        {
            error = "联动程序至少需要一行指令。";
            return false;
        }

        var markIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < program.Rows.Count; index++)
        {
            var row = program.Rows[index];
            row.Mark = row.Mark.Trim();
            row.Comment = row.Comment.Trim();
            row.Instruction = row.Instruction.Trim().ToUpperInvariant();
            row.TargetMark = row.TargetMark.Trim();
            // Empty marks are allowed and skip these checks. Marks are limited to 8 text elements
            // and 32 UTF-8 bytes; both limits are checked because non-ASCII letters take several
            // bytes each.
            if (row.Mark.Length > 0)
            {
                if (new StringInfo(row.Mark).LengthInTextElements > 8 || Encoding.UTF8.GetByteCount(row.Mark) > 32 ||
                    !MarkPattern.IsMatch(row.Mark))
                {
                    error = $"第{index + 1}行 Mark 必须以字母或下划线开头，只能使用字母、数字、下划线，且不超过8字符/32字节。";
                    return false;
                }

                // Marks are compared ignoring case, so "A" on row 1 and "a" on row 3 collide, and
                // the message names row 1.
                if (!markIndexes.TryAdd(row.Mark, index))
                {
                    error = $"第{index + 1}行 Mark {row.Mark} 与第{markIndexes[row.Mark] + 1}行重复。";
                    return false;
                }
            }

            if (!MachineAutomationInstructions.All.Contains(row.Instruction, StringComparer.OrdinalIgnoreCase))
            {
                error = $"第{index + 1}行指令 {row.Instruction} 不受支持。";
                return false;
            }

            // The machine id must parse as a Guid and be among the ids the caller passed as known.
            if (MachineAutomationInstructions.RequiresMachine(row.Instruction) &&
                (!Guid.TryParse(row.MachineId, out var machineId) || !knownMachines.Contains(machineId)))
            {
                error = $"第{index + 1}行尚未选择有效机器。";
                return false;
            }

            if (row.Instruction == MachineAutomationInstructions.IfMachineState &&
                !Enum.TryParse<MachineOperatingState>(row.MachineState, out _))
            {
                error = $"第{index + 1}行机器状态无效。";
                return false;
            }

            if (row.Instruction == MachineAutomationInstructions.IfMachineCount && row.CompareValue < 0)
            {
                error = $"第{index + 1}行计数比较值不能小于0。";
                return false;
            }

            // Checked on every row, not only on IF rows.
            if (row.StableMilliseconds is < 0 or > 60_000)
            {
                error = $"第{index + 1}行稳定时间必须在0到60000毫秒之间。";
                return false;
            }

            if (row.Instruction == MachineAutomationInstructions.Timer && !TryGetTimerDelay(row, out _))
            {
                error = $"第{index + 1}行定时器必须大于0且不超过24小时。";
                return false;
            }

            if (row.Instruction == MachineAutomationInstructions.WaitStateChange && row.TimeoutMilliseconds <= 0)
            {
                error = $"第{index + 1}行等待状态变化必须设置正数超时。";
                return false;
            }
        }

        // Second pass: targets are resolved against the complete mark table, so jumps to later
        // rows are accepted.
        for (var index = 0; index < program.Rows.Count; index++)
        {
            var row = program.Rows[index];
            if (MachineAutomationInstructions.RequiresTargetMark(row.Instruction) &&
                (row.TargetMark.Length == 0 || !markIndexes.ContainsKey(row.TargetMark)))
            {
                error = $"第{index + 1}行目标 Mark 不存在。";
                return false;
            }

            // 只有“向后跳转”形成的可达环才要求必须有可中断等待。
            // “否则执行”正常跳转到后续行属于正常控制流，不能因为目标未来包含定时器就被拒绝。
            if (row.Instruction is MachineAutomationInstructions.Jump or MachineAutomationInstructions.IfMachineState
                    or MachineAutomationInstructions.IfMachineOnline or MachineAutomationInstructions.IfMachineCount &&
                markIndexes.TryGetValue(row.TargetMark, out var targetIndex) && targetIndex <= index &&
                !program.Rows.Skip(targetIndex).Take(index - targetIndex + 1).Any(item =>
                    item.Instruction is MachineAutomationInstructions.Timer or MachineAutomationInstructions.WaitStateChange))
            {
                // Reached for a backward or self target with no wait in between. For example, a
                // JUMP on index 6 to a mark on index 2 checks indices 2 through 6 (Skip 2, Take
                // 5). Without a TIMER or WAIT row in that span, the loop would repeat without
                // pausing.
                error = $"第{index + 1}行形成无等待的向后循环；循环中必须包含定时器或等待状态变化。";
                return false;
            }
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates against the machines in the current snapshot, records a run, then interprets rows
    /// until the counter leaves the row range: by END, by passing the last row, or by an exception.
    /// Once the run is recorded, finally writes its result: Completed, Stopped on cancellation, or
    /// Failed with the message. Exceptions are rethrown.
    /// </summary>
    internal async Task RunAsync(MachineAutomationProgram program, CancellationToken cancellationToken)
    {
        var knownMachines = service.SnapshotFarmRows().Where(item => item.MachineId.HasValue)
            .Select(item => item.MachineId!.Value).ToArray();
        if (!TryValidate(program, knownMachines, out var validationError))
            throw new InvalidOperationException(validationError);
        // Marks are unique after validation, so ToDictionary cannot meet a duplicate key.
        var marks = program.Rows.Select((row, index) => (row.Mark, index)).Where(item => item.Mark.Length > 0)
            .ToDictionary(item => item.Mark, item => item.index, StringComparer.OrdinalIgnoreCase);
        var runId = repository.BeginRun(program);
        var completion = "Completed";
        try
        {
            var pc = 0;
            long steps = 0;
            // pc is the program counter; each branch advances it by one, sets it to a validated
            // mark index, or moves it past the end.
            while (pc >= 0 && pc < program.Rows.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Hard cap on the steps executed in one run, bounding any loop.
                if (++steps > 10_000_000) throw new InvalidOperationException("联动程序执行步数超过安全上限。 ");
                var row = program.Rows[pc];
                StatusChanged?.Invoke(pc, $"执行第{pc + 1}行：{row.Instruction}");
                // Written before the row executes, so a failing row still has its event.
                repository.RecordEvent(runId, pc, row.Instruction);
                switch (row.Instruction)
                {
                    case MachineAutomationInstructions.IfMachineState:
                    {
                        var machineId = Guid.Parse(row.MachineId);
                        var expected = Enum.Parse<MachineOperatingState>(row.MachineState);
                        var notEquals = string.Equals(row.Condition, "NotEquals", StringComparison.OrdinalIgnoreCase);
                        // Comparing with notEquals inverts the test: with expected Running, state
                        // Running and Condition NotEquals, true != true gives false.
                        var matched = (GetState(machineId) == expected) != notEquals;
                        // Debounce: with StableMilliseconds 500, a matching state is read again
                        // after 500 ms and the jump happens only if it still matches; otherwise
                        // execution falls through to the next row.
                        if (matched && row.StableMilliseconds > 0)
                        {
                            await Task.Delay(row.StableMilliseconds, cancellationToken).ConfigureAwait(false);
                            matched = (GetState(machineId) == expected) != notEquals;
                        }

                        pc = matched ? marks[row.TargetMark] : pc + 1;
                        break;
                    }
                    case MachineAutomationInstructions.IfMachineOnline:
                    {
                        var machineId = Guid.Parse(row.MachineId);
                        var expectedOnline = !string.Equals(row.Connectivity, "Offline",
                            StringComparison.OrdinalIgnoreCase);
                        var notEquals = string.Equals(row.Condition, "NotEquals", StringComparison.OrdinalIgnoreCase);
                        var matched = (IsOnline(machineId) == expectedOnline) != notEquals;
                        if (matched && row.StableMilliseconds > 0)
                        {
                            await Task.Delay(row.StableMilliseconds, cancellationToken).ConfigureAwait(false);
                            matched = (IsOnline(machineId) == expectedOnline) != notEquals;
                        }

                        pc = matched ? marks[row.TargetMark] : pc + 1;
                        break;
                    }
                    case MachineAutomationInstructions.IfMachineCount:
                    {
                        var machineId = Guid.Parse(row.MachineId);
                        var matched = TryEvaluateCount(machineId, row);
                        if (matched && row.StableMilliseconds > 0)
                        {
                            await Task.Delay(row.StableMilliseconds, cancellationToken).ConfigureAwait(false);
                            matched = TryEvaluateCount(machineId, row);
                        }

                        pc = matched ? marks[row.TargetMark] : pc + 1;
                        break;
                    }
                    case MachineAutomationInstructions.WaitStateChange:
                    {
                        var machineId = Guid.Parse(row.MachineId);
                        // The state at entry is the baseline, and any different value ends the
                        // wait, including Offline when the machine leaves the Online state.
                        var expected = GetState(machineId);
                        var deadline = DateTime.UtcNow.AddMilliseconds(row.TimeoutMilliseconds);
                        while (GetState(machineId) == expected)
                        {
                            // The deadline is checked before each 100 ms poll; reaching it fails
                            // the run with TimeoutException.
                            if (DateTime.UtcNow >= deadline) throw new TimeoutException($"第{pc + 1}行等待机器状态变化超时。 ");
                            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                        }

                        pc++;
                        break;
                    }
                    case MachineAutomationInstructions.Timer:
                        await Task.Delay(GetTimerDelay(row), cancellationToken).ConfigureAwait(false);
                        pc++;
                        break;
                    case MachineAutomationInstructions.Jump:
                        pc = marks[row.TargetMark];
                        break;
                    case MachineAutomationInstructions.End:
                        pc = program.Rows.Count;
                        break;
                    default:
                    {
                        // The four control instructions reach this branch; the service must report
                        // success, or the run fails at this row.
                        var action = row.Instruction switch
                        {
                            MachineAutomationInstructions.MachineRun => MachineControlAction.RunOrResume,
                            MachineAutomationInstructions.MachinePause => MachineControlAction.ShortPause,
                            MachineAutomationInstructions.MachineStop => MachineControlAction.ControlledStop,
                            MachineAutomationInstructions.MachineEmergencyStop => MachineControlAction.EmergencyStop,
                            _ => throw new InvalidOperationException("未知指令 " + row.Instruction + "。")
                        };
                        var result = await service.ExecuteControlAsync(Guid.Parse(row.MachineId), action,
                            "联动程序/" + program.Name, cancellationToken).ConfigureAwait(false);
                        if (!result.Succeeded) throw new InvalidOperationException($"第{pc + 1}行 {result.Message}");
                        pc++;
                        break;
                    }
                }

                // Yields between steps and honours cancellation, so a loop of non-waiting rows
                // does not hold the thread.
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            completion = "Stopped";
            throw;
        }
        catch (Exception ex)
        {
            completion = "Failed: " + ex.Message;
            throw;
        }
        finally
        {
            repository.CompleteRun(runId, completion);
            StatusChanged?.Invoke(-1, completion);
        }
    }

    /// <summary>
    /// A machine missing from the snapshot or not in the Online managed state reads as Offline,
    /// whatever operating state it last reported.
    /// </summary>
    private MachineOperatingState GetState(Guid machineId)
    {
        var row = service.SnapshotFarmRows().FirstOrDefault(item => item.MachineId == machineId);
        return row?.State == ManagedMachineState.Online ? row.OperatingState : MachineOperatingState.Offline;
    }

    /// <summary>
    /// True only when the machine appears in the snapshot with the Online managed state.
    /// </summary>
    private bool IsOnline(Guid machineId) =>
        service.SnapshotFarmRows().Any(row => row.MachineId == machineId && row.State == ManagedMachineState.Online);

    /// <summary>
    /// Reads the selected counter from an online machine only; a missing or offline machine, or a
    /// null counter, yields false, so the IF falls through. Example: Comparison "Less",
    /// CompareValue 10 and CurrentCount 7 give true.
    /// </summary>
    private bool TryEvaluateCount(Guid machineId, MachineAutomationRow instruction)
    {
        var row = service.SnapshotFarmRows().FirstOrDefault(
            item => item.MachineId == machineId && item.State == ManagedMachineState.Online);
        var value = string.Equals(instruction.CountKind, "Total", StringComparison.OrdinalIgnoreCase)
            ? row?.TotalCount
            : row?.CurrentCount;
        if (value is null) return false;
        return instruction.Comparison switch
        {
            "Equal" => value.Value == instruction.CompareValue,
            "NotEqual" => value.Value != instruction.CompareValue,
            "Less" => value.Value < instruction.CompareValue,
            "LessOrEqual" => value.Value <= instruction.CompareValue,
            "Greater" => value.Value > instruction.CompareValue,
            _ => value.Value >= instruction.CompareValue
        };
    }

    /// <summary>
    /// Used at run time; validation has already rejected TIMER rows for which this would throw.
    /// </summary>
    private static TimeSpan GetTimerDelay(MachineAutomationRow row)
    {
        if (!TryGetTimerDelay(row, out var delay)) throw new InvalidOperationException("定时器参数无效。 ");
        return delay;
    }

    /// <summary>
    /// Accepts delays above zero and up to 24 hours. The unit is matched case-sensitively, and an
    /// unknown unit gives zero, which fails. Example: 1.5 Minutes gives 90 seconds; 1500 Minutes is
    /// 25 hours and fails. A value too large for TimeSpan throws OverflowException, which is caught
    /// as a failure.
    /// </summary>
    private static bool TryGetTimerDelay(MachineAutomationRow row, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        if (row.TimerValue <= 0) return false;
        try
        {
            var value = (double)row.TimerValue;
            delay = row.TimerUnit switch
            {
                "Milliseconds" => TimeSpan.FromMilliseconds(value),
                "Minutes" => TimeSpan.FromMinutes(value),
                "Seconds" => TimeSpan.FromSeconds(value),
                _ => TimeSpan.Zero
            };
            return delay > TimeSpan.Zero && delay <= TimeSpan.FromHours(24);
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
