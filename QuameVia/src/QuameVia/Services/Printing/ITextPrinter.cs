/*
 * Contract for a text printer: reports support, prints a request, and exposes health and version.
 */
using QuameVia.Models;

namespace QuameVia.Services.Printing;

public interface ITextPrinter
{
    bool IsSupported { get; }
    PrintJobResponse PrintText(PrintJobRequest request);
    PrintBridgeHealth GetHealth();
    PrintBridgeVersion GetVersion();
}
