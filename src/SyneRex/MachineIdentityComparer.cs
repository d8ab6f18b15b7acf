/*
 * Decides whether two records describe the same machine, first by a normalized microcontroller UID
 * and otherwise by MAC address or IP address. UIDs are compared after stripping whitespace, dashes
 * and colons and uppercasing. ConnectionKey prefers that UID, then the machine Guid, then the
 * caller's fallback. MAC addresses are looked up through Windows ARP only for IPv4 addresses on a
 * subnet of an interface that is up. Any failure yields an empty string, which SameDevice treats
 * as no MAC and falls back to comparing addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneRex;

internal static class MachineIdentityComparer
{
    internal static string? NormalizeMcuUid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: " ab-cd:01 " becomes "ABCD01".
        var normalized = new string(value.Trim()
            .Where(character => !char.IsWhiteSpace(character) && character is not '-' and not ':')
            .Select(char.ToUpperInvariant)
            .ToArray());
        // Input made only of separators, such as "--", normalizes to empty and is treated as no
        // UID.
        return normalized.Length == 0 ? null : normalized;
    }

    internal static bool SameMcu(string? first, string? second)
    {
        var a = NormalizeMcuUid(first);
        var b = NormalizeMcuUid(second);
        // Two missing UIDs never match, so records without identity are not merged.
        return a is not null && b is not null && string.Equals(a, b, StringComparison.Ordinal);
    }

    internal static string ConnectionKey(string? mcuUid, Guid? machineId, string fallback)
    {
        var normalized = NormalizeMcuUid(mcuUid);
        // The "UID:" prefix keeps UID keys apart from keys built from a Guid or the fallback.
        return normalized is not null ? $"UID:{normalized}" : machineId?.ToString("D") ?? fallback;
    }
}

internal static class EspMacAddressResolver
{
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destinationIp, uint sourceIp, byte[] macAddress, ref uint physicalAddressLength);

    internal static string TryResolve(string? address)
    {
        // ARP only resolves hosts on a local link, so addresses outside every local subnet are
        // rejected before the native call.
        if (!OperatingSystem.IsWindows()
            || !IPAddress.TryParse(address, out var remote)
            || remote.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(remote)
            || !IsOnDirectlyConnectedSubnet(remote))
        {
            return string.Empty;
        }

        try
        {
            var mac = new byte[6];
            var length = (uint)mac.Length;
            // A source address of 0 leaves interface choice to the system; a result of 0 means
            // success.
            var result = SendARP(BitConverter.ToUInt32(remote.GetAddressBytes(), 0), 0, mac, ref length);
            return result == 0 && length >= 6
                ? string.Join(":", mac.Take(6).Select(value => value.ToString("X2")))
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Any separator is accepted, so "aa-bb-cc-dd-ee-ff" gives "AA:BB:CC:DD:EE:FF", while 11 or
        // 13 hex digits give empty.
        var hex = new string(value.Where(Uri.IsHexDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        return hex.Length == 12
            ? string.Join(":", Enumerable.Range(0, 6).Select(index => hex.Substring(index * 2, 2)))
            : string.Empty;
    }

    internal static bool SameDevice(string? firstMac, string? firstAddress, string? secondMac, string? secondAddress)
    {
        var first = Normalize(firstMac);
        var second = Normalize(secondMac);
        // MACs decide only when both normalize; otherwise addresses are compared ignoring case, so
        // two null addresses count as the same device.
        return first.Length > 0 && second.Length > 0
            ? string.Equals(first, second, StringComparison.Ordinal)
            : string.Equals(firstAddress, secondAddress, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOnDirectlyConnectedSubnet(IPAddress remote)
    {
        var remoteBytes = remote.GetAddressBytes();
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask is not null)
            .Any(unicast => SameSubnet(remoteBytes, unicast.Address.GetAddressBytes(), unicast.IPv4Mask!.GetAddressBytes()));
    }

    private static bool SameSubnet(byte[] first, byte[] second, byte[] mask)
    {
        for (var index = 0; index < 4; index++)
        {
            if ((first[index] & mask[index]) != (second[index] & mask[index]))
            {
                return false;
            }
        }

        return true;
    }
}
