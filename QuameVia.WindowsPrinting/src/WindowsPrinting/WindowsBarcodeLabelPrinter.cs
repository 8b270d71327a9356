/*
 * Prints a prepared batch of barcode labels on a Windows printer, one row of side-by-side labels
 * per page. Print resolves the printer with SelectPrinter, sizes a margin-free page to the paper
 * width and one label height, and passes the printer DPI to the prepared job's resolution check.
 * It then lets the PrintPage handler call BarcodeLabelRenderer.RenderPage once per page with a
 * running page counter. RenderPage positions each column, and RenderLabel converts millimetre
 * sizes to device pixels to draw the text fields and bars. Errors raised before printing starts,
 * such as from printer selection, are thrown; spooling outcomes come back as WindowsPrintResult
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.Versioning;
using QuameVia.Labels;
namespace QuameVia.WindowsPrinting;

[SupportedOSPlatform("windows")]
public sealed class WindowsBarcodeLabelPrinter {
    public WindowsPrintResult Print(PreparedBarcodeJob prepared) {
        var job = prepared.Job;
        var printer = SelectPrinter(PrinterSettings.InstalledPrinters.Cast<string>().ToArray(), job.PrinterNameContains);
        using var document = new PrintDocument { PrintController = new StandardPrintController() };
        document.PrinterSettings.PrinterName = printer;
        document.PrinterSettings.Copies = 1;
        document.PrinterSettings.PrintRange = PrintRange.AllPages;
        document.DocumentName = string.IsNullOrWhiteSpace(job.JobName) ? "Dalmetec barcode labels" : job.JobName.Trim();
        document.DefaultPageSettings.Landscape = false;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // PaperSize takes hundredths of an inch, so millimetres are divided by 25.4 and multiplied
        // by 100: a 100 mm width becomes 394 and a 25 mm label height becomes 98.
        document.DefaultPageSettings.PaperSize = new PaperSize("Dalmetec barcode labels",
            (int)Math.Round(job.PaperWidthMm / 25.4 * 100.0),
            (int)Math.Round(job.LabelHeightMm / 25.4 * 100.0));
        // An invalid printer ends the call with a failure result before anything is spooled.
        if (!document.PrinterSettings.IsValid)
            return WindowsPrintResult.Failure("The selected barcode printer is unavailable.", printer);
        using (var measurement = document.PrinterSettings.CreateMeasurementGraphics())
            prepared.ValidateResolution(measurement.DpiX);
        // The handler captures this counter: each PrintPage call renders the current page and
        // advances it, and HasMorePages stays true until the counter reaches prepared.PageCount.
        var page = 0;
        document.PrintPage += (_, args) => {
            var graphics = args.Graphics ?? throw new InvalidOperationException("Printer graphics are unavailable.");
            // Saving and restoring keeps the unit and transform changes from carrying into the
            // next page.
            var state = graphics.Save();
            try {
                graphics.PageUnit = GraphicsUnit.Pixel;
                // Hard margins are in hundredths of an inch while the unit is now pixels, so they
                // are scaled by DPI/100; a hard margin of 12 at 300 DPI shifts by 36 pixels. This
                // moves the origin to the physical paper edge that the zero margins assume.
                graphics.TranslateTransform(
                    -args.PageSettings.HardMarginX * graphics.DpiX / 100f,
                    -args.PageSettings.HardMarginY * graphics.DpiY / 100f);
                BarcodeLabelRenderer.RenderPage(graphics, prepared, page++);
                args.HasMorePages = page < prepared.PageCount;
            } finally { graphics.Restore(state); }
        };
        try {
            document.Print();
            return new WindowsPrintResult {
                Ok = true,
                PrinterUsed = printer,
                Message = $"{prepared.Labels.Count} barcode labels submitted to the Windows spooler."
            };
        } catch (Exception ex) {
            return WindowsPrintResult.Failure(
                "Windows could not complete the barcode job. Check the printer queue before retrying.",
                printer,
                ex);
        }
    }

    /// <summary>
    /// An exact case-insensitive name match wins outright; otherwise the request must be contained
    /// in exactly one installed name, and no match or several matches throw ArgumentException.
    /// </summary>
    public static string SelectPrinter(IEnumerable<string> printers, string requested) {
        var installed = printers.ToArray();
        var exact = installed.FirstOrDefault(p => p.Equals(requested.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var matches = installed.Where(p => p.Contains(requested.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length switch {
            0 => throw new ArgumentException($"Barcode printer '{requested}' was not found. Enter its Windows printer name."),
            1 => matches[0],
            _ => throw new ArgumentException($"More than one printer matches '{requested}'. Enter the full Windows printer name.")
        };
    }
}

public static class BarcodeLabelRenderer {
    /// <summary>
    /// Each page holds one row of up to job.Columns labels, so the final page may be only partly
    /// filled.
    /// </summary>
    public static void RenderPage(Graphics graphics, PreparedBarcodeJob prepared, int page) {
        var job = prepared.Job;
        for (var column = 0; column < job.Columns; column++) {
            // With 3 columns, page 2 and column 1, this gives label 7.
            var index = page * job.Columns + column;
            if (index >= prepared.Labels.Count) break;
            // The state is restored per column so each column's translation starts from the page
            // origin instead of piling up.
            var state = graphics.Save();
            try {
                graphics.PageUnit = GraphicsUnit.Pixel;
                // Column offsets include the gap and are rounded to whole pixels: column 2 of 50
                // mm labels with a 3 mm gap at 203 DPI is 106 mm, which gives 847 pixels.
                graphics.TranslateTransform(
                    (float)Math.Round(column * (job.LabelWidthMm + job.ColumnGapMm) / 25.4 * graphics.DpiX), 0);
                RenderLabel(graphics, prepared.Labels[index], job.LabelWidthMm, job.LabelHeightMm);
            } finally { graphics.Restore(state); }
        }
    }

    /// <summary>
    /// Sizes are converted from millimetres to device pixels, and text rows are placed at fixed
    /// fractions of the label height.
    /// </summary>
    private static void RenderLabel(Graphics g, PreparedBarcodeLabel prepared, double widthMm, double heightMm) {
        var width = (float)(widthMm / 25.4 * g.DpiX);
        var height = (float)(heightMm / 25.4 * g.DpiY);
        var side = 2f / 25.4f * g.DpiX;
        var textWidth = width - 2 * side;
        var label = prepared.Label;
        // Fonts scale against a 55 x 30 mm reference, using the smaller ratio; a 50 x 25 mm label
        // gives min(0.909, 0.833) = 0.833.
        var scale = (float)Math.Min(widthMm / 55.0, heightMm / 30.0);
        // Clipping to the label rectangle stops long text or bars from spilling into the
        // neighbouring column.
        g.SetClip(new RectangleF(0, 0, width, height), CombineMode.Intersect);
        g.TranslateTransform(0, 1.5f / 25.4f * g.DpiY);
        using var small = new Font("Arial", 5.5f * scale, FontStyle.Regular, GraphicsUnit.Point);
        using var bold = new Font("Arial", 8f * scale, FontStyle.Bold, GraphicsUnit.Point);
        using var body = new Font("Arial", 6.5f * scale, FontStyle.Regular, GraphicsUnit.Point);
        // This format is shared by every Draw call; NoWrap with ellipsis trimming keeps each field
        // on one line.
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        Draw(label.SuppRef, small, side, height * 0.10f, textWidth * 0.3f, height * 0.12f);
        Draw(label.Description, small, side + textWidth * 0.32f, height * 0.10f, textWidth * 0.68f, height * 0.12f);
        Draw($"Price {label.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}", bold, side, height * 0.20f, textWidth, height * 0.15f);
        Draw($"Colour {label.Colour}", small, side, height * 0.35f, textWidth * 0.55f, height * 0.10f);
        Draw($"Size {label.Size}", small, side + textWidth * 0.57f, height * 0.35f, textWidth * 0.43f, height * 0.10f);
        // Bar width is a whole number of pixels, with room for 20 extra module widths. For a 50 mm
        // label at 203 DPI, textWidth is about 367.6; with 95 modules that gives floor(367.6 /
        // 115) = 3, a 285-pixel barcode starting at pixel 57.
        var module = (int)Math.Floor(textWidth / (prepared.Modules.Length + 20));
        // Widths below 2 pixels are rejected; the exception leaves through document.Print, and
        // Print's catch returns it as a failure.
        if (module < 2)
            throw new ArgumentException("The barcode does not fit at this printer resolution.");
        var barcodeWidth = prepared.Modules.Length * module;
        var left = (int)Math.Round((width - barcodeWidth) / 2f);
        var top = (int)Math.Round(height * 0.48f);
        var barHeight = (int)Math.Round(height * 0.32f);
        // Turning off smoothing and pixel offset keeps bar edges on whole pixels.
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.None;
        for (var i = 0; i < prepared.Modules.Length; i++)
            if (prepared.Modules[i])
                g.FillRectangle(Brushes.Black, left + i * module, top, module, barHeight);
        // Centring is set only after the upper fields are drawn, so those stay left-aligned and
        // only the number below the bars is centred.
        format.Alignment = StringAlignment.Center;
        Draw(prepared.Ean, body, side, height * 0.83f, textWidth, height * 0.13f);

        // Null becomes empty and line breaks become spaces so that the single-line format applies.
        void Draw(string? value, Font font, float x, float y, float w, float h) {
            g.DrawString((value ?? "").Replace('\r', ' ').Replace('\n', ' '), font, Brushes.Black, new RectangleF(x, y, w, h), format);
        }
    }
}
