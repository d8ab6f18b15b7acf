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

/// <summary>Loads, saves and changes the operation grouping (MainForm.OperationPanel).</summary>
internal static class OperationGroupingStore
{
    public static OperationGroupSettings Load(IEnumerable<string> operationTypes) => throw new NotImplementedException("pending: M5");

    public static void Save(OperationGroupSettings settings, IEnumerable<string> operationTypes) => throw new NotImplementedException("pending: M5");

    public static void Assign(OperationGroupSettings settings, string operationType, string groupId) => throw new NotImplementedException("pending: M5");
}
