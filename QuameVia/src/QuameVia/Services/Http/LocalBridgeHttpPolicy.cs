/*
 * Reads and screens HTTP requests arriving on a raw network stream for the local bridge.
 * LocalHttpRequestReader.ReadAsync buffers bytes until the blank line that ends the headers, then
 * checks the request line and headers. It then reads exactly Content-Length body bytes and returns
 * a LocalHttpRequest, or null when the client closed before sending anything. Each rejection is a
 * LocalHttpRequestException carrying the status code to send. LocalBridgeHttpPolicy judges the
 * Origin header and builds the CORS and no-cache reply headers, using the same origin check for
 * both.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuameVia.Models;

namespace QuameVia.Services.Http;

internal static class LocalBridgeHttpPolicy
{
    public const string AuthenticationSucceeded = "authenticated";
    public const string OriginForbidden = "origin-forbidden";

    /// <summary>
    /// A missing or blank Origin header counts as authenticated; a present one must pass the origin
    /// check.
    /// </summary>
    public static string Authenticate(LocalHttpRequest request, LocalBridgeSecurityOptions options) =>
        IsRequestOriginAllowed(request.Headers, options) ? AuthenticationSucceeded : OriginForbidden;

    /// <summary>The session bridge answers three routes: GET /health, GET / and POST /api/device/session.</summary>
    public static bool IsMethodAllowed(string path, string method, LocalBridgeSecurityOptions options) =>
        path is "/health" or "/" or "/api/device/session" && method is "GET" or "POST" or "OPTIONS";

    public static bool IsRequestOriginAllowed(
        IReadOnlyDictionary<string, string> requestHeaders,
        LocalBridgeSecurityOptions options)
    {
        if (!requestHeaders.TryGetValue("Origin", out var requestOrigin) ||
            string.IsNullOrWhiteSpace(requestOrigin))
            return true;

        return IsOriginAllowed(requestOrigin, options);
    }

    public static Dictionary<string, string> BuildResponseHeaders(
        IReadOnlyDictionary<string, string> requestHeaders,
        LocalBridgeSecurityOptions options,
        string allowedMethods)
    {
        // These headers are sent whatever the origin, so a refused origin still gets the method
        // list but no Allow-Origin.
        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Access-Control-Allow-Methods"] = allowedMethods,
            ["Access-Control-Allow-Headers"] = "Content-Type, Accept",
            ["Access-Control-Max-Age"] = "600",
            ["Cache-Control"] = "no-store, no-cache, must-revalidate",
            ["Pragma"] = "no-cache",
            ["X-Content-Type-Options"] = "nosniff",
            ["Referrer-Policy"] = "no-referrer"
        };

        if (requestHeaders.TryGetValue("Origin", out var requestOrigin) &&
            !string.IsNullOrWhiteSpace(requestOrigin) &&
            IsOriginAllowed(requestOrigin, options))
        {
            // The trimmed request origin is echoed instead of a wildcard, and Vary marks the reply
            // as differing by origin.
            responseHeaders["Access-Control-Allow-Origin"] = requestOrigin.Trim();
            responseHeaders["Vary"] = "Origin";

            // Private-network access is granted only to an allowed origin that asked for it with
            // the value true, in any letter case.
            if (requestHeaders.TryGetValue("Access-Control-Request-Private-Network", out var privateNetworkRequested) &&
                string.Equals(privateNetworkRequested, "true", StringComparison.OrdinalIgnoreCase))
            {
                responseHeaders["Access-Control-Allow-Private-Network"] = "true";
            }
        }

        return responseHeaders;
    }

    private static bool IsOriginAllowed(string origin, LocalBridgeSecurityOptions options)
    {
        origin = origin.Trim();

        // The literal origin null is refused before any rule can match it.
        if (string.Equals(origin, "null", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var parsedOrigin))
            return false;

        var scheme = parsedOrigin.Scheme;
        // Uri reports the scheme in lower case, so only http and https origins, written in any
        // case, go on.
        if (scheme is not ("http" or "https"))
            return false;

        if (options.AllowLoopbackOrigins && IsLoopbackHost(parsedOrigin.Host))
            return true;

        // The fixed domain itself and hosts ending in a dot followed by it are accepted, only over
        // https. A host that merely ends with the same letters without that dot does not match.
        if (options.AllowDalmetecErpSubdomains &&
            string.Equals(parsedOrigin.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(parsedOrigin.Host, "bridge-vendor.example", StringComparison.OrdinalIgnoreCase) ||
             parsedOrigin.Host.EndsWith(".bridge-vendor.example", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Both sides are cut to scheme, host and port before comparing. An allow-list entry with a
        // path or trailing slash still matches, and an explicit default port such as :443 is
        // dropped. An entry that does not parse becomes empty and matches nothing.
        return options.AdditionalAllowedOrigins.Any(allowed =>
            string.Equals(NormalizeOrigin(allowed), NormalizeOrigin(origin), StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsLoopbackHost(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        return IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
    }

    private static string NormalizeOrigin(string? value)
    {
        if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri))
            return "";

        return new UriBuilder(uri) { Path = "", Query = "", Fragment = "" }
            .Uri.GetLeftPart(UriPartial.Authority)
            .TrimEnd('/');
    }
}

internal static class LocalHttpRequestReader
{
    /// <summary>
    /// maxHeaderBytes limits the bytes before the blank line; maxBodyBytes limits the declared
    /// Content-Length.
    /// </summary>
    public static async Task<LocalHttpRequest?> ReadAsync(
        NetworkStream stream,
        int maxHeaderBytes,
        int maxBodyBytes,
        CancellationToken ct)
    {
        var captured = new List<byte>();
        var temp = new byte[4096];

        int terminatorIndex;
        while (true)
        {
            var read = await stream.ReadAsync(temp.AsMemory(0, temp.Length), ct);
            if (read <= 0)
            {
                // A connection closed with nothing sent yields null rather than an error; a close
                // part-way through the headers is a 400.
                if (captured.Count == 0)
                    return null;

                throw new LocalHttpRequestException(400, "Incomplete HTTP request.");
            }

            captured.AddRange(temp[..read]);
            terminatorIndex = FindHeaderTerminator(captured);
            if (terminatorIndex >= 0)
                break;

            // The size check follows the terminator search, so the buffer can exceed the limit by
            // up to one 4096-byte read before 431 is raised.
            if (captured.Count > maxHeaderBytes)
                throw new LocalHttpRequestException(431, "Request headers are too large.");
        }

        // A terminator can be found in the same read that pushes the buffer past the limit, so its
        // position is checked here too.
        if (terminatorIndex > maxHeaderBytes)
            throw new LocalHttpRequestException(431, "Request headers are too large.");

        var requestBytes = captured.ToArray();
        var headerBytes = requestBytes[..terminatorIndex];
        // Adding four skips the CR LF CR LF; any bytes already read past it are the start of the
        // body.
        var bodyStart = terminatorIndex + 4;
        var initialBody = requestBytes.Length > bodyStart
            ? requestBytes[bodyStart..]
            : Array.Empty<byte>();

        var lines = Encoding.ASCII.GetString(headerBytes).Split("\r\n");
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
            throw new LocalHttpRequestException(400, "The HTTP request line is missing.");

        var parts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
            throw new LocalHttpRequestException(400, "The HTTP request line is invalid.");

        var method = parts[0].ToUpperInvariant();
        var rawTarget = parts[1];
        var version = parts[2];
        // After upper-casing, the method must be ASCII letters only, so a token such as M-SEARCH
        // is refused.
        var methodHasInvalidCharacter = method.Length == 0 ||
            method.Any(character => !char.IsAsciiLetter(character));
        if (methodHasInvalidCharacter)
            throw new LocalHttpRequestException(400, "The HTTP method is invalid.");

        if (!rawTarget.StartsWith("/", StringComparison.Ordinal))
        {
            // Never accept an absolute-form or asterisk target, because the
            // route shape may otherwise appear to match one host while the
            // underlying library treats a different authority as the target.
            throw new LocalHttpRequestException(400, "The HTTP request target must use origin form.");
        }

        if (!string.Equals(version, "HTTP/1.0", StringComparison.Ordinal) &&
            !string.Equals(version, "HTTP/1.1", StringComparison.Ordinal))
        {
            throw new LocalHttpRequestException(505, "Only HTTP/1.0 and HTTP/1.1 are supported.");
        }

        var headers = ParseHeaders(lines);
        // Only Content-Length framing is read, so any Transfer-Encoding header, chunked or not, is
        // refused.
        if (headers.ContainsKey("Transfer-Encoding"))
        {
            throw new LocalHttpRequestException(
                400,
                "Transfer-Encoding request bodies are not supported.");
        }

        var contentLength = ParseContentLength(headers);
        if (contentLength > maxBodyBytes)
            throw new LocalHttpRequestException(413, "Request body is too large.");

        // Exactly Content-Length bytes are kept. With Content-Length 10 and 25 bytes read past the
        // headers, the first 10 are copied and the other 15 dropped. With only 4 read, the loop
        // fetches the remaining 6 from the stream.
        var bodyBytes = new byte[contentLength];
        var copied = Math.Min(initialBody.Length, contentLength);
        if (copied > 0)
            Array.Copy(initialBody, 0, bodyBytes, 0, copied);

        while (copied < contentLength)
        {
            var read = await stream.ReadAsync(
                bodyBytes.AsMemory(copied, contentLength - copied),
                ct);
            if (read <= 0)
                throw new LocalHttpRequestException(400, "The request body ended unexpectedly.");

            copied += read;
        }

        // The body is decoded as UTF-8 whatever charset a Content-Type header names.
        var body = contentLength == 0
            ? ""
            : Encoding.UTF8.GetString(bodyBytes);

        return new LocalHttpRequest
        {
            Method = method,
            RawTarget = rawTarget,
            Headers = headers,
            Body = body
        };
    }

    private static Dictionary<string, string> ParseHeaders(string[] lines)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 1; index < lines.Length; index++)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
                throw new LocalHttpRequestException(400, "A request header is malformed.");

            var name = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();
            if (name.Length == 0 || name.Any(character => !IsHeaderNameCharacter(character)))
                throw new LocalHttpRequestException(400, "A request header name is invalid.");

            // Repeats of Content-Length, Transfer-Encoding, Host and Origin are refused with 400,
            // since each must have one value. Other repeated names are joined, so two Accept lines
            // "a" and "b" give "a, b".
            if (headers.TryGetValue(name, out var existing))
            {
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    throw new LocalHttpRequestException(
                        400,
                        $"Duplicate {name} headers are not permitted.");
                }

                headers[name] = $"{existing}, {value}";
            }
            else
            {
                headers[name] = value;
            }
        }

        return headers;
    }

    private static int ParseContentLength(IReadOnlyDictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Content-Length", out var value))
            return 0;

        // NumberStyles.None accepts digits only, so a sign, spaces or a value above int.MaxValue
        // is a 400.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length) ||
            length < 0)
        {
            throw new LocalHttpRequestException(400, "Content-Length is invalid.");
        }

        return length;
    }

    /// <summary>
    /// The token characters allowed in HTTP header names; a space or other punctuation makes the
    /// request a 400.
    /// </summary>
    private static bool IsHeaderNameCharacter(char character) =>
        char.IsAsciiLetterOrDigit(character) ||
        character is '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or '^'
            or '_' or '`' or '|' or '~';

    private static int FindHeaderTerminator(IReadOnlyList<byte> buffer)
    {
        for (var index = 0; index <= buffer.Count - 4; index++)
        {
            if (buffer[index] == 13 && buffer[index + 1] == 10 &&
                buffer[index + 2] == 13 && buffer[index + 3] == 10)
            {
                return index;
            }
        }

        return -1;
    }
}

internal sealed class LocalHttpRequest
{
    public string Method { get; init; } = "";
    public string RawTarget { get; init; } = "/";
    /// <summary>
    /// Everything from the first question mark is dropped, so /health?x=1 has path /health.
    /// </summary>
    public string Path => RawTarget.Split('?', 2)[0];
    public Dictionary<string, string> Headers { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string Body { get; init; } = "";
}

/// <summary>
/// Carries the HTTP status the reader chose, such as 400, 413, 431 or 505, with the message.
/// </summary>
internal sealed class LocalHttpRequestException(int statusCode, string message)
    : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
