/*
 * Exercises HostCentralDatabase on a fresh folder for each test instance. It covers typed
 * configuration sections stored globally or per machine, machine access state that survives
 * opening a new database object on the same folder, workspace components reassembled into one
 * project, and editor drafts guarded by an expected version. Each test builds its own database on
 * _folder, and Dispose deletes that folder afterwards.
 */
using System.Text.Json;

namespace SyneRex.Tests;

public sealed class HostCentralDatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _folder = TestFolders.Create();

    public void Dispose() => TestFolders.Delete(_folder);

    [Fact]
    public void SectionsRoundTripGloballyAndPerMachine()
    {
        var database = new HostCentralDatabase(_folder);
        Guid machine = Guid.NewGuid();
        database.SaveConfiguration("EspProvisioning.DeviceHistory", new Dictionary<string, string> { ["esp-1"] = "Lab" });
        database.SaveConfiguration("Updates.LastAutomaticCheck", DateTimeOffset.Parse("2026-01-02T03:04:05Z"));
        database.SaveOwnedConfiguration(machine, "Program.Points", new[] { 1, 2 });

        Assert.True(database.TryLoadConfiguration("EspProvisioning.DeviceHistory", out Dictionary<string, string>? history));
        Assert.Equal("Lab", history["esp-1"]);
        Assert.True(database.TryLoadConfiguration("Updates.LastAutomaticCheck", out DateTimeOffset checkedAt));
        Assert.Equal(DateTimeOffset.Parse("2026-01-02T03:04:05Z"), checkedAt);
        Assert.True(database.TryLoadOwnedConfiguration(machine, "Program.Points", out int[]? points));
        Assert.Equal([1, 2], points);
        // A section saved for a machine is not visible as a global section of the same name, so
        // the two scopes are stored apart.
        Assert.False(database.TryLoadConfiguration("Program.Points", out int[]? _));

        database.DeleteConfiguration("EspProvisioning.DeviceHistory");
        Assert.False(database.TryLoadConfiguration("EspProvisioning.DeviceHistory", out Dictionary<string, string>? _));
    }

    [Fact]
    public void MachineAccessStateIsKeptAcrossAReopen()
    {
        // The saving instance is dropped at once, so the reopened instance can only see what was
        // persisted. The save uses a lower-case UID and the load uses upper case, so the lookup
        // ignores case.
        new HostCentralDatabase(_folder).SaveMachineAccessState("0123456789abcdef01234567", true, 7);

        var reopened = new HostCentralDatabase(_folder);
        PersistedMachineAccessState state = reopened.LoadMachineAccessState("0123456789ABCDEF01234567")!;

        Assert.True(state.IsLocked);
        Assert.Equal(7u, state.Revision);
        // An unknown UID yields null rather than a default state.
        Assert.Null(reopened.LoadMachineAccessState("FFFFFFFFFFFFFFFFFFFFFFFF"));
    }

    [Fact]
    public void WorkspaceComponentsAreReassembledAndAStaleVersionIsRefused()
    {
        var database = new HostCentralDatabase(_folder);
        Guid machine = Guid.NewGuid();
        Assert.Null(database.LoadProject(machine));

        // Expected version 0 is accepted for a machine with no project, and the call returns the
        // new version 1. The slots are given out of order, yet the project lists the programs as A
        // then B2, so the slots are reassembled in order.
        int version = database.SaveWorkspaceComponents(machine, 0, new Dictionary<string, string>
        {
            ["Slot:1"] = """{"ProgramIndex":1,"Name":"B"}""",
            ["Slot:0"] = """{"ProgramIndex":0,"Name":"A"}""",
            ["Points"] = "[]"
        });
        // This replaces only Slot:1 under a source tag; the project still reports version 1
        // afterwards.
        database.SaveComponents(machine, new Dictionary<string, string> { ["Slot:1"] = """{"ProgramIndex":1,"Name":"B2"}""" }, "Host/McuConfirmed");

        HostMachineUserDataProject project = database.LoadProject(machine)!;
        Assert.Equal(1, version);
        Assert.Equal(1, project.Version);
        Assert.Equal(["A", "B2"], project.Data.GetProperty("Programs").EnumerateArray().Select(p => p.GetProperty("Name").GetString()));
        Assert.Equal(JsonValueKind.Array, project.Data.GetProperty("Points").ValueKind);
        // The workspace is now at version 1, so another save that expects 0 is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() =>
            database.SaveWorkspaceComponents(machine, 0, new Dictionary<string, string> { ["Points"] = "[]" }));
    }

    [Fact]
    public void DraftsAdvanceTheirVersionAndRefuseAStaleOne()
    {
        var database = new HostCentralDatabase(_folder);
        Guid machine = Guid.NewGuid();
        JsonElement data = JsonDocument.Parse("""{"ProgramIndex":2}""").RootElement;

        // The first save, expecting 0, yields version 1. Saving null data with that version clears
        // the draft and moves it to version 2, leaving one draft entry whose Data is null.
        HostEditorDraft first = database.SaveDraft(machine, "Slot:2", 0, data);
        HostEditorDraft cleared = database.SaveDraft(machine, "Slot:2", first.Version, null);

        Assert.Equal(2, cleared.Version);
        Assert.Null(Assert.Single(database.LoadDrafts(machine)).Data);
        // Version 1 is stale once the draft is at 2, so this save throws.
        Assert.Throws<InvalidOperationException>(() => database.SaveDraft(machine, "Slot:2", first.Version, data));
        database.DeleteDraft(machine, "Slot:2");
        Assert.Empty(database.LoadDrafts(machine));
    }
}
