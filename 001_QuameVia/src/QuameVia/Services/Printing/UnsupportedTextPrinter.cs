using QuameVia.Models;

namespace QuameVia.Services.Printing;

public sealed class UnsupportedTextPrinter : ITextPrinter
{
    public bool IsSupported => false;

    public PrintJobResponse PrintText(PrintJobRequest request)
    {
        return new PrintJobResponse
        {
            Ok = false,
            Message = "Text printing is available only on supported Windows installations."
        };
    }
}
