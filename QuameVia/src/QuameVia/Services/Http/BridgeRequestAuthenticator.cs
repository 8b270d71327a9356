using QuameVia.Models;

namespace QuameVia.Services.Http;

/// <summary>
/// Decides whether a print bridge request may be served: the bridge holds no secret, so the rule is the
/// browser origin policy.
/// </summary>
internal static class BridgeRequestAuthenticator
{
    public static BridgeAuthenticationResult Authenticate(
        string method,
        string path,
        IReadOnlyDictionary<string, string> headers,
        string body,
        LocalBridgeSecurityOptions options)
    {
        return LocalBridgeHttpPolicy.IsRequestOriginAllowed(headers, options)
            ? new BridgeAuthenticationResult(true, BridgeAuthenticationFailure.None)
            : new BridgeAuthenticationResult(false, BridgeAuthenticationFailure.OriginForbidden);
    }
}

internal enum BridgeAuthenticationFailure
{
    None,
    OriginForbidden
}

internal readonly record struct BridgeAuthenticationResult(bool IsAuthenticated, BridgeAuthenticationFailure Reason);
