/*
 * Sets up shared test helpers: a printer that records text and label jobs, socket helpers, and a
 * wrapper that runs the real LocalBridgeServer on loopback. The printer can be told to fail or to
 * report no printing support. PrintBridge gets its port from TestNet.FreePort and uses
 * RecordingPrinter unless another printer is passed. It points its HttpClient at the server's
 * BaseUrl. Use StartAsync rather than the constructor, so the server is listening before Http
 * sends anything, and dispose the bridge to stop it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using QuameVia.Labels;
using QuameVia.Models;
using QuameVia.Services;
using QuameVia.Services.Printing;

namespace QuameVia.Tests;

/// <summary>The printer device's stand-in: records what would go to the Windows spooler.</summary>
internal sealed class RecordingPrinter : ITextPrinter, IBarcodeLabelPrinter
{
    /// <summary>
    /// A request is added before the answer is built, so tests can inspect it even when Fails makes
    /// the print fail.
    /// </summary>
    public List<PrintJobRequest> TextJobs { get; } = [];
    public List<PreparedBarcodeJob> LabelJobs { get; } = [];
    /// <summary>
    /// When true, both print methods still record the job but answer Ok = false with the
    /// unavailable-printer message.
    /// </summary>
    public bool Fails { get; set; }
    /// <summary>
    /// Passed out through GetHealth as PrintingSupported.
    /// </summary>
    public bool IsSupported { get; set; } = true;

    public PrintJobResponse PrintText(PrintJobRequest request)
    {
        TextJobs.Add(request);
        return Answer(request.PrinterNameContains);
    }

    public PrintJobResponse PrintLabels(PreparedBarcodeJob job)
    {
        LabelJobs.Add(job);
        // The printer name is read from the wrapped job and echoed back as PrinterUsed.
        return Answer(job.Job.PrinterNameContains);
    }

    public PrintBridgeHealth GetHealth() => new() { PrintingSupported = IsSupported, Message = "Recording printer ready." };

    public PrintBridgeVersion GetVersion() => new();

    /// <summary>
    /// Shared by both print methods; PrinterUsed echoes the requested name filter whether the print
    /// succeeds or fails.
    /// </summary>
    private PrintJobResponse Answer(string? printer) => Fails
        ? new PrintJobResponse { Ok = false, Message = "The selected Windows printer is unavailable.", PrinterUsed = printer }
        : new PrintJobResponse { Ok = true, Message = "Print job submitted to the Windows spooler.", PrinterUsed = printer };
}

/// <summary>A text-only printer double (no barcode label support).</summary>
internal sealed class TextOnlyPrinter : ITextPrinter
{
    public bool IsSupported => true;
    /// <summary>
    /// Succeeds and keeps nothing, for tests that need a printer without IBarcodeLabelPrinter.
    /// </summary>
    public PrintJobResponse PrintText(PrintJobRequest request) => new() { Ok = true };
    public PrintBridgeHealth GetHealth() => new();
    public PrintBridgeVersion GetVersion() => new();
}

/// <summary>
/// The module initializer runs before any test code in this assembly, so the app's data under
/// XDG_DATA_HOME goes to a new temp folder.
/// </summary>
internal static class TestNet
{
    /// <summary>Keeps the app data folder (device identity, secure storage) of the test run private.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UsePrivateAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("quamevia-tests").FullName);

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port. The listener is disposed on return, so
    /// the port is only known free at that moment.
    /// </summary>
    public static int FreePort(IPAddress? address = null)
    {
        using var listener = new TcpListener(address ?? IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Sends raw bytes and returns the whole raw HTTP answer.</summary>
    public static async Task<string> RawAsync(string baseUrl, string request)
    {
        var uri = new Uri(baseUrl);
        using var client = new TcpClient();
        await client.ConnectAsync(uri.Host, uri.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        // Closing the send side marks the request as complete; ReadToEndAsync then collects status
        // line, headers and body until the server closes the connection.
        client.Client.Shutdown(SocketShutdown.Send);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}

/// <summary>The real print bridge on a free loopback port, with a printer double.</summary>
internal sealed class PrintBridge : IAsyncDisposable
{
    public PrintBridge(ITextPrinter? printer = null, LocalBridgeSecurityOptions? security = null)
    {
        Printer = printer ?? new RecordingPrinter();
        // Activity is already set here because property initializers run before the constructor
        // body.
        Server = new LocalBridgeServer(
            NullLogger<LocalBridgeServer>.Instance,
            new LocalBridgeOptions { Host = "127.0.0.1", Port = TestNet.FreePort() },
            security ?? new LocalBridgeSecurityOptions(),
            Printer,
            Activity,
            new SbgPosTerminalClient(NullLogger<SbgPosTerminalClient>.Instance));
        Http = new HttpClient { BaseAddress = new Uri(Server.BaseUrl) };
    }

    public ITextPrinter Printer { get; }
    /// <summary>
    /// Throws InvalidCastException when the bridge was built with another printer type, such as
    /// TextOnlyPrinter.
    /// </summary>
    public RecordingPrinter Recorder => (RecordingPrinter)Printer;
    public BridgeActivityService Activity { get; } = new();
    public LocalBridgeServer Server { get; }
    public HttpClient Http { get; }

    public static async Task<PrintBridge> StartAsync(ITextPrinter? printer = null, LocalBridgeSecurityOptions? security = null)
    {
        var bridge = new PrintBridge(printer, security);
        await bridge.Server.StartAsync();
        return bridge;
    }

    public async Task<(HttpStatusCode Status, string Body)> PostAsync(string path, string json)
    {
        // HttpClient.PostAsync does not throw on error status codes, so tests get 4xx and 5xx
        // answers as values. The response is disposed only after its body is read.
        using var response = await Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed first so no new requests reach the server while it stops.
        Http.Dispose();
        await Server.StopAsync();
    }
}
