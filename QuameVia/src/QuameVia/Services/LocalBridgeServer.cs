/*
 * Runs a small HTTP/1.1 server on a raw TcpListener and turns local requests into printer jobs or
 * payment-terminal commands. StartAsync checks the bind address and launches AcceptLoopAsync,
 * which hands each accepted socket to HandleClientAsync on its own task, with a semaphore capping
 * how many run at once. HandleClientAsync reads one request, answers CORS preflight, and applies
 * authentication, letting only GET on the public health path through without it. It then
 * dispatches by exact method and path to a handler. Print handlers deserialize a request, format
 * slip text and pass it to the text printer. Terminal handlers validate the endpoint and
 * transaction id, call the terminal client, and reset the terminal after error responses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuameVia.Helpers.Formatters;
using QuameVia.Labels;
using QuameVia.Models;
using QuameVia.Services.Http;
using QuameVia.Services.Printing;

namespace QuameVia.Services;

/// <summary>
/// StartAsync and StopAsync set and clear one listener, one linked cancellation source and one
/// accept-loop task together, so the server can be started again after a stop. The token from that
/// linked source is passed to every client task and handler. Whether that token is cancelled is
/// what the catch filters below use to tell shutdown apart from a timeout or other cancellation.
/// </summary>
public sealed class LocalBridgeServer
{
    private readonly ILogger<LocalBridgeServer> _logger;
    private readonly LocalBridgeOptions _options;
    private readonly LocalBridgeSecurityOptions _securityOptions;
    /// <summary>
    /// Besides printing text, this object supplies the health and version data. It is also tested
    /// for IBarcodeLabelPrinter to decide whether label printing is possible.
    /// </summary>
    private readonly ITextPrinter _textPrinter;
    /// <summary>
    /// Receives entries for preflights, health and version reads, authentication failures,
    /// not-found replies, unhandled request errors and barcode jobs. The other print and terminal
    /// handlers add none.
    /// </summary>
    private readonly BridgeActivityService _activity;
    private readonly SbgPosTerminalClient _sbgPosTerminal;
    /// <summary>
    /// Its count comes from MaxConcurrentConnections. A slot is taken in the accept loop before a
    /// client task starts and is released in that task's finally, so at most that many requests are
    /// handled at once.
    /// </summary>
    private readonly SemaphoreSlim _connectionSlots;
    /// <summary>
    /// Set only by a successful StartAsync. StopAsync and a failed start both reset it to null, so
    /// it is null whenever the server is not running.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Linked to the token passed to StartAsync. Cancelling either that token or this source ends
    /// the accept loop and signals every in-flight handler.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    /// <summary>
    /// Volatile so that IsRunning on another thread reads the latest value. It becomes true only
    /// after the listener and the accept loop are in place.
    /// </summary>
    private volatile bool _started;

    /// <summary>
    /// Reads the listen and security options from the environment and chains to the full
    /// constructor, which does all of the field setup.
    /// </summary>
    public LocalBridgeServer(ILogger<LocalBridgeServer> logger, ITextPrinter textPrinter, BridgeActivityService activity, SbgPosTerminalClient sbgPosTerminal)
        : this(logger, LocalBridgeOptions.FromEnvironment(), LocalBridgeSecurityOptions.FromEnvironment(), textPrinter, activity, sbgPosTerminal)
    {
    }

    /// <summary>
    /// Web defaults write camelCase property names and accept any casing on input, so serialized
    /// models come out with names such as printerUsed.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public LocalBridgeServer(
        ILogger<LocalBridgeServer> logger,
        LocalBridgeOptions options,
        LocalBridgeSecurityOptions securityOptions,
        ITextPrinter textPrinter,
        BridgeActivityService activity,
        SbgPosTerminalClient sbgPosTerminal)
    {
        _logger = logger;
        _options = options;
        _securityOptions = securityOptions;
        _textPrinter = textPrinter;
        _activity = activity;
        _sbgPosTerminal = sbgPosTerminal;
        _connectionSlots = new SemaphoreSlim(securityOptions.MaxConcurrentConnections);
    }

    /// <summary>
    /// Taken straight from the options. StartAsync logs this value once the listener is running.
    /// </summary>
    public string BaseUrl => _options.BaseUrl;

    public bool IsRunning => _started;

    /// <summary>
    /// Null while stopped; holds the UTC time of the last successful start.
    /// </summary>
    public DateTimeOffset? StartedUtc { get; private set; }

    /// <summary>
    /// Binds and starts listening synchronously and returns an already completed task. Calling it
    /// while running does nothing, and an already-cancelled token throws before anything is bound.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return Task.CompletedTask;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // If the options cannot yield an IP address, the start fails before any socket is opened.
        if (!_options.TryGetListenAddress(out var address) || address is null)
        {
            throw new InvalidOperationException(
                $"Print bridge host '{_options.Host}' is not a valid IP address.");
        }

        if (!_options.IsWildcardBinding && !IPAddress.IsLoopback(address) && !_securityOptions.AllowNonLoopbackBinding)
        {
            throw new InvalidOperationException(
                "Print bridge may bind only to a loopback address unless DALMETEC_BRIDGE_ALLOW_REMOTE_BINDING=true is explicitly configured.");
        }

        try
        {
            // Linking to the caller's token means that cancelling the start token later also stops
            // the accept loop and the handlers.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _listener = new TcpListener(address, _options.Port);
            _listener.Start();
            // Task.Run gets CancellationToken.None so the loop is always scheduled; stopping works
            // through _cts.Token inside the loop.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token), CancellationToken.None);
            StartedUtc = DateTimeOffset.UtcNow;
            // Set last, so a failure in any step above leaves the server reported as stopped.
            _started = true;
        }
        catch
        {
            // Undoes whatever part of the start succeeded so a later StartAsync can retry cleanly,
            // then rethrows the original error.
            _listener?.Stop();
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            _acceptLoopTask = null;
            StartedUtc = null;
            throw;
        }

        _logger.LogInformation("Print bridge started at {BaseUrl}", _options.BaseUrl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the shared token, stops the listener and waits for the accept loop. Only the loop is
    /// awaited; client tasks it started finish on their own once they observe the cancelled token.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started)
        {
            return;
        }

        try
        {
            // Cancelling first makes the pending AcceptTcpClientAsync end as a cancellation, which
            // the loop treats as shutdown and breaks on.
            _cts?.Cancel();
            _listener?.Stop();
            if (_acceptLoopTask is not null)
            {
                // If the caller's token fires first, the wait ends with
                // OperationCanceledException. That exception is swallowed below, and the state is
                // still reset in finally.
                await _acceptLoopTask.WaitAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during cancellation and shutdown.
        }
        catch (ObjectDisposedException)
        {
            // Expected if listener is already closed.
        }
        finally
        {
            // Runs whether or not the loop finished in time, so IsRunning turns false and
            // StartAsync can bind again.
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            _acceptLoopTask = null;
            StartedUtc = null;
            _started = false;
        }
    }

    /// <summary>
    /// Accepts clients until the token is cancelled or the listener is disposed, giving each client
    /// its own task. An unexpected accept error is logged and the loop moves on to the next
    /// connection.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        if (_listener is null)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            TcpClient? pendingClient = null;
            try
            {
                pendingClient = await _listener.AcceptTcpClientAsync(ct);
                // Disables Nagle's algorithm so the small response writes are sent without delay.
                pendingClient.NoDelay = true;

                // Waiting here, after accepting but before starting a task, applies back-pressure.
                // While all slots are busy, the loop accepts no further connections and they queue
                // in the listener.
                await _connectionSlots.WaitAsync(ct);
                // Ownership moves to the task. Clearing pendingClient keeps the catch blocks below
                // from disposing a socket that the task will use and dispose itself.
                var acceptedClient = pendingClient;
                pendingClient = null;
                // The task is not tracked, so every error must be handled inside it. The slot is
                // released in finally whatever the outcome.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Cancellation caused by shutdown is dropped silently; anything else that
                        // escapes the handler is logged as an error.
                        await HandleClientAsync(acceptedClient, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Unhandled print bridge client error.");
                    }
                    finally
                    {
                        _connectionSlots.Release();
                    }
                }, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the accept or of the slot wait means the bridge is stopping. A
                // client that was accepted but not yet handed off is closed here.
                pendingClient?.Dispose();
                break;
            }
            catch (ObjectDisposedException)
            {
                // The listener was disposed under the loop, which also ends accepting.
                pendingClient?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Other accept errors are not fatal: the error is logged, any half-accepted client
                // is closed, and accepting continues.
                _logger.LogError(ex, "Error accepting print bridge connection.");
                pendingClient?.Dispose();
            }
        }
    }

    /// <summary>
    /// Serves exactly one request on the connection, then disposes the stream and the socket.
    /// RequestTimeout bounds only reading the request. Handlers and response writes use the bridge
    /// token ct, so a slow print or terminal call is not cut off by that timeout.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using var activeClient = client;
        using var stream = activeClient.GetStream();
        using var requestTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        requestTimeoutCts.CancelAfter(_securityOptions.RequestTimeout);
        var requestToken = requestTimeoutCts.Token;
        // Declared outside the try so that AddActivity can still use them from the catch blocks.
        // They stay empty if reading failed.
        var method = string.Empty;
        var path = string.Empty;

        // Records an activity entry under the current method and path; an empty path is shown as
        // "/". Status 0 marks an entry without a status, as used for preflights.
        void AddActivity(int statusCode = 0, string? summary = null)
        {
            _activity.Add(
                "Print Bridge",
                method,
                string.IsNullOrWhiteSpace(path) ? "/" : path,
                statusCode,
                summary);
        }

        try
        {
            // Header and body sizes are capped by the security options. A
            // LocalHttpRequestException thrown while reading is answered below with the status
            // code it carries.
            var request = await LocalHttpRequestReader.ReadAsync(
                stream,
                _securityOptions.MaxHeaderBytes,
                _securityOptions.MaxRequestBodyBytes,
                requestToken);
            var headers = request.Headers;
            method = request.Method;
            path = request.Path;
            var body = request.Body;

            // Preflight is answered before authentication with 204, an empty body and CORS
            // headers, since a browser's preflight carries no credentials.
            if (method == "OPTIONS")
            {
                await WriteJsonAsync(stream, 204, "", ct, BuildCorsHeaders(headers));
                AddActivity(0, "Preflight");
                return;
            }

            // The authenticator is given the raw body as well as the method, path and headers. Its
            // result carries a Reason that is echoed in the 403 reply.
            var authentication = BridgeRequestAuthenticator.Authenticate(
                method,
                path,
                headers,
                body,
                _securityOptions);
            if (!authentication.IsAuthenticated)
            {
                // Without authentication, only GET on the configured public health path is served.
                // It returns the same printer health object as the authenticated health routes.
                if (_options.IsPublicHealthPath(path) && method == "GET")
                {
                    var unauthenticatedHealth = _textPrinter.GetHealth();
                    var json = JsonSerializer.Serialize(unauthenticatedHealth, _jsonOptions);
                    await WriteJsonAsync(stream, 200, json, ct, BuildCorsHeaders(headers));
                    AddActivity(200, unauthenticatedHealth.Message);
                    return;
                }

                // True when the path is none of the routes this bridge serves. It changes only the
                // activity summary, which then leaves out the authentication reason.
                var explicitlyDenied = path is not BridgePaths.PrintPath
                    and not BridgePaths.PrintBarcodeLabelsPath
                    and not BridgePaths.PrintInvoicePath
                    and not BridgePaths.PrintQuotationPath
                    and not BridgePaths.PrintCreditNotePath
                    and not BridgePaths.PrintDebtorReceiptPath
                    and not BridgePaths.PrintGiftNotePath
                    and not BridgePaths.PrintLaybyReceiptPath
                    and not BridgePaths.PrintIbtPath
                    and not BridgePaths.PrintPickPath
                    and not BridgePaths.PrintShiftClosePath
                    and not BridgePaths.PrintPayOutPath
                    and not BridgePaths.AdminHealthPath
                    and not BridgePaths.HealthPath
                    and not BridgePaths.VersionPath
                    and not BridgePaths.SbgPosPurchasePath
                    and not BridgePaths.SbgPosRefundPath
                    and not BridgePaths.SbgPosQueryStatusPath
                    and not BridgePaths.SbgPosCancelPath
                    and not BridgePaths.SbgPosSettlementPath;
                // Every other unauthenticated request gets 403 with the failure reason, including
                // paths that would otherwise be 404.
                await WriteJsonAsync(
                    stream,
                    403,
                    JsonSerializer.Serialize(new
                    {
                        ok = false,
                        success = false,
                        authenticated = false,
                        message = "Print bridge request authentication failed.",
                        reason = authentication.Reason.ToString()
                    }, _jsonOptions),
                    ct,
                    BuildCorsHeaders(headers));
                AddActivity(403, explicitlyDenied
                    ? method + " " + path
                    : method + " " + path + " - " + authentication.Reason);
                return;
            }

            // Routing is exact: the method and the path must both match, and anything unmatched
            // falls through to the 404 below.
            if (method == "GET" && path is BridgePaths.VersionPath)
            {
                var versionJson = JsonSerializer.Serialize(_textPrinter.GetVersion(), _jsonOptions);
                await WriteJsonAsync(stream, 200, versionJson, ct, BuildCorsHeaders(headers));
                AddActivity(200, "Printer health checked");
                return;
            }

            // Both health paths return the printer's health object once the request is
            // authenticated.
            if (method == "GET" && (path is BridgePaths.AdminHealthPath || path is BridgePaths.HealthPath))
            {
                var health = _textPrinter.GetHealth();
                var json = JsonSerializer.Serialize(health, _jsonOptions);
                await WriteJsonAsync(stream, 200, json, ct, BuildCorsHeaders(headers));
                AddActivity(200, health.Message);
                return;
            }

            // Each print route passes the raw body to its handler, which writes its own response.
            // Apart from the barcode handler, these handlers add no activity entry.
            if (method == "POST" && path is BridgePaths.PrintPath)
            {
                await HandleRawPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintBarcodeLabelsPath)
            {
                await HandleBarcodeLabelsAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintInvoicePath)
            {
                await HandleInvoicePrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintQuotationPath)
            {
                await HandleQuotationPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintCreditNotePath)
            {
                await HandleCreditNotePrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintDebtorReceiptPath)
            {
                await HandleDebtorReceiptPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintGiftNotePath)
            {
                await HandleGiftNotePrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintLaybyReceiptPath)
            {
                await HandleLaybyReceiptPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintIbtPath)
            {
                await HandleIbtPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintPickPath)
            {
                await HandlePickSlipPrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintShiftClosePath)
            {
                await HandleShiftClosePrintAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.PrintPayOutPath)
            {
                await HandlePayOutPrintAsync(stream, headers, body, ct);
                return;
            }

            // Purchase and refund share HandleSbgPosTransactionAsync, while status query, cancel
            // and settlement each have their own handler.
            if (method == "POST" && path is BridgePaths.SbgPosPurchasePath)
            {
                await HandleSbgPosPurchaseAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.SbgPosRefundPath)
            {
                await HandleSbgPosRefundAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.SbgPosQueryStatusPath)
            {
                await HandleSbgPosQueryStatusAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.SbgPosCancelPath)
            {
                await HandleSbgPosCancelAsync(stream, headers, body, ct);
                return;
            }

            if (method == "POST" && path is BridgePaths.SbgPosSettlementPath)
            {
                await HandleSbgPosSettlementAsync(stream, headers, body, ct);
                return;
            }

            // Reached only by an authenticated request that matched no route.
            await WriteJsonAsync(stream, 404, "{\"ok\":false,\"message\":\"Not found.\"}", ct, BuildCorsHeaders(headers));
            AddActivity(404);
        }
        catch (LocalHttpRequestException ex)
        {
            // A read error is answered with the status the exception carries. Its message is
            // escaped into hand-built JSON, and no CORS headers are added.
            await WriteJsonAsync(
                stream,
                ex.StatusCode,
                "{\"ok\":false,\"message\":\"" + EscapeJson(ex.Message) + "\"}",
                ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation while ct is still live did not come from shutdown, for example the
            // read timeout, so the client gets 408. CancellationToken.None lets this reply be
            // written even though the request token has fired.
            await WriteJsonAsync(
                stream,
                408,
                "{\"ok\":false,\"message\":\"The print bridge request timed out before the request was completed.\"}",
                CancellationToken.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // During shutdown the response stream may already be closed.
            _logger.LogDebug("Print bridge client request was cancelled because the bridge is stopping.");
        }
        catch (IOException)
        {
            // Intentionally silent for bad local clients; bridge should remain active.
        }
        catch (Exception ex)
        {
            // Anything else is logged and recorded as a 500 activity entry. No response is
            // written, so the client only sees the connection close.
            _logger.LogError(ex, "Error handling print bridge client.");
            AddActivity(500, "Unhandled request error");
        }
    }

    /// <summary>
    /// Prints the body's content as given. An empty body, invalid JSON or a missing content
    /// property each give 400 before the printer is touched. The printer's Ok flag maps to 200 or
    /// 500, and the reply echoes its message and printer name.
    /// </summary>
    private async Task HandleRawPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Request body is empty.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        PrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<PrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        // A literal JSON null deserializes to null and is rejected here together with blank
        // content.
        if (request is null || string.IsNullOrWhiteSpace(request.Content))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Property 'content' is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var result = _textPrinter.PrintText(request);
            var statusCode = result.Ok ? 200 : 500;
            // Built by hand with the escaping helpers. Ok=true, Message Printed and no printer
            // name give {"ok":true,"message":"Printed","printerUsed":null}.
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left to propagate to HandleClientAsync. Any other printer failure is
            // logged and answered with a generic 500.
            _logger.LogError(ex, "Unhandled exception while processing /api/print.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The print request could not be completed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Has no empty-body check: an empty or malformed body throws JsonException and becomes 400,
    /// and a JSON null becomes the ArgumentException below, also 400. Every outcome sets statusCode
    /// and result, so one activity entry and one reply are written at the end.
    /// </summary>
    private async Task HandleBarcodeLabelsAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        var statusCode = 200;
        PrintJobResponse result;
        try
        {
            var request = JsonSerializer.Deserialize<BarcodeLabelJob>(body, _jsonOptions)
                          ?? throw new ArgumentException("A barcode label payload is required.");
            // Prepare runs before the platform check, so a bad job is reported as 400 even where
            // label printing is unsupported.
            var prepared = request.Prepare();
            // Needs both the label-printing interface and IsSupported; without either, the reply
            // is 501.
            if (_textPrinter is not IBarcodeLabelPrinter printer || !_textPrinter.IsSupported)
            {
                statusCode = 501;
                result = new PrintJobResponse
                {
                    Ok = false,
                    Message = "Barcode label printing is available only on Windows."
                };
            }
            else
            {
                // A printer result with Ok=false maps to 500 and carries the printer's own
                // message.
                result = printer.PrintLabels(prepared);
                statusCode = result.Ok ? 200 : 500;
            }
        }
        catch (JsonException)
        {
            statusCode = 400;
            result = new PrintJobResponse
            {
                Ok = false,
                Message = "Invalid barcode label JSON payload."
            };
        }
        catch (ArgumentException ex)
        {
            // Argument errors count as bad client input, and their message is returned to the
            // client as is.
            statusCode = 400;
            result = new PrintJobResponse
            {
                Ok = false,
                Message = ex.Message
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unexpected failures are logged in full while the client gets a fixed message.
            _logger.LogError(ex, "Barcode label printing failed.");
            statusCode = 500;
            result = new PrintJobResponse
            {
                Ok = false,
                Message = "The barcode job could not be completed. Check the printer queue before retrying."
            };
        }

        // The activity path is fixed text rather than the path that was read from the request.
        _activity.Add("Print Bridge", "POST", "/api/print-barcode-labels", statusCode, result.Message);
        // The result object is serialized with the web options, so its properties come out
        // camelCase.
        await WriteJsonAsync(stream, statusCode, JsonSerializer.Serialize(result, _jsonOptions), ct, BuildCorsHeaders(headers));
    }

    /// <summary>
    /// Deserializes, requires a header, formats the slip text, prints it, and maps Ok to 200 or
    /// 500. Missing Lines or Payments become empty lists. JobName defaults to INV plus the invoice
    /// number, so InvoiceNo 1042 gives INV 1042.
    /// </summary>
    private async Task HandleInvoicePrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        InvoicePrintJobRequest? request;
        try
        {
            // An empty body throws JsonException here and is answered as invalid JSON.
            request = JsonSerializer.Deserialize<InvoicePrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        // A JSON null, or a payload without a header, stops here with 400.
        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = InvoiceSlipFormatter.BuildInvoiceSlipText(
                request.Header,
                request.Lines ?? new List<InvoiceLineDto>(),
                request.Payments ?? new List<InvoicePaymentDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "INV " + request.Header.InvoiceNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-invoice.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The invoice could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Follows the invoice flow but passes no payments. The default job name is QTE plus the
    /// header's InvoiceNo.
    /// </summary>
    private async Task HandleQuotationPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        QuotationPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<QuotationPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = QuotationSlipFormatter.BuildQuotationSlipText(
                request.Header,
                request.Lines ?? new List<InvoiceLineDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "QTE " + request.Header.InvoiceNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-quotation.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The quotation could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// The slip text is built from the header alone. The default job name is CN plus CreditNoteNo.
    /// </summary>
    private async Task HandleCreditNotePrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        CreditNotePrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<CreditNotePrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = CreditNoteSlipFormatter.BuildCreditNoteSlipText(request.Header);

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "CN " + request.Header.CreditNoteNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-credit-note.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The credit note could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Formats allocations and payments, each defaulting to an empty list. The default job name is
    /// RCPT plus ReceiptNo.
    /// </summary>
    private async Task HandleDebtorReceiptPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        DebtorReceiptPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<DebtorReceiptPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = DebtorReceiptSlipFormatter.BuildDebtorReceiptSlipText(
                request.Header,
                request.Allocations ?? new List<DebtorReceiptAllocationDto>(),
                request.Payments ?? new List<InvoicePaymentDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "RCPT " + request.Header.ReceiptNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-debtor-receipt.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The debtor receipt could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Missing lines default to an empty list. The default job name is GIFT plus GiftNoteNo.
    /// </summary>
    private async Task HandleGiftNotePrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        GiftNotePrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<GiftNotePrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = GiftNoteSlipFormatter.BuildGiftNoteSlipText(
                request.Header,
                request.Lines ?? new List<InvoiceLineDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "GIFT " + request.Header.GiftNoteNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-gift-note.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The gift note could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Only payments are passed to the formatter. The default job name is LAYBY plus the header's
    /// InvoiceNo.
    /// </summary>
    private async Task HandleLaybyReceiptPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        LaybyReceiptPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<LaybyReceiptPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = LaybyReceiptSlipFormatter.BuildLaybyReceiptSlipText(
                request.Header,
                request.Payments ?? new List<InvoicePaymentDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "LAYBY " + request.Header.InvoiceNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-layby-receipt.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The lay-by receipt could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Uses its own IbtLineDto list and IbtNo for the default job name, so IbtNo 77 gives IBT 77.
    /// </summary>
    private async Task HandleIbtPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        IbtPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<IbtPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = IbtSlipFormatter.BuildIbtSlipText(
                request.Header,
                request.Lines ?? new List<IbtLineDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "IBT " + request.Header.IbtNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-ibt.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The inter-branch transfer could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Missing lines default to an empty list. The default job name is PICK SLIP plus PickNo.
    /// </summary>
    private async Task HandlePickSlipPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        PickSlipPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<PickSlipPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = PickSlipFormatter.BuildPickSlipText(
                request.Header,
                request.Lines ?? new List<PickSlipLineDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "PICK SLIP " + request.Header.PickNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-pick.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The pick slip could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Needs three sections rather than just the header. Reconciliation and payment breakdown are
    /// optional and default to empty lists; the default job name is SHIFT CLOSE plus ShiftNo.
    /// </summary>
    private async Task HandleShiftClosePrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        ShiftClosePrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<ShiftClosePrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null || request.Sales is null || request.GeneralInfo is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header, Sales, and GeneralInfo are required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = ShiftCloseSlipFormatter.BuildShiftCloseSlipText(
                request.Header,
                request.Sales,
                request.Reconciliation ?? new List<ShiftCloseSlipReconLineDto>(),
                request.GeneralInfo,
                request.PaymentBreakdown ?? new List<ShiftCloseSlipPayTypeLineDto>());

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "SHIFT CLOSE " + request.Header.ShiftNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-shift-close.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The shift close report could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// The slip text is built from the header alone. The default job name is PAYOUT plus PayOutNo.
    /// </summary>
    private async Task HandlePayOutPrintAsync(NetworkStream stream, IReadOnlyDictionary<string, string> headers, string body, CancellationToken ct)
    {
        PayOutPrintJobRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<PayOutPrintJobRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || request.Header is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Header is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var text = PayOutSlipFormatter.BuildPayOutSlipText(request.Header);

            var job = new PrintJobRequest
            {
                Content = text,
                PrinterNameContains = request.PrinterNameContains,
                JobName = request.JobName ?? "PAYOUT " + request.Header.PayOutNo
            };

            var result = _textPrinter.PrintText(job);
            var statusCode = result.Ok ? 200 : 500;
            var responseJson =
                $"{{\"ok\":{ToJsonBool(result.Ok)},\"message\":\"{EscapeJson(result.Message)}\",\"printerUsed\":{ToJsonStringOrNull(result.PrinterUsed)}}}";
            await WriteJsonAsync(stream, statusCode, responseJson, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Unhandled exception while processing /api/print-pay-out.");

            var errorJson =
                "{\"ok\":false,\"message\":\"The pay-out slip could not be printed.\",\"printerUsed\":null}";
            await WriteJsonAsync(stream, 500, errorJson, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Supplies purchase wording and a delegate that calls PurchaseAsync with the validated
    /// request. All validation, timeout recovery and resets happen in HandleSbgPosTransactionAsync.
    /// </summary>
    private Task HandleSbgPosPurchaseAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct)
    {
        return HandleSbgPosTransactionAsync(
            stream,
            headers,
            body,
            ct,
            actionName: "purchase",
            approvedMessage: "Card payment approved.",
            declinedMessage: "Card payment declined.",
            timeoutApprovedMessage: "Card payment approved after status query.",
            timeoutNotApprovedMessage: "No approval received from terminal after status query.",
            executeAsync: (request, token) => _sbgPosTerminal.PurchaseAsync(
                request.PosAddress,
                request.PosPort,
                request.Amount,
                request.TransactionId,
                token));
    }

    /// <summary>
    /// Same as the purchase route except for the messages and the call to RefundAsync.
    /// </summary>
    private Task HandleSbgPosRefundAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct)
    {
        return HandleSbgPosTransactionAsync(
            stream,
            headers,
            body,
            ct,
            actionName: "refund",
            approvedMessage: "Card refund approved.",
            declinedMessage: "Card refund declined.",
            timeoutApprovedMessage: "Card refund approved after status query.",
            timeoutNotApprovedMessage: "No refund approval received from terminal after status query.",
            executeAsync: (request, token) => _sbgPosTerminal.RefundAsync(
                request.PosAddress,
                request.PosPort,
                request.Amount,
                request.TransactionId,
                token));
    }

    /// <summary>
    /// Asks the terminal for the status of an earlier transaction by id, reusing the purchase model
    /// and ignoring its Amount. When the terminal replies, the answer is 200 and the JSON flags say
    /// approved, declined or ambiguous. If the query itself fails, the answer is 504 and the caller
    /// is told not to retry.
    /// </summary>
    private async Task HandleSbgPosQueryStatusAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct)
    {
        SbgPosPurchaseRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SbgPosPurchaseRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null
            || string.IsNullOrWhiteSpace(request.PosAddress)
            || string.IsNullOrWhiteSpace(request.TransactionId))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"posAddress and transactionId are required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        // Trimming happens before validation, so " 123 " is checked and sent as "123".
        request.PosAddress = request.PosAddress.Trim();
        request.TransactionId = request.TransactionId.Trim();
        // A non-positive port falls back to 45001. The model default gives the same value when the
        // property is absent.
        if (request.PosPort <= 0)
        {
            request.PosPort = 45001;
        }

        // Rejects a port above 65535, any address outside the private IPv4 ranges, and an id
        // longer than 30 characters or containing anything but letters and digits. For example,
        // ABC-123 fails on the hyphen.
        if (request.PosPort > 65535
            || !IsPrivateIpv4(request.PosAddress)
            || request.TransactionId.Length > 30
            || request.TransactionId.Any(character => !char.IsLetterOrDigit(character)))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Terminal endpoint or transactionId is invalid.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var result = await _sbgPosTerminal.QueryStatusAsync(
                request.PosAddress,
                request.PosPort,
                request.TransactionId,
                ct);
            // An error response is followed by a cancel to reset the terminal. A failed reset is
            // only logged, and the status result is still returned.
            if (result.IsErrorResponse)
            {
                try
                {
                    await _sbgPosTerminal.CancelAsync(
                        request.PosAddress,
                        request.PosPort,
                        ct);
                }
                catch (Exception resetException)
                {
                    _logger.LogWarning(
                        resetException,
                        "Terminal reset failed after a QUERY_STATUS error response.");
                }
            }
            // Ambiguous means neither approved nor declined; only a decline allows a retry.
            var transactionStatusAmbiguous = !result.Approved && !result.IsDeclined;
            var response = SerializeSbgTransactionResult(
                result,
                request.TransactionId,
                result.Approved
                    ? "Transaction approved."
                    : result.IsDeclined
                        ? "Transaction declined. A new payment may be started if required."
                        : "The terminal did not return a definitive transaction status.",
                transactionStatusAmbiguous,
                retryAllowed: result.IsDeclined);
            await WriteJsonAsync(stream, 200, response, ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets only shutdown cancellation propagate. Any other failure, including a
            // terminal timeout, leaves the outcome unknown, so the reply is marked ambiguous and
            // forbids a retry.
            _logger.LogWarning(
                ex,
                "SBG POS status query failed for transaction {TransactionId}.",
                request.TransactionId);
            var response = JsonSerializer.Serialize(new
            {
                ok = false,
                success = false,
                approved = false,
                ambiguous = true,
                retryAllowed = false,
                transactionId = request.TransactionId,
                message = "Transaction status could not be confirmed. Do not retry the card payment."
            }, _jsonOptions);
            await WriteJsonAsync(stream, 504, response, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Sends a cancel to a terminal at a validated private address, reusing the settlement model
    /// and ignoring PrintBatchReport. The reply is 200 when the cancel call returns without
    /// throwing, and 502 on any failure other than shutdown.
    /// </summary>
    private async Task HandleSbgPosCancelAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct)
    {
        SbgPosSettlementRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SbgPosSettlementRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.PosAddress))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"posAddress is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        request.PosAddress = request.PosAddress.Trim();
        if (request.PosPort <= 0)
        {
            request.PosPort = 45001;
        }

        // Port and address rules match the other terminal routes; no transaction id is needed.
        if (request.PosPort > 65535 || !IsPrivateIpv4(request.PosAddress))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"message\":\"Terminal endpoint is invalid.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        try
        {
            await _sbgPosTerminal.CancelAsync(request.PosAddress, request.PosPort, ct);
            await WriteJsonAsync(stream, 200, "{\"ok\":true,\"success\":true,\"message\":\"Terminal cancellation requested.\"}", ct, BuildCorsHeaders(headers));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "SBG POS cancellation failed.");
            await WriteJsonAsync(stream, 502, "{\"ok\":false,\"success\":false,\"message\":\"Terminal cancellation failed.\"}", ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Closes the terminal batch and, when asked and a batch number comes back, sends a
    /// print-batch-report command for that number. The HTTP status follows only the settlement: 200
    /// if approved and 500 otherwise, even when the report step fails, whose outcome goes into
    /// separate fields.
    /// </summary>
    private async Task HandleSbgPosSettlementAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct)
    {
        SbgPosSettlementRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SbgPosSettlementRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"success\":false,\"message\":\"Invalid JSON payload.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        if (request is null)
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"success\":false,\"message\":\"Payload is required.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        if (string.IsNullOrWhiteSpace(request.PosAddress))
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"success\":false,\"message\":\"posAddress is required.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        request.PosAddress = request.PosAddress.Trim();
        // A non-positive port defaults to 45001. An out-of-range port gets its own message here,
        // unlike on the status and cancel routes.
        if (request.PosPort <= 0)
        {
            request.PosPort = 45001;
        }
        else if (request.PosPort > 65535)
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"success\":false,\"message\":\"posPort must be between 1 and 65535.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        if (!IsPrivateIpv4(request.PosAddress))
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"success\":false,\"message\":\"Terminal address must be a private LAN IPv4 address.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        try
        {
            var settlement = await _sbgPosTerminal.SettlementAsync(
                request.PosAddress,
                request.PosPort,
                ct);
            // The terminal is reset after an error response, and reset failures are only logged so
            // the settlement result is still reported.
            if (settlement.IsErrorResponse)
            {
                try
                {
                    await _sbgPosTerminal.CancelAsync(
                        request.PosAddress,
                        request.PosPort,
                        ct);
                }
                catch (Exception resetException)
                {
                    _logger.LogWarning(
                        resetException,
                        "Terminal reset failed after settlement error response.");
                }
            }
            SbgPosTerminalClient.SbgPosResult? printReport = null;
            string? printReportError = null;
            var printBatchReportAttempted = false;
            // The report is attempted only for an approved settlement that returned a batch
            // number, and only when PrintBatchReport is true, which is its default when the
            // property is omitted.
            if (settlement.Approved
                && request.PrintBatchReport
                && !string.IsNullOrWhiteSpace(settlement.BatchNo))
            {
                printBatchReportAttempted = true;
                try
                {
                    printReport = await _sbgPosTerminal.PrintBatchReportByNumberAsync(
                        request.PosAddress,
                        request.PosPort,
                        settlement.BatchNo,
                        ct);
                    if (printReport.IsErrorResponse)
                    {
                        // Uses the terminal's display text as the report error, or a fixed message
                        // when that text is blank.
                        printReportError = string.IsNullOrWhiteSpace(printReport.DisplayText)
                            ? "The batch report command returned an error."
                            : printReport.DisplayText;
                        try
                        {
                            await _sbgPosTerminal.CancelAsync(
                                request.PosAddress,
                                request.PosPort,
                                ct);
                        }
                        catch (Exception resetException)
                        {
                            _logger.LogWarning(
                                resetException,
                                "Terminal reset failed after a batch-report error response.");
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Shutdown cancellation is rethrown so it reaches the outer shutdown handler
                    // instead of counting as a report failure.
                    throw;
                }
                catch (Exception reportException)
                {
                    // Any other report failure is recorded but does not undo the approved
                    // settlement.
                    printReportError = "The batch report command failed.";
                    _logger.LogError(
                        reportException,
                        "SBG POS settlement succeeded, but PRINT_BATCH_REPORT failed for batch {BatchNo}.",
                        settlement.BatchNo);
                }
            }

            var success = settlement.Approved;
            // Checked in this order: not approved uses the display text or a fixed message;
            // approved with no report requested says closed; then no batch number, report error,
            // report approved, and finally report not approved. For example, approved with report
            // requested, BatchNo 12, and a report with Approved=false and no error response gives
            // the last message.
            var message = !success
                ? string.IsNullOrWhiteSpace(settlement.DisplayText)
                    ? "Terminal batch close was not approved."
                    : settlement.DisplayText
                : !request.PrintBatchReport
                    ? "Terminal batch closed successfully."
                    : string.IsNullOrWhiteSpace(settlement.BatchNo)
                        ? "Terminal batch closed successfully; no batch number was returned for report printing."
                        : printReportError is not null
                            ? "Terminal batch closed successfully, but the batch report command failed."
                            : printReport?.Approved == true
                                ? "Terminal batch closed successfully and the batch report command completed."
                                : "Terminal batch closed successfully, but the batch report command did not return success.";
            // Puts the settlement fields and the report outcome side by side. The report fields
            // are null and printBatchReportAttempted is false when no report was tried.
            var response = JsonSerializer.Serialize(new
            {
                ok = success,
                success,
                approved = success,
                message,
                result = settlement.Result,
                isoResponseCode = settlement.IsoResponseCode,
                responseCode = settlement.ResponseCode,
                displayText = settlement.DisplayText,
                batchNo = settlement.BatchNo,
                batchReport = settlement.BatchReport,
                terminalNo = settlement.TerminalNo,
                terminalId = settlement.TerminalId,
                merchantNo = settlement.MerchantNo,
                receiptNo = settlement.ReceiptNo,
                printBatchReportRequested = request.PrintBatchReport,
                printBatchReportAttempted,
                printBatchReportApproved = printReport?.Approved,
                printBatchReportMessage = printReportError ?? (
                    printReport is null
                        ? null
                        : printReport.Approved
                            ? "Batch report command completed."
                            : string.IsNullOrWhiteSpace(printReport.DisplayText)
                                ? "Batch report command did not return success."
                                : printReport.DisplayText),
                printBatchReportResult = printReport?.Result,
                printBatchReportResponseCode = printReport?.ResponseCode,
                printBatchReportIsoCode = printReport?.IsoResponseCode,
                printBatchReportText = printReport?.BatchReport
            }, _jsonOptions);
            await WriteJsonAsync(stream, success ? 200 : 500, response, ct, BuildCorsHeaders(headers));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation that did not come from shutdown is treated as a terminal timeout and
            // answered with 504, telling the caller to check the terminal.
            await WriteJsonAsync(
                stream,
                504,
                "{\"ok\":false,\"success\":false,\"approved\":false,\"message\":\"Terminal batch close timed out. Check the terminal before retrying.\"}",
                ct,
                BuildCorsHeaders(headers));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogDebug("Terminal batch close was cancelled because the local bridge is stopping.");
        }
        catch (Exception ex)
        {
            // A failure of the settlement call itself, other than cancellation, ends here as 500.
            _logger.LogError(ex, "SBG POS settlement failed.");
            await WriteJsonAsync(
                stream,
                500,
                "{\"ok\":false,\"success\":false,\"approved\":false,\"message\":\"The terminal batch close failed.\"}",
                ct,
                BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Validation stops at the first failing rule with 400. The delegate then runs with the bridge
    /// token, and outcomes map to 200 approved, 402 declined, 502 for an error response or an
    /// unexpected failure, and 504 when a timeout can't be resolved. Replies whose outcome is
    /// unknown carry ambiguous=true and retryAllowed=false.
    /// </summary>
    private async Task HandleSbgPosTransactionAsync(
        NetworkStream stream,
        IReadOnlyDictionary<string, string> headers,
        string body,
        CancellationToken ct,
        string actionName,
        string approvedMessage,
        string declinedMessage,
        string timeoutApprovedMessage,
        string timeoutNotApprovedMessage,
        Func<SbgPosPurchaseRequest, CancellationToken, Task<SbgPosTerminalClient.SbgPosResult>> executeAsync)
    {
        SbgPosPurchaseRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SbgPosPurchaseRequest>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Invalid JSON payload.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (request is null)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Payload is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (string.IsNullOrWhiteSpace(request.PosAddress))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"posAddress is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        request.PosAddress = request.PosAddress.Trim();
        // A zero or negative port means the default 45001, so posPort -1 becomes 45001 while 70000
        // is rejected.
        if (request.PosPort <= 0)
        {
            request.PosPort = 45001;
        }
        else if (request.PosPort > 65535)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"posPort must be between 1 and 65535.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        // Zero and negative amounts are refused before any contact with the terminal.
        if (request.Amount <= 0)
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Amount must be greater than zero.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        if (string.IsNullOrWhiteSpace(request.TransactionId))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"TransactionId is required.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        // The id is trimmed and then limited to 30 letters or digits. The same trimmed value is
        // sent to the terminal and echoed back as requestTransactionId.
        request.TransactionId = request.TransactionId.Trim();
        if (request.TransactionId.Length > 30
            || request.TransactionId.Any(character => !char.IsLetterOrDigit(character)))
        {
            await WriteJsonAsync(
                stream,
                400,
                "{\"ok\":false,\"approved\":false,\"message\":\"TransactionId must contain 1 to 30 alphanumeric characters.\"}",
                ct,
                BuildCorsHeaders(headers));
            return;
        }

        // The address is checked last, so a request with several problems reports an earlier one
        // first.
        if (!IsPrivateIpv4(request.PosAddress))
        {
            await WriteJsonAsync(stream, 400, "{\"ok\":false,\"approved\":false,\"message\":\"Terminal address must be a private LAN IPv4 address.\"}", ct, BuildCorsHeaders(headers));
            return;
        }

        SbgPosTerminalClient.SbgPosResult result;
        try
        {
            // An OperationCanceledException from this call while ct is live is treated as a
            // terminal timeout in the first catch below.
            result = await executeAsync(request, ct);

            // The terminal answered in an error state, so a cancel resets it with
            // CancellationToken.None, letting the reset run even if the bridge begins stopping.
            // The reply is 502, marked not ambiguous, with retry allowed.
            if (result.IsErrorResponse)
            {
                try
                {
                    await _sbgPosTerminal.CancelAsync(
                        request.PosAddress,
                        request.PosPort,
                        CancellationToken.None);
                }
                catch (Exception resetException)
                {
                    _logger.LogWarning(
                        resetException,
                        "Payment terminal reset failed after an error response.");
                }

                var errorResponse = SerializeSbgTransactionResult(
                    result,
                    request.TransactionId,
                    string.IsNullOrWhiteSpace(result.DisplayText)
                        ? "The terminal returned an error response and a reset was attempted."
                        : result.DisplayText,
                    ambiguous: false,
                    retryAllowed: true);
                await WriteJsonAsync(stream, 502, errorResponse, ct, BuildCorsHeaders(headers));
                return;
            }

            // A normal response is either approved (200) or not (402). Declines use the terminal's
            // display text when present and allow a retry.
            var statusCode = result.Approved ? 200 : 402;
            var message = result.Approved
                ? approvedMessage
                : string.IsNullOrWhiteSpace(result.DisplayText)
                    ? declinedMessage
                    : result.DisplayText;
            var response = SerializeSbgTransactionResult(
                result,
                request.TransactionId,
                message,
                ambiguous: false,
                retryAllowed: !result.Approved);
            await WriteJsonAsync(stream, statusCode, response, ct, BuildCorsHeaders(headers));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            try
            {
                // Timeout path: the same transaction id is queried once with no cancellation, so
                // the caller learns whether the command took effect.
                result = await _sbgPosTerminal.QueryStatusAsync(
                    request.PosAddress,
                    request.PosPort,
                    request.TransactionId,
                    CancellationToken.None);
                var statusAmbiguous = !result.Approved && !result.IsDeclined;
                if (result.IsErrorResponse)
                {
                    try
                    {
                        await _sbgPosTerminal.CancelAsync(
                            request.PosAddress,
                            request.PosPort,
                            CancellationToken.None);
                    }
                    catch (Exception resetException)
                    {
                        _logger.LogWarning(
                            resetException,
                            "Payment terminal reset failed after a status error.");
                    }
                }
                var response = SerializeSbgTransactionResult(
                    result,
                    request.TransactionId,
                    result.Approved
                        ? timeoutApprovedMessage
                        : result.IsDeclined
                            ? string.IsNullOrWhiteSpace(result.DisplayText)
                                ? declinedMessage
                                : result.DisplayText
                            : timeoutNotApprovedMessage,
                    ambiguous: statusAmbiguous,
                    retryAllowed: result.IsDeclined);
                // Approved after the query gives 200, declined gives 402, and anything else gives
                // 504 with ambiguous set.
                await WriteJsonAsync(
                    stream,
                    result.Approved ? 200 : result.IsDeclined ? 402 : 504,
                    response,
                    ct,
                    BuildCorsHeaders(headers));
            }
            catch (Exception statusException)
            {
                // If the status query also fails, the outcome is unknown: 504, marked ambiguous,
                // with retry forbidden.
                _logger.LogWarning(
                    statusException,
                    "Payment terminal status query failed after a timed-out {ActionName} request.",
                    actionName);
                var response = JsonSerializer.Serialize(new
                {
                    ok = false,
                    success = false,
                    approved = false,
                    ambiguous = true,
                    retryAllowed = false,
                    transactionId = request.TransactionId,
                    message = "The terminal did not respond and the follow-up status query failed. Do not retry; check this transaction again."
                }, _jsonOptions);
                await WriteJsonAsync(stream, 504, response, ct, BuildCorsHeaders(headers));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // During shutdown nothing is written, and the connection is closed by
            // HandleClientAsync.
            _logger.LogDebug(
                "Payment terminal {ActionName} was cancelled because the local bridge is stopping.",
                actionName);
        }
        catch (Exception ex)
        {
            // An unexpected failure after the command was started is logged, a reset is attempted,
            // and the answer is 502 marked ambiguous with retry forbidden.
            _logger.LogError(ex, "SBG POS {ActionName} failed.", actionName);
            try
            {
                await _sbgPosTerminal.CancelAsync(
                    request.PosAddress,
                    request.PosPort,
                    CancellationToken.None);
            }
            catch (Exception resetException)
            {
                _logger.LogWarning(
                    resetException,
                    "Payment terminal reset failed after {ActionName}.",
                    actionName);
            }
            var response = JsonSerializer.Serialize(new
            {
                ok = false,
                success = false,
                approved = false,
                ambiguous = true,
                retryAllowed = false,
                transactionId = request.TransactionId,
                message = "The terminal request failed after it was started. Its result may be unknown; check transaction status before retrying. A terminal reset was attempted."
            }, _jsonOptions);
            await WriteJsonAsync(stream, 502, response, ct, BuildCorsHeaders(headers));
        }
    }

    /// <summary>
    /// Builds the reply shared by the terminal routes. ok reflects only whether the terminal gave a
    /// non-error response, while success and approved follow approval, so a decline has ok=true and
    /// approved=false. The caller's id is kept as requestTransactionId next to the terminal's own
    /// transactionId.
    /// </summary>
    private string SerializeSbgTransactionResult(
        SbgPosTerminalClient.SbgPosResult result,
        string requestTransactionId,
        string message,
        bool ambiguous,
        bool retryAllowed)
    {
        return JsonSerializer.Serialize(new
        {
            ok = !result.IsErrorResponse,
            success = result.Approved,
            approved = result.Approved,
            ambiguous,
            retryAllowed,
            message,
            requestTransactionId,
            transactionId = result.TransactionId,
            result = result.Result,
            isoResponseCode = result.IsoResponseCode,
            responseCode = result.ResponseCode,
            displayText = result.DisplayText,
            cardDescription = result.CardDescription,
            rrn = result.Rrn,
            authCode = result.AuthCode,
            authMode = result.AuthMode,
            uti = result.Uti,
            pan = result.Pan,
            entryMode = result.EntryMode,
            terminalNo = result.TerminalNo,
            terminalId = result.TerminalId,
            merchantNo = result.MerchantNo,
            receiptNo = result.ReceiptNo,
            amount = result.Amount,
            otherAmount = result.OtherAmount,
            date = result.Date,
            time = result.Time,
            signatureRequired = result.SignatureRequired,
            aid = result.Aid,
            tvr = result.Tvr,
            tsi = result.Tsi,
            ac = result.Ac
        }, _jsonOptions);
    }

    private static bool IsPrivateIpv4(string value)
    {
        if (!IPAddress.TryParse(value, out var ip))
        {
            return false;
        }

        var bytes = ip.GetAddressBytes();
        // IPv6 addresses yield 16 bytes and are rejected here.
        if (bytes.Length != 4)
        {
            return false;
        }

        if (bytes[0] == 10)
        {
            return true;
        }

        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return true;
        }

        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Body for purchase, refund and status query. Properties missing from the JSON keep these
    /// defaults, so an absent port becomes 45001, and an absent amount or id stays zero or empty
    /// and is rejected where the route requires it.
    /// </summary>
    private sealed class SbgPosPurchaseRequest
    {
        public string PosAddress { get; set; } = "";
        public int PosPort { get; set; } = 45001;
        public decimal Amount { get; set; }
        public string TransactionId { get; set; } = "";
    }

    /// <summary>
    /// Body for settlement and cancel. PrintBatchReport defaults to true, so a report is requested
    /// unless the caller sends false.
    /// </summary>
    private sealed class SbgPosSettlementRequest
    {
        public string PosAddress { get; set; } = "";
        public int PosPort { get; set; } = 45001;
        public bool PrintBatchReport { get; set; } = true;
    }

    /// <summary>
    /// Derives CORS headers from the request headers and security options, advertising GET, POST
    /// and OPTIONS. Every reply except the read-error and read-timeout ones passes these headers.
    /// </summary>
    private Dictionary<string, string> BuildCorsHeaders(IReadOnlyDictionary<string, string> requestHeaders)
    {
        return LocalBridgeHttpPolicy.BuildResponseHeaders(
            requestHeaders,
            _securityOptions,
            "GET, POST, OPTIONS");
    }

    /// <summary>
    /// Fixes the content type to JSON in UTF-8 and delegates the writing.
    /// </summary>
    private static async Task WriteJsonAsync(
        NetworkStream stream,
        int statusCode,
        string json,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        await WriteTextResponseAsync(stream, json, "application/json; charset=utf-8", statusCode, ct, extraHeaders);
    }

    /// <summary>
    /// Writes a complete HTTP/1.1 response: status line, Content-Type, Content-Length and
    /// Connection: close, then any extra headers, a blank line and the body.
    /// </summary>
    private static async Task WriteTextResponseAsync(
        NetworkStream stream,
        string body,
        string contentType,
        int statusCode,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        // Reason phrase for the status line; a code missing from the table gets OK.
        var statusText = statusCode switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            402 => "Payment Required",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            408 => "Request Timeout",
            413 => "Content Too Large",
            431 => "Request Header Fields Too Large",
            500 => "Internal Server Error",
            501 => "Not Implemented",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            504 => "Gateway Timeout",
            505 => "HTTP Version Not Supported",
            _ => "OK"
        };

        // Content-Length counts UTF-8 bytes rather than characters: a body of é is one character
        // but two bytes.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var headerBuilder = new StringBuilder();
        headerBuilder.Append($"HTTP/1.1 {statusCode} {statusText}\r\n");
        headerBuilder.Append($"Content-Type: {contentType}\r\n");
        headerBuilder.Append($"Content-Length: {bodyBytes.Length}\r\n");
        // Matches HandleClientAsync, which serves one request and then disposes the connection.
        headerBuilder.Append("Connection: close\r\n");
        if (extraHeaders is not null)
        {
            foreach (var kvp in extraHeaders)
            {
                // Extra headers are written as given, after the fixed ones.
                headerBuilder.Append($"{kvp.Key}: {kvp.Value}\r\n");
            }
        }
        headerBuilder.Append("\r\n");

        var headerBytes = Encoding.UTF8.GetBytes(headerBuilder.ToString());
        await stream.WriteAsync(headerBytes, ct);
        // An empty body, as with the 204 preflight, writes only the headers.
        if (bodyBytes.Length > 0)
        {
            await stream.WriteAsync(bodyBytes, ct);
        }

        await stream.FlushAsync(ct);
    }

    private static string EscapeJson(string value)
    {
        return JsonEncodedText.Encode(value ?? string.Empty).ToString();
    }

    /// <summary>
    /// Lowercase literals as JSON requires, unlike bool.ToString, which gives True and False.
    /// </summary>
    private static string ToJsonBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Null becomes the bare literal null; any other value is escaped and quoted, so Front becomes
    /// "Front".
    /// </summary>
    private static string ToJsonStringOrNull(string? value)
        => value is null ? "null" : "\"" + EscapeJson(value) + "\"";
}
