// Stand-in for the Windows Setup of a SyneRex release (a native installer that can't run here).
// The updater runs it with SYNEREX_SETUP_MODE=update, SYNEREX_SETUP_INSTALL_DIR,
// SYNEREX_SETUP_VERSION and SYNEREX_SETUP_RESULT_PATH. It installs the program files of the folder
// SYNEREX_SETUP_PAYLOAD_DIR (a host build output; its Data folder is left alone) into the install
// folder, writes synerex.root and current-version.txt as an installer does, and reports
// "result=0" (or "result=1" and exit code 1 when it fails).
namespace SyneRex.Stubs;

internal static class SetupStandIn
{
    private static int Main()
    {
        string resultPath = Environment.GetEnvironmentVariable("SYNEREX_SETUP_RESULT_PATH") ?? string.Empty;
        try
        {
            string installDirectory = Required("SYNEREX_SETUP_INSTALL_DIR");
            string version = Required("SYNEREX_SETUP_VERSION");
            string payload = Path.GetFullPath(Required("SYNEREX_SETUP_PAYLOAD_DIR"));
            foreach (string file in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(payload.Length).TrimStart(Path.DirectorySeparatorChar);
                if (relative.StartsWith("Data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                string target = Path.Combine(installDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
            File.WriteAllText(Path.Combine(installDirectory, "synerex.root"), string.Empty);
            File.WriteAllText(Path.Combine(installDirectory, "current-version.txt"), version);
            File.WriteAllText(resultPath, "result=0" + Environment.NewLine);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup: " + ex.Message);
            if (resultPath.Length > 0) File.WriteAllText(resultPath, "result=1" + Environment.NewLine);
            return 1;
        }
    }

    private static string Required(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidOperationException(name + " is not set.")
            : value!;
    }
}
