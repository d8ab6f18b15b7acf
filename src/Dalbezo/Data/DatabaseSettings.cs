using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace Dalbezo.Data;

/// <summary>One address (LAN, VPN …) under which the same PostgreSQL database is reached.</summary>
public sealed class DatabaseEndpoint
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    public int Port { get; set; } = 5432;

    [JsonIgnore]
    public string Address => Host + ":" + Port;
}

/// <summary>The outcome of the last connection attempt for one data directory.</summary>
public sealed record DatabaseConnectionState(string Address, bool Connected, string? Error, DateTimeOffset CheckedAtUtc);

/// <summary>A reachable endpoint and the identity of the database instance behind it.</summary>
public sealed record DatabaseEndpointProbe(string Address, string InstanceId);

/// <summary>
/// The central PostgreSQL connection, kept as database.json in the data directory: database, user
/// and password in ConnectionString, host and port per endpoint, one endpoint preferred and the
/// others tried in list order when AutomaticFallback is set.
/// </summary>
public sealed class DatabaseSettings
{
    public const string FileName = "database.json";
    private static readonly ConcurrentDictionary<string, DatabaseConnectionState> States = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    public string ConnectionString { get; set; } = "";

    public List<DatabaseEndpoint> Endpoints { get; set; } = [];

    public string PreferredEndpointId { get; set; } = "";

    public bool AutomaticFallback { get; set; } = true;

    /// <summary>Set from the first successful probe; every endpoint must lead to this instance.</summary>
    public string? DatabaseInstanceId { get; set; }

    [JsonIgnore]
    public DatabaseEndpoint? PreferredEndpoint =>
        Endpoints.FirstOrDefault(endpoint => endpoint.Id == PreferredEndpointId);

    /// <summary>Raised with the data directory after every OpenAsync, from the calling thread.</summary>
    public static event Action<string, DatabaseConnectionState>? StateChanged;

    /// <summary>
    /// Without a file the defaults come back (one blank "Primary" endpoint) for the dialog to fill.
    /// A file that doesn't parse or validate throws JsonException, InvalidDataException or
    /// ArgumentException.
    /// </summary>
    public static DatabaseSettings Load(string dataDirectory)
    {
        string path = Path.Combine(dataDirectory, FileName);
        if (!File.Exists(path))
        {
            var defaults = new DatabaseSettings();
            var endpoint = new DatabaseEndpoint { Name = "Primary" };
            defaults.Endpoints.Add(endpoint);
            defaults.PreferredEndpointId = endpoint.Id;
            return defaults;
        }

        var settings = JsonSerializer.Deserialize<DatabaseSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("database.json 为空。");
        settings.Validate();
        return settings;
    }

    /// <summary>Written to a temporary file first and moved over, so a reader never sees half a file.</summary>
    public void Save(string dataDirectory)
    {
        Validate();
        Directory.CreateDirectory(dataDirectory);
        string path = Path.Combine(dataDirectory, FileName);
        string temporary = path + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, FileOptions));
        File.Move(temporary, path, overwrite: true);
    }

    public void Validate()
    {
        if (Endpoints.Count == 0)
            throw new ArgumentException("至少需要一个数据库地址。");
        foreach (DatabaseEndpoint endpoint in Endpoints)
        {
            if (string.IsNullOrWhiteSpace(endpoint.Host))
                throw new ArgumentException($"地址“{endpoint.Name}”缺少 IP 地址或主机名。");
            if (endpoint.Port is < 1 or > 65535)
                throw new ArgumentException($"地址“{endpoint.Name}”的端口必须在 1–65535 之间。");
        }
        if (Endpoints.Select(endpoint => endpoint.Id).Distinct(StringComparer.Ordinal).Count() != Endpoints.Count)
            throw new ArgumentException("数据库地址的标识重复。");
        if (PreferredEndpoint is null)
            throw new ArgumentException("优先地址不在地址列表中。");
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        if (string.IsNullOrWhiteSpace(builder.Database) || string.IsNullOrWhiteSpace(builder.Username))
            throw new ArgumentException("数据库名称和用户不能为空。");
    }

    /// <summary>Connects to this one endpoint and returns the identity of its database instance.</summary>
    public async Task<DatabaseEndpointProbe> TestEndpointAsync(DatabaseEndpoint endpoint, CancellationToken cancellationToken = default)
    {
        await using NpgsqlConnection connection = await ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        return new DatabaseEndpointProbe(endpoint.Address, await ReadInstanceIdAsync(connection, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Opens the preferred endpoint, then (with AutomaticFallback) the others in list order, and
    /// publishes the result for the data directory. Throws the last failure when none opens.
    /// </summary>
    public async Task<NpgsqlConnection> OpenAsync(string dataDirectory, CancellationToken cancellationToken = default)
    {
        Validate();
        DatabaseEndpoint preferred = PreferredEndpoint!;
        IEnumerable<DatabaseEndpoint> candidates = AutomaticFallback
            ? Endpoints.Where(endpoint => endpoint != preferred).Prepend(preferred)
            : [preferred];
        Exception? failure = null;
        foreach (DatabaseEndpoint endpoint in candidates)
        {
            NpgsqlConnection? connection = null;
            try
            {
                connection = await ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
                await ReadInstanceIdAsync(connection, cancellationToken).ConfigureAwait(false);
                Publish(dataDirectory, new DatabaseConnectionState(endpoint.Address, true, null, DateTimeOffset.UtcNow));
                return connection;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
                failure = ex;
            }
        }

        Publish(dataDirectory, new DatabaseConnectionState(preferred.Address, false, failure!.Message, DateTimeOffset.UtcNow));
        throw failure;
    }

    public static DatabaseConnectionState? GetState(string dataDirectory) =>
        States.TryGetValue(Path.GetFullPath(dataDirectory), out DatabaseConnectionState? state) ? state : null;

    private static void Publish(string dataDirectory, DatabaseConnectionState state)
    {
        States[Path.GetFullPath(dataDirectory)] = state;
        StateChanged?.Invoke(dataDirectory, state);
    }

    private async Task<NpgsqlConnection> ConnectAsync(DatabaseEndpoint endpoint, CancellationToken cancellationToken)
    {
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString) { Host = endpoint.Host, Port = endpoint.Port };
        var connection = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The cluster's system identifier and the database's oid. A stored id that differs means the
    /// address leads to another database, which is refused.
    /// </summary>
    private async Task<string> ReadInstanceIdAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        using NpgsqlCommand command = new(
            "SELECT (SELECT system_identifier FROM pg_control_system())::text || '/' || "
            + "(SELECT oid FROM pg_database WHERE datname = current_database())::text",
            connection);
        string instanceId = (string)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        if (!string.IsNullOrWhiteSpace(DatabaseInstanceId) && DatabaseInstanceId != instanceId)
            throw new InvalidDataException($"地址 {connection.Host}:{connection.Port} 连接到的不是已保存的同一个数据库。");
        return instanceId;
    }
}
