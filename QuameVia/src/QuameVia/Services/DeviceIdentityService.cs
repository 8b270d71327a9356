using System.Security.Cryptography;
using System.Text.RegularExpressions;
using QuameVia.Helpers;

namespace QuameVia.Services;

/// <summary>
/// A stable device identity for machines without a usable network adapter: a locally administered
/// MAC address, created once and kept in the app data folder.
/// </summary>
public sealed class DeviceIdentityService
{
    private static readonly Regex MacAddressPattern = new("^([0-9A-F]{2}:){5}[0-9A-F]{2}$");
    private readonly object _gate = new();

    public string GetOrCreateMacAddress()
    {
        lock (_gate)
        {
            var path = AppPaths.DeviceIdentityFile;
            var saved = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (MacAddressPattern.IsMatch(saved))
                return saved;

            var bytes = RandomNumberGenerator.GetBytes(6);
            bytes[0] = (byte)((bytes[0] | 0x02) & 0xFE);
            var macAddress = string.Join(":", bytes.Select(value => value.ToString("X2")));
            File.WriteAllText(path, macAddress);
            return macAddress;
        }
    }
}
