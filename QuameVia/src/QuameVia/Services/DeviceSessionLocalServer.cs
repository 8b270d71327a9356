/*
 * Runs a small HTTP/1.1 server on a raw TcpListener that handles one request per connection and
 * serves a status page, a health check and a device session endpoint. StartAsync binds the
 * listener and starts AcceptLoopAsync on the thread pool. Each accepted client takes a slot from a
 * shared semaphore and is handled on its own task by HandleClientAsync, which gives the slot back
 * when done. HandleClientAsync reads the request, applies origin and authentication checks from
 * LocalBridgeHttpPolicy, routes by exact path and replies through WriteTextResponseAsync, which
 * sends Connection: close. Session requests go to DeviceSessionResolver, and requests that get a
 * response are recorded in BridgeActivityService.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services.Http;

namespace QuameVia.Services;

public sealed class DeviceSessionLocalServer
{
    private readonly ILogger<DeviceSessionLocalServer> _logger;
    private readonly DeviceSessionBridgeOptions _options;
    private readonly LocalBridgeSecurityOptions _securityOptions;
    private readonly DeviceSessionResolver _deviceSessionResolver;
    /// <summary>
    /// Web defaults write camelCase property names and match input names case-insensitively, so a
    /// body field "username" binds to RequestSessionPayload.Username; an explicit member name such
    /// as base_url is written as declared.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly BridgeActivityService _activity;
    /// <summary>
    /// Caps how many clients are handled at once. Its initial count comes from
    /// MaxConcurrentConnections, and a negative value makes the SemaphoreSlim constructor throw.
    /// </summary>
    private readonly SemaphoreSlim _connectionSlots;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    /// <summary>
    /// Volatile because IsRunning reads it from threads other than the ones that call StartAsync
    /// and StopAsync.
    /// </summary>
    private volatile bool _started;

    /// <summary>
    /// Reads both option sets from the environment and delegates to the full constructor.
    /// </summary>
    public DeviceSessionLocalServer(
        ILogger<DeviceSessionLocalServer> logger,
        DeviceSessionResolver deviceSessionResolver,
        BridgeActivityService activity)
        : this(
            logger,
            DeviceSessionBridgeOptions.FromEnvironment(),
            LocalBridgeSecurityOptions.FromEnvironment(),
            deviceSessionResolver,
            activity)
    {
    }

    public DeviceSessionLocalServer(
        ILogger<DeviceSessionLocalServer> logger,
        DeviceSessionBridgeOptions options,
        LocalBridgeSecurityOptions securityOptions,
        DeviceSessionResolver deviceSessionResolver,
        BridgeActivityService activity)
    {
        _logger = logger;
        _options = options;
        _securityOptions = securityOptions;
        _deviceSessionResolver = deviceSessionResolver;
        _activity = activity;
        _connectionSlots = new SemaphoreSlim(securityOptions.MaxConcurrentConnections);
    }

    public string BaseUrl => _options.BaseUrl;
    public bool IsRunning => _started;
    public DateTimeOffset? StartedUtc { get; private set; }

    /// <summary>
    /// Binds the listener before returning, so a bind failure such as a port already in use
    /// surfaces here as an exception rather than inside the accept loop. A call while already
    /// running does nothing.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started) return Task.CompletedTask;

        cancellationToken.ThrowIfCancellationRequested();

        // The host must be a literal IP address; a host name such as localhost fails to parse and
        // is rejected, not resolved.
        if (!IPAddress.TryParse(_options.Host, out var listenerAddress))
        {
            throw new InvalidOperationException($"Session bridge host '{_options.Host}' is not a valid IP address.");
        }

        if (!IPAddress.IsLoopback(listenerAddress) && !_securityOptions.AllowNonLoopbackBinding)
        {
            throw new InvalidOperationException(
                "Session bridge may bind only to a loopback address unless DALMETEC_BRIDGE_ALLOW_REMOTE_BINDING=true is explicitly configured.");
        }

        try
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _listener = new TcpListener(listenerAddress, _options.Port);
            _listener.Start();
            // Passing CancellationToken.None stops Task.Run from skipping the loop when the token
            // is already canceled; the loop itself watches _cts.Token.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token), CancellationToken.None);
            StartedUtc = DateTimeOffset.UtcNow;
            // _started is set last, so a failure at any step above leaves the server reported as
            // stopped.
            _started = true;
        }
        catch
        {
            // Rolls back a partial startup so that a later StartAsync can retry from a clean
            // state; the original exception is rethrown.
            _listener?.Stop();
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            _acceptLoopTask = null;
            StartedUtc = null;
            throw;
        }

        _logger.LogInformation("Device session bridge started at {BaseUrl}", _options.BaseUrl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Canceling the token and stopping the listener together end a pending AcceptTcpClientAsync,
    /// and the wait then lets the loop exit before state is cleared. Cancellation and disposal
    /// exceptions from this shutdown are expected and ignored.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started) return;

        try
        {
            _cts?.Cancel();
            _listener?.Stop();

            if (_acceptLoopTask is not null)
            {
                // The caller's token bounds only this wait; the finally block resets state whether
                // or not the loop has finished.
                await _acceptLoopTask.WaitAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // Clearing every field and _started lets the next StartAsync bind a fresh listener.
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            _acceptLoopTask = null;
            StartedUtc = null;
            _started = false;
        }
    }

    /// <summary>
    /// Accepts connections until the token is canceled or the listener is stopped. A client is
    /// accepted before a slot is taken, so when every slot is busy the loop holds that client and
    /// accepts no more until a handler finishes.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        if (_listener is null) return;

        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
                client.NoDelay = true;

                // Waiting after the accept means the limit slows the accept loop itself rather
                // than turning clients away.
                await _connectionSlots.WaitAsync(ct);

                var acceptedClient = client;
                // Ownership passes to the handler task here. Nulling the local keeps the catch
                // blocks below from disposing a client the handler still uses. If WaitAsync throws
                // first, the client is still local and is disposed.
                client = null;

                // Fire-and-forget. Failures are logged inside the task and never reach the loop,
                // and the finally returns the slot taken above on every path.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HandleClientAsync(acceptedClient, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Anything other than cancellation during shutdown is logged here, so one
                        // failing client does not stop the server.
                        _logger.LogError(ex, "Unhandled session bridge client error.");
                    }
                    finally
                    {
                        _connectionSlots.Release();
                    }
                }, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                client?.Dispose();
                // Cancellation or a stopped listener ends the loop.
                break;
            }
            catch (ObjectDisposedException)
            {
                client?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Other accept errors are logged and the loop keeps accepting.
                _logger.LogError(ex, "Error accepting device session bridge connection.");
                client?.Dispose();
            }
        }
    }

    /// <summary>
    /// Handles exactly one request on the connection and disposes the client at the end. method and
    /// path start empty so that Record still has values when the request cannot be parsed; an empty
    /// path is recorded as "/".
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        string method = "";
        string path = "";

        using var _ = client;
        using var stream = client.GetStream();

        // ReadTimeout applies only to synchronous reads. Asynchronous reads are bounded by
        // linkedCts below, which cancels after the same RequestTimeout.
        stream.ReadTimeout = (int)_securityOptions.RequestTimeout.TotalMilliseconds;

        // Linked to the server token, so either shutdown or the per-request timeout cancels reads
        // and writes; the catch filters at the end tell the two cases apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedCts.CancelAfter(_securityOptions.RequestTimeout);

        try
        {
            LocalHttpRequest request;
            try
            {
                // Header and body sizes are capped by the security options. Malformed or oversized
                // input arrives as LocalHttpRequestException carrying the status code to send.
                request = await LocalHttpRequestReader.ReadAsync(stream, _securityOptions.MaxHeaderBytes, _securityOptions.MaxRequestBodyBytes, linkedCts.Token);
                method = request.Method;
                path = request.Path;
            }
            catch (LocalHttpRequestException ex)
            {
                // Request headers are not available when parsing fails, so the response headers
                // are built from an empty set.
                var headers = BuildCorsHeaders(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                await WriteJsonAsync(
                    stream,
                    ex.StatusCode,
                    JsonSerializer.Serialize(new { ok = false, message = ex.Message }, _jsonOptions),
                    linkedCts.Token,
                    headers);
                Record(ex.StatusCode, ex.Message);
                return;
            }

            // The response headers are computed once from the request headers and reused by every
            // response below.
            var requestHeaders = BuildCorsHeaders(request.Headers);

            // Preflight is answered before authentication. An OPTIONS request needs an allowed
            // origin and a path that allows OPTIONS, but no credentials.
            if (string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                if (!LocalBridgeHttpPolicy.IsRequestOriginAllowed(request.Headers, _securityOptions))
                {
                    await WriteJsonAsync(
                        stream,
                        403,
                        JsonSerializer.Serialize(new { ok = false, message = "Forbidden." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(403, "Forbidden.");
                    return;
                }

                if (!LocalBridgeHttpPolicy.IsMethodAllowed(request.Path, "OPTIONS", _securityOptions))
                {
                    await WriteJsonAsync(
                        stream,
                        405,
                        JsonSerializer.Serialize(new { ok = false, message = "Method not allowed." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(405, "Method not allowed.");
                    return;
                }

                await WriteJsonAsync(
                    stream,
                    200,
                    JsonSerializer.Serialize(new { ok = true, message = "CORS preflight accepted." }, _jsonOptions),
                    linkedCts.Token,
                    requestHeaders);
                Record(200, "CORS preflight accepted.");
                return;
            }

            // Authenticate returns a result string. OriginForbidden maps to 403, and every other
            // non-success result maps to 401.
            string authentication = LocalBridgeHttpPolicy.Authenticate(request, _securityOptions);
            if (authentication != LocalBridgeHttpPolicy.AuthenticationSucceeded)
            {
                if (string.Equals(authentication, LocalBridgeHttpPolicy.OriginForbidden, StringComparison.Ordinal))
                {
                    await WriteJsonAsync(
                        stream,
                        403,
                        JsonSerializer.Serialize(new { ok = false, message = "Forbidden." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(403, "Forbidden.");
                    return;
                }

                await WriteJsonAsync(
                    stream,
                    401,
                    JsonSerializer.Serialize(new { ok = false, message = "Unauthorized." }, _jsonOptions),
                    linkedCts.Token,
                    requestHeaders);
                Record(401, "Unauthorized.");
                return;
            }

            // Paths match exactly and case-sensitively, while methods are compared
            // case-insensitively; "/health/" or "/Health" falls through to 404.
            if (string.Equals(request.Path, "/health", StringComparison.Ordinal))
            {
                if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJsonAsync(
                        stream,
                        405,
                        JsonSerializer.Serialize(new { ok = false, message = "Method not allowed." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(405, "Method not allowed.");
                    return;
                }

                // Produces the properties ok, name, version, started, base_url and startedUtc;
                // startedUtc is null when the server is not marked as started.
                await WriteJsonAsync(
                    stream,
                    200,
                    JsonSerializer.Serialize(new
                    {
                        ok = true,
                        name = "QuameVia",
                        version = BridgeProductInfo.Version,
                        started = IsRunning,
                        base_url = BaseUrl,
                        startedUtc = StartedUtc
                    }, _jsonOptions),
                    linkedCts.Token,
                    requestHeaders);

                Record(200);
                return;
            }

            if (string.Equals(request.Path, "/", StringComparison.Ordinal))
            {
                if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJsonAsync(
                        stream,
                        405,
                        JsonSerializer.Serialize(new { ok = false, message = "Method not allowed." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(405, "Method not allowed.");
                    return;
                }

                // A fixed page that reports Running whenever it is served and contains no request
                // data.
                await WriteTextResponseAsync(stream, """
                    <!doctype html>
                    <html lang="en">
                    <head>
                      <meta charset="utf-8" />
                      <meta name="viewport" content="width=device-width, initial-scale=1" />
                      <title>QuameVia Status</title>
                      <style>
                        body { font-family: Arial, sans-serif; margin: 2rem; color: #111; }
                        .card { max-width: 720px; padding: 1rem 1.25rem; border: 1px solid #ddd; border-radius: 8px; }
                        h1 { margin-top: 0; font-size: 1.25rem; }
                        code { background: #f5f5f5; padding: 0.1rem 0.35rem; border-radius: 4px; }
                      </style>
                    </head>
                    <body>
                      <div class="card">
                        <h1>QuameVia</h1>
                        <p>Status: <strong>Running</strong></p>
                        <p>Device session endpoint: <code>/api/device/session</code> (POST)</p>
                        <p>Health endpoint: <code>/health</code> (GET)</p>
                      </div>
                    </body>
                    </html>
                    """, "text/html; charset=utf-8", 200, linkedCts.Token, requestHeaders);

                Record(200);
                return;
            }

            // POST only. The JSON body is deserialized, and the resolver's status code and raw
            // JSON body are passed back unchanged.
            if (string.Equals(request.Path, "/api/device/session", StringComparison.Ordinal))
            {
                if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJsonAsync(
                        stream,
                        405,
                        JsonSerializer.Serialize(new { ok = false, message = "Use POST for /api/device/session." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(405, "Use POST for /api/device/session.");
                    return;
                }

                RequestSessionPayload? payload;
                try
                {
                    // Any deserialization failure, including an empty body, gives 400. A body of
                    // the literal null deserializes to null and is caught by the next check.
                    payload = JsonSerializer.Deserialize<RequestSessionPayload>(request.Body, _jsonOptions);
                }
                catch
                {
                    await WriteJsonAsync(
                        stream,
                        400,
                        JsonSerializer.Serialize(new { ok = false, message = "Invalid JSON payload." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(400, "Invalid JSON payload.");
                    return;
                }

                if (payload is null)
                {
                    await WriteJsonAsync(
                        stream,
                        400,
                        JsonSerializer.Serialize(new { ok = false, message = "Payload is required." }, _jsonOptions),
                        linkedCts.Token,
                        requestHeaders);
                    Record(400, "Payload is required.");
                    return;
                }

                // Missing fields become empty strings, so the resolver does all field validation
                // and returns its own 400. The resolver receives the server token rather than the
                // per-request timeout, so its own HTTP timeout governs how long the call can take.
                var result = await _deviceSessionResolver.ResolveAsync(payload.Username ?? "", payload.App ?? "", ct);
                // RawJson is written as-is, so the resolver is responsible for producing the JSON
                // body.
                await WriteTextResponseAsync(stream, result.RawJson, "application/json; charset=utf-8", result.StatusCode, linkedCts.Token, requestHeaders);
                Record(result.StatusCode, result.Message);
                return;
            }

            // Any other path gets 404.
            await WriteJsonAsync(
                stream,
                404,
                JsonSerializer.Serialize(new { ok = false, message = "Not found." }, _jsonOptions),
                linkedCts.Token,
                requestHeaders);
            Record(404, "Not found.");
        }
        catch (OperationCanceledException) when (linkedCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when the per-request timeout fired while the server is still running.
            // The write uses the server token because linkedCts is already canceled, and a failed
            // write is ignored.
            try { await WriteJsonAsync(stream, 408, JsonSerializer.Serialize(new { ok = false, message = "Request timed out." }), ct); } catch { }
            Record(408, "Request timed out.");
        }
        catch (OperationCanceledException)
        {
            // Server shutdown: the exception reaches the accept loop, which ignores it, and no
            // activity is recorded.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling session bridge client.");
            // The error response is best effort. If the connection is already broken the write
            // fails silently, and the failure is still recorded.
            try { await WriteJsonAsync(stream, 500, JsonSerializer.Serialize(new { ok = false, message = "Bridge internal error." }), ct); } catch { }
            Record(500, "Bridge internal error.");
        }

        // Adds one entry to the shared activity log under "Session Bridge", using the method and
        // path captured above.
        void Record(int statusCode = 0, string? summary = null)
        {
            _activity.Add("Session Bridge", method, string.IsNullOrWhiteSpace(path) ? "/" : path, statusCode, summary);
        }
    }

    /// <summary>
    /// Every response carries the headers LocalBridgeHttpPolicy builds from the request headers and
    /// security options, with "GET, OPTIONS" passed as the method list.
    /// </summary>
    private Dictionary<string, string> BuildCorsHeaders(IReadOnlyDictionary<string, string> requestHeaders)
    {
        return LocalBridgeHttpPolicy.BuildResponseHeaders(requestHeaders, _securityOptions, "GET, OPTIONS");
    }

    private static string GetQueryValue(Uri uri, string key)
    {
        var query = uri.Query;
        if (string.IsNullOrWhiteSpace(query)) return "";

        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf('=');
            if (idx < 0) continue;

            try
            {
                var name = Uri.UnescapeDataString(part.Substring(0, idx));
                if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) continue;

                return Uri.UnescapeDataString(part.Substring(idx + 1).Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                return "";
            }
        }

        return "";
    }

    private static async Task WriteJsonAsync(NetworkStream stream, int statusCode, string json, CancellationToken ct, IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        await WriteTextResponseAsync(stream, json, "application/json; charset=utf-8", statusCode, ct, extraHeaders);
    }

    private static string EscapeJson(string value)
    {
        return JsonEncodedText.Encode(value ?? "") + "";
    }

    /// <summary>
    /// Writes a complete response in this order: status line, Content-Type, Content-Length,
    /// Connection: close, any extra headers, a blank line, then the body. Content-Length counts
    /// UTF-8 bytes, not characters, so a body of "é" declares 2.
    /// </summary>
    private static async Task WriteTextResponseAsync(NetworkStream stream, string body, string contentType, int statusCode, CancellationToken ct, IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        var statusText = statusCode switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            408 => "Request Timeout",
            413 => "Content Too Large",
            431 => "Request Header Fields Too Large",
            500 => "Internal Server Error",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            504 => "Gateway Timeout",
            505 => "HTTP Version Not Supported",
            _ => "OK"
        };

        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var headerBuilder = new StringBuilder()
            .Append($"HTTP/1.1 {statusCode} {statusText}\r\n")
            .Append($"Content-Type: {contentType}\r\n")
            .Append($"Content-Length: {bodyBytes.Length}\r\n")
            .Append("Connection: close\r\n");

        if (extraHeaders is not null)
        {
            foreach (var header in extraHeaders)
            {
                // Each entry becomes one "Key: Value" line, in the dictionary's enumeration order.
                headerBuilder.Append($"{header.Key}: {header.Value}\r\n");
            }
        }

        // The empty line ends the header block; the body follows immediately.
        headerBuilder.Append("\r\n");

        byte[] responseBytes = Encoding.UTF8.GetBytes(headerBuilder.ToString());

        await stream.WriteAsync(responseBytes, ct);

        if (bodyBytes.Length > 0)
        {
            await stream.WriteAsync(bodyBytes, ct);
        }

        // Flushes both writes before the caller disposes the stream and closes the connection.
        await stream.FlushAsync(ct);
    }
}
