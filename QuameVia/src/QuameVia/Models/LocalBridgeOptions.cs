using System.Net;

namespace QuameVia.Models;

/// <summary>
/// Configuration values for the embedded HTTP listener.
/// </summary>
public sealed class LocalBridgeOptions
{
    /// <summary>
    /// Host interface to bind. Use "+" to listen on every network adapter, or a
    /// specific adapter IP to limit visibility.
    /// </summary>
    public string Host { get; init; } = "+";

    /// <summary>
    /// A port outside 1–65535 or a non-number in the environment falls back to this default.
    /// </summary>
    public int Port { get; init; } = 5105;

    public string BaseUrl => $"http://{FormatHost(Host)}:{Port}";

    public bool IsWildcardBinding => Host is "+" or "*";

    public bool IsPublicHealthPath(string path) => path == BridgePaths.HealthPath;

    public bool TryGetListenAddress(out IPAddress address)
    {
        if (IsWildcardBinding)
        {
            address = IPAddress.Any;
            return true;
        }

        // Only a literal IP parses, so a host name makes this return false.
        return IPAddress.TryParse(Host, out address!);
    }

    /// <summary>
    /// Loads runtime configuration from deployment environment variables.
    /// </summary>
    public static LocalBridgeOptions FromEnvironment() => new()
    {
        Host = ReadHost("DALMETEC_PRINT_BRIDGE_HOST", "+"),
        Port = ReadPort("DALMETEC_PRINT_BRIDGE_PORT", 5105)
    };

    private static string FormatHost(string host) => host.Contains(':') ? $"[{host}]" : host;

    private static string ReadHost(string variableName, string fallback)
    {
        // Unset, empty or whitespace-only values fall back to "+".
        var value = Environment.GetEnvironmentVariable(variableName)?.Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static int ReadPort(string variableName, int fallback)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variableName), out var value)
            && value is > 0 and <= 65535
                ? value
                : fallback;
    }
}
