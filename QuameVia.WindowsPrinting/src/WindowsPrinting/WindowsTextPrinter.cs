/*
 * Prints plain text on a Windows printer and spreads the lines over as many pages as needed.
 * PrintText resolves the printer, builds a PrintDocument with small margins and gives RenderPage a
 * PrintState holding the split lines; RenderPage then runs once per page. The state's line index
 * and header count persist between those calls, so each page resumes where the previous one
 * stopped. The first two non-empty lines are centred in their own fonts, and FitFont shrinks each
 * group of lines so its widest line fits the printable width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.Versioning;

namespace QuameVia.WindowsPrinting;

[SupportedOSPlatform("windows")]
public sealed class WindowsTextPrinter
{
    public WindowsPrintResult PrintText(string content, string? printerNameContains, string? jobName)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return WindowsPrintResult.Failure("Print content is required.");
        }

        var printerName = ResolvePrinterName(printerNameContains);
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return WindowsPrintResult.Failure("No Windows printer is configured.");
        }

        using var document = new PrintDocument { PrintController = new StandardPrintController() };
        document.PrinterSettings.PrinterName = printerName;
        document.DocumentName = string.IsNullOrWhiteSpace(jobName) ? "Dalmetec Print Job" : jobName.Trim();
        // Margins are in hundredths of an inch, so this is 0.05 inch on every side.
        document.DefaultPageSettings.Margins = new Margins(5, 5, 5, 5);

        if (!document.PrinterSettings.IsValid)
        {
            return WindowsPrintResult.Failure("The selected Windows printer is unavailable.", printerName);
        }

        // Converting CRLF and lone CR to LF means the split below yields one entry per visual
        // line, blank lines included.
        var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
        var state = new PrintState
        {
            Lines = normalized.Split('\n')
        };

        // The handler is kept in a variable so the finally block can detach it after printing.
        PrintPageEventHandler handler = (_, eventArgs) => RenderPage(eventArgs, state);
        document.PrintPage += handler;

        try
        {
            document.Print();
            return new WindowsPrintResult { Ok = true, Message = "Print job submitted to the Windows spooler.", PrinterUsed = printerName };
        }
        catch (InvalidPrinterException)
        {
            return WindowsPrintResult.Failure("The selected Windows printer is unavailable.", printerName);
        }
        catch (Exception ex)
        {
            return WindowsPrintResult.Failure("Windows could not submit the print job.", printerName, ex);
        }
        finally
        {
            document.PrintPage -= handler;
        }
    }

    /// <summary>
    /// Returns the first installed printer whose name contains the trimmed substring; with no
    /// substring or no match it falls back to the default printer, and returns null if that is
    /// invalid or unnamed.
    /// </summary>
    private static string? ResolvePrinterName(string? preferredSubstring)
    {
        if (!string.IsNullOrWhiteSpace(preferredSubstring))
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.Contains(preferredSubstring.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return printer;
                }
            }
        }

        var defaults = new PrinterSettings();
        return defaults.IsValid && !string.IsNullOrWhiteSpace(defaults.PrinterName)
            ? defaults.PrinterName
            : null;
    }

    private static void RenderPage(PrintPageEventArgs eventArgs, PrintState state)
    {
        var graphics = eventArgs.Graphics
            ?? throw new InvalidOperationException("Windows did not provide a graphics surface for the print page.");
        // Intersect the requested receipt margin with the physical printer's printable area.
        var bounds = RectangleF.Intersect(eventArgs.MarginBounds, eventArgs.PageSettings.PrintableArea);
        // MarginBounds are relative to the page edge; graphics coordinates start at the hard margin.
        bounds.Offset(-eventArgs.PageSettings.HardMarginX, -eventArgs.PageSettings.HardMarginY);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidOperationException("The selected paper has no printable area within the margins.");
        }

        // Moves the text left by up to 100/25.4 hundredths of an inch (1 mm), but never past x =
        // 0: a left edge at 2 shifts by 2, and one at 5 shifts by about 3.94.
        bounds.Offset(-Math.Min(100f / 25.4f, Math.Max(0, bounds.Left)), 0);

        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip;
        // Fonts are sized from all lines, not just this page, so every page uses the same sizes.
        var nonEmptyLines = state.Lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        var headerLines = nonEmptyLines.Take(2).ToArray();
        var bodyLines = nonEmptyLines.Skip(2).ToArray();
        using var bodyFont = FitFont(graphics, bodyLines, 9f, FontStyle.Bold, bounds.Width, format);
        using var headerFont = FitFont(graphics, headerLines.Take(1), 14f, FontStyle.Bold, bounds.Width, format);
        using var detailFont = FitFont(graphics, headerLines.Skip(1), 11f, FontStyle.Bold, bounds.Width, format);

        var y = bounds.Top;
        var bottom = bounds.Bottom;
        // A blank line still advances y by one body-font line height.
        while (state.LineIndex < state.Lines.Length)
        {
            var line = state.Lines[state.LineIndex] ?? string.Empty;
            var isNonEmpty = !string.IsNullOrWhiteSpace(line);
            var font = bodyFont;
            var x = bounds.Left;
            // The header count lives in the shared state, so headers are only the first two
            // non-empty lines of the whole text, not of each page.
            var header = isNonEmpty && state.NonEmptyHeaderLinesUsed < 2;
            if (header)
            {
                font = state.NonEmptyHeaderLinesUsed == 0 ? headerFont : detailFont;
                var width = graphics.MeasureString(line, font, int.MaxValue, format).Width;
                x += MathF.Max(0, (bounds.Width - width) / 2);
            }
            var lineHeight = font.GetHeight(graphics);
            // When a line does not fit, LineIndex is left unchanged so that this line starts the
            // next page.
            if (y + lineHeight > bottom)
            {
                eventArgs.HasMorePages = true;
                return;
            }

            graphics.DrawString(line, font, Brushes.Black, new PointF(x, y), format);
            y += lineHeight;
            if (header)
            {
                state.NonEmptyHeaderLinesUsed++;
            }
            state.LineIndex++;
        }

        eventArgs.HasMorePages = false;
    }

    private static Font FitFont(
        Graphics graphics,
        IEnumerable<string> lines,
        float preferredSize,
        FontStyle style,
        float availableWidth,
        StringFormat format)
    {
        // The temporary font is used only for measuring and is disposed here; the returned font
        // belongs to the caller.
        using var preferred = new Font(FontFamily.GenericMonospace, preferredSize, style);
        var widest = lines
            .Select(line => graphics.MeasureString(line, preferred, int.MaxValue, format).Width)
            .DefaultIfEmpty(0)
            .Max();
        // Shrinks the font and never enlarges it: a widest line of 400 with 301 available gives
        // scale 0.75, so 9 points becomes 6.75. No lines or zero width keep the preferred size.
        var scale = widest > 0 ? Math.Min(1f, (availableWidth - 1f) / widest) : 1f;
        return new Font(FontFamily.GenericMonospace, preferredSize * scale, style);
    }

    /// <summary>
    /// LineIndex is the next line to draw; NonEmptyHeaderLinesUsed counts headers drawn so far, up
    /// to 2.
    /// </summary>
    private sealed class PrintState
    {
        public string[] Lines { get; init; } = Array.Empty<string>();
        public int LineIndex { get; set; }
        public int NonEmptyHeaderLinesUsed { get; set; }
    }
}
