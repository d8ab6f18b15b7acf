// Stand-in for the host's BLE central (the PC's Bluetooth LE adapter reaching each machine's BLE
// UART). There is no BLE stack here: BLE is reported unsupported and the central never runs, so
// the machine window shows BLE as unavailable.
namespace SyneRex;

internal sealed class BluetoothCentralService
{
    internal static bool IsSupported => false;

    /// <summary>How long a BLE link lost during a firmware transfer may be replaced (96.5 s).</summary>
    internal static TimeSpan MaximumRecoveryDuration => TimeSpan.FromMilliseconds(96500);

    internal bool IsRunning => false;

    internal int ConnectedCount => 0;

    internal int ConnectingCount => 0;

    internal Task StartAsync() => Task.FromException(new PlatformNotSupportedException("本机没有 BLE Central 适配器。"));

    internal Task StopAsync() => Task.CompletedTask;
}
