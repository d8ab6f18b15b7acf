/*
 * Runs a serial handshake test over a pseudo-terminal that socat creates at a /dev/ttyACMn link,
 * with the host's SerialPortManager on the link and a FakeMcu on socat's stdin and stdout.
 * RunWithShim first makes sure the preload library exists, compiling it with gcc if needed. It
 * then runs the test body in this process when the library is already mapped or the marker
 * variable is set. Otherwise it re-runs just this one test in a child dotnet test with LD_PRELOAD
 * and the marker set. Inside the body a background thread hands the bytes the host writes to the
 * FakeMcu, whose replies go back through socat's stdin.
 */
using System.Diagnostics;

namespace SyneRex.Tests;

/// <summary>
/// A socat pseudo-terminal linked at the first free /dev/ttyACMn (n from <c>first</c>), its other
/// side on socat's stdin/stdout. Mono opens it as a serial port only with the stubs/ptyserial shim
/// preloaded.
/// </summary>
internal sealed class PtyLink : IDisposable
{
    /// <summary>
    /// socat holds the pty's other side: what is written to its stdin reaches the host, and what
    /// the host writes comes out of its stdout.
    /// </summary>
    private readonly Process _socat;

    private PtyLink(string path, Process socat)
    {
        Path = path;
        _socat = socat;
    }

    internal string Path { get; }

    internal Stream FromHost => _socat.StandardOutput.BaseStream;

    internal static PtyLink Create(int first)
    {
        var taken = Directory.GetFiles("/dev", "ttyACM*");
        // Candidates run from first to first+99, skipping any ttyACM already present; with first =
        // 10 and ttyACM10 taken, the link goes to /dev/ttyACM11. First throws when all hundred are
        // taken.
        string path = Enumerable.Range(first, 100).Select(n => $"/dev/ttyACM{n}").First(name => !taken.Contains(name));
        // rawer turns off echo and line editing on the pty, so frames pass byte for byte.
        var socat = Process.Start(new ProcessStartInfo("socat", $"pty,rawer,link={path} STDIO")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        var link = new PtyLink(path, socat);
        // socat makes the link some time after starting, so this polls up to 100 × 50 ms, about
        // five seconds, before the assertion gives up.
        for (int wait = 0; wait < 100 && !File.Exists(path); wait++)
            Thread.Sleep(50);
        Assert.True(File.Exists(path), "socat made no " + path);
        return link;
    }

    internal void ToHost(byte[] bytes)
    {
        // The flush pushes the bytes to socat now rather than leaving them in the stream's buffer.
        _socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        _socat.StandardInput.BaseStream.Flush();
    }

    /// <summary>End of input stops socat, which removes the link; a link left behind goes too.</summary>
    public void Dispose()
    {
        // Closing stdin gives socat end of input; IOException is ignored for a socat that has
        // already gone.
        try { _socat.StandardInput.Close(); } catch (IOException) { }
        if (!_socat.WaitForExit(3000))
            _socat.Kill();
        if (File.Exists(Path))
            File.Delete(Path);
    }

    /// <summary>stubs/ptyserial/bin/libptyserial.so, built with gcc when missing.</summary>
    internal static string Shim()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory to the folder holding Host/SyneRex.csproj, which
        // the stubs path is taken relative to.
        while (!File.Exists(System.IO.Path.Combine(root.FullName, "Host", "SyneRex.csproj")))
            root = root.Parent!;
        string folder = System.IO.Path.Combine(root.FullName, "stubs", "ptyserial");
        string shim = System.IO.Path.Combine(folder, "bin", "libptyserial.so");
        if (!File.Exists(shim))
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(shim)!);
            // Compiled only when the .so is absent, so later runs reuse it; a non-zero gcc exit
            // fails the test here.
            Assert.Equal(0, Run("gcc", $"-shared -fPIC -O2 -o {shim} {System.IO.Path.Combine(folder, "ptyserial.c")} -ldl", null).ExitCode);
        }
        return shim;
    }

    /// <summary>
    /// Runs <paramref name="test"/> here when the shim is preloaded, else once more in a test host
    /// started with LD_PRELOAD, and fails with that run's output unless it passed.
    /// </summary>
    internal static void RunWithShim(Type testClass, string test, Action body)
    {
        string shim = Shim();
        // /proc/self/maps lists the files mapped into this process, so the shim's path shows up
        // there once LD_PRELOAD has loaded it. The variable set for the child run keeps it from
        // starting yet another child if that check misses.
        if (File.ReadAllText("/proc/self/maps").Contains(shim) || Environment.GetEnvironmentVariable("SYNEREX_PTY_SHIM_RUN") == "1")
        {
            body();
            return;
        }
        // Re-runs the assembly from the output directory, with the FullyQualifiedName filter
        // selecting only the one test method.
        var (exitCode, output) = Run("dotnet", $"test \"{System.IO.Path.Combine(AppContext.BaseDirectory, System.IO.Path.GetFileName(testClass.Assembly.Location))}\" --filter \"FullyQualifiedName={testClass.FullName}.{test}\"",
            new Dictionary<string, string> { ["LD_PRELOAD"] = shim, ["SYNEREX_PTY_SHIM_RUN"] = "1" });
        // Requiring the "Passed: 1" summary besides exit code 0 makes a run that selected no test
        // fail too; the child's combined output becomes the failure message.
        Assert.True(exitCode == 0 && output.Contains("Passed:     1"), output);
    }

    private static (int ExitCode, string Output) Run(string program, string arguments, Dictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var variable in environment ?? [])
            start.EnvironmentVariables[variable.Key] = variable.Value;
        using var process = Process.Start(start)!;
        // stderr is drained asynchronously while stdout is read to its end, so neither pipe can
        // fill and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}

