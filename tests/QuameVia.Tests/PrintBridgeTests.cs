/*
 * Exercises the print bridge's HTTP routes through PrintBridge, whose default printer records each
 * job in Recorder, and tests ZebraRawPrinter directly over a local socket. Each test starts its
 * own bridge, posts JSON and checks the status code together with the text or label jobs that were
 * recorded. Some tests swap in a failing printer, a text-only printer or tighter security options
 * to reach the 500, 501 and 413 answers. Others cover origin checks, CORS preflight, unknown
 * routes and a malformed request line sent over a raw connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QuameVia.Models;
using QuameVia.Services.Printing;

namespace QuameVia.Tests;

public sealed class PrintBridgeTests
{
    /// <summary>
    /// Added to every slip payload, so the slip test can check that each job targets this printer
    /// name.
    /// </summary>
    private const string Printer = "\"printerNameContains\":\"Pitman\"";

    [Fact]
    public async Task Raw_text_reaches_the_printer()
    {
        await using var bridge = await PrintBridge.StartAsync();

        var (status, body) = await bridge.PostAsync("/api/print", "{\"content\":\"Hello till\",\"printerNameContains\":\"Pitman\",\"jobName\":\"Test\"}");

        Assert.Equal(HttpStatusCode.OK, status);
        // The answer names the printer that was used, taken from printerNameContains.
        Assert.Contains("\"printerUsed\":\"Pitman\"", body);
        var job = Assert.Single(bridge.Recorder.TextJobs);
        Assert.Equal(("Hello till", "Pitman", "Test"), (job.Content, job.PrinterNameContains, job.JobName));
    }

    [Fact]
    public async Task Zebra_printer_that_sends_no_reply_gives_an_empty_reply_after_the_read_timeout()
    {
        // The listener accepts the connection but never writes, so the client must give up reading
        // after the 300 passed in. WaitAsync fails the test if the client has not returned within
        // 2 seconds.
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var accepted = printer.AcceptTcpClientAsync();

        var reply = await new ZebraRawPrinter()
            .SendAndReceiveAsync("127.0.0.1", ((IPEndPoint)printer.LocalEndpoint).Port, "^XA^XZ", 300)
            .WaitAsync(TimeSpan.FromSeconds(2));

        Assert.Equal("", reply);
        // The bytes sent are still waiting on the accepted connection after the client has
        // returned, which shows the command was written before the read gave up.
        using var client = await accepted;
        var buffer = new byte[64];
        Assert.Equal("^XA^XZ", Encoding.UTF8.GetString(buffer, 0, await client.GetStream().ReadAsync(buffer)));
    }

    /// <summary>
    /// Each row gives a route, a JSON body, the expected job name and text the printed slip must
    /// contain. Amounts sent as 80.5 or 1234.5 are expected as 80.50 and 1234.50, and the credit
    /// note row sets its own jobName in the body.
    /// </summary>
    public static TheoryData<string, string, string, string[]> Slips => new()
    {
        { "/api/print-invoice", "{\"header\":{\"invoiceNo\":\"INV1001\",\"branchName\":\"Main Street\",\"customerFirstName\":\"Thandi\",\"totalAt\":115,\"vat\":15},\"lines\":[{\"line\":1,\"description\":\"Blue Mug\",\"quantity\":2,\"price\":57.5,\"lineTotalAt\":115}],\"payments\":[{\"description\":\"Cash\",\"amount\":115}]," + Printer + "}",
            "INV INV1001", ["INV1001", "Main Street", "Blue Mug", "Cash"] },
        { "/api/print-quotation", "{\"header\":{\"invoiceNo\":\"Q77\",\"branchName\":\"Main Street\",\"totalAt\":40},\"lines\":[{\"line\":1,\"description\":\"Red Kettle\",\"quantity\":1,\"price\":40,\"lineTotalAt\":40}]," + Printer + "}",
            "QTE Q77", ["Q77", "Red Kettle"] },
        { "/api/print-credit-note", "{\"header\":{\"creditNoteNo\":\"CN12\",\"invoiceNo\":\"INV9\",\"customerFirstName\":\"Sipho\",\"creditValue\":80.5,\"creditBalance\":20},\"jobName\":\"Credit\"," + Printer + "}",
            "Credit", ["CN12", "INV9", "80.50"] },
        { "/api/print-debtor-receipt", "{\"header\":{\"receiptNo\":\"R55\",\"customerFirstName\":\"Lerato\",\"openingBalance\":300,\"amountPaid\":120,\"newBalance\":180},\"allocations\":[{\"invoiceNo\":\"INV2\",\"amountAllocated\":120}],\"payments\":[{\"description\":\"Card\",\"amount\":120}]," + Printer + "}",
            "RCPT R55", ["R55", "Lerato", "Card", "120.00"] },
        { "/api/print-gift-note", "{\"header\":{\"giftNoteNo\":\"G8\",\"invoiceNo\":\"INV3\"},\"lines\":[{\"line\":1,\"description\":\"Silk Scarf\",\"quantity\":1}]," + Printer + "}",
            "GIFT G8", ["G8", "INV3"] },
        { "/api/print-layby-receipt", "{\"header\":{\"invoiceNo\":\"LB4\",\"customerName\":\"Zanele\",\"amountPaid\":50,\"totalPaid\":150,\"remainingBalance\":250},\"payments\":[{\"description\":\"Cash\",\"amount\":50}]," + Printer + "}",
            "LAYBY LB4", ["LB4", "Zanele", "250.00"] },
        { "/api/print-ibt", "{\"header\":{\"ibtNo\":\"IBT6\",\"branchName\":\"Main Street\",\"branchToName\":\"Harbour Mall\"},\"lines\":[{\"line\":1,\"ean\":\"6001\",\"description\":\"Candle\",\"quantity\":12}]," + Printer + "}",
            "IBT IBT6", ["IBT6", "Harbour Mall", "Candle"] },
        { "/api/print-pick", "{\"header\":{\"pickNo\":\"P3\",\"customerName\":\"Acme\",\"orderNumber\":\"SO42\"},\"lines\":[{\"line\":1,\"ean\":\"6002\",\"description\":\"Lamp\",\"quantity\":3}]," + Printer + "}",
            "PICK SLIP P3", ["P3", "SO42", "Lamp"] },
        { "/api/print-shift-close", "{\"header\":{\"branchName\":\"Main Street\",\"shiftNo\":\"S21\",\"cashier\":\"Nomsa\"},\"sales\":{\"totalSales\":1234.5,\"cashSales\":600},\"generalInfo\":{\"transactionCount\":17},\"reconciliation\":[{\"label\":\"Cash\",\"expected\":600,\"actual\":590,\"difference\":-10}],\"paymentBreakdown\":[{\"payType\":\"Card\",\"amount\":634.5}]," + Printer + "}",
            "SHIFT CLOSE S21", ["S21", "Nomsa", "1234.50", "634.50"] },
        { "/api/print-pay-out", "{\"header\":{\"branchName\":\"Main Street\",\"payOutNo\":\"PO9\",\"type\":\"Petty cash\",\"amount\":75,\"supplier\":\"Milk Co\"}," + Printer + "}",
            "PAYOUT PO9", ["PO9", "Milk Co", "75.00"] },
    };

    [Theory]
    [MemberData(nameof(Slips))]
    public async Task Each_slip_route_formats_its_slip_for_the_printer(string route, string json, string jobName, string[] expectedText)
    {
        await using var bridge = await PrintBridge.StartAsync();

        var (status, body) = await bridge.PostAsync(route, json);

        // The body is passed as the failure message, so a refused slip shows the bridge's reason.
        Assert.True(status == HttpStatusCode.OK, body);
        var job = Assert.Single(bridge.Recorder.TextJobs);
        Assert.Equal("Pitman", job.PrinterNameContains);
        Assert.Equal(jobName, job.JobName);
        foreach (var text in expectedText)
            Assert.Contains(text, job.Content);
    }

    [Fact]
    public async Task Barcode_labels_reach_the_label_printer_with_copies_expanded()
    {
        await using var bridge = await PrintBridge.StartAsync();

        // One label with 3 copies over 2 columns gives 3 recorded labels on ceil(3 / 2) = 2 pages.
        var (status, body) = await bridge.PostAsync("/api/print-barcode-labels",
            "{\"printerNameContains\":\"Zebra\",\"columns\":2,\"labels\":[{\"ean\":\"6001234567890\",\"description\":\"Mug\",\"price\":59.99,\"copies\":3}]}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("\"ok\":true", body);
        var job = Assert.Single(bridge.Recorder.LabelJobs);
        Assert.Equal(3, job.Labels.Count);
        Assert.Equal(2, job.PageCount);
        Assert.All(job.Labels, label => Assert.Equal("6001234567890", label.Ean));
    }

    [Fact]
    public async Task Health_and_version_answer()
    {
        await using var bridge = await PrintBridge.StartAsync();

        var health = JsonDocument.Parse(await bridge.Http.GetStringAsync("/health")).RootElement;
        var version = JsonDocument.Parse(await bridge.Http.GetStringAsync("/api/version")).RootElement;

        Assert.Equal("Recording printer ready.", health.GetProperty("message").GetString());
        Assert.True(health.GetProperty("printingSupported").GetBoolean());
        Assert.Equal("Bridge", version.GetProperty("product").GetString());
        Assert.Contains("/api/print-invoice", version.GetProperty("endpoints").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains("Pick slips", version.GetProperty("capabilities").EnumerateArray().Select(e => e.GetString()));
    }

    /// <summary>
    /// Each payload is refused with 400 and no job is recorded. The shift close route needs header,
    /// sales and generalInfo together, and label text is refused by the same printable-ASCII rule
    /// that Prepare applies.
    /// </summary>
    [Theory]
    [InlineData("/api/print-invoice", "{\"header\":", "Invalid JSON payload.")]
    [InlineData("/api/print-invoice", "{\"lines\":[]}", "Header is required.")]
    [InlineData("/api/print-shift-close", "{\"header\":{\"shiftNo\":\"S1\"}}", "Header, Sales, and GeneralInfo are required.")]
    [InlineData("/api/print", "{\"jobName\":\"x\"}", "Property 'content' is required.")]
    [InlineData("/api/print-barcode-labels", "{\"printerNameContains\":\"Zebra\",\"labels\":[{\"ean\":\"caf\u00e9\"}]}", "printable ASCII")]
    public async Task Bad_payloads_are_refused_with_400(string route, string json, string message)
    {
        await using var bridge = await PrintBridge.StartAsync();

        var (status, body) = await bridge.PostAsync(route, json);

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains(message, body);
        Assert.Empty(bridge.Recorder.TextJobs);
        Assert.Empty(bridge.Recorder.LabelJobs);
    }

    [Fact]
    public async Task Printer_failure_answers_500()
    {
        // With Fails set the printer throws, and the bridge answers 500 with a message containing
        // "unavailable"; this payload has no printer name and still reaches the printer.
        await using var bridge = await PrintBridge.StartAsync(new RecordingPrinter { Fails = true });

        var (status, body) = await bridge.PostAsync("/api/print-pay-out", "{\"header\":{\"payOutNo\":\"PO1\",\"amount\":5}}");

        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("unavailable", body);
    }

    [Fact]
    public async Task Labels_on_a_printer_without_label_support_answer_501()
    {
        // This printer supports text but not labels, so the label route answers 501 for an
        // otherwise valid job.
        await using var bridge = await PrintBridge.StartAsync(new TextOnlyPrinter());

        var (status, _) = await bridge.PostAsync("/api/print-barcode-labels", "{\"printerNameContains\":\"Zebra\",\"labels\":[{\"ean\":\"1\"}]}");

        Assert.Equal(HttpStatusCode.NotImplemented, status);
    }

    [Fact]
    public async Task Disallowed_origin_is_forbidden_but_public_health_still_answers()
    {
        await using var bridge = await PrintBridge.StartAsync();
        // The Origin header set here goes with every later request from this client. The print
        // route and admin health are refused, while public health still answers 200 and gets no
        // CORS header.
        bridge.Http.DefaultRequestHeaders.Add("Origin", "https://evil.example");

        var (status, body) = await bridge.PostAsync("/api/print", "{\"content\":\"x\"}");
        using var health = await bridge.Http.GetAsync("/health");
        using var adminHealth = await bridge.Http.GetAsync("/api/admin/health");

        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Contains("OriginForbidden", body);
        Assert.Empty(bridge.Recorder.TextJobs);
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, adminHealth.StatusCode);
        Assert.False(health.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task Preflight_from_an_allowed_origin_gets_cors_headers()
    {
        // The added origin is accepted, and because the preflight also asks for private network
        // access, the answer grants it with "true".
        await using var bridge = await PrintBridge.StartAsync(security: new LocalBridgeSecurityOptions { AdditionalAllowedOrigins = ["https://shop.example"] });

        using var request = new HttpRequestMessage(HttpMethod.Options, "/api/print");
        request.Headers.Add("Origin", "https://shop.example");
        request.Headers.Add("Access-Control-Request-Private-Network", "true");
        using var response = await bridge.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("https://shop.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
    }

    [Fact]
    public async Task Unknown_route_answers_404()
    {
        await using var bridge = await PrintBridge.StartAsync();

        var (status, _) = await bridge.PostAsync("/api/print-menu", "{}");

        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    [Fact]
    public async Task Body_over_the_limit_answers_413()
    {
        // The body is 12 + 100 + 2 = 114 bytes, which is over the 64-byte limit, so it is refused
        // with 413 and nothing is printed.
        await using var bridge = await PrintBridge.StartAsync(security: new LocalBridgeSecurityOptions { MaxRequestBodyBytes = 64 });

        var (status, _) = await bridge.PostAsync("/api/print", "{\"content\":\"" + new string('x', 100) + "\"}");

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, status);
        Assert.Empty(bridge.Recorder.TextJobs);
    }

    [Fact]
    public async Task Malformed_request_line_answers_400()
    {
        await using var bridge = await PrintBridge.StartAsync();

        // The request line has no HTTP version. HttpClient always sends a well-formed line, so a
        // raw connection is needed to send this.
        var answer = await TestNet.RawAsync(bridge.Server.BaseUrl, "GET /health\r\nHost: x\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 400", answer);
        Assert.Contains("request line is invalid", answer);
    }
}
