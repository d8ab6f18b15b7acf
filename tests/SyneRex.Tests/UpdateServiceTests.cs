using SyneRex.Updates;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>The host's update check (UpdateService.CheckAsync) against the update server stand-in,
/// online and from its verified cache.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private static readonly string[] CacheFiles = ["update-cache.json", "update-cache.json.sig", "update-state.json"];

    public UpdateServiceTests()
    {
        foreach (string name in CacheFiles) File.Delete(AppPaths.GetUpdatePath(name));
    }

    public void Dispose() => Environment.SetEnvironmentVariable("SYNEREX_RELEASE_CATALOG_URL", null);

    [Fact]
    public async Task CheckFindsANewerHostThenFallsBackToTheVerifiedCache()
    {
        using (var release = new UpdateRelease("2.0.1"))
        {
            Environment.SetEnvironmentVariable("SYNEREX_RELEASE_CATALOG_URL", release.Server.CatalogUrl);
            using var service = new UpdateService();
            UpdateCheckResult online = await service.CheckAsync(CancellationToken.None);
            Assert.True(online.IsOnline);
            Assert.True(online.UpdateAvailable);
            Assert.Equal("发现 Host 新版本 V2.0.1。", online.Message);
            Assert.True(AutomaticUpdateChecker.IsEligibleHostUpdate(online));
        }

        // The configured catalog is gone: the check answers from the cached, verified manifest,
        // and such a result can't start the updater.
        using var offlineService = new UpdateService();
        UpdateCheckResult offline = await offlineService.CheckAsync(CancellationToken.None);
        Assert.False(offline.IsOnline);
        Assert.True(offline.UpdateAvailable);
        Assert.False(AutomaticUpdateChecker.IsEligibleHostUpdate(offline));
        Assert.Throws<InvalidOperationException>(() => offlineService.LaunchUpdater(offline));

        // A cached manifest that no longer matches its signature is not used.
        File.AppendAllText(AppPaths.GetUpdatePath("update-cache.json"), " ");
        UpdateCheckResult unverified = await offlineService.CheckAsync(CancellationToken.None);
        Assert.Null(unverified.Manifest);
        Assert.True(unverified.CanContinue);
    }

    [Fact]
    public async Task CheckReportsTheRunningVersionAsLatestAndNoReleaseClearsTheCache()
    {
        using var service = new UpdateService();
        using var release = new UpdateRelease(service.CurrentVersionDisplay);
        Environment.SetEnvironmentVariable("SYNEREX_RELEASE_CATALOG_URL", release.Server.CatalogUrl);

        UpdateCheckResult latest = await service.CheckAsync(CancellationToken.None);
        Assert.True(latest.IsOnline);
        Assert.False(latest.UpdateAvailable);
        Assert.Equal("当前已经是允许使用的版本。", latest.Message);
        Assert.True(File.Exists(AppPaths.GetUpdatePath("update-cache.json")));

        File.Delete(Path.Combine(release.Folder, "release", "release.json"));
        UpdateCheckResult none = await service.CheckAsync(CancellationToken.None);
        Assert.Equal("更新服务器当前没有启用的版本。", none.Message);
        Assert.False(File.Exists(AppPaths.GetUpdatePath("update-cache.json")));
    }
}

/// <summary>The controller window's automatic update check against the update server stand-in.
/// (A class of its own: this test runs in a process of its own, and the one above changes the
/// environment of the process that starts it.)</summary>
public sealed class AutomaticUpdateCheckTests
{
    // The window's schedule is run with no delay and a 200 ms interval in place of 15 s and 24 h;
    // whether a round checks is still decided by the 24 h since the last check.
    [Fact]
    public void TheControllerWindowChecksByItselfOncePerInterval() => OwnHostProcess.Run(
        typeof(AutomaticUpdateCheckTests), nameof(TheControllerWindowChecksByItselfOncePerInterval), () =>
    {
        using var release = new UpdateRelease("2.0.1");
        Environment.SetEnvironmentVariable("SYNEREX_RELEASE_CATALOG_URL", release.Server.CatalogUrl);
        SignInBuiltIn();
        var window = new MainForm(FakeMcu.Attach().Manager, "test", () => { });
        try
        {
            window.Show();
            var badge = (ToolStripStatusLabel)Get(window, "_tsLblUpdateAvailable");
            Call(window, "RunAutomaticUpdateCheckScheduleAsync", TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
            for (var until = DateTime.UtcNow.AddSeconds(30); !badge.Available && DateTime.UtcNow < until;)
                Pump(0.05);
            Assert.Equal((true, "Upd V2.0.1"), (badge.Available, badge.Text));
            Assert.True(HostCentralDatabase.Shared.TryLoadConfiguration<DateTimeOffset>("Updates.LastAutomaticCheck", out var checkedAt));

            // Checked: the next rounds leave the server alone.
            badge.Available = false;
            Pump(1.5);
            Assert.False(badge.Available);
            Assert.True(HostCentralDatabase.Shared.TryLoadConfiguration<DateTimeOffset>("Updates.LastAutomaticCheck", out var stillCheckedAt));
            Assert.Equal(checkedAt, stillCheckedAt);
        }
        finally
        {
            window.Close();
            window.Dispose();
        }
    });
}
