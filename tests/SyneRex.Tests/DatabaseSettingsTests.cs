/*
 * Tests DatabaseSettings against the PostgresCluster fixture, using a settings folder per test.
 * The tests cover the JSON file round trip and its validation, and opening with fallback from a
 * refusing endpoint. They also cover the connection state recorded per folder, the server
 * instance-id check and the startup prompt for settings. The connection dialog runs in its own
 * host process.
 */
using Dalbezo.Data;
using Npgsql;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

public sealed class DatabaseSettingsTests : IClassFixture<PostgresCluster>, IDisposable
{
    /// <summary>
    /// IClassFixture gives every test in the class the same cluster instance.
    /// </summary>
    private readonly PostgresCluster _cluster;
    /// <summary>
    /// Each test instance gets a fresh folder for the settings file.
    /// </summary>
    private readonly string _folder = TestFolders.Create();

    public DatabaseSettingsTests(PostgresCluster cluster) => _cluster = cluster;

    public void Dispose() => TestFolders.Delete(_folder);

    [Fact]
    public void SettingsRoundTripThroughDatabaseJson()
    {
        // The fixture builds the endpoint list; fallback: false shows up as AutomaticFallback
        // being false after the reload.
        DatabaseSettings saved = _cluster.Settings(refusingFirst: true, fallback: false);
        saved.PreferredEndpointId = saved.Endpoints[1].Id;
        // The value matches the digits/digits shape that TestEndpointAsync reports for a real
        // server.
        saved.DatabaseInstanceId = "7/5";
        saved.Save(_folder);

        DatabaseSettings loaded = DatabaseSettings.Load(_folder);

        Assert.Equal(saved.ConnectionString, loaded.ConnectionString);
        Assert.Equal(saved.Endpoints.Select(e => (e.Id, e.Name, e.Address)), loaded.Endpoints.Select(e => (e.Id, e.Name, e.Address)));
        Assert.Equal(saved.Endpoints[1].Id, loaded.PreferredEndpoint!.Id);
        Assert.False(loaded.AutomaticFallback);
        Assert.Equal("7/5", loaded.DatabaseInstanceId);
        // Save must leave no *.tmp file behind in the folder.
        Assert.Empty(Directory.GetFiles(_folder, "*.tmp"));
    }

    [Fact]
    public void LoadRefusesAFileThatBreaksTheRules()
    {
        DatabaseSettings settings = _cluster.Settings();
        settings.Save(_folder);
        string path = Path.Combine(_folder, DatabaseSettings.FileName);

        // Replace only hits if the saved JSON contains exactly "\"Port\": <port>"; Load is
        // expected to reject port 0 with ArgumentException.
        File.WriteAllText(path, File.ReadAllText(path).Replace($"\"Port\": {_cluster.Port}", "\"Port\": 0"));
        Assert.Throws<ArgumentException>(() => DatabaseSettings.Load(_folder));
        File.WriteAllText(path, "{ not json");
        // Text that is not JSON surfaces as a JsonException or a subclass of it.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => DatabaseSettings.Load(_folder));
    }

    [Fact]
    public async Task OpenFallsBackToTheSecondEndpointWhenTheFirstRefuses()
    {
        DatabaseSettings settings = _cluster.Settings(refusingFirst: true);

        using (NpgsqlConnection connection = await settings.OpenAsync(_folder))
            Assert.Equal(System.Data.ConnectionState.Open, connection.State);

        // OpenAsync records a connection state for the folder, and GetState reads it back.
        DatabaseConnectionState state = DatabaseSettings.GetState(_folder)!;
        Assert.True(state.Connected);
        // The first endpoint refused, so the recorded address is the cluster's real one.
        Assert.Equal($"127.0.0.1:{_cluster.Port}", state.Address);

        // With fallback off, only the refusing preferred endpoint is tried, so the open fails.
        settings.AutomaticFallback = false;
        await Assert.ThrowsAnyAsync<Exception>(() => settings.OpenAsync(_folder));
        Assert.False(DatabaseSettings.GetState(_folder)!.Connected);
        // A failed open still records which address it tried.
        Assert.Equal(settings.PreferredEndpoint!.Address, DatabaseSettings.GetState(_folder)!.Address);
    }

    [Fact]
    public async Task AnEndpointLeadingToAnotherDatabaseIsRefused()
    {
        DatabaseSettings settings = _cluster.Settings();
        DatabaseEndpointProbe probe = await settings.TestEndpointAsync(settings.PreferredEndpoint!);
        // The probe reports the server's instance id in the digits/digits shape.
        Assert.Matches(@"^\d+/\d+$", probe.InstanceId);

        settings.DatabaseInstanceId = "1/1";
        // An id stored in the settings that differs from the server's makes the endpoint test
        // throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => settings.TestEndpointAsync(settings.PreferredEndpoint!));
    }

    [Fact]
    public void EnsureConnectedAsksForSettingsWithoutAFileAndWhenTheServerRefuses()
    {
        int asked = 0;
        // Counts each prompt and answers false, as if the user cancelled the settings dialog.
        bool Ask() { asked++; return false; }

        // With no settings file the user is asked once, and the call returns false after the
        // cancel.
        Assert.False(DatabaseConnectionStartup.EnsureConnected(_folder, Ask));
        Assert.Equal(1, asked);

        _cluster.Settings().Save(_folder);
        // A working file connects without asking, so the count stays at 1.
        Assert.True(DatabaseConnectionStartup.EnsureConnected(_folder, Ask));
        Assert.Equal(1, asked);

        DatabaseSettings refusing = _cluster.Settings(refusingFirst: true, fallback: false);
        refusing.Save(_folder);
        // A refusing endpoint with no fallback asks again, bringing the count to 2.
        Assert.False(DatabaseConnectionStartup.EnsureConnected(_folder, Ask));
        Assert.Equal(2, asked);
    }

    // In a host process of its own: the dialog's awaits continue on the process's first UI thread.
    [Fact]
    public void ConnectionDialogSavesAWorkingConnection() => OwnHostProcess.Run(typeof(DatabaseSettingsTests), nameof(ConnectionDialogSavesAWorkingConnection), () =>
    {
        using var form = new DatabaseConnectionForm(_folder);
        form.Show();
        // The grid's row 0 takes the host in cell 1 and the port in cell 2.
        var grid = Find<DataGridView>(form).Single();
        grid.Rows[0].Cells[1].Value = "127.0.0.1";
        grid.Rows[0].Cells[2].Value = _cluster.Port.ToString();
        // The first three text boxes, in Find order, get "postgres", "postgres" and the fixture's
        // password.
        var inputs = Find<TextBox>(form).ToList();
        inputs[0].Text = "postgres";
        inputs[1].Text = "postgres";
        inputs[2].Text = PostgresCluster.Password;

        // The button is found by its caption, because the form's control names aren't used.
        Find<Button>(form).Single(button => button.Text == "保存并连接").PerformClick();
        // Polls for up to 20 seconds, pumping messages so the asynchronous save and connect can
        // finish and hide the form.
        for (var wait = DateTime.UtcNow.AddSeconds(20); form.Visible && DateTime.UtcNow < wait;)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        // A successful save closes the dialog with OK.
        Assert.Equal(DialogResult.OK, form.DialogResult);
        DatabaseSettings saved = DatabaseSettings.Load(_folder);
        Assert.Equal($"127.0.0.1:{_cluster.Port}", saved.PreferredEndpoint!.Address);
        // The dialog stores the instance id that the server reported.
        Assert.False(string.IsNullOrEmpty(saved.DatabaseInstanceId));
    });
}
