using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

/// <summary>
/// Formats slips 40 characters wide. Every line builder clips or wraps to that width.
/// </summary>
public static class InvoiceSlipFormatter
{
    // Widen this if you have wider columns (e.g. 41).
    private const int LabelColumnWidth = 14;

    /// <summary>
    /// Builds the customer invoice slip text.
    /// Pure formatting — no I/O, no printing. Safe to unit test in isolation.
    /// </summary>
    public static string BuildInvoiceSlipText(
        InvoiceHeaderDto header,
        IReadOnlyList<InvoiceLineDto> lines,
        IReadOnlyList<InvoicePaymentDto> payments)
    {
        var sb = new StringBuilder();

        // 1. Header — branch name, slip type heading, branch address, VAT no, CRN.
        var branchName = string.IsNullOrWhiteSpace(header.BranchName) ? "BRANCH" : header.BranchName.Trim();
        branchName = Truncate(branchName, 40);
        // A null sale mode falls through to "TAX INVOICE". ToUpperInvariant makes the codes
        // case-insensitive.
        var slipHeading = header.SaleModeAtPost?.ToUpperInvariant() switch
        {
            "LBY" => "LAY-BUY SLIP",
            "DTR" => "DEBTOR SALE",
            _ => "TAX INVOICE"
        };

        sb.AppendLine(branchName);
        sb.AppendLine(slipHeading);

        if (!string.IsNullOrWhiteSpace(header.BranchAddress))
        {
            foreach (var addrLine in WrapText(header.BranchAddress, 40))
                sb.AppendLine(addrLine);
        }

        if (!string.IsNullOrWhiteSpace(header.CompanyVatNo))
            sb.AppendLine(ClipRight(LabelValueLeft("VAT No", header.CompanyVatNo), 40));

        if (!string.IsNullOrWhiteSpace(header.CompanyCrn))
            sb.AppendLine(ClipRight(LabelValueLeft("CRN", header.CompanyCrn), 40));

        sb.AppendLine();

        // 2. Customer details — reference and customer number first, then company, name and the conditional rows.
        var customerName = string.Join(
            " ",
            new[] { header.CustomerFirstName, header.CustomerSurname }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(header.InvoiceNo))
            sb.AppendLine(ClipRight(LabelValueLeft("Ref No", header.InvoiceNo), 40));

        // Null or non-positive CustomerId skips the row. The printed value is CustomerNo, not the
        // id.
        if (header.CustomerId is > 0)
            sb.AppendLine(ClipRight(LabelValueLeft("Cust No", header.CustomerNo), 40));

        // Trimmed here so the name comparison below ignores surrounding spaces.
        var company = header.CustomerCompany?.Trim();
        if (!string.IsNullOrWhiteSpace(company))
        {
            sb.AppendLine("Company:");
            foreach (var companyLine in WrapText(company, 40))
                sb.AppendLine(companyLine);
        }

        // The name is skipped when it just repeats the company.
        if (!string.IsNullOrWhiteSpace(customerName) &&
            !string.Equals(customerName.Trim(), company, StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine(ClipRight(LabelValueLeft("Name", customerName), 40));
        }

        if (!string.IsNullOrWhiteSpace(header.CustomerCrn))
        {
            sb.AppendLine("Company Reg No:");
            foreach (var crnLine in WrapText(header.CustomerCrn.Trim(), 40))
                sb.AppendLine(crnLine);
        }

        if (!string.IsNullOrWhiteSpace(header.CustomerVatNo))
            sb.AppendLine(ClipRight(LabelValueLeft("Cust Vat No", header.CustomerVatNo), 40));

        if (!string.IsNullOrWhiteSpace(header.CustomerPassport))
            sb.AppendLine(ClipRight(LabelValueLeft("Passport No", header.CustomerPassport), 40));

        if (!string.IsNullOrWhiteSpace(header.CustomerAddress))
        {
            sb.AppendLine("Customer Address:");
            foreach (var addrLine in WrapText(header.CustomerAddress, 40))
                sb.AppendLine(addrLine);
        }

        // 3. Document date / time / assistant.
        var dateStr = header.Date?.ToString("dd/MM/yyyy") ?? "";
        var timeStr = header.PrintTime.ToString("HH:mm:ss");

        sb.AppendLine(ClipRight(LabelValueLeft("Date", dateStr), 40));
        sb.AppendLine(ClipRight(LabelValueLeft("Time", timeStr), 40));

        var employeeName = string.Join(
            " ",
            new[] { header.EmployeeFirstName, header.EmployeeSurname }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(employeeName))
            sb.AppendLine(ClipRight(LabelValueLeft("Assistant", employeeName), 40));

        sb.AppendLine(new string('-', 40));

        // 4. Lines — EAN + description on one line (columns 1-40 fixed), then a
        //    right-aligned numeric tail clipped to 40 chars, then a per-line
        //    line-total. This keeps the whole block fixed-column.
        decimal totalUnits = 0;
        // The discount total comes from the header and is not summed from LineDiscount.
        decimal invoiceDiscount = header.Discount;

        foreach (var line in lines)
        {
            totalUnits += line.Quantity;

            // The EAN is padded to 13 characters so every description starts at column 15.
            var eanCol = Truncate(line.Ean ?? "", 13).PadRight(13);
            const int descWidth = 26; // 13 + 1 + 26 = 40

            var descCol = Truncate(line.Description, descWidth);

            // If desc is longer than descWidth, truncate hard.
            var primary = eanCol + " " + descCol;
            // With 13 + 1 + 26 this cannot exceed 40. The cut only guards a change to those
            // widths.
            if (primary.Length > 40)
                primary = primary[..40];

            sb.AppendLine(primary);

            // Right-aligned numeric tail: Price Disc Qty LineTotal
            // Width: 8+1+8+1+5+1+10 = 34
            var numericTail = string.Format(
                "{0,8:0.00} {1,8:0.00} {2,5:0.##} {3,10:0.00}",
                line.Price,
                line.LineDiscount,
                line.Quantity,
                line.LineTotalAt);

            // The format widths are minimums, so a wider value shifts later fields right. Anything
            // past column 40, usually the line total's end, is cut. Quantity uses "0.##", so 2.5
            // prints as "2.5" and 3 as "3".
            numericTail = ClipRight(numericTail, 40); // just in case
            sb.AppendLine(numericTail);

            // Also print the line total with its label on a line of its own.
            sb.AppendLine(AmountLine("Line Total", line.LineTotalAt, 40));

            // Small spacing between lines makes it neater for non-monospaced rendering.
            sb.AppendLine();
        }

        // 5. Totals block — right-half-width labels/values.
        var totalDue = header.TotalAt;

        // With width 40, the block starts at column 21. "Total Due" (9) and "1234.50" (7) get 4
        // spaces between them, so the line is 40 long.
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        sb.AppendLine(AmountLineRightHalf("Total Due", totalDue, 40));
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        sb.AppendLine(AmountLineRightHalf("Vat Charged", header.Vat, 40));
        // Goes through the "0.00" format, so 3 units print as "3.00".
        sb.AppendLine(AmountLineRightHalf("No. Of Items", totalUnits, 40));
        sb.AppendLine(AmountLineRightHalf("Total Discount", invoiceDiscount, 40));

        // Printed only for lay-by sales, outside the fixed columns.
        if (string.Equals(header.SaleModeAtPost, "LBY", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine($"Balance : {header.Balance:0.00}");

        sb.AppendLine();

        // 6. Payment lines — tendered amounts (negative amounts = change).
        foreach (var pmt in payments)
        {
            var typeDesc = string.IsNullOrWhiteSpace(pmt.Description) ? "Payment" : pmt.Description.Trim();
            sb.AppendLine(AmountLine(typeDesc, pmt.Amount, 40));

            if (!string.IsNullOrWhiteSpace(pmt.Reference))
            {
                // For example, a "Card" payment gets a "Card #:" label. Long descriptions push the
                // reference right before the clip at 40.
                var refLine = LabelValueLeft(typeDesc + " #", pmt.Reference);
                sb.AppendLine(ClipRight(refLine, 40));
            }
        }

        sb.AppendLine();

        // 7. Footer — centered branch message, then final condition text.
        var footer = string.IsNullOrWhiteSpace(header.BranchMessage) ? "Thank you for your patronage." : header.BranchMessage.Trim();
        sb.AppendLine(CenterText(footer, 40));
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(header.BranchCondition))
        {
            foreach (var cond in WrapText(header.BranchCondition, 40))
                sb.AppendLine(cond);

            sb.AppendLine();
        }

        return sb.ToString();
    }

    // -------------------------
    // Layout helpers
    // -------------------------

    // Label + ":" padded to LabelColumnWidth, then a space and the value:
    // "Name:          John Doe" / "Ref No:        1234"
    private static string LabelValueLeft(string label, string value)
    {
        value ??= string.Empty;

        // Ensure label ends with ':' if the caller didn't include it.
        label = (label ?? string.Empty).TrimEnd();
        if (!label.EndsWith(":", StringComparison.Ordinal))
            label += ":";

        // A label longer than 14 characters is not cut, only left unpadded.
        return label.PadRight(LabelColumnWidth) + " " + value;
    }

    // Right-aligned numeric block (no trailing space).
    private static string AmountLine(string label, decimal amount, int width)
    {
        // label + spaces + amount = width
        var left = label.TrimEnd();
        var amt = amount.ToString("0.00");

        if (left.Length + 1 + amt.Length > width)
            left = Truncate(left, width - 1 - amt.Length);

        var spaces = width - left.Length - amt.Length;
        if (spaces < 1) spaces = 1;

        return ClipRight(left + new string(' ', spaces) + amt, width);
    }

    // Totals block used at the end of the slip, indented into the right half.
    private static string AmountLineRightHalf(string label, decimal amount, int width)
    {
        // Odd widths give the extra column to the right half. For example, 41 gives rightWidth 20
        // and lineWidth 21.
        var rightWidth = width / 2;     // e.g. 20 for width=40
        var lineWidth = width - rightWidth; // keep exactly `width` chars

        var left = label.TrimEnd();
        var amt = amount.ToString("0.00");

        // Ensure label+spaces+amt fits within the right half
        if (left.Length + 1 + amt.Length > lineWidth)
            left = Truncate(left, lineWidth - 1 - amt.Length);

        var spaces = lineWidth - left.Length - amt.Length;
        if (spaces < 1) spaces = 1;

        var totalText = left + new string(' ', spaces) + amt;

        // Prefix with spaces to push into the right half.
        return ClipRight(new string(' ', rightWidth) + totalText, width);
    }

    private static string SeparatorRightHalf(string text, int width)
    {
        var rightWidth = width / 2;
        var lineWidth = width - rightWidth;

        text = text.Trim();
        // Keeps the rightmost characters when the text is too long for the half.
        if (text.Length > lineWidth) text = text[^lineWidth..];

        var spaces = lineWidth - text.Length;
        if (spaces < 0) spaces = 0;

        return new string(' ', rightWidth + spaces) + text;
    }

    private static string Truncate(string value, int length)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length <= length ? value : value[..length];
    }

    // Hard-cap every line at `width`, clipping its right end. Callers must
    // pre-build a fixed-width layout.
    private static string ClipRight(string value, int width)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length <= width ? value : value[..width];
    }

