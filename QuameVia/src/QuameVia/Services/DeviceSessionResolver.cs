/*
 * Asks a remote session service to reissue a device session for a user, trying each stored pairing
 * for the requested application in turn. ResolveAsync normalizes its input, reads pairings from
 * DevicePairingStore, builds a reissue endpoint from each pairing's API base and posts that
 * pairing's credentials with the username. The first successful JSON response is returned
 * verbatim. A 409 moves on to the next pairing, timeouts and network failures are remembered while
 * the loop continues, and any other rejection stops the loop. Each result carries RawJson that can
 * be sent straight back to a client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services.Http;

namespace QuameVia.Services;

public sealed class DeviceSessionResolver
{
    /// <summary>
    /// Upper bound on the response body read from the service: 1 MiB.
    /// </summary>
    private const int MaxApiResponseBytes = 1024 * 1024;

    private readonly DevicePairingStore _store;
    private readonly ILogger<DeviceSessionResolver> _logger;
    private readonly HttpClient _http;

    public DeviceSessionResolver(DevicePairingStore store, ILogger<DeviceSessionResolver> logger)
    {
        _store = store;
        _logger = logger;
        // The 20-second timeout covers each request. When it expires, the send throws a
        // cancellation exception while the caller's token is still uncanceled, and the catch below
        // turns that into 504.
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameVia/" + BridgeProductInfo.Version);
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Validation failures return 400, and an application with no pairings returns 404. After the
    /// loop the result is the last recorded failure; if there is none, it is 503 when no pairing
    /// had a usable endpoint, or 401 when every valid pairing answered 409. Cancellation through ct
    /// propagates to the caller.
    /// </summary>
    public async Task<DeviceSessionResolveResult> ResolveAsync(string username, string app, CancellationToken ct = default)
    {
        username = (username ?? "").Trim();
        app = NormalizeApp(app);

        if (string.IsNullOrWhiteSpace(username))
            return Fail(400, "Username is required.");

        if (string.IsNullOrWhiteSpace(app))
            return Fail(400, "Application must be POS or Back Office.");

        var pairings = await _store.ReadAllForAppAsync(app, ct);
        if (pairings.Count == 0)
            return Fail(404, $"No {DisplayApp(app)} pairing is configured on this device.");

        DeviceSessionResolveResult? lastFailure = null;
        var validPairingCount = 0;

        foreach (var pairing in pairings)
        {
            if (!TryBuildSessionEndpoint(pairing.ApiBase, out var endpoint))
            {
                _logger.LogWarning("Skipping invalid local pairing for company {CompanyId} and application {Application}.", pairing.CompanyId, app);
                continue;
            }

            validPairingCount++;

            // Disposed at the end of each iteration. The pairing's own App, CompanyId,
            // CompanyDomain, TerminalGuid and PairingProof are sent with the trimmed username.
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(new ReissueDeviceSessionRequest
                {
                    CompanyId = pairing.CompanyId,
                    CompanyDomain = pairing.CompanyDomain,
                    Username = username,
                    App = pairing.App,
                    TerminalGuid = pairing.TerminalGuid,
                    PairingProof = pairing.PairingProof
                })
            };

            try
            {
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // Reads at most MaxApiResponseBytes; a larger body throws
                // HttpContentTooLargeException, which is handled below as 502.
                var raw = await BoundedHttpContentReader.ReadAsUtf8StringAsync(response.Content, MaxApiResponseBytes, ct);

                if (response.IsSuccessStatusCode)
                {
                    if (!IsJson(raw))
                    {
                        _logger.LogWarning("Session service returned non-JSON content for company {CompanyId}.", pairing.CompanyId);
                        // A 2xx response that does not parse as JSON ends the search at once with
                        // 502 instead of trying other pairings.
                        return Fail(502, "The Dalmetec ERP service returned an invalid session response.");
                    }

                    return new DeviceSessionResolveResult
                    {
                        Ok = true,
                        StatusCode = (int)response.StatusCode,
                        RawJson = raw,
                        Message = "Session reissued successfully."
                    };
                }

                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // 409 is not recorded as a failure, so if every valid pairing answers 409 the
                    // method falls through to the final 401.
                    continue;
                }

                _logger.LogWarning(
                    "Session reissue was rejected for company {CompanyId} with HTTP {StatusCode}.",
                    pairing.CompanyId,
                    (int)response.StatusCode);

                // Surfaces the service's own message when it has one; any status other than 2xx or
                // 409 stops trying further pairings.
                lastFailure = Fail((int)response.StatusCode, ExtractApiMessage(raw, $"Session reissue was rejected (HTTP {(int)response.StatusCode})."));
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout case: the filter leaves out cancellation requested by the caller.
                _logger.LogWarning("Session reissue timed out for company {CompanyId}.", pairing.CompanyId);
                lastFailure = Fail(504, "The Dalmetec ERP session service timed out.");
                continue;
            }
            catch (HttpContentTooLargeException ex)
            {
                _logger.LogWarning(ex, "Session reissue response exceeded the local response limit for company {CompanyId}.", pairing.CompanyId);
                lastFailure = Fail(502, "The Dalmetec ERP service returned an unexpectedly large session response.");
                continue;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Session reissue could not reach the API for company {CompanyId}.", pairing.CompanyId);
                lastFailure = Fail(502, "The Dalmetec ERP session service could not be reached.");
                continue;
            }
        }

        if (lastFailure is not null)
            return lastFailure;

        if (validPairingCount == 0)
            return Fail(503, "No valid pairing configuration is available on this device.");

        return Fail(401, "This device is not paired for the tenant associated with the supplied user.");
    }

    /// <summary>
    /// Accepts an absolute https URL, or plain http only for a loopback host, and rejects a base
    /// that carries user info, a query or a fragment. Because &amp;&amp; binds tighter than ||, the
    /// scheme test is one of four alternatives. Trailing slashes are trimmed before the fixed path
    /// is appended, so a base path of "/v1/" gives "/v1/api/devices/reissue-session".
    /// </summary>
    private static bool TryBuildSessionEndpoint(string apiBase, out Uri endpoint)
    {
        endpoint = default!;

        if (!Uri.TryCreate((apiBase ?? "").Trim(), UriKind.Absolute, out var apiRootUri))
            return false;

        var secure = apiRootUri.Scheme == Uri.UriSchemeHttps;
        var loopbackHttp = apiRootUri.Scheme == Uri.UriSchemeHttp && apiRootUri.IsLoopback;
        if (!secure && !loopbackHttp ||
            !string.IsNullOrWhiteSpace(apiRootUri.UserInfo) ||
            !string.IsNullOrWhiteSpace(apiRootUri.Query) ||
            !string.IsNullOrWhiteSpace(apiRootUri.Fragment))
        {
            return false;
        }

        return Uri.TryCreate(apiRootUri.ToString().TrimEnd('/') + "/api/devices/reissue-session", UriKind.Absolute, out endpoint!);
    }

    private static bool IsJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            using var _ = JsonDocument.Parse(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-blank string among the root object's message, detail and title
    /// properties, cut to 300 characters. Invalid JSON, a non-object root or no match yields the
    /// fallback. For {"title":"A","detail":"B"} the result is "B".
    /// </summary>
    internal static string ExtractApiMessage(string raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            foreach (var name in new[] { "message", "detail", "title" })
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    var message = value.GetString()!;
                    return message.Length <= 300 ? message : message[..300];
                }
            }
        }
        catch (JsonException)
        {
        }

        return fallback;
    }

    /// <summary>
    /// RawJson holds {"ok":false,"message":...}, so failures have the same shape as the server's
    /// own error bodies.
    /// </summary>
    private static DeviceSessionResolveResult Fail(int statusCode, string message) => new()
    {
        Ok = false,
        StatusCode = statusCode,
        RawJson = JsonSerializer.Serialize(new { ok = false, message }),
        Message = message
    };

    /// <summary>
    /// Trims and lowercases, then accepts only pos and backoffice. "POS " becomes "pos", while
    /// "Back Office" keeps its space, becomes "" and is rejected with 400.
    /// </summary>
    private static string NormalizeApp(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "pos" => "pos",
            "backoffice" => "backoffice",
            _ => ""
        };
    }

    /// <summary>
    /// Any value other than "pos" displays as Back Office; it is called only after normalization.
    /// </summary>
    private static string DisplayApp(string app) => app == "pos" ? "POS" : "Back Office";

    /// <summary>
    /// Serialized by JsonContent.Create with web defaults, so its properties are sent in camelCase.
    /// </summary>
    private sealed class ReissueDeviceSessionRequest
    {
        public int CompanyId { get; set; }
        public string CompanyDomain { get; set; } = "";
        public string Username { get; set; } = "";
        public string App { get; set; } = "";
        public string TerminalGuid { get; set; } = "";
        public string PairingProof { get; set; } = "";
    }
}
