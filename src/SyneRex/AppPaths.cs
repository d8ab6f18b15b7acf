/*
 * Resolves the program's folders once, when the class is first used, and builds paths from them.
 * The data folder comes from SYNEREX_DATA_DIR, else from the nearest ancestor holding
 * Host/SyneRex.csproj, else from Data beside the program. EnsureRuntimeDirectories creates the
 * data, update and downloader folders and then deletes leftover downloader copies, while
 * GetUpdatePath keeps file names inside the update folder.
 */
namespace SyneRex;

internal static class AppPaths
{
    internal const string RootMarkerFileName = "synerex.root";
    internal const string LegacyRootMarkerFileName = "visionpickplace.root";
    internal const string HostExecutableFileName = "SyneRex.exe";
    internal const string LegacyHostExecutableFileName = "VisionPickPlaceSTM32F103.exe";
    internal const string DownloaderExecutableFileName = "SyneRexDownloader.exe";

    /// <summary>
    /// Trailing separators are trimmed so combined paths stay uniform; a base such as "C:\App\"
    /// becomes "C:\App".
    /// </summary>
    private static readonly string _appDirectory = Path.GetFullPath(AppContext.BaseDirectory)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Must stay below _appDirectory: static initializers run in text order, and
    /// ResolveDataDirectory reads _appDirectory.
    /// </summary>
    private static readonly string _dataDirectory = ResolveDataDirectory();

    internal static string AppDirectory => _appDirectory;

    internal static string DataDirectory => _dataDirectory;

    internal static string FirmwareDirectory => Path.Combine(_appDirectory, "Firmware");

    internal static string UpdatesDirectory => Path.Combine(_appDirectory, "Updates");

    internal static string RootMarkerPath => Path.Combine(_appDirectory, RootMarkerFileName);

    internal static string DownloaderRunnerDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelneTec",
        "SyneRex",
        "Downloader");

    internal static bool HasRootMarker() =>
        File.Exists(RootMarkerPath) ||
        File.Exists(Path.Combine(_appDirectory, LegacyRootMarkerFileName));

    internal static void EnsureRuntimeDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
        Directory.CreateDirectory(DownloaderRunnerDirectory);
        // Runs only after the downloader folder exists, so the enumeration has a folder to read.
        CleanupTransientUpdaterFiles();
    }

    private static string ResolveDataDirectory()
    {
        string? configured = Environment.GetEnvironmentVariable("SYNEREX_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(configured.Trim());

        // Walks up from the program folder to the root; a build under X/Host/bin/Debug finds
        // X/Host/SyneRex.csproj at X and uses X/Data.
        for (var directory = new DirectoryInfo(_appDirectory);
             directory is not null;
             directory = directory.Parent!)
        {
            string projectPath = Path.Combine(
                directory.FullName,
                "Host",
                "SyneRex.csproj");
            if (File.Exists(projectPath))
                return Path.Combine(directory.FullName, "Data");
        }

        return Path.Combine(_appDirectory, "Data");
    }

    internal static string GetUpdatePath(string fileName)
    {
        // Keeps only the last path part, so "..\x.zip" gives "x.zip"; an empty name or one ending
        // in a separator throws.
        string safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
            throw new ArgumentException("A valid update file name is required.", nameof(fileName));

        return Path.Combine(UpdatesDirectory, safeName);
    }

    private static void CleanupTransientUpdaterFiles()
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(
                DownloaderRunnerDirectory,
                "SyneRexDownloader-*.exe"))
            {
                // Each failed delete is ignored on its own, so one locked file does not stop the
                // rest; the outer catch covers a failing enumeration.
                try { File.Delete(file); }
                catch { }
            }
        }
        catch { }
    }
}
