namespace SyneRex;

/// <summary>
/// Protocol trace: one time-stamped line per entry, appended to serial-yyyyMMdd.log in the data
/// folder. Write failures are dropped so logging never stops communication.
/// </summary>
internal sealed class SerialLogger
{
    private readonly object _sync = new();

    internal static SerialLogger Shared { get; } = new();

    internal void Log(string tag, string message)
    {
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(
                    Path.Combine(AppPaths.DataDirectory, $"serial-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }

    internal void LogHex(string tag, byte[] data) => Log(tag, BitConverter.ToString(data).Replace("-", " "));
}
