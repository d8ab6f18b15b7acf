/*
 * Starts a private PostgreSQL server for tests and builds DatabaseSettings that reach it. The
 * constructor makes a temp folder, hands it to user postgres and picks a port. It then runs initdb
 * and pg_ctl start through runuser, and each tool throws with its output on a nonzero exit.
 * Dispose clears the Npgsql pools, stops the server and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dalbezo.Data;
using Npgsql;

namespace SyneRex.Tests;

/// <summary>
/// A PostgreSQL 15 cluster of the tests' own: a temp folder owned by user postgres, 127.0.0.1 on
/// a free port, superuser "postgres" with a SCRAM password; stopped and deleted at the end.
/// </summary>
public sealed class PostgresCluster : IDisposable
{
    private const string Bin = "/usr/lib/postgresql/15/bin/";
    internal const string Password = "synerex-test";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "synerex-pg-" + Guid.NewGuid().ToString("N"));

    public PostgresCluster()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "pw"), Password);
        // initdb and pg_ctl run as postgres, so that user must own the folder and be able to read
        // the password file.
        Run("chown", $"-R postgres {_folder}");
        Port = FreePort();
        RunAsPostgres("initdb", $"-D {_folder}/data -U postgres --auth=scram-sha-256 --pwfile={_folder}/pw");
        // -w waits until the server accepts connections. -k puts its socket in the private folder,
        // and TCP listens on loopback only.
        RunAsPostgres("pg_ctl", $"-D {_folder}/data -l {_folder}/log -w -o \"-p {Port} -k {_folder} -c listen_addresses=127.0.0.1\" start");
    }

    internal int Port { get; }

    /// <summary>Settings whose preferred endpoint is this cluster, optionally after a refusing one.</summary>
    internal DatabaseSettings Settings(bool refusingFirst = false, bool fallback = true)
    {
        var settings = new DatabaseSettings
        {
            ConnectionString = new NpgsqlConnectionStringBuilder { Database = "postgres", Username = "postgres", Password = Password }.ToString(),
            AutomaticFallback = fallback
        };
        // Nothing in this class listens on a port that FreePort has released, so this endpoint
        // refuses connections.
        if (refusingFirst) settings.Endpoints.Add(new DatabaseEndpoint { Name = "VPN", Host = "127.0.0.1", Port = FreePort() });
        settings.Endpoints.Add(new DatabaseEndpoint { Name = "LAN", Host = "127.0.0.1", Port = Port });
        // The first endpoint is preferred, so with refusingFirst the refusing one is tried first.
        settings.PreferredEndpointId = settings.Endpoints[0].Id;
        return settings;
    }

    /// <summary>
    /// Port 0 makes the OS choose a free port. The listener stops at once so another process can
    /// bind it.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        // The folder is deleted even if stopping fails, and an IOException from deleting it is
        // ignored.
        try { RunAsPostgres("pg_ctl", $"-D {_folder}/data -m fast -w stop"); }
        finally { try { Directory.Delete(_folder, true); } catch (IOException) { } }
    }

    private static void RunAsPostgres(string tool, string arguments) => Run("runuser", $"-u postgres -- {Bin}{tool} {arguments}");

    private static void Run(string file, string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} failed: {output}");
    }
}
