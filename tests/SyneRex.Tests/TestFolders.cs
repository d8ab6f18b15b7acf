/*
 * Creates a unique temporary folder per test, deletes it afterwards, and runs one scalar SQL query
 * on a SQLite file through a connection that lives only for that query.
 */
using Microsoft.Data.Sqlite;

namespace SyneRex.Tests;

/// <summary>Temporary folders for tests, and a direct look into a SQLite file.</summary>
internal static class TestFolders
{
    internal static string Create()
    {
        string folder = Path.Combine(Path.GetTempPath(), "synerex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static void Delete(string folder)
    {
        // Pooled connections can keep database files open, so pools are cleared first; a delete
        // that still fails with an IO error is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    internal static object? Scalar(string databasePath, string sql)
    {
        using SqliteConnection connection = new("Data Source=" + databasePath);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
