/*
 * Holds the listener's size, time and connection limits and its origin settings. The defaults are
 * 64 KiB of headers, 2 MiB of body, a 15-second timeout and 32 connections. FromEnvironment
 * overrides the numeric limits, the remote-binding switch and the extra origins.
 * AllowLoopbackOrigins and AllowDalmetecErpSubdomains keep their true defaults because no variable
 * is read for them.
 */
namespace QuameVia.Models;

/// <summary>
/// Runtime security limits and CORS settings for the local bridge listener.
/// </summary>
public sealed class LocalBridgeSecurityOptions
{
    private const int DefaultMaxHeaderBytes = 64 * 1024;
    private const int DefaultMaxRequestBodyBytes = 2 * 1024 * 1024;
    private const int DefaultRequestTimeoutSeconds = 15;
    private const int DefaultMaxConcurrentConnections = 32;

    public int MaxHeaderBytes { get; init; } = DefaultMaxHeaderBytes;

    public int MaxRequestBodyBytes { get; init; } = DefaultMaxRequestBodyBytes;

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(DefaultRequestTimeoutSeconds);

    public int MaxConcurrentConnections { get; init; } = DefaultMaxConcurrentConnections;

    public bool AllowLoopbackOrigins { get; init; } = true;

    public bool AllowDalmetecErpSubdomains { get; init; } = true;

    /// <summary>
    /// Allows remote adapter binding only when explicitly enabled by the operator.
    /// </summary>
    public bool AllowNonLoopbackBinding { get; init; }

    public IReadOnlyList<string> AdditionalAllowedOrigins { get; init; } = Array.Empty<string>();

    public static LocalBridgeSecurityOptions FromEnvironment()
    {
        // The origin list is split on commas or semicolons, and entries are trimmed with blanks
        // dropped. Duplicates are removed case-insensitively, keeping the first spelling, so "X;x,
        // ,Y" yields ["X", "Y"]. An unset variable yields an empty array.
        var origins = (Environment.GetEnvironmentVariable("DALMETEC_BRIDGE_ALLOWED_ORIGINS") ?? string.Empty)
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new LocalBridgeSecurityOptions
        {
            MaxHeaderBytes = ReadPositiveInt("DALMETEC_BRIDGE_MAX_HEADER_BYTES", DefaultMaxHeaderBytes),
            MaxRequestBodyBytes = ReadPositiveInt("DALMETEC_BRIDGE_MAX_BODY_BYTES", DefaultMaxRequestBodyBytes),
            RequestTimeout = TimeSpan.FromSeconds(ReadPositiveInt(
                "DALMETEC_BRIDGE_REQUEST_TIMEOUT_SECONDS",
                DefaultRequestTimeoutSeconds)),
            MaxConcurrentConnections = ReadPositiveInt(
                "DALMETEC_BRIDGE_MAX_CONNECTIONS",
                DefaultMaxConcurrentConnections),
            AllowNonLoopbackBinding = ReadBoolean("DALMETEC_BRIDGE_ALLOW_REMOTE_BINDING"),
            AdditionalAllowedOrigins = origins
        };
    }

    /// <summary>
    /// An unset, non-numeric, zero, negative or out-of-int-range value returns the fallback.
    /// int.TryParse does accept surrounding whitespace and a leading plus sign.
    /// </summary>
    private static int ReadPositiveInt(string variableName, int fallback)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variableName), out var value)
            && value > 0
                ? value
                : fallback;
    }

    /// <summary>
    /// Only text that bool.TryParse reads as true, meaning "true" in any letter case, enables the
    /// option. Values such as "1" or "yes" leave it false.
    /// </summary>
    private static bool ReadBoolean(string variableName)
    {
        return bool.TryParse(Environment.GetEnvironmentVariable(variableName), out var value) && value;
    }
}
