/*
 * Byte-sized ESP network states: provisioning access point, station connecting or connected, and a
 * Wi-Fi test running, succeeded or failed.
 */
namespace Velnetra.EspProvisioning;

public enum EspNetworkState : byte
{
    ProvisioningAccessPoint = 0,
    StationConnecting = 1,
    StationConnected = 2,
    WifiTestRunning = 3,
    WifiTestSucceeded = 4,
    WifiTestFailed = 5,
}
