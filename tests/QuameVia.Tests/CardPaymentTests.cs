/*
 * Runs the bridge's card payment routes end to end against an SbgTerminalStandIn that listens on
 * the test terminal address, with one new terminal and one new bridge per test inside Rig. Rig
 * starts the terminal on a port the operating system chooses, then starts the bridge. Every
 * request body is the terminal's address and port followed by the test's own fields, so each call
 * reaches that terminal. Tests check the HTTP status and the JSON fields the bridge derives from
 * each terminal answer. Two tests skip Rig: one serves a hand-written reply from a raw listener,
 * and one checks that bad purchase requests are answered with 400.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QuameVia.Stubs.SbgTerminal;

namespace QuameVia.Tests;

/// <summary>
/// Card payments through the print bridge's routes to the terminal stand-in. The bridge accepts only private
/// LAN terminal addresses, so the stand-in listens on this machine's test address, which tests/run.sh adds in
/// a network namespace of its own and hands over in DALMETEC_TEST_TERMINAL_ADDRESS.
/// </summary>
public sealed class CardPaymentTests
{
    /// <summary>
    /// The terminal is built with this limit, and the decline test relies on 500.01 being one cent
    /// above it while the other purchases stay well below it.
    /// </summary>
    private const decimal DeclineAbove = 500m;

    /// <summary>
    /// The variable is read again on every access and is never cached, so a run without it fails at
    /// the first test that needs the address, with a hint instead of a null.
    /// </summary>
    private static string TerminalAddress => Environment.GetEnvironmentVariable("DALMETEC_TEST_TERMINAL_ADDRESS")
        ?? throw new InvalidOperationException("Run the tests with tests/run.sh: DALMETEC_TEST_TERMINAL_ADDRESS names the test terminal address.");

    /// <summary>
    /// Holds one terminal and one bridge for a single test, and the test's await using disposes
    /// both when it ends.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        private Rig(SbgTerminalStandIn terminal, PrintBridge bridge) => (Terminal, Bridge) = (terminal, bridge);

        public SbgTerminalStandIn Terminal { get; }
        public PrintBridge Bridge { get; }

        public static async Task<Rig> StartAsync()
        {
            // Port 0 asks the operating system for a free port, and Endpoint later reads the
            // chosen port back through Terminal.Port, so the terminal must be started before any
            // request is built.
            var terminal = new SbgTerminalStandIn(IPAddress.Parse(TerminalAddress), 0, DeclineAbove);
            terminal.Start();
            return new Rig(terminal, await PrintBridge.StartAsync());
        }

        /// <summary>
        /// Builds a JSON fragment without braces: address A and port 40000 give
        /// "posAddress":"A","posPort":40000, and PostAsync wraps that fragment together with the
        /// test's fields.
        /// </summary>
        public string Endpoint => $"\"posAddress\":\"{TerminalAddress}\",\"posPort\":{Terminal.Port}";

        public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string route, string fields)
        {
            // An empty fields string adds no comma, so cancel and settlement send only the
            // endpoint, while fields "amount":20 give {endpoint,"amount":20}.
            var (status, body) = await Bridge.PostAsync("/api/sbg-pos/" + route, "{" + Endpoint + (fields.Length > 0 ? "," + fields : "") + "}");
            // Every answer must be JSON, so a non-JSON body from the bridge fails the test here
            // rather than at an assertion.
            return (status, JsonDocument.Parse(body).RootElement);
        }

        public async ValueTask DisposeAsync()
        {
            await Bridge.DisposeAsync();
            await Terminal.StopAsync();
        }
    }

    [Fact]
    public async Task Approved_purchase_answers_200_with_a_masked_card_number()
    {
        await using var rig = await Rig.StartAsync();

        // The amount is sent as the number 125.5 but comes back as a two-decimal string, which is
        // why the assertion below expects "125.50".
        var (status, body) = await rig.PostAsync("purchase", "\"amount\":125.5,\"transactionId\":\"TX1001\"");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("approved").GetBoolean());
        Assert.False(body.GetProperty("retryAllowed").GetBoolean());
        Assert.Equal("125.50", body.GetProperty("amount").GetString());
        // Only the last four digits may show, and the first three groups must be asterisks.
        Assert.Matches(@"^\*\*\*\* \*\*\*\* \*\*\*\* \d{4}$", body.GetProperty("pan").GetString());
    }

    [Fact]
    public async Task Refund_is_approved()
    {
        await using var rig = await Rig.StartAsync();

        var (status, body) = await rig.PostAsync("refund", "\"amount\":20,\"transactionId\":\"RF1\"");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Card refund approved.", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Query_status_returns_a_recorded_transaction_and_an_error_answer_for_an_unknown_one()
    {
        await using var rig = await Rig.StartAsync();
        // This purchase records Q1 at the terminal, so the first query finds it, while Q404 was
        // never sent.
        await rig.PostAsync("purchase", "\"amount\":10,\"transactionId\":\"Q1\"");

        var (knownStatus, known) = await rig.PostAsync("query-status", "\"transactionId\":\"Q1\"");
        var (unknownStatus, unknown) = await rig.PostAsync("query-status", "\"transactionId\":\"Q404\"");

        Assert.Equal(HttpStatusCode.OK, knownStatus);
        Assert.Equal(("Transaction approved.", "Q1"), (known.GetProperty("message").GetString(), known.GetProperty("transactionId").GetString()));
        // An unknown transaction is still HTTP 200, and the failure is carried in the body through
        // ok, ambiguous and the terminal's display text.
        Assert.Equal(HttpStatusCode.OK, unknownStatus);
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.True(unknown.GetProperty("ambiguous").GetBoolean());
        Assert.Equal("TRANSACTION NOT FOUND", unknown.GetProperty("displayText").GetString());
    }

    [Fact]
    public async Task Cancel_is_acknowledged()
    {
        await using var rig = await Rig.StartAsync();

        var (status, body) = await rig.PostAsync("cancel", "");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Terminal cancellation requested.", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Settlement_closes_the_batch_and_prints_its_report()
    {
        await using var rig = await Rig.StartAsync();
        // Two purchases and one refund give 100 + 50.25 - 10 = 140.25, which is the net total the
        // report must contain, and this is the only settlement on this terminal, so the batch
        // number is 1.
        await rig.PostAsync("purchase", "\"amount\":100,\"transactionId\":\"S1\"");
        await rig.PostAsync("purchase", "\"amount\":50.25,\"transactionId\":\"S2\"");
        await rig.PostAsync("refund", "\"amount\":10,\"transactionId\":\"S3\"");

        var (status, body) = await rig.PostAsync("settlement", "");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("1", body.GetProperty("batchNo").GetString());
        Assert.Contains("NET TOTAL 140.25", body.GetProperty("batchReport").GetString());
        Assert.True(body.GetProperty("printBatchReportApproved").GetBoolean());
        // The text sent for printing must be the very report returned in batchReport.
        Assert.Equal(body.GetProperty("batchReport").GetString(), body.GetProperty("printBatchReportText").GetString());
    }

    [Fact]
    public async Task Declined_purchase_answers_402_and_may_be_retried()
    {
        await using var rig = await Rig.StartAsync();

        // 500.01 is above DeclineAbove, so the terminal declines the purchase and the bridge
        // answers 402.
        var (status, body) = await rig.PostAsync("purchase", "\"amount\":500.01,\"transactionId\":\"D1\"");

        Assert.Equal(HttpStatusCode.PaymentRequired, status);
        Assert.True(body.GetProperty("retryAllowed").GetBoolean());
        Assert.Equal("51", body.GetProperty("isoResponseCode").GetString());
    }

    [Fact]
    public async Task Terminal_error_answers_502_after_a_reset()
    {
        await using var rig = await Rig.StartAsync();
        // The second purchase reuses transaction ID DUP1, which the terminal answers with an error
        // that the bridge turns into 502 with retry allowed.
        await rig.PostAsync("purchase", "\"amount\":5,\"transactionId\":\"DUP1\"");

        var (status, body) = await rig.PostAsync("purchase", "\"amount\":5,\"transactionId\":\"DUP1\"");

        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.True(body.GetProperty("retryAllowed").GetBoolean());
        Assert.Equal("DUPLICATE TRANSACTION", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_stray_byte_before_the_response_frame_is_skipped()
    {
        // A plain listener takes the terminal's place here so that the test controls every byte of
        // the reply.
        using var terminal = new TcpListener(IPAddress.Parse(TerminalAddress), 0);
        terminal.Start();
        var answer = Task.Run(async () =>
        {
            using var client = await terminal.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            int read;
            // Keeps reading until a chunk contains byte 0x03 or the bridge closes the connection,
            // and only then sends the reply.
            while ((read = await stream.ReadAsync(buffer)) > 0 && Array.IndexOf(buffer, (byte)0x03, 0, read) < 0) { }
            // The reply puts byte 0x05 ahead of byte 0x02 and the XML, and the bridge must pass
            // over it and still read the approved result.
            await stream.WriteAsync(Encoding.UTF8.GetBytes("\u0005\u0002<Message><Header><RESULT>APPROVED</RESULT>" +
                "<ISO_RESPONSE_CODE>00</ISO_RESPONSE_CODE><TRANSACTION_ID>K1</TRANSACTION_ID></Header></Message>\u0003"));
        });
        await using var bridge = await PrintBridge.StartAsync();
        // The port is only known once Start has run, because port 0 was asked for.
        var port = ((IPEndPoint)terminal.LocalEndpoint).Port;

        var (status, body) = await bridge.PostAsync("/api/sbg-pos/purchase",
            $"{{\"posAddress\":\"{TerminalAddress}\",\"posPort\":{port},\"amount\":5,\"transactionId\":\"K1\"}}");
        // Awaiting the listener task rethrows any exception raised inside it, so a failure on the
        // terminal side also fails the test.
        await answer;

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(JsonDocument.Parse(body).RootElement.GetProperty("approved").GetBoolean());
    }

    /// <summary>
    /// Each row breaks one rule, and {terminal} is replaced with the test address so that another
    /// field is the one refused. The rows are a loopback address, a non-private address, a zero
    /// amount, a hyphen in the ID, a 32-character ID, port 65536 and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"posAddress\":\"127.0.0.1\",\"amount\":5,\"transactionId\":\"T1\"}", "private LAN IPv4")]
    [InlineData("{\"posAddress\":\"203.0.113.7\",\"amount\":5,\"transactionId\":\"T1\"}", "private LAN IPv4")]
    [InlineData("{\"posAddress\":\"{terminal}\",\"amount\":0,\"transactionId\":\"T1\"}", "greater than zero")]
    [InlineData("{\"posAddress\":\"{terminal}\",\"amount\":5,\"transactionId\":\"T-1\"}", "1 to 30 alphanumeric")]
    [InlineData("{\"posAddress\":\"{terminal}\",\"amount\":5,\"transactionId\":\"T1234567890123456789012345678901\"}", "1 to 30 alphanumeric")]
    [InlineData("{\"posAddress\":\"{terminal}\",\"posPort\":65536,\"amount\":5,\"transactionId\":\"T1\"}", "between 1 and 65535")]
    [InlineData("{\"posAddress\":", "Invalid JSON")]
    public async Task Purchase_requests_are_checked_before_any_terminal_is_called(string json, string message)
    {
        await using var bridge = await PrintBridge.StartAsync();

        var (status, body) = await bridge.PostAsync("/api/sbg-pos/purchase", json.Replace("{terminal}", TerminalAddress));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains(message, body);
    }
}
