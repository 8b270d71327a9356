/*
 * Stands in as the text printer where printing is not supported. It reports itself unsupported,
 * gives a health message saying so, and fails every print request without printing anything.
 */
using QuameVia.Models;

namespace QuameVia.Services.Printing;

public sealed class UnsupportedTextPrinter : ITextPrinter
{
    public bool IsSupported => false;

    public PrintBridgeHealth GetHealth() => new()
    {
        Message = "Print bridge is running; text printing is available only on supported Windows installations."
    };

    public PrintBridgeVersion GetVersion() => new();

    public PrintJobResponse PrintText(PrintJobRequest request)
    {
        return new PrintJobResponse
        {
            Ok = false,
            Message = "Text printing is available only on supported Windows installations."
        };
    }
}
