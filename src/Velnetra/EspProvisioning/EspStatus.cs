/*
 * Immutable records carrying a device's network status snapshot, with Wi-Fi codes, signal strength
 * and addresses, plus Wi-Fi scan entries.
 */
using System.Net;

namespace Velnetra.EspProvisioning;

public sealed record EspStatus(
    EspNetworkState State,
    byte WifiStatus,
    byte LastTestWifiStatus,
    byte WifiTestFailureReason,
    byte WifiDisconnectReason,
    byte WifiAttempt,
    short Rssi,
    IPAddress StationAddress,
    IPAddress AccessPointAddress,
    string StationSsid);

/// <summary>
/// Channel and Bssid have defaults, so an entry can be built from Ssid, Rssi and Encryption alone.
/// </summary>
public sealed record WifiScanResult(
    string Ssid,
    short Rssi,
    byte Encryption,
    byte Channel = 0,
    string Bssid = "");