public sealed class PtySerialTests
{
    [Fact]
    public void LocalSerialPortOpensAPtyAtTtyAcmAndCompletesAHandshake()
        => PtyLink.RunWithShim(typeof(PtySerialTests), nameof(LocalSerialPortOpensAPtyAtTtyAcmAndCompletesAHandshake), () =>
        {
            // The search for a free name starts at /dev/ttyACM10.
            using var pty = PtyLink.Create(10);
            // Every command gets status 0; command 0x01 gets the payload 1, 2, 32, which the
            // manager must turn into MODEL_32Y below.
            var mcu = new FakeMcu(pty.ToHost)
            {
                Handler = (command, _) => FakeMcu.Reply(command, 0, command == 0x01 ? [1, 2, 32] : []),
            };
            // Background, so a read still blocked on socat cannot keep the test host alive; the
            // loop ends when socat's stdout closes and Read returns 0.
            var reader = new Thread(() =>
            {
                var buffer = new byte[512];
                int read;
                // The buffer is reused, so each chunk is copied before it is handed to the MCU.
                while ((read = pty.FromHost.Read(buffer, 0, buffer.Length)) > 0)
                    mcu.Accept(buffer.AsSpan(0, read).ToArray());
            }) { IsBackground = true };
            reader.Start();
            var manager = new SerialPortManager(0, "pty");

            // The link must be found by the manager's port listing, not only opened by path.
            Assert.Contains(pty.Path, manager.GetAvailablePorts());
            Assert.True(manager.OpenPort(pty.Path));
            try
            {
                Assert.True(manager.SendCommandSync(0x01, null, 3000), manager.LastSyncError);
                Assert.Equal(pty.Path, manager.CurrentPortName);
                Assert.Equal(MCU_HARDWARE_VARIANT.MODEL_32Y, manager.McuHardwareVariant);
                // Exactly one command reached the MCU, and that command is 0x01.
                Assert.Equal(0x01, Assert.Single(mcu.Commands).Command);
            }
            finally
            {
                manager.ClosePort();
            }
        });
}
