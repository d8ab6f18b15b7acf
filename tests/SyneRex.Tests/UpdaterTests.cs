/*
 * Tests the updater's option parsing, the manifest signature check and whole update runs, which
 * must confirm the new host or roll back. UpdateRelease lays out a release folder that
 * UpdateServerStandIn serves, with Setup.exe and release.json. Beside it are a payload folder,
 * published through SYNEREX_SETUP_PAYLOAD_DIR, and an app folder at 1.0.0. Both hold the same host
 * executable, which is compiled once and logs every start to starts.log. The updater's
 * UpdateEngine and UpdaterOptions are reached through the updater alias, kept apart from the
 * host's SyneRex.Updates types.
 */
extern alias updater;

using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.CSharp;
using SyneRex.Stubs;
using SyneRex.Updates;
using UpdateEngine = updater::SyneRex.Updates.UpdateEngine;
using UpdaterOptions = updater::SyneRex.Updates.UpdaterOptions;

namespace SyneRex.Tests;

/// <summary>The updater program: its options, the manifest signature, and whole update runs
/// against the update server and Setup stand-ins.</summary>
public sealed class UpdaterTests
{
    [Fact]
    public void UpdaterOptionsTakeTheHostsArgumentsAndRefuseOthers()
    {
        using var release = new UpdateRelease();
        string app = release.CreateApp(withMarker: false);
        string[] args = Arguments(app, release.Server.ManifestUrl, pid: 7);

        // The app folder has no synerex.root marker yet, so parsing is refused.
        Assert.Throws<InvalidOperationException>(() => UpdaterOptions.Parse(args));
        File.WriteAllText(Path.Combine(app, "synerex.root"), string.Empty);
        // Once the marker exists, a repeated --pid wins with its later value 8. An upper-case
        // option name is accepted, and the trailing slash is dropped from the app folder.
        // "--language en" sets English.
        UpdaterOptions options = UpdaterOptions.Parse([.. args, "--APP-DIR", app + "/", "--pid", "8"]);
        Assert.Equal(8, options.HostProcessId);
        Assert.Equal(app, options.ApplicationDirectory);
        Assert.True(options.English);

        Assert.Throws<ArgumentException>(() => UpdaterOptions.Parse([.. args, "--silent"]));
        Assert.Throws<ArgumentException>(() => UpdaterOptions.Parse(["pid", "7", .. args]));
        Assert.Throws<ArgumentException>(() => UpdaterOptions.Parse([.. args, "--pid", "0"]));
        // A second --manifest-url with this value is refused, although a second --pid was taken
        // above.
        Assert.Throws<ArgumentException>(() => UpdaterOptions.Parse([.. args, "--manifest-url", "http://127.0.0.1/update.json"]));
        Assert.Throws<ArgumentException>(() => UpdaterOptions.Parse([.. args, "--channel", "xp"]));
        // The forced startup failure is refused while SYNEREX_UPDATE_TEST_MODE is unset.
        Assert.Throws<InvalidOperationException>(() => UpdaterOptions.Parse([.. args, "--test-force-startup-failure", "true"]));
    }

    [Fact]
    public async Task SignedManifestIsAcceptedAndAlteredOneRefused()
    {
        using var release = new UpdateRelease();
        using var client = new HttpClient();
        byte[] manifest = await client.GetByteArrayAsync(release.Server.ManifestUrl);
        string signature = await client.GetStringAsync(release.Server.ManifestUrl + ".sig");

        Assert.True(UpdateSecurity.VerifyManifestSignature(manifest, signature));
        // Flipping the lowest bit of the middle byte is enough to make the same signature fail.
        manifest[manifest.Length / 2] ^= 1;
        Assert.False(UpdateSecurity.VerifyManifestSignature(manifest, signature));
    }

    [Fact]
    public async Task UpdateEngineInstallsTheSignedSetupAndConfirmsTheNewHost()
    {
        using var release = new UpdateRelease();
        string app = release.CreateApp(withMarker: true);
        // The old host's process id has already exited, so the engine has nothing to wait for.
        var options = UpdaterOptions.Parse(Arguments(app, release.Server.ManifestUrl, ExitedProcessId()));

        await new UpdateEngine(options).RunAsync(CancellationToken.None);

        Assert.Equal("2.0.1", File.ReadAllText(Path.Combine(app, "current-version.txt")));
        Assert.Equal("user data", File.ReadAllText(Path.Combine(app, "Data", "keep.txt")));
        // The new host was started with a post-update token, and its start wrote the
        // startup-<token>.ok file under Updates.
        Assert.StartsWith("--post-update-token ", File.ReadAllText(Path.Combine(app, "starts.log")));
        // The work folder .SyneRexUpdate-* is created in the release folder, the parent of the
        // app, and it holds one backup of the 1.0.0 app.
        string backups = Path.Combine(Directory.GetDirectories(release.Folder, ".SyneRexUpdate-*").Single(), "Backups");
        Assert.Single(Directory.GetDirectories(backups, "App-1.0.0-*"));
    }

