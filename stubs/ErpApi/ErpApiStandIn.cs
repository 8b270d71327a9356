// Stand-in for the Dalmetec ERP API, which cannot be had here. It serves the routes the app calls
// (device enrollment, session reissue, the portal sign-in page) from its own in-memory state.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuameVia.Stubs.ErpApi;

public sealed class ErpApiStandIn : IAsyncDisposable
{
    private const string RegisterPath = "/api/admin/devices/register";
    private const string ReissuePath = "/api/devices/reissue-session";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _adminToken;
    private readonly Dictionary<string, (string Username, string CompanyDomain)> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _companyIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RegisteredDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stopping = new();
    private Task? _acceptLoop;

    public ErpApiStandIn(int port, string adminToken, IEnumerable<KeyValuePair<string, string>> users)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        ArgumentException.ThrowIfNullOrWhiteSpace(adminToken);
        ArgumentNullException.ThrowIfNull(users);

        _adminToken = adminToken;
        foreach (var (username, companyDomain) in users)
            _users[username.Trim()] = (username.Trim(), companyDomain.Trim());

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        if (_acceptLoop is not null)
            throw new InvalidOperationException("The ERP stand-in has already been started.");

        _listener.Start();
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public async Task StopAsync()
    {
        if (_stopping.IsCancellationRequested)
            return;

        _stopping.Cancel();
        if (_listener.IsListening)
            _listener.Stop();
        if (_acceptLoop is not null)
            await _acceptLoop;
        _listener.Close();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _stopping.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath ?? "/";
            var method = context.Request.HttpMethod;
            var (allowed, handler) = path switch
            {
                "/" => ("GET", (Func<HttpListenerContext, Task>)WriteSignInPageAsync),
                RegisterPath => ("POST", RegisterAsync),
                ReissuePath => ("POST", ReissueSessionAsync),
                _ => ("", null!)
            };

            if (handler is null)
            {
                await WriteJsonAsync(context, 404, Refusal("Not found."));
            }
            else if (!string.Equals(method, allowed, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.AddHeader("Allow", allowed);
                await WriteJsonAsync(context, 405, Refusal("Method not allowed."));
            }
            else
            {
                await handler(context);
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
            // The client went away or the stand-in is stopping.
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
        }
    }

    private async Task RegisterAsync(HttpListenerContext context)
    {
        if (!HasAdminToken(context.Request))
        {
            await WriteJsonAsync(context, 401, Refusal("The administrator token is not valid."));
            return;
        }

        var (body, error) = await ReadBodyAsync<RegisterRequest>(context.Request);
        if (body is null)
        {
            await WriteJsonAsync(context, 400, Refusal(error));
            return;
        }

        var companyDomain = (body.CompanyDomain ?? "").Trim().ToLowerInvariant();
        var app = (body.App ?? "").Trim().ToLowerInvariant();
        var macAddress = (body.MacAddress ?? "").Trim();
        error = companyDomain.Length == 0 ? "companyDomain is required."
            : app is not ("pos" or "backoffice") ? "app must be pos or backoffice."
            : body.BranchId <= 0 ? "branchId must be greater than 0."
            : body.TerminalNo <= 0 ? "terminalNo must be greater than 0."
            : macAddress.Length == 0 ? "macAddress is required."
            : "";
        if (error.Length > 0)
        {
            await WriteJsonAsync(context, 400, Refusal(error));
            return;
        }

        var terminalGuid = Guid.NewGuid().ToString();
        var pairingProof = NewSecret();
        var pairedUtc = DateTime.UtcNow;
        int companyId;
        lock (_gate)
        {
            if (!_companyIds.TryGetValue(companyDomain, out companyId))
            {
                companyId = _companyIds.Count + 1;
                _companyIds[companyDomain] = companyId;
            }

            _devices[terminalGuid] = new RegisteredDevice(
                companyId, companyDomain, app, pairingProof, macAddress, body.BranchId, body.TerminalNo, body.IpAddress?.Trim());
        }

        await WriteJsonAsync(context, 200, new
        {
            ok = true,
            message = "Device registered.",
            companyId,
            companyDomain,
            app,
            terminalGuid,
            pairingProof,
            pairedUtc
        });
    }

    private async Task ReissueSessionAsync(HttpListenerContext context)
    {
        var (body, error) = await ReadBodyAsync<ReissueRequest>(context.Request);
        if (body is null)
        {
            await WriteJsonAsync(context, 400, Refusal(error));
            return;
        }

        RegisteredDevice? device;
        lock (_gate)
            _devices.TryGetValue((body.TerminalGuid ?? "").Trim(), out device);

        if (device is null ||
            device.CompanyId != body.CompanyId ||
            !string.Equals(device.CompanyDomain, (body.CompanyDomain ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(device.App, (body.App ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await WriteJsonAsync(context, 401, Refusal("This device is not registered."));
            return;
        }

        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(body.PairingProof ?? ""), Encoding.UTF8.GetBytes(device.PairingProof)))
        {
            await WriteJsonAsync(context, 403, Refusal("The pairing proof is not valid."));
            return;
        }

        var username = (body.Username ?? "").Trim();
        if (username.Length == 0)
        {
            await WriteJsonAsync(context, 400, Refusal("username is required."));
            return;
        }

        if (!_users.TryGetValue(username, out var user) ||
            !string.Equals(user.CompanyDomain, device.CompanyDomain, StringComparison.OrdinalIgnoreCase))
        {
            await WriteJsonAsync(context, 409, Refusal("The user does not belong to this company."));
            return;
        }

        await WriteJsonAsync(context, 200, new
        {
            ok = true,
            username = user.Username,
            companyId = device.CompanyId,
            companyDomain = device.CompanyDomain,
            app = device.App,
            sessionToken = NewSecret(),
            expiresUtc = DateTime.UtcNow.AddHours(8)
        });
    }

    private static async Task WriteSignInPageAsync(HttpListenerContext context)
    {
        const string html = """
            <!DOCTYPE html>
            <html lang="en"><head><meta charset="utf-8"><title>Dalmetec ERP sign-in</title></head>
            <body><h1>Dalmetec ERP sign-in</h1>
            <form method="post"><input name="username" placeholder="Username">
            <input name="password" type="password" placeholder="Password"><button>Sign in</button></form>
            </body></html>
            """;
        await WriteAsync(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
    }

    private bool HasAdminToken(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(header["Bearer ".Length..].Trim()), Encoding.UTF8.GetBytes(_adminToken));
    }

    private static async Task<(T? Body, string Error)> ReadBodyAsync<T>(HttpListenerRequest request) where T : class
    {
        try
        {
            var body = await JsonSerializer.DeserializeAsync<T>(request.InputStream, JsonOptions);
            return body is null ? (null, "The request body must be a JSON object.") : (body, "");
        }
        catch (JsonException)
        {
            return (null, "The request body is not valid JSON.");
        }
    }

    private static Task WriteJsonAsync(HttpListenerContext context, int status, object body) =>
        WriteAsync(context, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions));

    private static async Task WriteAsync(HttpListenerContext context, int status, string contentType, byte[] bytes)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    private static object Refusal(string message) => new { ok = false, message };

    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private sealed record RegisteredDevice(
        int CompanyId, string CompanyDomain, string App, string PairingProof,
        string MacAddress, int BranchId, int TerminalNo, string? IpAddress);

    private sealed class RegisterRequest
    {
        public string? CompanyDomain { get; set; }
        public string? App { get; set; }
        public string? MacAddress { get; set; }
        public int BranchId { get; set; }
        public int TerminalNo { get; set; }
        public string? IpAddress { get; set; }
    }

    private sealed class ReissueRequest
    {
        public int CompanyId { get; set; }
        public string? CompanyDomain { get; set; }
        public string? Username { get; set; }
        public string? App { get; set; }
        public string? TerminalGuid { get; set; }
        public string? PairingProof { get; set; }
    }
}
