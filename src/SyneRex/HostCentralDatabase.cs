/*
 * Keeps host configuration, a telemetry queue, MCU access states, machine programs, drafts and
 * templates in one SQLite file. Every public call opens a fresh DatabaseConnection under the _sync
 * lock, runs its statements, in one transaction when several must land together, and disposes the
 * connection. Configuration values are stored as JSON under an owner and section key. Machine
 * programs are kept as named components such as "Slot:3", which LoadProject merges back into one
 * document, while MachineProjects holds the version used for optimistic saves. The Machines and
 * FarmPrograms tables are read only after TableExists finds them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Hashing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalbezo.Data;
using Microsoft.Data.Sqlite;

namespace SyneRex;

/// <summary>
/// The host's central store in Data/machine_farm.db, the file the machine farm, automation and
/// account stores share: configuration sections (global or owned by a machine), the telemetry
/// queue, machine access states, machine programs with their components and editor drafts,
/// program templates, and the file's status, backup and import.
/// </summary>
internal sealed class HostCentralDatabase
{
    /// <summary>
    /// Runs on every construction; IF NOT EXISTS makes it a no-op for tables already present, so a
    /// column added here never reaches an existing table. An empty OwnerId marks global
    /// configuration, and a NULL EditorDrafts.DataJson marks a cleared draft.
    /// </summary>
    private const string SchemaSql =
        """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS HostConfiguration (
            OwnerId TEXT NOT NULL DEFAULT '',
            Section TEXT NOT NULL,
            DataJson TEXT NOT NULL,
            UpdatedAtUtc TEXT NOT NULL,
            PRIMARY KEY (OwnerId, Section)
        );
        CREATE TABLE IF NOT EXISTS TelemetryQueue (
            Sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            EventId TEXT NOT NULL UNIQUE,
            DataJson TEXT NOT NULL,
            CreatedAtUtc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS MachineAccessStates (
            McuUid TEXT PRIMARY KEY,
            IsLocked INTEGER NOT NULL CHECK(IsLocked IN (0,1)),
            Revision INTEGER NOT NULL,
            UpdatedAtUtc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS MachineProjects (
            MachineId TEXT PRIMARY KEY,
            Version INTEGER NOT NULL,
            Source TEXT NOT NULL,
            UpdatedAtUtc TEXT NOT NULL,
            UpdatedBy TEXT NOT NULL,
            Name TEXT,
            Description TEXT
        );
        CREATE TABLE IF NOT EXISTS MachineComponents (
            MachineId TEXT NOT NULL,
            Component TEXT NOT NULL,
            DataJson TEXT NOT NULL,
            Version INTEGER NOT NULL,
            Source TEXT NOT NULL,
            UpdatedAtUtc TEXT NOT NULL,
            UpdatedBy TEXT NOT NULL,
            PRIMARY KEY (MachineId, Component)
        );
        CREATE TABLE IF NOT EXISTS EditorDrafts (
            MachineId TEXT NOT NULL,
            Component TEXT NOT NULL,
            Version INTEGER NOT NULL,
            DataJson TEXT,
            UpdatedAtUtc TEXT NOT NULL,
            UpdatedBy TEXT NOT NULL,
            PRIMARY KEY (MachineId, Component)
        );
        CREATE TABLE IF NOT EXISTS ProgramTemplates (
            TemplateId TEXT PRIMARY KEY,
            PublicId TEXT NOT NULL UNIQUE COLLATE NOCASE,
            Name TEXT NOT NULL,
            Description TEXT NOT NULL,
            Scope TEXT NOT NULL CHECK(Scope IN ('Project','Slot')),
            SlotIndex INTEGER,
            IncludesSystemSettings INTEGER NOT NULL CHECK(IncludesSystemSettings IN (0,1)),
            SourceMachineId TEXT,
            SourceMachineName TEXT NOT NULL,
            SourceMcuUid TEXT NOT NULL,
            Crc32 TEXT NOT NULL,
            DataJson TEXT NOT NULL,
            CreatedAtUtc TEXT NOT NULL,
            CreatedBy TEXT NOT NULL,
            UpdatedAtUtc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS ConfigurationTemplates (
            TemplateId TEXT PRIMARY KEY,
            Section TEXT NOT NULL,
            Name TEXT NOT NULL,
            Description TEXT NOT NULL,
            DataJson TEXT NOT NULL,
            CreatedAtUtc TEXT NOT NULL
        );
        """;
    /// <summary>
    /// Column order matches the indices ReadTemplate reads, 0 to 13, with PublicId last.
    /// </summary>
    private const string TemplateColumns =
        """
        SELECT TemplateId,Name,Description,Scope,SlotIndex,IncludesSystemSettings,SourceMachineId,
               SourceMachineName,SourceMcuUid,Crc32,DataJson,CreatedAtUtc,CreatedBy,PublicId
        FROM ProgramTemplates
        """;
    /// <summary>The columns ReadTemplateEntry reads, in its order.</summary>
    private const string TemplateEntryColumns =
        "SELECT TemplateId,Scope,PublicId,Name,SourceMachineName,SourceMcuUid,SlotIndex,UpdatedAtUtc,Description FROM ProgramTemplates";
    /// <summary>
    /// ConfigurationTemplates section whose entries are listed as "Points" choices in
    /// LoadWorkspaceTemplateChoices.
    /// </summary>
    private const string PointsTemplateSection = "Program.Points";
    /// <summary>
    /// Integrity text GetStatus reports when no check was requested.
    /// </summary>
    private const string IntegrityNotChecked = "未检查";
    /// <summary>
    /// Lazy, so the data directory and file are created only on the first use of Shared, and only
    /// once even when several threads ask at the same time.
    /// </summary>
    private static readonly Lazy<HostCentralDatabase> SharedInstance = new(() => new HostCentralDatabase(AppPaths.DataDirectory));
    /// <summary>
    /// Both Save and TryLoad use these options, so types with public fields round-trip; a mismatch
    /// would drop field values.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true };
    /// <summary>
    /// Built once; Open creates a new connection from it on every call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work of this instance; each Open and its statements run inside it.
    /// </summary>
    private readonly object _sync = new();

    internal HostCentralDatabase(string dataDirectory)
    {
        // Made absolute so DatabasePath and the backup paths do not depend on the current
        // directory.
        string directory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(directory);
        DatabasePath = Path.Combine(directory, "machine_farm.db");
        BackupDirectory = Path.Combine(directory, "Backups");
        // Every connection enforces foreign keys; ImportDatabase switches them off on its own
        // connection only.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        }.ToString();
        // The schema is created under the same lock as every later access.
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            Execute(connection, null, SchemaSql);
        }
    }

    internal static HostCentralDatabase Shared => SharedInstance.Value;

    internal string DatabasePath { get; }

    internal string BackupDirectory { get; }

    /// <summary>Deletes a settings file whose content now lives in the database; errors are ignored.</summary>
    internal static void RemoveMigratedConfigurationFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Global sections use the empty owner; owned sections use the Guid in "D" form, and load, save
    /// and delete must use the same form.
    /// </summary>
    internal bool TryLoadConfiguration<T>(string section, [MaybeNullWhen(false)] out T value) =>
        TryLoad(string.Empty, section, out value);

    internal void SaveConfiguration<T>(string section, T value) => Save(string.Empty, section, value);

    internal void DeleteConfiguration(string section) => Delete(string.Empty, section);

    internal void DeleteOwnedConfiguration(Guid ownerId, string section) => Delete(ownerId.ToString("D"), section);

    /// <summary>
    /// Deleting a section that is not stored changes nothing and raises no error.
    /// </summary>
    private void Delete(string ownerId, string section)
    {
        Execute("DELETE FROM HostConfiguration WHERE OwnerId=$owner AND Section=$section;", ("$owner", ownerId), ("$section", section));
    }

    internal bool TryLoadOwnedConfiguration<T>(Guid ownerId, string section, [MaybeNullWhen(false)] out T value) =>
        TryLoad(ownerId.ToString("D"), section, out value);

    internal void SaveOwnedConfiguration<T>(Guid ownerId, string section, T value) =>
        Save(ownerId.ToString("D"), section, value);

    private bool TryLoad<T>(string ownerId, string section, [MaybeNullWhen(false)] out T value)
    {
        string? json;
        // The lock covers only the read; deserialization runs after it is released.
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            json = Scalar(connection, null, "SELECT DataJson FROM HostConfiguration WHERE OwnerId=$owner AND Section=$section;",
                ("$owner", ownerId), ("$section", section)) as string;
        }

        // A missing row returns false; a stored row returns true even if its JSON describes an
        // empty object.
        if (json is null)
        {
            value = default;
            return false;
        }

        // Throws JsonException when the stored text does not fit T.
        value = JsonSerializer.Deserialize<T>(json, JsonOptions)!;
        return true;
    }

    /// <summary>
    /// Upserts on (OwnerId, Section), replacing the whole JSON and its timestamp.
    /// </summary>
    private void Save<T>(string ownerId, string section, T value)
    {
        string json = JsonSerializer.Serialize(value, JsonOptions);
        Execute(
            """
            INSERT INTO HostConfiguration(OwnerId,Section,DataJson,UpdatedAtUtc) VALUES($owner,$section,$json,$now)
            ON CONFLICT(OwnerId,Section) DO UPDATE SET DataJson=excluded.DataJson,UpdatedAtUtc=excluded.UpdatedAtUtc;
            """,
            ("$owner", ownerId), ("$section", section), ("$json", json), ("$now", Now()));
    }

    /// <summary>Keeps at most maximumPendingCount events, dropping the oldest.</summary>
    internal void EnqueueTelemetryEvent(string eventId, string json, int maximumPendingCount)
    {
        // Insert and trim share one transaction, so after the commit the queue never holds more
        // than maximumPendingCount rows. A repeated EventId is ignored by the UNIQUE column and
        // keeps its place. With a maximum of 3 and sequences 1 to 4, sequence 1 is deleted; with 0
        // every row goes, the new one included; a negative maximum means no limit in SQLite, so
        // nothing is deleted.
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            using var transaction = connection.BeginTransaction();
            Execute(connection, transaction,
                "INSERT OR IGNORE INTO TelemetryQueue(EventId,DataJson,CreatedAtUtc) VALUES($id,$json,$now);",
                ("$id", eventId), ("$json", json), ("$now", Now()));
            Execute(connection, transaction,
                "DELETE FROM TelemetryQueue WHERE Sequence NOT IN (SELECT Sequence FROM TelemetryQueue ORDER BY Sequence DESC LIMIT $max);",
                ("$max", maximumPendingCount));
            transaction.Commit();
        }
    }

    /// <summary>
    /// Oldest first, in insertion order.
    /// </summary>
    internal IReadOnlyList<PendingTelemetryEvent> LoadPendingTelemetryEvents() =>
        Query("SELECT EventId,DataJson FROM TelemetryQueue ORDER BY Sequence;",
            reader => new PendingTelemetryEvent(reader.GetString(0), reader.GetString(1)));

    /// <summary>
    /// All deletes land together; ids that are not queued match nothing.
    /// </summary>
    internal void DeletePendingTelemetryEvents(IEnumerable<string> eventIds)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            using var transaction = connection.BeginTransaction();
            foreach (string eventId in eventIds)
                Execute(connection, transaction, "DELETE FROM TelemetryQueue WHERE EventId=$id;", ("$id", eventId));
            transaction.Commit();
        }
    }

    /// <summary>The last server answer for an MCU; null when none was ever stored.</summary>
    internal PersistedMachineAccessState? LoadMachineAccessState(string mcuUid) =>
        Query("SELECT IsLocked,Revision,UpdatedAtUtc FROM MachineAccessStates WHERE McuUid=$uid;",
            reader => new PersistedMachineAccessState(reader.GetInt64(0) != 0, (uint)reader.GetInt64(1), ParseTime(reader.GetString(2))),
            ("$uid", NormalizeUid(mcuUid))).FirstOrDefault();

    /// <summary>
    /// The uid is trimmed and upper-cased, so loading is case-insensitive. The revision is widened
    /// to long so uint values above int.MaxValue keep their value in the 64-bit column.
    /// </summary>
    internal void SaveMachineAccessState(string mcuUid, bool isLocked, uint revision) =>
        Execute(
            """
            INSERT INTO MachineAccessStates(McuUid,IsLocked,Revision,UpdatedAtUtc) VALUES($uid,$locked,$revision,$now)
            ON CONFLICT(McuUid) DO UPDATE SET IsLocked=excluded.IsLocked,Revision=excluded.Revision,UpdatedAtUtc=excluded.UpdatedAtUtc;
            """,
            ("$uid", NormalizeUid(mcuUid)), ("$locked", isLocked ? 1 : 0), ("$revision", (long)revision), ("$now", Now()));

    /// <summary>The id the machine farm gave this MCU; throws when the MCU is not known.</summary>
    internal Guid FindMachineIdByUid(string mcuUid)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            // Machines belongs to another store; while it is absent every lookup throws below. The
            // trimmed uid is matched with NOCASE, and LIMIT 1 takes the first of any duplicates.
            if (TableExists(connection, "Machines")
                && Scalar(connection, null, "SELECT MachineId FROM Machines WHERE McuUid=$uid COLLATE NOCASE LIMIT 1;",
                    ("$uid", mcuUid.Trim())) is string machineId)
                return Guid.Parse(machineId);
        }

        throw new InvalidOperationException($"数据库中没有 MCU {mcuUid} 对应的机器。");
    }

    /// <summary>The machine's program assembled from its stored components; null when none is stored.</summary>
    internal HostMachineUserDataProject? LoadProject(Guid machineId)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            // Components are returned unordered; ordering happens in the merge below.
            var components = ReadComponents(connection, machineId);
            if (components.Count == 0) return null;
            var project = new JsonObject();
            // Slot components merge first in numeric order, then the others by ordinal name; for
            // example Slot:2 comes before Slot:10, which plain ordinal sorting would reverse.
            foreach (var component in components.OrderBy(c => SlotOrder(c.Component)).ThenBy(c => c.Component, StringComparer.Ordinal))
                ProgramMirrorData.Merge(project, component.Component, component.Json);
            // Without a MachineProjects row this yields the default tuple: version 0 and a null
            // source, so source, time and user come from the newest component.
            var header = Query(connection, "SELECT Version,Source,UpdatedAtUtc,UpdatedBy FROM MachineProjects WHERE MachineId=$id;",
                reader => (Version: reader.GetInt32(0), Source: reader.GetString(1), UpdatedAtUtc: ParseTime(reader.GetString(2)), UpdatedBy: reader.GetString(3)),
                ("$id", machineId.ToString("D"))).FirstOrDefault();
            // components is non-empty here, so First cannot throw.
            var latest = components.OrderByDescending(c => c.UpdatedAtUtc).First();
            string json = project.ToJsonString();
            // The CRC is computed over the merged JSON text, so it changes when any component
            // changes and depends on the merge order above.
            return new HostMachineUserDataProject(machineId, header.Version, Crc32Of(json), header.Source ?? latest.Source,
                ParseJson(json), header.Source is null ? latest.UpdatedAtUtc : header.UpdatedAtUtc, header.UpdatedBy ?? latest.UpdatedBy);
        }
    }

    /// <summary>
    /// Writes components of the machine's program when the stored version is still
    /// expectedVersion (0 for a machine without one) and returns the new version.
    /// </summary>
    internal int SaveWorkspaceComponents(Guid machineId, int expectedVersion, Dictionary<string, string> components)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            using var transaction = connection.BeginTransaction();
            // The read and the write share one transaction under the lock. A machine without a
            // project row counts as version 0.
            int current = Convert.ToInt32(Scalar(connection, transaction, "SELECT Version FROM MachineProjects WHERE MachineId=$id;",
                ("$id", machineId.ToString("D"))) ?? 0);
            // On a mismatch the transaction is disposed without a commit, so nothing is written.
            // With 4 stored and 4 expected, the components are written and 5 is returned.
            if (current != expectedVersion)
                throw new InvalidOperationException($"数据库中的机器程序已被修改（版本 {current}，本窗口读取的是 {expectedVersion}），请重新读取后再保存。");
            // Each component also increments its own Version independently of the program version.
            WriteComponents(connection, transaction, machineId, components, "Host/Workspace", current + 1);
            transaction.Commit();
            return current + 1;
        }
    }

    internal IReadOnlyDictionary<string, string> LoadComponents(Guid machineId, IEnumerable<string> components)
    {
        // Requested names that are not stored are simply absent from the result.
        var wanted = new HashSet<string>(components, StringComparer.Ordinal);
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            return ReadComponents(connection, machineId).Where(c => wanted.Contains(c.Component))
                .ToDictionary(c => c.Component, c => c.Json, StringComparer.Ordinal);
        }
    }

    /// <summary>Stores components confirmed elsewhere (e.g. by the MCU); the program version stays.</summary>
    internal void SaveComponents(Guid machineId, Dictionary<string, string> components, string source)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            using var transaction = connection.BeginTransaction();
            // A null version tells WriteComponents to keep the program version, or to start at 0
            // for a machine without one.
            WriteComponents(connection, transaction, machineId, components, source, null);
            transaction.Commit();
        }
    }

    /// <summary>One task as a one-program document; null when the slot was never stored.</summary>
    internal HostMachineUserDataSlot? LoadSlot(Guid machineId, int slotIndex)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            // The slot is found by the same "Slot:n" component name LoadProject orders by.
            var slot = ReadComponents(connection, machineId).FirstOrDefault(c => c.Component == $"Slot:{slotIndex}");
            if (slot is null) return null;
            // Wrapped as {"Programs":[task]}; the CRC covers this wrapper and the version is the
            // component's own, not the program's.
            string json = new JsonObject { ["Programs"] = new JsonArray(JsonNode.Parse(slot.Json)) }.ToJsonString();
            return new HostMachineUserDataSlot(machineId, slotIndex, slot.Version, Crc32Of(json), slot.Source, ParseJson(json), slot.UpdatedAtUtc, slot.UpdatedBy);
        }
    }

    /// <summary>
    /// A cleared draft keeps its row and version and comes back with null data.
    /// </summary>
    internal IReadOnlyList<HostEditorDraft> LoadDrafts(Guid machineId) =>
        Query("SELECT Component,Version,DataJson,UpdatedAtUtc,UpdatedBy FROM EditorDrafts WHERE MachineId=$id ORDER BY Component;",
            reader => new HostEditorDraft(machineId, reader.GetString(0), reader.GetInt32(1),
                reader.IsDBNull(2) ? null : ParseJson(reader.GetString(2)), ParseTime(reader.GetString(3)), reader.GetString(4)),
            ("$id", machineId.ToString("D")));

    /// <summary>
    /// Writes a draft (a null body clears it) and returns it with the next version. A non-zero
    /// expectedVersion must match the stored one; 0 writes whatever is stored.
    /// </summary>
    internal HostEditorDraft SaveDraft(Guid machineId, string component, int expectedVersion, JsonElement? data)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            using var transaction = connection.BeginTransaction();
            // A missing draft counts as version 0.
            int current = Convert.ToInt32(Scalar(connection, transaction, "SELECT Version FROM EditorDrafts WHERE MachineId=$id AND Component=$component;",
                ("$id", machineId.ToString("D")), ("$component", component)) ?? 0);
            // With 2 stored, expectedVersion 2 writes version 3 and expectedVersion 1 throws;
            // expectedVersion 0 overwrites whatever is stored. A null body stores NULL, so the
            // version keeps counting.
            if (expectedVersion != 0 && expectedVersion != current)
                throw new InvalidOperationException($"草稿 {component} 已被修改（版本 {current}，本窗口的是 {expectedVersion}）。");
            // One timestamp text is written to the row and returned, so both agree.
            string now = Now();
            Execute(connection, transaction,
                """
                INSERT INTO EditorDrafts(MachineId,Component,Version,DataJson,UpdatedAtUtc,UpdatedBy) VALUES($id,$component,$version,$json,$now,$user)
                ON CONFLICT(MachineId,Component) DO UPDATE SET Version=excluded.Version,DataJson=excluded.DataJson,
                    UpdatedAtUtc=excluded.UpdatedAtUtc,UpdatedBy=excluded.UpdatedBy;
                """,
                ("$id", machineId.ToString("D")), ("$component", component), ("$version", current + 1),
                ("$json", data?.GetRawText()), ("$now", now), ("$user", CurrentUserName()));
            transaction.Commit();
            // Cloned so the returned draft stays valid after the caller's JsonDocument is
            // disposed.
            return new HostEditorDraft(machineId, component, current + 1, data?.Clone(), ParseTime(now), CurrentUserName());
        }
    }

    internal void DeleteDraft(Guid machineId, string component) =>
        Execute("DELETE FROM EditorDrafts WHERE MachineId=$id AND Component=$component;",
            ("$id", machineId.ToString("D")), ("$component", component));

    internal HostProgramTemplate? LoadWorkspaceTemplate(Guid templateId) =>
        Query(TemplateColumns + " WHERE TemplateId=$id;", ReadTemplate, ("$id", templateId.ToString("D"))).FirstOrDefault();

    /// <summary>The built-in empty whole-machine template (11 empty tasks), created on first use.</summary>
    internal HostProgramTemplate EnsureEmptyProgramTemplate()
    {
        // The check and the insert run under separate lock turns; if another caller inserts the
        // same id in between, INSERT OR IGNORE leaves that row and the reload returns it.
        if (LoadWorkspaceTemplate(ProgramWorkspace.EmptyTemplateId) is { } existing) return existing;
        string json = ProgramWorkspace.EmptyProject().ToJsonString();
        InsertTemplate(ProgramWorkspace.EmptyTemplateId, "EMPTY", "空白模板", "", "Project", null, false, null, "", "", json, "INSERT OR IGNORE");
        return LoadWorkspaceTemplate(ProgramWorkspace.EmptyTemplateId)!;
    }

    /// <summary>Whole-machine and single-task templates, then the point templates of "Program.Points".</summary>
    internal IEnumerable<WorkspaceTemplateChoice> LoadWorkspaceTemplateChoices() =>
        Query("SELECT TemplateId,Name,Scope,CreatedAtUtc,Description,PublicId FROM ProgramTemplates ORDER BY Scope,Name;",
                reader => new WorkspaceTemplateChoice(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2),
                    ParseTime(reader.GetString(3)), reader.GetString(4)) { PublicId = reader.GetString(5) })
            .Concat(LoadConfigurationTemplates(PointsTemplateSection).Select(template =>
                new WorkspaceTemplateChoice(template.TemplateId, template.Name, "Points", template.CreatedAtUtc, template.Description, template.Section)))
            .ToList();

    /// <summary>
    /// Entries are ordered by name within the requested section only.
    /// </summary>
    internal IReadOnlyList<HostConfigurationTemplate> LoadConfigurationTemplates(string section) =>
        Query("SELECT TemplateId,Name,Description,DataJson,CreatedAtUtc FROM ConfigurationTemplates WHERE Section=$section ORDER BY Name;",
            reader => new HostConfigurationTemplate(Guid.Parse(reader.GetString(0)), section, reader.GetString(1), reader.GetString(2),
                ParseJson(reader.GetString(3)), ParseTime(reader.GetString(4))),
            ("$section", section));

    /// <summary>Stores a new template of one configuration section (points, dictionary, a motion section …).</summary>
    internal HostConfigurationTemplate SaveConfigurationTemplate(string section, string name, string description, JsonElement data)
    {
        Guid templateId = Guid.NewGuid();
        string now = Now();
        // The name is trimmed and limited to 100 characters; configuration template names need not
        // be unique.
        name = RequireName(name);
        Execute("INSERT INTO ConfigurationTemplates(TemplateId,Section,Name,Description,DataJson,CreatedAtUtc) VALUES($id,$section,$name,$description,$json,$now);",
            ("$id", templateId.ToString("D")), ("$section", section), ("$name", name), ("$description", description ?? ""),
            ("$json", data.GetRawText()), ("$now", now));
        return new HostConfigurationTemplate(templateId, section, name, description ?? "", data.Clone(), ParseTime(now));
    }

    internal void DeleteTemplate(Guid templateId)
    {
        // Only ProgramTemplates rows are deleted; a ConfigurationTemplates id matches nothing
        // here.
        if (templateId == ProgramWorkspace.EmptyTemplateId)
            throw new InvalidOperationException("内置空白模板不能删除。");
        Execute("DELETE FROM ProgramTemplates WHERE TemplateId=$id;", ("$id", templateId.ToString("D")));
    }

    internal IReadOnlyList<HostProgramTemplate> LoadTemplates(string scope) =>
        Query(TemplateColumns + " WHERE Scope=$scope ORDER BY Name;", ReadTemplate, ("$scope", scope));

    internal HostProgramTemplate SaveTemplate(string name, string description, string scope, int? slotIndex, bool includesSystemSettings,
        Guid? sourceMachineId, string sourceMachineName, string sourceMcuUid, JsonElement data)
    {
        Guid templateId = Guid.NewGuid();
        // The public id is "T-" followed by the first 8 hex digits of the new id, upper-cased; for
        // 3f2a9c1e-… that gives "T-3F2A9C1E". A plain INSERT, so a public id clash throws instead
        // of being ignored.
        InsertTemplate(templateId, "T-" + templateId.ToString("N")[..8].ToUpperInvariant(), RequireName(name), description ?? "",
            scope, slotIndex, includesSystemSettings, sourceMachineId, sourceMachineName ?? "", sourceMcuUid ?? "", data.GetRawText(), "INSERT");
        return LoadWorkspaceTemplate(templateId)!;
    }

    /// <summary>Replaces the content of an existing whole-machine template; its id and name stay.</summary>
    internal HostProgramTemplate OverwriteWholeMachineTemplate(HostProgramTemplate existing, string description, bool includesSystemSettings,
        Guid? sourceMachineId, string sourceMachineName, string sourceMcuUid, JsonElement data)
    {
        string json = data.GetRawText();
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            // Limited to Scope 'Project', so a single-task template id updates nothing and ends in
            // the "deleted" error. Name, PublicId and CreatedAtUtc stay unchanged.
            int changed = Execute(connection, null,
                """
                UPDATE ProgramTemplates SET Description=$description,IncludesSystemSettings=$system,SourceMachineId=$machine,
                    SourceMachineName=$machineName,SourceMcuUid=$uid,Crc32=$crc,DataJson=$json,UpdatedAtUtc=$now
                WHERE TemplateId=$id AND Scope='Project';
                """,
                ("$description", description ?? ""), ("$system", includesSystemSettings ? 1 : 0),
                ("$machine", sourceMachineId?.ToString("D")), ("$machineName", sourceMachineName ?? ""), ("$uid", sourceMcuUid ?? ""),
                ("$crc", Crc32Of(json)), ("$json", json), ("$now", Now()), ("$id", existing.TemplateId.ToString("D")));
            if (changed == 0) throw new InvalidOperationException("模板已被删除，请刷新列表。");
        }

        return LoadWorkspaceTemplate(existing.TemplateId)!;
    }

    /// <summary>
    /// "Project" keeps the whole program; "Slot" keeps the task whose ProgramIndex is slotIndex,
    /// with the program's display names.
    /// </summary>
    internal HostProgramTemplate SaveMachineProgramAsTemplate(ProgramCatalogEntry entry, string name, string description, string scope,
        int? slotIndex, JsonElement data)
    {
        // The project is re-parsed from raw text so it can be edited as a mutable JsonObject.
        var project = JsonNode.Parse(data.GetRawText())!.AsObject();
        if (scope == "Slot")
        {
            var task = ProgramMirrorData.Component(project, $"Slot:{slotIndex}")
                ?? throw new InvalidOperationException($"机器程序中没有任务 {slotIndex}。");
            // The single-task document carries FormatVersion 9 and has no SystemSettings, so slot
            // templates are always saved with includesSystemSettings false.
            var single = new JsonObject { ["FormatVersion"] = 9, ["Programs"] = new JsonArray(task.DeepClone()) };
            if (project["DisplayNames"] is { } names) single["DisplayNames"] = names.DeepClone();
            project = single;
        }

        return SaveTemplate(name, description, scope, slotIndex, project["SystemSettings"] is not null, entry.OwnerId,
            entry.MachineName, entry.McuUid, ParseJson(project.ToJsonString()));
    }

    /// <summary>Every machine (with its program, if stored) and every whole-machine and single-task template.</summary>
    internal IReadOnlyList<ProgramCatalogEntry> LoadProgramCatalog()
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            var entries = new List<ProgramCatalogEntry>();
            // Machine rows appear first and only while Machines exists. The displayed id is the
            // McuUid, or the machine id when that is empty; the name and time come from the
            // project row when one exists, otherwise from DisplayName and LastSeenAt. The last
            // flag tells whether any component is stored.
            if (TableExists(connection, "Machines"))
                entries.AddRange(Query(connection,
                    """
                    SELECT m.MachineId,COALESCE(m.McuUid,''),m.DisplayName,m.LastSeenAt,p.Name,COALESCE(p.Description,''),p.UpdatedAtUtc,
                           EXISTS(SELECT 1 FROM MachineComponents c WHERE c.MachineId=m.MachineId)
                    FROM Machines m LEFT JOIN MachineProjects p ON p.MachineId=m.MachineId
                    ORDER BY m.DisplayName;
                    """,
                    reader => new ProgramCatalogEntry(Guid.Parse(reader.GetString(0)), "Machine",
                        reader.GetString(1).Length > 0 ? reader.GetString(1) : reader.GetString(0),
                        reader.IsDBNull(4) ? reader.GetString(2) : reader.GetString(4), reader.GetString(2), reader.GetString(1), null,
                        ParseTime(reader.IsDBNull(6) ? reader.GetString(3) : reader.GetString(6)), reader.GetString(5), reader.GetInt64(7) != 0)));
            // Template rows follow, always with the stored flag set.
            entries.AddRange(Query(connection,
                TemplateEntryColumns + " ORDER BY Scope,Name;", ReadTemplateEntry));
            return entries;
        }
    }

    /// <summary>
    /// Saves the id (templates only; unique, at most 96 characters), the name (at most 100
    /// characters) and the description, and returns the stored entry.
    /// </summary>
    internal ProgramCatalogEntry UpdateProgramCatalogMetadata(ProgramCatalogEntry entry, string programId, string name, string description)
    {
        name = RequireName(name);
        description ??= "";
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            // For machines programId is ignored. The upsert creates a version 0 row with an empty
            // source when none exists; an existing row keeps its version, source and timestamps
            // and only its name and description change.
            if (entry.Kind == "Machine")
            {
                Execute(connection, null,
                    """
                    INSERT INTO MachineProjects(MachineId,Version,Source,UpdatedAtUtc,UpdatedBy,Name,Description)
                    VALUES($id,0,'',$now,$user,$name,$description)
                    ON CONFLICT(MachineId) DO UPDATE SET Name=excluded.Name,Description=excluded.Description;
                    """,
                    ("$id", entry.OwnerId.ToString("D")), ("$now", Now()), ("$user", CurrentUserName()), ("$name", name), ("$description", description));
                // Returned without re-reading, since only the name and description changed.
                return entry with { Name = name, Description = description };
            }

            // The template id is trimmed, then must be 1 to 96 characters long.
            programId = (programId ?? "").Trim();
            if (programId.Length is 0 or > 96)
                throw new ArgumentException("模板 ID 不能为空，且不能超过 96 个字符。");
            int changed;
            try
            {
                // PublicId is UNIQUE with NOCASE, so "t-abc" clashes with an existing "T-ABC"; the
                // constraint failure becomes the duplicate-id message.
                changed = Execute(connection, null,
                    "UPDATE ProgramTemplates SET PublicId=$public,Name=$name,Description=$description,UpdatedAtUtc=$now WHERE TemplateId=$id;",
                    ("$public", programId), ("$name", name), ("$description", description), ("$now", Now()), ("$id", entry.OwnerId.ToString("D")));
            }
            catch (Exception ex) when (DatabaseConnection.IsConstraintViolation(ex))
            {
                throw new InvalidOperationException($"模板 ID“{programId}”已存在。");
            }

            // No changed row means the template is gone.
            if (changed == 0) throw new InvalidOperationException("模板已被删除，请刷新列表。");
            return Query(connection, TemplateEntryColumns + " WHERE TemplateId=$id;",
                ReadTemplateEntry, ("$id", entry.OwnerId.ToString("D"))).Single();
        }
    }

    /// <summary>File, size (with the WAL file), counts, and PRAGMA integrity_check when asked.</summary>
    internal HostDatabaseStatus GetStatus(bool integrity)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            string integrityText = IntegrityNotChecked;
            if (integrity)
            {
                // integrity_check returns the single row "ok" when the file is sound; otherwise
                // every reported line is joined into the text.
                var lines = Query(connection, "PRAGMA integrity_check;", reader => reader.GetString(0));
                integrityText = lines is ["ok"] ? "正常" : "异常：" + string.Join("; ", lines);
            }

            // Counts the main and -wal files; a missing -wal file adds nothing.
            long bytes = new[] { DatabasePath, DatabasePath + "-wal" }.Where(File.Exists).Sum(path => new FileInfo(path).Length);
            return new HostDatabaseStatus(DatabasePath, bytes, Count(connection, "Machines"), Count(connection, "FarmPrograms"),
                Count(connection, "ProgramTemplates"), integrityText);
        }
    }

    /// <summary>A consistent copy of the whole file in BackupDirectory; returns its path.</summary>
    internal string CreateBackup()
    {
        Directory.CreateDirectory(BackupDirectory);
        // Named by local time to the millisecond, so backups sort by time.
        string path = Path.Combine(BackupDirectory, $"machine_farm-{DateTime.Now:yyyyMMdd-HHmmss-fff}.db");
        // VACUUM INTO writes a compact, transactionally consistent copy and fails when the target
        // file already exists and is not empty.
        Execute("VACUUM INTO $path;", ("$path", path));
        return path;
    }

    /// <summary>
    /// Copies every table of an old machine_farm.db into this one, which must hold no machines,
    /// automation programs, templates or drafts. A backup is taken first and returned; the source
    /// file is only read.
    /// </summary>
    internal string ImportDatabase(string sourceFile)
    {
        if (!File.Exists(sourceFile)) throw new FileNotFoundException("找不到要导入的数据库文件。", sourceFile);
        lock (_sync)
        {
            using (DatabaseConnection connection = Open())
            {
                // The built-in empty template is left out of the count, since
                // EnsureEmptyProgramTemplate may already have created it in a new database.
                int templates = Convert.ToInt32(Scalar(connection, null, "SELECT COUNT(*) FROM ProgramTemplates WHERE TemplateId<>$empty;",
                    ("$empty", ProgramWorkspace.EmptyTemplateId.ToString("D"))));
                if (Count(connection, "Machines") + Count(connection, "FarmPrograms") + templates + Count(connection, "EditorDrafts") > 0)
                    throw new InvalidOperationException("当前数据库已有机器、联动程序、模板或草稿，不能导入。");
            }

            // The backup is taken after the emptiness check and before anything is written.
            string backup = CreateBackup();
            using DatabaseConnection import = Open();
            Execute(import, null, "PRAGMA foreign_keys=OFF;");
            // ATTACH cannot run inside a transaction, so the source file is attached first, by
            // full path.
            Execute(import, null, "ATTACH DATABASE $path AS old;", ("$path", Path.GetFullPath(sourceFile)));
            try
            {
                using var transaction = import.BeginTransaction();
                // Internal tables such as sqlite_sequence are skipped.
                var tables = Query(import, "SELECT name,sql FROM old.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';",
                    reader => (Name: reader.GetString(0), Sql: reader.GetString(1)), transaction: transaction);
                foreach (var (name, sql) in tables)
                {
                    // A table missing here is created from the source file's own CREATE statement.
                    if (!TableExists(import, name, transaction)) Execute(import, transaction, sql);
                    // Only columns present in both files are copied, each quoted with inner quotes
                    // doubled; source-only columns are dropped and target-only ones get their
                    // defaults.
                    var columns = Query(import,
                        "SELECT o.name FROM pragma_table_info($table,'old') o JOIN pragma_table_info($table,'main') m ON m.name=o.name;",
                        reader => "\"" + reader.GetString(0).Replace("\"", "\"\"") + "\"", transaction, ("$table", name));
                    string list = string.Join(",", columns);
                    string table = "\"" + name.Replace("\"", "\"\"") + "\"";
                    // Rows with an existing key, such as the built-in empty template, are replaced
                    // by the source's rows.
                    Execute(import, transaction, $"INSERT OR REPLACE INTO main.{table}({list}) SELECT {list} FROM old.{table};");
                }

                // All tables commit together; an exception disposes the transaction without a
                // commit and rolls back every copy.
                transaction.Commit();
            }
            finally
            {
                // The transaction is already disposed by now, so the detach is not blocked by it;
                // foreign_keys stays off only on this connection, which is disposed on return.
                Execute(import, null, "DETACH DATABASE old;");
            }

            return backup;
        }
    }

    private DatabaseConnection Open()
    {
        // Each call returns a new open connection that the caller must dispose.
        var connection = new DatabaseConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private sealed record StoredComponent(string Component, string Json, int Version, string Source, DateTimeOffset UpdatedAtUtc, string UpdatedBy);

    /// <summary>
    /// Rows come back unordered; callers sort or filter them.
    /// </summary>
    private static List<StoredComponent> ReadComponents(DatabaseConnection connection, Guid machineId) =>
        Query(connection, "SELECT Component,DataJson,Version,Source,UpdatedAtUtc,UpdatedBy FROM MachineComponents WHERE MachineId=$id;",
            reader => new StoredComponent(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
                ParseTime(reader.GetString(4)), reader.GetString(5)),
            ("$id", machineId.ToString("D")));

    /// <summary>Upserts components; projectVersion null keeps the program's version (0 for a new one).</summary>
    private static void WriteComponents(DatabaseConnection connection, System.Data.Common.DbTransaction transaction, Guid machineId,
        Dictionary<string, string> components, string source, int? projectVersion)
    {
        // One timestamp and one user are shared by every component written in this call.
        string now = Now(), user = CurrentUserName(), id = machineId.ToString("D");
        // A new component starts at Version 1; an existing one increments its stored Version.
        foreach (var component in components)
            Execute(connection, transaction,
                """
                INSERT INTO MachineComponents(MachineId,Component,DataJson,Version,Source,UpdatedAtUtc,UpdatedBy) VALUES($id,$component,$json,1,$source,$now,$user)
                ON CONFLICT(MachineId,Component) DO UPDATE SET DataJson=excluded.DataJson,Version=MachineComponents.Version+1,
                    Source=excluded.Source,UpdatedAtUtc=excluded.UpdatedAtUtc,UpdatedBy=excluded.UpdatedBy;
                """,
                ("$id", id), ("$component", component.Key), ("$json", component.Value), ("$source", source), ("$now", now), ("$user", user));
        // COALESCE keeps the program version when projectVersion is null, or starts a new row at
        // 0. SaveComponents on a machine at version 5 leaves 5, while SaveWorkspaceComponents
        // passes 6. Source, time and user are always updated.
        Execute(connection, transaction,
            """
            INSERT INTO MachineProjects(MachineId,Version,Source,UpdatedAtUtc,UpdatedBy) VALUES($id,COALESCE($version,0),$source,$now,$user)
            ON CONFLICT(MachineId) DO UPDATE SET Version=COALESCE($version,MachineProjects.Version),Source=excluded.Source,
                UpdatedAtUtc=excluded.UpdatedAtUtc,UpdatedBy=excluded.UpdatedBy;
            """,
            ("$id", id), ("$version", projectVersion), ("$source", source), ("$now", now), ("$user", user));
    }

    private void InsertTemplate(Guid templateId, string publicId, string name, string description, string scope,
        int? slotIndex, bool includesSystemSettings, Guid? sourceMachineId, string sourceMachineName, string sourceMcuUid, string json, string insert)
    {
        string now = Now();
        // insert is "INSERT" or "INSERT OR IGNORE"; the extra space at the start of the raw text
        // keeps the verb apart from INTO. CreatedAtUtc and UpdatedAtUtc start equal, and the CRC
        // covers the JSON text.
        Execute(
            insert + """
             INTO ProgramTemplates(TemplateId,PublicId,Name,Description,Scope,SlotIndex,IncludesSystemSettings,SourceMachineId,
                SourceMachineName,SourceMcuUid,Crc32,DataJson,CreatedAtUtc,CreatedBy,UpdatedAtUtc)
            VALUES($id,$public,$name,$description,$scope,$slot,$system,$machine,$machineName,$uid,$crc,$json,$now,$user,$now);
            """,
            ("$id", templateId.ToString("D")), ("$public", publicId), ("$name", name), ("$description", description), ("$scope", scope),
            ("$slot", slotIndex), ("$system", includesSystemSettings ? 1 : 0), ("$machine", sourceMachineId?.ToString("D")),
            ("$machineName", sourceMachineName), ("$uid", sourceMcuUid), ("$crc", Crc32Of(json)), ("$json", json), ("$now", now),
            ("$user", CurrentUserName()));
    }

    /// <summary>
    /// Indices follow TemplateColumns; PublicId, index 13, is set through the initializer.
    /// </summary>
    private static HostProgramTemplate ReadTemplate(System.Data.Common.DbDataReader reader) =>
        new(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetInt32(4), reader.GetInt64(5) != 0,
            reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)), reader.GetString(7), reader.GetString(8), reader.GetString(9),
            ParseJson(reader.GetString(10)), ParseTime(reader.GetString(11)), reader.GetString(12))
        { PublicId = reader.GetString(13) };

    /// <summary>
    /// The stored Scope ("Project" or "Slot") becomes the entry's kind, and the stored flag is
    /// always true.
    /// </summary>
    private static ProgramCatalogEntry ReadTemplateEntry(System.Data.Common.DbDataReader reader) =>
        new(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetInt32(6), ParseTime(reader.GetString(7)), reader.GetString(8), true);

    private static string RequireName(string name)
    {
        name = (name ?? "").Trim();
        // Length is counted after trimming, in UTF-16 code units.
        if (name.Length is 0 or > 100) throw new ArgumentException("名称不能为空，且不能超过 100 个字符。");
        return name;
    }

    private static int SlotOrder(string component) =>
        component.StartsWith("Slot:", StringComparison.Ordinal) && int.TryParse(component[5..], out int index) ? index : int.MaxValue;

    private static string NormalizeUid(string mcuUid) => mcuUid.Trim().ToUpperInvariant();

    /// <summary>
    /// "Host" is recorded when nobody is signed in.
    /// </summary>
    private static string CurrentUserName() => HostAccountContext.CurrentUser?.UserName ?? "Host";

    /// <summary>
    /// Round-trip ISO 8601 text with a +00:00 offset; every value is UTC, so the texts sort
    /// chronologically.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseTime(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static JsonElement ParseJson(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Cloned so the element remains usable after the document is disposed.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// CRC-32 of the UTF-8 bytes as 8 upper-case hex digits, keeping leading zeros: 0x1A becomes
    /// "0000001A".
    /// </summary>
    private static string Crc32Of(string json) =>
        Crc32.HashToUInt32(Encoding.UTF8.GetBytes(json)).ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Looks only in main, so tables of an attached file do not count. The transaction argument
    /// matters during ImportDatabase, because Microsoft.Data.Sqlite rejects a command without it
    /// while the connection has a transaction open.
    /// </summary>
    private static bool TableExists(DatabaseConnection connection, string table, System.Data.Common.DbTransaction? transaction = null) =>
        Convert.ToInt64(Scalar(connection, transaction, "SELECT COUNT(*) FROM main.sqlite_master WHERE type='table' AND name=$name;",
            ("$name", table))) > 0;

    /// <summary>Rows of a table, 0 when another store has not created it yet.</summary>
    private static int Count(DatabaseConnection connection, string table) =>
        TableExists(connection, table) ? Convert.ToInt32(Scalar(connection, null, $"SELECT COUNT(*) FROM \"{table}\";")) : 0;

    /// <summary>
    /// Single-statement writes open their own connection under the lock.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            Execute(connection, null, sql, parameters);
        }
    }

    private static int Execute(DatabaseConnection connection, System.Data.Common.DbTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using DatabaseCommand command = Prepare(connection, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(DatabaseConnection connection, System.Data.Common.DbTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using DatabaseCommand command = Prepare(connection, transaction, sql, parameters);
        object? value = command.ExecuteScalar();
        // Both no row and a NULL column come back as null, which the callers' ?? 0 and is-string
        // checks rely on.
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Opens and locks a connection for one query.
    /// </summary>
    private List<T> Query<T>(string sql, Func<System.Data.Common.DbDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        lock (_sync)
        {
            using DatabaseConnection connection = Open();
            return Query(connection, sql, read, parameters);
        }
    }

    private static List<T> Query<T>(DatabaseConnection connection, string sql, Func<System.Data.Common.DbDataReader, T> read,
        params (string Name, object? Value)[] parameters) => Query(connection, sql, read, null, parameters);

    private static List<T> Query<T>(DatabaseConnection connection, string sql, Func<System.Data.Common.DbDataReader, T> read,
        System.Data.Common.DbTransaction? transaction, params (string Name, object? Value)[] parameters)
    {
        using DatabaseCommand command = Prepare(connection, transaction, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    private static DatabaseCommand Prepare(DatabaseConnection connection, System.Data.Common.DbTransaction? transaction, string sql,
        (string Name, object? Value)[] parameters)
    {
        DatabaseCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Null values are bound as DBNull; AddWithValue infers the SQLite type from the CLR value.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
