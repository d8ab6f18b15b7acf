using System.Diagnostics;

namespace SyneRex.Tests;

/// <summary>
/// Runs a test's body in a test host process of its own, as the host runs: its windows on the
/// process's first UI thread (Mono posts every window's awaits there) and a data folder of its own
/// (SYNEREX_DATA_DIR is read once per process), holding database.json for a PostgreSQL cluster of
/// its own when asked, and the pty shim preloaded when asked (Mono then opens a socat pty as a
/// serial port, see PtyLink), and a home folder of its own (Mono's file dialogs would start in a
/// last folder that an earlier run remembered and has since deleted) that keeps the user's
/// configuration folder (its trusted certificates). A watchdog ends a child left waiting on a dialog.
/// </summary>
internal static class OwnHostProcess
{
    internal static void Run(Type testClass, string test, Action body, bool withDatabase = false, int watchdogSeconds = 180,
        bool withPtyShim = false)
    {
        if (Environment.GetEnvironmentVariable("SYNEREX_OWN_HOST_RUN") == "1")
        {
            using var watchdog = new System.Threading.Timer(_ => Environment.Exit(3), null, watchdogSeconds * 1000, Timeout.Infinite);
            body();
            return;
        }
        using var cluster = withDatabase ? new PostgresCluster() : null;
        string folder = TestFolders.Create();
        try
        {
            cluster?.Settings().Save(folder);
            var start = new ProcessStartInfo("dotnet",
                $"test \"{Path.Combine(AppContext.BaseDirectory, Path.GetFileName(testClass.Assembly.Location))}\" --filter \"FullyQualifiedName={testClass.FullName}.{test}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["SYNEREX_DATA_DIR"] = folder;
            start.EnvironmentVariables["SYNEREX_OWN_HOST_RUN"] = "1";
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            start.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(folder, "home")).FullName;
            if (withPtyShim)
                start.EnvironmentVariables["LD_PRELOAD"] = PtyLink.Shim();
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0 && output.Contains("Passed:     1"), output + error.Result);
        }
        finally
        {
            TestFolders.Delete(folder);
        }
    }
}
