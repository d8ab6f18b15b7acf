using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Dalbezo.Data;

/// <summary>
/// The stores' connection: a thin wrapper over one SQLite connection, opened from a
/// SqliteConnectionStringBuilder string.
/// </summary>
public sealed class DatabaseConnection : IDisposable
{
    static DatabaseConnection()
    {
        // bundle_sqlite3 binds the system's libsqlite3 once per process.
        SQLitePCL.Batteries_V2.Init();
    }

    private readonly SqliteConnection _connection;

    public DatabaseConnection(string connectionString)
    {
        _connection = new SqliteConnection(connectionString);
    }

    public void Open() => _connection.Open();

    public DatabaseCommand CreateCommand() => new(_connection.CreateCommand());

    public DbTransaction BeginTransaction() => _connection.BeginTransaction();

    /// <summary>True for a UNIQUE, CHECK, NOT NULL or foreign-key failure (SQLITE_CONSTRAINT).</summary>
    public static bool IsConstraintViolation(Exception exception) =>
        exception is SqliteException { SqliteErrorCode: 19 };

    public void Dispose() => _connection.Dispose();
}

public sealed class DatabaseCommand : IDisposable
{
    private readonly SqliteCommand _command;

    internal DatabaseCommand(SqliteCommand command)
    {
        _command = command;
    }

    public string CommandText
    {
        get => _command.CommandText;
        set => _command.CommandText = value;
    }

    public SqliteParameterCollection Parameters => _command.Parameters;

    public DbTransaction? Transaction
    {
        get => _command.Transaction;
        set => _command.Transaction = (SqliteTransaction?)value;
    }

    public int ExecuteNonQuery() => _command.ExecuteNonQuery();

    public object? ExecuteScalar() => _command.ExecuteScalar();

    public DbDataReader ExecuteReader() => _command.ExecuteReader();

    public void Dispose() => _command.Dispose();
}
