/*
 * Builds the text of a lay-buy payment slip for a 40-character line. It prints the branch heading,
 * lay-buy and payment numbers, customer, date and time, then amount paid, total paid and remaining
 * balance as right-aligned figures. An optional payment list and a centred fully-paid banner
 * follow, then a centred message and word-wrapped conditions. The public builder appends each part
 * in print order to one StringBuilder, and the private helpers format single lines and keep no
 * state. The three amounts and the fully-paid flag are printed as given, not computed here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

public static class LaybyReceiptSlipFormatter
{
    private const int LabelColumnWidth = 14;

    public static string BuildLaybyReceiptSlipText(LaybyReceiptHeaderDto header, IReadOnlyList<InvoicePaymentDto> payments)
    {
        var sb = new StringBuilder();
        var branch = string.IsNullOrWhiteSpace(header.BranchName) ? "BRANCH" : header.BranchName.Trim();
        branch = Truncate(branch, 40);
        sb.AppendLine(branch);
        sb.AppendLine("Lay-buy Payment");
        sb.AppendLine();

        // This row is always printed; a null or blank number leaves just the padded label.
        sb.AppendLine(ClipRight(LabelValueLeft("Lay-buy No", header.InvoiceNo), 40));
        if (!string.IsNullOrWhiteSpace(header.PaymentNo))
        {
            sb.AppendLine(ClipRight(LabelValueLeft("Payment No", header.PaymentNo), 40));
        }

        if (!string.IsNullOrWhiteSpace(header.CustomerName))
        {
            sb.AppendLine(ClipRight(LabelValueLeft("Customer", header.CustomerName), 40));
        }

        // "/" becomes the current culture's date separator, and "HH" gives a 24-hour clock.
        var dateText = header.Date.ToString("dd/MM/yyyy");
        var timeText = header.PrintTime.ToString("HH:mm:ss");
        sb.AppendLine(ClipRight(LabelValueLeft("Date", dateText), 40));
        sb.AppendLine(ClipRight(LabelValueLeft("Time", timeText), 40));

        sb.AppendLine(new string('-', 40));
        // Each figure sits flush right at column 40: "Balance" (7) with 80, formatted "80.00" (5),
        // gets 28 spaces.
        sb.AppendLine(AmountLine("Amount paid", header.AmountPaid, 40));
        sb.AppendLine(AmountLine("Total paid", header.TotalPaid, 40));
        sb.AppendLine(AmountLine("Balance", header.RemainingBalance, 40));

        if (payments is not null && payments.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Payments:");
            foreach (var payment in payments)
            {
                // A blank description prints as "Payment"; a non-blank reference adds a "Ref:" row
                // beneath.
                var label = string.IsNullOrWhiteSpace(payment.Description) ? "Payment" : payment.Description.Trim();
                sb.AppendLine(AmountLine(label, payment.Amount, 40));
                if (!string.IsNullOrWhiteSpace(payment.Reference))
                {
                    sb.AppendLine(ClipRight(LabelValueLeft("Ref", payment.Reference), 40));
                }
            }
        }

        // "LAY-BUY FULLY PAID" (18 characters) is centred with 11 leading spaces.
        if (header.FullyPaid)
        {
            sb.AppendLine();
            sb.AppendLine(CenterText("LAY-BUY FULLY PAID", 40));
        }

        sb.AppendLine(new string('-', 40));
        // A blank branch message falls back to a short default thank-you.
        var message = string.IsNullOrWhiteSpace(header.BranchMessage) ? "Thank you." : header.BranchMessage.Trim();
        sb.AppendLine(CenterText(message, 40));

        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(header.BranchCondition))
        {
            foreach (var line in WrapText(header.BranchCondition, 40))
            {
                sb.AppendLine(line);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Adds a colon when missing, then pads the label to 14 and adds one space. "Lay-buy No:" (11)
    /// gets 3 pad spaces, so the value starts at the 16th character and has 25 characters before
    /// the caller's clip at 40. Longer labels are not padded. A null value prints just the label.
    /// </summary>
    private static string LabelValueLeft(string label, string value)
    {
        value ??= string.Empty;

        label = (label ?? string.Empty).TrimEnd();

        // Slips typically print "Label:" as the label.
        if (!label.EndsWith(":", System.StringComparison.Ordinal))
        {
            label += ":";
        }

        var labelPadded = label.PadRight(LabelColumnWidth);
        return labelPadded + " " + value;
    }

    /// <summary>
    /// Left-pads by half the spare width, rounded down, with no trailing spaces. Text of width or
    /// longer is cut, and blank text gives an empty line.
    /// </summary>
    private static string CenterText(string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Trim();
        if (value.Length >= width)
        {
            return value.Substring(0, width);
        }

        var pad = (width - value.Length) / 2;
        return new string(' ', pad) + value;
    }

    /// <summary>
    /// For labels that fit, the result is exactly width characters: the label at the left and the
    /// two-decimal amount at the right. If label, one space and amount would overflow, the label is
    /// shortened: a 36-character label with "1234.56" is cut to 32 with one space between. The
    /// decimal separator follows the current culture.
    /// </summary>
    private static string AmountLine(string label, decimal amount, int width)
    {
        var left = label.TrimEnd();
        var amt = amount.ToString("0.00");

        if (left.Length + 1 + amt.Length > width)
        {
            left = Truncate(left, width - 1 - amt.Length);
        }

        // At least one space is kept between the label and the amount.
        var spaces = width - left.Length - amt.Length;
        if (spaces < 1)
        {
            spaces = 1;
        }

        return ClipRight(left + new string(' ', spaces) + amt, width);
    }

    /// <summary>
    /// Null or empty gives an empty string; otherwise at most the first length characters are kept.
    /// </summary>
    private static string Truncate(string value, int length)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= length ? value : value.Substring(0, length);
    }

    /// <summary>
    /// Same cut as Truncate, applied last so no row exceeds the slip width.
    /// </summary>
    private static string ClipRight(string value, int width)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= width ? value : value.Substring(0, width);
    }

    /// <summary>
    /// Greedy wrap on spaces only, with repeated spaces collapsed. A word is added while the line
    /// plus a space plus the word fits within width. Words longer than width stand alone uncut.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        foreach (var word in words)
        {
            if (line.Length == 0)
            {
                line.Append(word);
                continue;
            }

            if (line.Length + 1 + word.Length <= width)
            {
                line.Append(' ').Append(word);
                continue;
            }

            // Emits the full line and starts the next with the word that overflowed.
            yield return line.ToString();
            line.Clear();
            line.Append(word);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }
}
