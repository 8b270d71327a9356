/*
 * Holds the host and port for the device-session HTTP server, read from two environment variables
 * with fallbacks of the loopback address and port 5106, plus a result type for session lookups.
 */
namespace QuameVia.Models;

/// <summary>
/// Configuration for the device-session HTTP server.
/// </summary>
public sealed class DeviceSessionBridgeOptions
{
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 5106;

    /// <summary>
    /// IPv6 literals are bracketed, so Host "::1" gives [::1]:5106 after the http scheme.
    /// </summary>
    public string BaseUrl => $"http://{FormatHost(Host)}:{Port}";

    public static DeviceSessionBridgeOptions FromEnvironment()
    {
        return new DeviceSessionBridgeOptions
        {
            Host = ReadHost("DALMETEC_SESSION_BRIDGE_HOST", "127.0.0.1"),
            Port = ReadPort("DALMETEC_SESSION_BRIDGE_PORT", 5106)
        };
    }

    private static string FormatHost(string host) =>
        host.Contains(':') ? $"[{host}]" : host;

    private static string ReadHost(string variableName, string fallback)
    {
        var raw = Environment.GetEnvironmentVariable(variableName)?.Trim();
        // A blank or whitespace-only variable falls back; any other value is trimmed but not
        // otherwise checked.
        return !string.IsNullOrWhiteSpace(raw) ? raw : fallback;
    }

    private static int ReadPort(string variableName, int fallback)
    {
        // Non-numeric, zero, negative or above-65535 values fall back, so "70000" yields 5106.
        return int.TryParse(Environment.GetEnvironmentVariable(variableName), out var value) &&
               value is > 0 and <= 65535
            ? value
            : fallback;
    }
}

public sealed class DeviceSessionResolveResult
{
    public bool Ok { get; set; }
    public int StatusCode { get; set; }
    public string RawJson { get; set; } = "";
    public string Message { get; set; } = "";
}