    [Fact]
    public async Task UpdateEngineRollsBackWhenTheNewHostDoesNotConfirm()
    {
        using var release = new UpdateRelease();
        string app = release.CreateApp(withMarker: true);
        // The variable is set only around Parse, so this is where the forced-failure option is
        // checked.
        Environment.SetEnvironmentVariable("SYNEREX_UPDATE_TEST_MODE", "1");
        UpdaterOptions options;
        try
        {
            options = UpdaterOptions.Parse([.. Arguments(app, release.Server.ManifestUrl, ExitedProcessId()),
                "--test-force-startup-failure", "true"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYNEREX_UPDATE_TEST_MODE", null);
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateEngine(options).RunAsync(CancellationToken.None));

        // After the rollback, the app is back at 1.0.0, its user data is kept, and the failed
        // 2.0.1 attempt is kept in its own Failed folder.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(app, "current-version.txt")));
        Assert.Equal("user data", File.ReadAllText(Path.Combine(app, "Data", "keep.txt")));
        string work = Directory.GetDirectories(release.Folder, ".SyneRexUpdate-*").Single();
        Assert.Single(Directory.GetDirectories(work, "Failed-2.0.1-*"));
        // The old host is started again, without arguments.
        string starts = Path.Combine(app, "starts.log");
        // The old host starts asynchronously, so the test waits up to 100 × 100 ms = 10 s for its
        // log.
        for (int i = 0; i < 100 && !File.Exists(starts); i++) await Task.Delay(100);
        // Joining an empty argument list gives an empty string, so the log line is just "\n".
        Assert.Equal("\n", File.ReadAllText(starts));
    }

    /// <summary>
    /// These arguments match the release's defaults: 2.0.1 on the win10 channel, in English.
    /// </summary>
    private static string[] Arguments(string app, string manifestUrl, int pid) =>
        ["--pid", pid.ToString(), "--app-dir", app, "--manifest-url", manifestUrl,
         "--channel", "win10", "--version", "2.0.1", "--language", "en"];

    /// <summary>The old host has already exited when the updater starts waiting for it.</summary>
    private static int ExitedProcessId()
    {
        using Process process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        // Waiting for exit ensures the returned id belongs to a process that has already ended.
        process.WaitForExit();
        return process.Id;
    }
}

/// <summary>A release (2.0.1 unless told) on the update server stand-in (the Setup stand-in as its
/// Setup), and app folders of version 1.0.0 beside it. The Setup installs a small host that records its
/// arguments and confirms a post-update start as Program.HostStartup.cs does.</summary>
internal sealed class UpdateRelease : IDisposable
{
    /// <summary>
    /// This host appends its arguments to starts.log. Only when called with exactly
    /// "--post-update-token &lt;token&gt;" does it also write Updates/startup-&lt;token&gt;.ok.
    /// </summary>
    private const string HostSource = """
        using System; using System.IO;
        static class Host
        {
            static void Main(string[] args)
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                File.AppendAllText(Path.Combine(folder, "starts.log"), string.Join(" ", args) + "\n");
                if (args.Length == 2 && args[0] == "--post-update-token")
                    File.WriteAllText(Path.Combine(folder, "Updates", "startup-" + args[1] + ".ok"), "started");
            }
        }
        """;

    /// <summary>
    /// The host is compiled on first use and then reused for every release and app folder; any
    /// compiler error fails the test.
    /// </summary>
    private static readonly Lazy<string> HostExecutable = new(() =>
    {
        string path = Path.Combine(TestFolders.Create(), "SyneRex.exe");
        using var compiler = new CSharpCodeProvider();
        CompilerResults results = compiler.CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = path }, HostSource);
        Assert.Empty(results.Errors);
        return path;
    });

    internal UpdateRelease(string version = "2.0.1")
    {
        Folder = TestFolders.Create();
        string release = Path.Combine(Folder, "release");
        string payload = Path.Combine(Folder, "payload");
        Directory.CreateDirectory(release);
        Directory.CreateDirectory(payload);
        // Setup.exe is copied from the test output folder, and release.json points both setups at
        // it by a relative URL.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyneRexSetupStandIn.exe"),
            Path.Combine(release, "Setup.exe"));
        // In the $$ raw string, single braces stay literal JSON and {{version}} is filled in. The
        // version serves as both latestVersion and hostVersion.
        File.WriteAllText(Path.Combine(release, "release.json"), $$"""
            { "schemaVersion": 4, "latestVersion": "{{version}}", "minimumVersion": "1.0", "mandatory": false,
              "releaseNotes": "stand-in release", "publishedUtc": "2026-12-01T00:00:00Z",
              "updateTarget": "host", "hostVersion": "{{version}}", "protocolVersion": 1,
              "win7Setup": { "url": "Setup.exe" }, "win10Setup": { "url": "Setup.exe" } }
            """);
        File.Copy(HostExecutable.Value, Path.Combine(payload, "SyneRex.exe"));
        // This variable is process-wide, so the release constructed last decides which payload
        // Setup installs.
        Environment.SetEnvironmentVariable("SYNEREX_SETUP_PAYLOAD_DIR", payload);
        Server = new UpdateServerStandIn(release);
    }

    internal string Folder { get; }

    internal UpdateServerStandIn Server { get; }

    /// <summary>
    /// Each call uses the same "app" path. The marker is optional so that option parsing can be
    /// tested without it.
    /// </summary>
    internal string CreateApp(bool withMarker)
    {
        string app = Path.Combine(Folder, "app");
        Directory.CreateDirectory(Path.Combine(app, "Data"));
        File.WriteAllText(Path.Combine(app, "Data", "keep.txt"), "user data");
        File.WriteAllText(Path.Combine(app, "current-version.txt"), "1.0.0");
        File.Copy(HostExecutable.Value, Path.Combine(app, "SyneRex.exe"));
        if (withMarker) File.WriteAllText(Path.Combine(app, "synerex.root"), string.Empty);
        return app;
    }

    public void Dispose()
    {
        // The server is disposed before its release folder is deleted.
        Server.Dispose();
        TestFolders.Delete(Folder);
    }
}
