/*
 * Adapts Windows printing to the bridge's text and barcode label printer interfaces. Each printer
 * result becomes a PrintJobResponse with its success flag, message and printer used. Failures that
 * carry an exception are logged, while the response never includes the exception.
 */
using Microsoft.Extensions.Logging;
using QuameVia.Labels;
using QuameVia.Models;
using QuameVia.WindowsPrinting;

namespace QuameVia.Services.Printing;

public sealed class WindowsTextPrinterAdapter : ITextPrinter, IBarcodeLabelPrinter
{
    private readonly ILogger<WindowsTextPrinterAdapter> _logger;
    private readonly WindowsTextPrinter _inner = new();

    public WindowsTextPrinterAdapter(ILogger<WindowsTextPrinterAdapter> logger)
    {
        _logger = logger;
    }

    public bool IsSupported => true;

    public PrintBridgeHealth GetHealth() => new() { PrintingSupported = true, Message = "Print bridge is ready." };

    public PrintBridgeVersion GetVersion() => new();

    public PrintJobResponse PrintLabels(PreparedBarcodeJob job)
    {
        // Label printing creates a new printer object for each job, while text printing reuses the
        // single instance held in _inner.
        var result = new WindowsBarcodeLabelPrinter().Print(job);
        // Logged whenever an exception is present, even if the result reports success; text
        // printing below logs only when the job failed.
        if (result.Error is not null)
            _logger.LogError(result.Error, "Barcode label printing failed on {PrinterName}.", result.PrinterUsed);

        return new PrintJobResponse
        {
            Ok = result.Ok,
            Message = result.Message,
            PrinterUsed = result.PrinterUsed
        };
    }

    public PrintJobResponse PrintText(PrintJobRequest request)
    {
        var result = _inner.PrintText(request.Content, request.PrinterNameContains, request.JobName);
        if (!result.Ok && result.Error is not null)
            _logger.LogError(result.Error, "Windows could not submit print job {JobName} to printer {PrinterName}.",
                request.JobName, result.PrinterUsed);

        return new PrintJobResponse
        {
            Ok = result.Ok,
            Message = result.Message,
            PrinterUsed = result.PrinterUsed
        };
    }
}
