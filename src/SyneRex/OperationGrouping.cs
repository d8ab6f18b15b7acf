namespace SyneRex;

/// <summary>One group of the operation tree: its id, its name and the operation types it holds.</summary>
internal sealed class OperationGroupDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> OperationTypes { get; set; } = new();
}

/// <summary>The grouping of the operation tree, in display order.</summary>
internal sealed class OperationGroupSettings
{
    public List<OperationGroupDefinition> Groups { get; set; } = new();

    public OperationGroupSettings Clone() => new()
    {
        Groups = Groups.Select(group => new OperationGroupDefinition
        {
            Id = group.Id,
            Name = group.Name,
            OperationTypes = new List<string>(group.OperationTypes)
        }).ToList()
    };
}

/// <summary>
/// Loads, saves and changes the operation grouping (MainForm.OperationPanel). The grouping is one
/// setting of this computer, kept in the central database; every catalog type sits in exactly one
/// group, new types in their default group (or "unassigned").
/// </summary>
internal static class OperationGroupingStore
{
    private const string DatabaseSection = "Ui.OperationGroups";
    private const string UnassignedGroupId = "unassigned";

    // The default groups: ids and names as MainForm.GetOperationGroupDisplayName translates them.
    private static readonly (string Id, string Name, string[] Types)[] DefaultGroups =
    {
        ("motion", "运动", new[]
        {
            "MOVE_POINT_ID", "MOVE_XYZR", "MOVE_RELATIVE", "MOVE_RELATIVE_POINT", "SAFE_MOVE_POINT", "SAFE_MOVE_XYZR",
            "SAFE_MOVE_RELATIVE_POINT", "SAFE_MOVE_RELATIVE", "MOVE_AXIS_ABSOLUTE_POINT", "MOVE_AXIS_ABSOLUTE",
            "MOVE_AXIS_RELATIVE_POINT", "MOVE_AXIS_RELATIVE", "ARC_XY", "ARC_THREE_POINT_XY", "CIRCLE_XY", "ELLIPSE_XY"
        }),
        ("vision", "视觉", new[] { "REQUEST_ROI_OFFSET", "OFFSET_COMPENSATION" }),
        ("homing", "回零与初始化", new[] { "HOME", "RESET_AXIS", "SYSTEM_INITIALIZE", "TEST_PRECISION" }),
        ("speed", "速度与电机", new[]
        {
            "SET_MOTION_PROFILE", "SET_HOME_PROFILE", "SET_AXIS_RATE_LIMIT", "RESTORE_TASK_DEFAULTS", "SET_MOTOR_SPEED",
            "RUN_MOTOR", "STOP_MOTOR", "RUN_INDEXER"
        }),
        ("io_timing", "IO与定时器", new[] { "IO_WRITE", "DELAY_MS", "TIMER_START", "WAIT_FOR_SIGNAL" }),
        ("flow", "变量与流程", new[] { "SET_VAR", "JUMP", "JUMP_IF_INPUT", "END" }),
        (UnassignedGroupId, "未分组", Array.Empty<string>())
    };

    /// <summary>The stored grouping, or the default one, fitted to the given catalog types.</summary>
    public static OperationGroupSettings Load(IEnumerable<string> operationTypes)
    {
        if (!HostCentralDatabase.Shared.TryLoadConfiguration(DatabaseSection, out OperationGroupSettings? settings) ||
            settings?.Groups is not { Count: > 0 })
        {
            settings = new OperationGroupSettings
            {
                Groups = DefaultGroups.Select(group => new OperationGroupDefinition
                {
                    Id = group.Id,
                    Name = group.Name,
                    OperationTypes = group.Types.ToList()
                }).ToList()
            };
        }
        Normalize(settings, operationTypes);
        return settings;
    }

    public static void Save(OperationGroupSettings settings, IEnumerable<string> operationTypes)
    {
        OperationGroupSettings stored = settings.Clone();
        Normalize(stored, operationTypes);
        HostCentralDatabase.Shared.SaveConfiguration(DatabaseSection, stored);
    }

    /// <summary>Moves an operation type into the group with the given id (and out of every other).</summary>
    public static void Assign(OperationGroupSettings settings, string operationType, string groupId)
    {
        OperationGroupDefinition? target = settings.Groups.FirstOrDefault(group => group.Id == groupId);
        if (target is null)
            return;
        foreach (OperationGroupDefinition group in settings.Groups)
            group.OperationTypes.RemoveAll(type => type == operationType);
        target.OperationTypes.Add(operationType);
    }

    /// <summary>
    /// Drops types the catalog no longer has and repeats, and places each catalog type no group
    /// holds in its default group, or in "unassigned" (created when missing).
    /// </summary>
    private static void Normalize(OperationGroupSettings settings, IEnumerable<string> operationTypes)
    {
        List<string> types = operationTypes.Distinct(StringComparer.Ordinal).ToList();
        var catalog = new HashSet<string>(types, StringComparer.Ordinal);
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (OperationGroupDefinition group in settings.Groups)
            group.OperationTypes = (group.OperationTypes ?? new List<string>()).Where(type => catalog.Contains(type) && placed.Add(type)).ToList();

        foreach (string type in types.Where(type => !placed.Contains(type)))
        {
            string groupId = DefaultGroups.FirstOrDefault(group => group.Types.Contains(type)).Id ?? UnassignedGroupId;
            OperationGroupDefinition? group = settings.Groups.FirstOrDefault(item => item.Id == groupId)
                ?? settings.Groups.FirstOrDefault(item => item.Id == UnassignedGroupId);
            if (group is null)
            {
                group = new OperationGroupDefinition { Id = UnassignedGroupId, Name = "未分组" };
                settings.Groups.Add(group);
            }
            group.OperationTypes.Add(type);
        }
    }
}
