/*
 * Tests device enrollment and the device session endpoint, with SessionRig wiring together an ERP
 * service object, a pairing store in a new temp folder, the session server and the main page view
 * model. Enrollment runs through the view model's form fields against the ERP and saves a pairing.
 * Session requests then go over HTTP to the session server, whose resolver reads the saved
 * pairings from the same store. Both the view model and the server write into one
 * BridgeActivityService, so tests can check what each step recorded. Some tests build the rig
 * without starting the server because they only use the view model or the store.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using QuameVia.Models;
using QuameVia.Services;
using QuameVia.Stubs.ErpApi;
using QuameVia.ViewModels;

namespace QuameVia.Tests;

/// <summary>The ERP stand-in, this device's pairings, the view model and the real session bridge, joined as the app joins them.</summary>
internal sealed class SessionRig : IAsyncDisposable
{
    /// <summary>
    /// The ERP accepts this token for enrollment, and the view model's admin token field starts out
    /// with it, so enrollment succeeds unless a test replaces the token.
    /// </summary>
    public const string AdminToken = "admin-secret";
    /// <summary>
    /// A new GUID in each domain means no other rig uses these domains.
    /// </summary>
    public readonly string Domain = $"acme{Guid.NewGuid():N}.example";
    public readonly string OtherDomain = $"beta{Guid.NewGuid():N}.example";

    public SessionRig()
    {
        // The ERP knows two users, each in a different company, and the resolver test relies on
        // the second user existing only in OtherDomain.
        Erp = new ErpApiStandIn(TestNet.FreePort(), AdminToken, [new("alice", Domain), new("bob", OtherDomain)]);
        Erp.Start();
        // Each rig gets its own temp folder, so pairings never carry over from one test to the
        // next.
        Store = new DevicePairingStore(Directory.CreateTempSubdirectory("pairings").FullName);
        // The resolver reads the same Store that enrollment and PairAsync write to, and Activity
        // is shared with the view model, so the server's requests land in the same recent-items
        // list.
        Server = new DeviceSessionLocalServer(
            NullLogger<DeviceSessionLocalServer>.Instance,
            new DeviceSessionBridgeOptions { Port = TestNet.FreePort() },
            new LocalBridgeSecurityOptions(),
            new DeviceSessionResolver(Store, NullLogger<DeviceSessionResolver>.Instance),
            Activity);
        // The form is filled with values the ERP accepts, so each failure test changes only the
        // one field it checks. The branch and terminal values are strings because they are form
        // inputs.
        ViewModel = new MainPageViewModel(
            Store,
            new DeviceEnrollmentService(NullLogger<DeviceEnrollmentService>.Instance),
            new DeviceIdentityService(),
            Activity,
            new PrintBridge(new Services.Printing.UnsupportedTextPrinter()).Server,
            Server,
            new Services.Printing.UnsupportedTextPrinter(),
            NullLogger<MainPageViewModel>.Instance)
        {
            EnrollmentApiBase = Erp.BaseUrl,
            EnrollmentCompanyDomain = Domain,
            EnrollmentBranchId = "3",
            EnrollmentTerminalNo = "7",
            EnrollmentAdminJwt = AdminToken
        };
        // The client is bound to the server's base URL, so every request in the tests uses a
        // relative path.
        Http = new HttpClient { BaseAddress = new Uri(Server.BaseUrl) };
    }

    public ErpApiStandIn Erp { get; }
    public DevicePairingStore Store { get; }
    public BridgeActivityService Activity { get; } = new();
    public DeviceSessionLocalServer Server { get; }
    public MainPageViewModel ViewModel { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// Only this path starts the session server, and the form-checking tests build the rig with new
    /// and never start it.
    /// </summary>
    public static async Task<SessionRig> StartAsync()
    {
        var rig = new SessionRig();
        await rig.Server.StartAsync();
        return rig;
    }

    /// <summary>Registers a back-office pairing for a company straight with the ERP and saves it.</summary>
    public async Task<DevicePairingFile> PairAsync(string domain, DateTime pairedUtc, string? apiBase = null)
    {
        // Always enrolls as backoffice with branch 1 and terminal 1, whatever domain is passed in.
        var result = await new DeviceEnrollmentService(NullLogger<DeviceEnrollmentService>.Instance).EnrollAsync(new DeviceEnrollmentRequest
        {
            ApiBase = Erp.BaseUrl, CompanyDomain = domain, App = "backoffice", MacAddress = "02:00:00:00:00:01",
            BranchId = 1, TerminalNo = 1, AdminJwt = AdminToken
        });
        // Enrollment always talks to the real ERP, but apiBase can replace the ERP address stored
        // in the pairing, which lets a test save a pairing that points at a dead address.
        var pairing = new DevicePairingFile
        {
            ApiBase = apiBase ?? result.ApiBase, CompanyId = result.CompanyId, CompanyDomain = result.CompanyDomain,
            App = result.App, TerminalGuid = result.TerminalGuid, PairingProof = result.PairingProof, PairedUtc = pairedUtc
        };
        await Store.WriteAsync(pairing);
        return pairing;
    }

    public async Task<(HttpStatusCode Status, string Body)> RequestSessionAsync(string json, string method = "POST")
    {
        // The JSON body is attached even to a GET, so the method check receives the same request
        // shape as every other case.
        using var request = new HttpRequestMessage(new HttpMethod(method), "/api/device/session") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        using var response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.StopAsync();
        await Erp.StopAsync();
    }
}

public sealed class DeviceSessionTests
{
    [Fact]
    public async Task Enrollment_saves_a_pairing_with_its_proof()
    {
        await using var rig = await SessionRig.StartAsync();

        await rig.ViewModel.EnrollDeviceAsync();

        Assert.True(rig.ViewModel.EnrollmentSucceeded, rig.ViewModel.EnrollmentStatus);
        Assert.Equal($"{rig.Domain} is now connected for Back Office.", rig.ViewModel.EnrollmentStatus);
        // A successful enrollment clears the admin token field.
        Assert.Equal("", rig.ViewModel.EnrollmentAdminJwt);
        var pairing = Assert.Single(await rig.Store.ReadAllForAppAsync("backoffice"));
        Assert.Equal((rig.Domain, rig.Erp.BaseUrl), (pairing.CompanyDomain, pairing.ApiBase));
        Assert.False(string.IsNullOrWhiteSpace(pairing.PairingProof));
        var activity = Assert.Single(rig.Activity.RecentItems);
        // Enrollment records exactly one activity item, with status 200.
        Assert.Equal(("Device setup", 200, "Back Office device enrolled"), (activity.Operation, activity.StatusCode, activity.DisplayDetail));
        Assert.Equal("1 pairing", rig.ViewModel.PairingHeadline);
    }

    [Fact]
    public async Task Session_request_returns_the_erp_session_for_the_paired_device()
    {
        await using var rig = await SessionRig.StartAsync();
        await rig.ViewModel.EnrollDeviceAsync();

        var (status, body) = await rig.RequestSessionAsync("{\"username\":\"alice\",\"app\":\"backoffice\"}");

        Assert.Equal(HttpStatusCode.OK, status);
        var session = JsonDocument.Parse(body).RootElement;
        Assert.Equal("alice", session.GetProperty("username").GetString());
        Assert.Equal(rig.Domain, session.GetProperty("companyDomain").GetString());
        Assert.False(string.IsNullOrEmpty(session.GetProperty("sessionToken").GetString()));
        // Item 0 is the session request and not the earlier enrollment item, which means the most
        // recent item comes first.
        Assert.Equal("Secure device session", rig.Activity.RecentItems[0].Operation);
    }

    [Fact]
    public async Task Health_and_status_page_answer()
    {
        await using var rig = await SessionRig.StartAsync();

        var health = JsonDocument.Parse(await rig.Http.GetStringAsync("/health")).RootElement;
        var page = await rig.Http.GetStringAsync("/");

        Assert.True(health.GetProperty("started").GetBoolean());
        // The health answer reports the same base URL the client was built with.
        Assert.Equal(rig.Server.BaseUrl, health.GetProperty("base_url").GetString());
        Assert.Contains("<title>QuameVia Status</title>", page);
    }

    [Theory]
    [InlineData("company", "Enter the company domain.")]
    [InlineData("adapter", "Select a network adapter for this device.")]
    [InlineData("token", "Paste a valid administrator token.")]
    [InlineData("branch", "Branch ID must be a positive whole number.")]
    [InlineData("terminal", "Terminal number is required.")]
    public async Task Enrollment_checks_the_form_first(string field, string message)
    {
        // The server is never started here, and validation must fail before anything is written,
        // which the empty store at the end confirms.
        await using var rig = new SessionRig();
        var vm = rig.ViewModel;
        switch (field)
        {
            case "company": vm.EnrollmentCompanyDomain = " "; break;
            case "adapter": vm.EnrollmentSelectedNetworkAdapter = null; break;
            case "token": vm.EnrollmentAdminJwt = ""; break;
            case "branch": vm.EnrollmentBranchId = "-3"; break;
            case "terminal": vm.EnrollmentTerminalNo = ""; break;
        }

        await vm.EnrollDeviceAsync();

        Assert.True(vm.EnrollmentHasError);
        Assert.Equal(message, vm.EnrollmentStatus);
        Assert.Empty(rig.Store.ReadAllForApp("backoffice"));
    }

    /// <summary>
    /// A token the ERP refuses gives 401, a plain http address is refused with 400, and an address
    /// where nothing listens is recorded as 502. In every case exactly one activity item is
    /// recorded and no pairing is saved.
    /// </summary>
    [Theory]
    [InlineData("wrong-token", null, "The administrator token is not valid.", 401)]
    [InlineData(SessionRig.AdminToken, "http://erp.example", "Enter the Dalmetec ERP API address as an https:// address.", 400)]
    [InlineData(SessionRig.AdminToken, "http://127.0.0.1:1", "Dalmetec ERP could not be reached. Check the API address and the network connection.", 502)]
    public async Task Enrollment_shows_why_it_failed(string token, string? apiBase, string message, int recordedStatus)
    {
        await using var rig = new SessionRig();
        rig.ViewModel.EnrollmentAdminJwt = token;
        if (apiBase is not null) rig.ViewModel.EnrollmentApiBase = apiBase;

        await rig.ViewModel.EnrollDeviceAsync();

        Assert.Equal(message, rig.ViewModel.EnrollmentStatus);
        Assert.Equal(recordedStatus, Assert.Single(rig.Activity.RecentItems).StatusCode);
        Assert.Empty(rig.Store.ReadAllForApp("backoffice"));
    }

    /// <summary>
    /// The saved pairing is for backoffice, so a pos request finds none and answers 404. An unknown
    /// app, a blank username, truncated JSON and a GET are each refused with the listed status.
    /// </summary>
    [Theory]
    [InlineData("{\"username\":\"alice\",\"app\":\"pos\"}", "POST", HttpStatusCode.NotFound, "No POS pairing")]
    [InlineData("{\"username\":\"alice\",\"app\":\"kiosk\"}", "POST", HttpStatusCode.BadRequest, "Application must be POS or Back Office.")]
    [InlineData("{\"username\":\" \",\"app\":\"backoffice\"}", "POST", HttpStatusCode.BadRequest, "Username is required.")]
    [InlineData("{\"username\":", "POST", HttpStatusCode.BadRequest, "Invalid JSON payload.")]
    [InlineData("", "GET", HttpStatusCode.MethodNotAllowed, "Use POST for /api/device/session.")]
    public async Task Session_requests_are_checked(string json, string method, HttpStatusCode expected, string message)
    {
        await using var rig = await SessionRig.StartAsync();
        // Only the first domain is paired, so the one valid backoffice request row has a pairing
        // to find.
        await rig.PairAsync(rig.Domain, DateTime.UtcNow);

        var (status, body) = await rig.RequestSessionAsync(json, method);

        Assert.Equal(expected, status);
        Assert.Contains(message, body);
    }

    [Fact]
    public async Task Session_bridge_applies_the_origin_policy()
    {
        await using var rig = await SessionRig.StartAsync();
        // A preflight from the listed local origin is answered 200 with that origin echoed back,
        // while the POST below carries a different origin and must get 403.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/device/session");
        preflight.Headers.Add("Origin", "http://localhost:4200");
        using var preflightAnswer = await rig.Http.SendAsync(preflight);
        // A default header applies to every later request from this client, including the session
        // request below.
        rig.Http.DefaultRequestHeaders.Add("Origin", "https://evil.example");

        var (status, _) = await rig.RequestSessionAsync("{\"username\":\"alice\",\"app\":\"backoffice\"}");

        Assert.Equal(HttpStatusCode.OK, preflightAnswer.StatusCode);
        Assert.Equal("http://localhost:4200", preflightAnswer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(HttpStatusCode.Forbidden, status);
    }

    [Fact]
    public async Task Resolver_tries_the_next_pairing_after_a_conflict_and_stops_at_a_refusal()
    {
        await using var rig = await SessionRig.StartAsync();
        // OtherDomain is paired an hour earlier than Domain, so the two pairings have different
        // times.
        await rig.PairAsync(rig.OtherDomain, DateTime.UtcNow.AddHours(-1));
        await rig.PairAsync(rig.Domain, DateTime.UtcNow);

        // The second user exists only in OtherDomain, so success with that domain shows the
        // resolver moved on from the Domain pairing after its conflict.
        var (bobStatus, bobBody) = await rig.RequestSessionAsync("{\"username\":\"bob\",\"app\":\"backoffice\"}");

        Assert.Equal(HttpStatusCode.OK, bobStatus);
        Assert.Equal(rig.OtherDomain, JsonDocument.Parse(bobBody).RootElement.GetProperty("companyDomain").GetString());

        var newest = (await rig.Store.ReadAllForAppAsync("backoffice"))[0];
        newest.PairingProof = "not-the-proof";
        await rig.Store.WriteAsync(newest);
        // After one stored proof is corrupted, a new resolver on the same store must come back
        // with 403 and the proof message instead of a session.
        var resolver = new DeviceSessionResolver(rig.Store, NullLogger<DeviceSessionResolver>.Instance);
        var refused = await resolver.ResolveAsync("bob", "backoffice");

        Assert.Equal((403, "The pairing proof is not valid."), (refused.StatusCode, refused.Message));
    }

    [Fact]
    public async Task Unreachable_erp_answers_502()
    {
        await using var rig = await SessionRig.StartAsync();
        // The pairing points at a port that was free a moment ago, so nothing answers and the
        // server reports 502.
        await rig.PairAsync(rig.Domain, DateTime.UtcNow, apiBase: $"http://127.0.0.1:{TestNet.FreePort()}");

        var (status, _) = await rig.RequestSessionAsync("{\"username\":\"alice\",\"app\":\"backoffice\"}");

        Assert.Equal(HttpStatusCode.BadGateway, status);
    }

    [Fact]
    public async Task Pairing_store_keeps_the_proof_out_of_the_file_and_moves_a_legacy_proof()
    {
        // Writes one pairing through the store and one old-style file by hand with its proof
        // inside. Reading must then return both proofs while no JSON file in the folder still
        // holds any proof text.
        var folder = Directory.CreateTempSubdirectory("pairings").FullName;
        var store = new DevicePairingStore(folder);
        var domain = $"legacy{Guid.NewGuid():N}.example";
        await store.WriteAsync(new DevicePairingFile { CompanyId = 5, ApiBase = "https://erp.example", CompanyDomain = "new" + domain, App = "pos", TerminalGuid = "t-1", PairingProof = "secret-1" });
        // The file name follows companyId.domain.app with the app in lower case, while the JSON
        // inside says POS and has an API base with a trailing slash, so reading must match the app
        // regardless of case.
        var legacyFile = Path.Combine(folder, $"9.{domain}.pos.json");
        File.WriteAllText(legacyFile, JsonSerializer.Serialize(new DevicePairingFile { CompanyId = 9, ApiBase = "https://erp.example/", CompanyDomain = domain, App = "POS", TerminalGuid = "t-2", PairingProof = "secret-2" }));

        var pairings = await store.ReadAllForAppAsync("pos");

        Assert.Equal(["secret-1", "secret-2"], pairings.Select(p => p.PairingProof).Order());
        // Every proof used here contains "secret", so this check covers both pairings.
        Assert.All(Directory.GetFiles(folder, "*.json"), file => Assert.DoesNotContain("secret", File.ReadAllText(file)));
        // A second store on the same folder still returns the moved proof, so the proof is kept
        // outside the JSON files and survives a new store instance.
        Assert.Equal("secret-2", (await new DevicePairingStore(folder).ReadAllForAppAsync("pos")).Single(p => p.CompanyId == 9).PairingProof);
    }
}