    // Simple word-wrap for addresses / conditions / branch messages.
    private static IEnumerable<string> WrapText(string? text, int width)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        // Normalize newlines so wrap works even if input has \r\n.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');

        foreach (var paragraphRaw in normalized.Split('\n'))
        {
            var paragraph = paragraphRaw;

            if (string.IsNullOrWhiteSpace(paragraph))
            {
                yield return string.Empty;
                continue;
            }

            foreach (var wrapped in WrapSingleLine(paragraph, width))
                yield return wrapped;
        }
    }

    private static IEnumerable<string> WrapSingleLine(string line, int width)
    {
        // Remove tabs then collapse for wrapping.
        line = line.Replace('\t', ' ');
        line = line.TrimEnd();

        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();

        foreach (var word in words)
        {
            // If a single word is longer than width, hard-split it.
            if (word.Length > width)
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                // A 45-character word comes out as a 40-character piece followed by a 5-character
                // piece.
                for (int i = 0; i < word.Length; i += width)
                    yield return word.Substring(i, Math.Min(width, word.Length - i));

                continue;
            }

            if (current.Length == 0)
            {
                current.Append(word);
                continue;
            }

            // +1 for the space
            if (current.Length + 1 + word.Length <= width)
            {
                current.Append(' ').Append(word);
            }
            else
            {
                yield return current.ToString();
                current.Clear();
                current.Append(word);
            }
        }

        if (current.Length > 0)
            yield return current.ToString();
    }

    private static string CenterText(string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        value = value.Trim();

        if (value.Length >= width)
            return value[..width];

        // For example, "Thank you for your patronage." is 29 characters, giving 5 leading spaces.
        // No right padding is added.
        var pad = (width - value.Length) / 2;
        return new string(' ', pad) + value;
    }
}
