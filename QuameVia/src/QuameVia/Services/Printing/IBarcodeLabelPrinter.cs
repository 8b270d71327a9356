/*
 * Contract that prints a prepared barcode label job synchronously and returns a print response.
 */
using QuameVia.Labels;
using QuameVia.Models; 

namespace QuameVia.Services.Printing;

public interface IBarcodeLabelPrinter
{
    PrintJobResponse PrintLabels(PreparedBarcodeJob job);
}
