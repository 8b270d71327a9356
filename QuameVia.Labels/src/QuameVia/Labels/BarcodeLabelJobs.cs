/*
 * Validates a barcode label job's printer name, label geometry and entries, then expands each
 * entry into one prepared label per copy, with its Code 128 module pattern already encoded. The
 * PreparedBarcodeJob that Prepare returns groups labels into pages of Columns labels each. Given a
 * horizontal DPI, it checks that every distinct barcode still fits with modules at least two whole
 * pixels wide.
 */
using ZXing.OneD;

namespace QuameVia.Labels;

/// <summary>Printer-independent supplied barcode labels.</summary>
public sealed class BarcodeLabelJob
{
    public string? PrinterNameContains { get; set; }
    public string? JobName { get; set; }
    public double LabelWidthMm { get; set; } = 55;
    public double LabelHeightMm { get; set; } = 30;
    public int Columns { get; set; } = 1;
    public double ColumnGapMm { get; set; } = 2;
    /// <summary>
    /// Labels sit side by side with gaps only between them, e.g. 3 columns of 55 mm with a 2 mm gap
    /// give 165 + 4 = 169 mm.
    /// </summary>
    public double PaperWidthMm => LabelWidthMm * Columns + ColumnGapMm * (Columns - 1);
    public List<BarcodeLabel> Labels { get; set; } = [];

    public PreparedBarcodeJob Prepare()
    {
        if (String.IsNullOrWhiteSpace(PrinterNameContains))
            throw new ArgumentException("A barcode printer name is required.");
        if (!Double.IsFinite(LabelWidthMm) || LabelWidthMm is < 20 or > 110 ||
            !Double.IsFinite(LabelHeightMm) || LabelHeightMm is < 15 or > 150 ||
            Columns is not (>= 1 and <= 4) ||
            !Double.IsFinite(ColumnGapMm) || ColumnGapMm is < 0 or > 10 ||
            PaperWidthMm > 300)
        {
            throw new ArgumentException("Invalid label dimensions. Total roll width must not exceed 300 mm.");
        }
        if (Labels is not { Count: >= 1 and <= 1000 })
            throw new ArgumentException("Supply between 1 and 1,000 label entries.");

        var expanded = new List<PreparedBarcodeLabel>();
        foreach (var label in Labels)
        {
            // The running total expanded.Count plus this entry's copies is checked, so the 10,000
            // limit applies to the whole job rather than to each entry.
            if (label is null || label.Copies is < 1 or > 10_000 || expanded.Count + label.Copies > 10_000)
                throw new ArgumentException("A print job may contain at most 10,000 labels, with positive whole copy counts.");
            // Null becomes empty and is then rejected by the length check, and trimming keeps
            // surrounding spaces out of the encoded value.
            var ean = (label.Ean ?? "").Trim();
            if (ean.Length is < 1 or > 80 || ean.Any(c => c < ' ' || c > '~'))
                throw new ArgumentException("Each label needs a Code 128 barcode of 1–80 printable ASCII characters.");
            if (new[] { label.Description, label.SuppRef, label.Colour, label.Size, label.Style }.Any(s => s?.Length > 500))
                throw new ArgumentException("Label text fields must not exceed 500 characters.");
            var modules = new Code128Writer().encode(ean);
            var prepared = new PreparedBarcodeLabel(label, ean, modules);
            // The same prepared instance is added Copies times, so ValidateResolution's Distinct
            // checks it only once.
            for (var i = 0; i < label.Copies; i++) expanded.Add(prepared);
        }
        return new(this, expanded);
    }
}

/// <summary>One barcode label record.</summary>
public sealed class BarcodeLabel
{
    /// <summary>EAN or other Code 128 barcode value.</summary>
    public string? Ean { get; set; }
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public string? SuppRef { get; set; }
    public string? Style { get; set; }
    public string? Colour { get; set; }
    public string? Size { get; set; }
    public int Copies { get; set; } = 1;
}

public sealed record PreparedBarcodeLabel(BarcodeLabel Label, string Ean, bool[] Modules);

public sealed record PreparedBarcodeJob(BarcodeLabelJob Job, IReadOnlyList<PreparedBarcodeLabel> Labels)
{
    /// <summary>
    /// Ceiling division, e.g. 7 labels in 3 columns give (7 + 2) / 3 = 3 pages.
    /// </summary>
    public int PageCount => (Labels.Count + Job.Columns - 1) / Job.Columns;

    public void ValidateResolution(float dpiX)
    {
        if (!Single.IsFinite(dpiX) || dpiX <= 0) throw new ArgumentException("Invalid printer resolution.");
        // Label width less 4 mm, in pixels, e.g. 55 mm at 203 DPI gives 51 / 25.4 * 203 ≈ 407.6.
        var contentWidthPixels = (Job.LabelWidthMm - 4) / 25.4 * dpiX;
        foreach (var label in Labels.Distinct())
        {
            // Ten extra modules are reserved on each side, and the result is floored to whole
            // pixels, e.g. a 68-module pattern gives floor(407.6 / 88) = 4, which passes.
            var modulePixels = Math.Floor(contentWidthPixels / (label.Modules.Length + 2 * 10));
            if (modulePixels < 2)
                throw new ArgumentException($"Barcode '{label.Ean}' is too wide for this label at {dpiX:0} DPI. Use a wider label or a higher-resolution printer.");
        }
    }
}
