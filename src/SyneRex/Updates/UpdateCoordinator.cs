namespace SyneRex.Updates;

/// <summary>
/// One update check and the start of the updater after it, both through the same UpdateService:
/// only the service that verified the manifest online can launch the updater.
/// </summary>
internal sealed class UpdateCoordinator
{
    private readonly IWin32Window _owner;
    private readonly UpdateService _service = new();

    internal UpdateCoordinator(IWin32Window owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// The check's result, its message passed to log; null (and the error logged) when the check
    /// itself fails.
    /// </summary>
    internal async Task<UpdateCheckResult?> CheckDetailedAsync(Action<string> log)
    {
        try
        {
            UpdateCheckResult result = await _service.CheckAsync(CancellationToken.None);
            log(result.Message);
            return result;
        }
        catch (Exception ex)
        {
            log(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts the updater for the checked release; it downloads and verifies the Setup, then closes
    /// this Host and installs. False, after telling the user, when it can't be started.
    /// </summary>
    internal bool StartUpdate(UpdateCheckResult result)
    {
        try
        {
            _service.LaunchUpdater(result);
            return true;
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                _owner,
                AppLocalization.Text("无法启动升级程序：", "The updater could not be started: ") + ex.Message,
                AppLocalization.Text("软件升级", "Software update"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
    }
}
