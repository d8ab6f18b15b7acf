namespace SyneRex.Updates;

internal static class Program
{
    /// <summary>
    /// The host starts the updater with the options UpdaterOptions parses; the exit code is the
    /// form's (0 after a confirmed update, 1 otherwise).
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        UpdaterOptions options;
        try
        {
            options = UpdaterOptions.Parse(args);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dalbezo MotionPLC Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        if (options.Silent)
        {
            try
            {
                new UpdateEngine(options).RunAsync(CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        using var form = new UpdateProgressForm(options);
        Application.Run(form);
        return form.ExitCode;
    }
}
