/*
 * Builds the plain-text quotation slip for a 40-column printer from one header DTO and its line
 * DTOs. The slip runs top to bottom: the branch block, the company identifiers, the customer and
 * document fields, the date and time, then each item, then the totals block, the closing message
 * and the wrapped conditions. Only the item quantity is summed from the lines; the quote total,
 * VAT and discount are printed straight from the header. The private helpers pad, clip, center and
 * wrap text so that each field fits the fixed width.
 */
using QuameVia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuameVia.Helpers.Formatters;

public static class QuotationSlipFormatter
{
    /// <summary>
    /// A label and its colon are padded to 14 characters and then followed by one space, so the
    /// value starts at index 15. For example, "VAT No:" (7 chars) gets 7 more spaces, then the
    /// separator space.
    /// </summary>
    private const int LabelColumnWidth = 14; // “Abs Address:  ” style alignment

    /// <summary>
    /// Neither header nor lines is checked for null before use. Each optional header field adds its
    /// line only when it is non-blank, but the Date and Time lines are always written.
    /// </summary>
    public static string BuildQuotationSlipText(InvoiceHeaderDto header, IReadOnlyList<InvoiceLineDto> lines)
    {
        var sb = new StringBuilder();

        // Top merchant block (align with your 40-col print)
        var merchant = string.IsNullOrWhiteSpace(header.BranchName) ? "BRANCH" : header.BranchName.Trim();
        merchant = Truncate(merchant, 40);
        sb.AppendLine(merchant);
        
        // Doc info
        sb.AppendLine("QUOTATION");

        if (!string.IsNullOrWhiteSpace(header.BranchAddress))
        {
            foreach (var l in WrapText(header.BranchAddress!, 40))
                sb.AppendLine(l);
        }
        
        if (!string.IsNullOrWhiteSpace(header.CompanyVatNo))
            sb.AppendLine(ClipRight(LabelValueLeft("VAT No", header.CompanyVatNo!), 40));
        if (!string.IsNullOrWhiteSpace(header.CompanyCrn))
            sb.AppendLine(ClipRight(LabelValueLeft("CRN", header.CompanyCrn!), 40));
        
        // A little gap before customer/doc info
        sb.AppendLine();
        
        // Only the non-blank name parts are joined, with a single space between them. If both
        // parts are blank the result is empty and the Name line below is skipped.
        var fullName = string.Join(" ", new[]
            {
                header.CustomerFirstName,
                header.CustomerSurname
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        
        
        if (!string.IsNullOrWhiteSpace(header.InvoiceNo))
            sb.AppendLine(ClipRight(LabelValueLeft("Ref No", header.InvoiceNo!), 40));

        // Whether this line appears depends on CustomerId, not on CustomerNo. A null CustomerNo
        // becomes an empty value inside LabelValueLeft, so the label still prints.
        if (header.CustomerId > 0)
        {
            sb.AppendLine(ClipRight(LabelValueLeft("Cust No", header.CustomerNo!), 40));
        }

        if (!string.IsNullOrWhiteSpace(fullName))
            sb.AppendLine(ClipRight(LabelValueLeft("Name", fullName), 40));
        
        if (!string.IsNullOrWhiteSpace(header.CustomerVatNo))
            sb.AppendLine(ClipRight(LabelValueLeft("Cust Vat No", header.CustomerVatNo!), 40));
        
        if (!string.IsNullOrWhiteSpace(header.CustomerPassport))
            sb.AppendLine(ClipRight(LabelValueLeft("Passport No", header.CustomerPassport!), 40));
        
        // Customer address (if provided)
        if (!string.IsNullOrWhiteSpace(header.CustomerAddress))
        {
            sb.AppendLine("Customer Address:");
            foreach (var l in WrapText(header.CustomerAddress!, 40))
                sb.AppendLine(l);
        }
        
        // A missing Date still prints the Date label with an empty value. In .NET custom formats,
        // "/" and ":" are replaced by the current culture's date and time separators.
        var date = header.Date?.ToString("dd/MM/yyyy") ?? "";
        var time = header.PrintTime.ToString("HH:mm:ss");
        sb.AppendLine(ClipRight(LabelValueLeft("Date", date), 40));
        sb.AppendLine(ClipRight(LabelValueLeft("Time", time), 40));
        
        
        var assistant = string.Join(" ", new[]
            {
                header.EmployeeFirstName,
                header.EmployeeSurname
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        
        if (!string.IsNullOrWhiteSpace(assistant))
            sb.AppendLine(ClipRight(LabelValueLeft("Assistant", assistant), 40));
        
        sb.AppendLine(new string('-', 40));
        
        // The header supplies VAT, discount and payable unchanged. The loop below only accumulates
        // quantity, so these three totals do not follow the line values.
        decimal totalQty = 0;
        decimal totalVat = header.Vat;
        decimal totalDiscount = header.Discount;
        decimal computedPayable = header.TotalAt;
        
        
        foreach (var l in lines)
        {
            totalQty += l.Quantity;
            
            // The EAN column is trimmed, then cut or padded to exactly 13 characters, so every
            // description starts at the same column.
            var itemPart = (l.Ean ?? "").Trim();              // 13
            itemPart = Truncate(itemPart, 13).PadRight(13);

            // 40 columns minus the 13-character EAN minus one separating space leaves 26 for the
            // description. Truncate turns a null description into an empty string.
            int descWidth = 40 - 13 - 1; // 26
            var descPart = Truncate(l.Description, descWidth);
            var innerLine = itemPart + " " + descPart;
            if (innerLine.Length > 40)
                innerLine = innerLine.Substring(0, 40);
            sb.AppendLine(innerLine);
            
            // The fields are right-aligned in widths 8, 8, 5 and 10, giving 34 characters minimum,
            // and they use current-culture number formatting. For example, price 16.99, discount
            // 0, qty 2, total 33.98 gives "   16.99     0.00     2      33.98". Wider values push
            // the fields right, and ClipRight then cuts at 40.
            var row1 = string.Format("{0,8:0.00} {1,8:0.00} {2,5:0.##} {3,10:0.00}",
                l.Price,              // unit price (inclusive)
                l.LineDiscount,       // line discount
                l.Quantity,           // quantity
                l.LineTotalAt);       // total
            
            row1 = ClipRight(row1, 40);
            sb.AppendLine(row1);
            // The line total is placed against the right edge. For 16.99 the line is "Line Total",
            // then 25 spaces, then "16.99", which is exactly 40 characters.
            sb.AppendLine(AmountLine("Line Total", l.LineTotalAt, 40));
            
            sb.AppendLine();
        }
        
        // 4) Separator + Totals box (right half), + separator
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        sb.AppendLine(AmountLineRightHalf("Quote Total", computedPayable, 40));
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        
        // 5) Tax lines (box on same vertical block)
        sb.AppendLine(AmountLineRightHalf("Vat Charged", totalVat, 40));
        // The summed quantity goes through the same "0.00" amount format as the money values, so 3
        // items print as "3.00".
        sb.AppendLine(AmountLineRightHalf("No. Of Items", totalQty, 40));
        sb.AppendLine(AmountLineRightHalf("Total Discount", totalDiscount, 40));
        
        // 6) Legal / condition (optional but very common)
        sb.AppendLine();
        sb.AppendLine();
        
        // A blank branch message is replaced by a default thank-you line, so the centered message
        // line is never empty.
        var legal = string.IsNullOrWhiteSpace(header.BranchMessage)
            ? "Thank you for your patronage."
            : header.BranchMessage.Trim();
        
        sb.AppendLine(CenterText(legal, 40));
        sb.AppendLine();
        
        // The trailing blank line is written only when conditions are present.
        if (!string.IsNullOrWhiteSpace(header.BranchCondition))
        {
            foreach (var l in WrapText(header.BranchCondition!, 40))
                sb.AppendLine(l);
            sb.AppendLine();
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// A null value becomes empty, and a colon is appended unless the trimmed label already ends
    /// with one. PadRight never shortens, so a label longer than 14 pushes the value right, and
    /// callers clip the result to 40.
    /// </summary>
    private static string LabelValueLeft(string label, string value)
    {
        value ??= string.Empty;

        label = (label ?? string.Empty).TrimEnd();
        if (!label.EndsWith(":", StringComparison.Ordinal))
            label += ":";

        return label.PadRight(LabelColumnWidth) + " " + value;
    }
    
    /// <summary>
    /// Only left padding is added, and any odd leftover space falls on the right. For example,
    /// "Thank you for your patronage." is 29 chars, so it gets (40-29)/2 = 5 leading spaces. Text
    /// as long as the width or longer is cut, not wrapped.
    /// </summary>
    private static string CenterText(string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        value = value.Trim();

        if (value.Length >= width)
            return value.Substring(0, width);

        int leftPad = (width - value.Length) / 2;
        return new string(' ', leftPad) + value;
    }
    
    /// <summary>
    /// The label sits on the left and the amount ends exactly at the width. The label is shortened
    /// when label, one space and amount don't fit, and at least one space always separates them.
    /// </summary>
    private static string AmountLine(string label, decimal amount, int width)
    {
        // "  Line Total: 16.99" aligned at right
        var left = label.TrimEnd();
        var right = amount.ToString("0.00");

        if (left.Length + 1 + right.Length > width)
        {
            left = Truncate(left, width - 1 - right.Length);
        }

        var spaces = width - left.Length - right.Length;
        if (spaces < 1)
            spaces = 1;

        var line = left + new string(' ', spaces) + right;
        return ClipRight(line, width);
    }

    /// <summary>
    /// This works like AmountLine, but inside the right 20 columns after 20 leading spaces. For
    /// example, "Total Discount" (14) with 1234.56 (7) needs 22 &gt; 20, so the label is cut to
    /// 20-1-7 = 12 chars, giving "Total Discou 1234.56".
    /// </summary>
    private static string AmountLineRightHalf(string label, decimal amount, int width)
    {
        // Leave left half empty; right half holds label/value
        int left = width / 2;          // 20
        int right = width - left;      // 20

        var l = label.TrimEnd();
        var r = amount.ToString("0.00");

        // Fit within right half
        if (l.Length + 1 + r.Length > right)
            l = Truncate(l, right - 1 - r.Length); // best-effort
        
        var spaces = right - l.Length - r.Length;
        if (spaces < 1) spaces = 1;

        var inner = l + new string(' ', spaces) + r;

        // Prefix left-half padding as spaces (so nothing exists in left half)
        var prefix = new string(' ', left);

        var line = prefix + inner;
        return ClipRight(line, width);
    }
    
    private static string SeparatorRightHalf(string text, int width)
    {
        int left = width / 2;          // 20
        int right = width - left;      // 20

        text = text.Trim();

        // When the text is longer than the right half, its last characters are kept so that it
        // still ends on the final column.
        if (text.Length > right)
            text = text[^right..];     // keep ending so alignment is clean

        int spaces = right - text.Length;
        if (spaces < 0) spaces = 0;

        return new string(' ', left + spaces) + text;
    }

    /// <summary>
    /// Null or empty input gives an empty string. Longer input is cut from the start.
    /// </summary>
    private static string Truncate(string value, int length)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length <= length ? value : value.Substring(0, length);
    }

    private static string ClipRight(string value, int width)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length <= width) return value;
        return value.Substring(0, width);
    }

    /// <summary>
    /// CRLF and lone CR are normalized to LF and trailing newlines are dropped before splitting.
    /// Blank source lines come out as empty lines, which keeps paragraph gaps, and empty text
    /// yields nothing. The lines are produced lazily as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, int width)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
        var lines = normalized.Split('\n');

        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                yield return string.Empty;
                continue;
            }

            foreach (var wrapped in WrapSingleLine(raw, width))
                yield return wrapped;
        }
    }

    /// <summary>
    /// Tabs become spaces and runs of spaces collapse, because empty split entries are dropped.
    /// Words are then packed greedily up to the width.
    /// </summary>
    private static IEnumerable<string> WrapSingleLine(string line, int width)
    {
        line = line.Replace('\t', ' ').TrimEnd();
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();

        foreach (var word in words)
        {
            // A word longer than the width first flushes the current line and is then hard-split.
            // For example, a 45-char word at width 40 yields a 40-char chunk and a 5-char chunk,
            // and the 5-char chunk stands alone rather than joining the next word.
            if (word.Length > width)
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                for (int i = 0; i < word.Length; i += width)
                    yield return word.Substring(i, Math.Min(width, word.Length - i));

                continue;
            }

            if (current.Length == 0)
            {
                current.Append(word);
                continue;
            }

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
}
