/*
 * Turns a server-issued credit-note header into plain text for a 40-character slip. The slip opens
 * with a branch line and a title, followed by label/value rows for the references, customer, date,
 * time and assistant. It ends with the credit value and balance pushed into the right half under
 * double-rule separators. Optional text rows are written only when their value is non-blank, but
 * date and time rows are always written.
 */
using QuameVia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuameVia.Helpers.Formatters;

/// <summary>
/// Builds 80mm thermal text for credit notes from the server-issued header.
/// </summary>
public static class CreditNoteSlipFormatter
{
    /// <summary>
    /// A label plus its colon is padded to 14 characters and followed by one space, so values start
    /// at the 16th character. A longer label is not cut, which pushes its value further right.
    /// </summary>
    private const int LabelColumnWidth = 14;

    public static string BuildCreditNoteSlipText(CreditNoteHeaderDto header)
    {
        var sb = new StringBuilder();

        var branchName = string.IsNullOrWhiteSpace(header.BranchName) ? "BRANCH" : header.BranchName.Trim();
        sb.AppendLine(branchName);
        sb.AppendLine("CREDIT NOTE");
        sb.AppendLine();

        // Only non-blank name parts are joined, so a missing first name gives just the surname
        // with no leading space. If both parts are blank the Name row is skipped.
        var customerName = string.Join(
            " ",
            new[] { header.CustomerFirstName, header.CustomerSurname }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(header.CreditNoteNo))
            sb.AppendLine(LabelValueLeft("Ref No", header.CreditNoteNo));

        if (!string.IsNullOrWhiteSpace(header.InvoiceNo))
            sb.AppendLine(LabelValueLeft("Inv No", header.InvoiceNo));

        if (!string.IsNullOrWhiteSpace(customerName))
            sb.AppendLine(LabelValueLeft("Name", customerName));

        if (!string.IsNullOrWhiteSpace(header.CustomerPhone))
            sb.AppendLine(LabelValueLeft("Tel No", header.CustomerPhone));

        // In .NET custom formats, '/' and ':' are replaced by the current culture's date and time
        // separators.
        var dateStr = header.Date.ToString("dd/MM/yyyy");
        var timeStr = header.PrintTime.ToString("HH:mm:ss");
        sb.AppendLine(LabelValueLeft("Date", dateStr));
        sb.AppendLine(LabelValueLeft("Time", timeStr));

        var employeeName = string.Join(
            " ",
            new[] { header.EmployeeFirstName, header.EmployeeSurname }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(employeeName))
            sb.AppendLine(LabelValueLeft("Assistant", employeeName));

        sb.AppendLine(new string('-', 40));
        // The 40-column width puts these amount rows in the right 20 columns, aligned with the
        // separators below.
        sb.AppendLine(AmountLineRightHalf("Credit value", header.CreditValue, 40));
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        sb.AppendLine(AmountLineRightHalf("CREDIT BALANCE", header.CreditBalance, 40));
        sb.AppendLine(SeparatorRightHalf("==========", 40));
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// A null value prints as empty. A colon is added unless the label already ends with one, so
    /// "Ref No" becomes "Ref No:" padded to 14, then a space, then the value.
    /// </summary>
    private static string LabelValueLeft(string label, string value)
    {
        if (value is null) value = string.Empty;

        label = (label ?? string.Empty).TrimEnd();
        if (!label.EndsWith(":", StringComparison.Ordinal))
            label += ":";

        return label.PadRight(LabelColumnWidth) + " " + value;
    }

    private static string CenterText(string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value))
            return new string(' ', width);

        value = value.Trim();
        if (value.Length >= width)
            return value[..width];

        var totalPadding = width - value.Length;
        var left = totalPadding / 2;
        var right = totalPadding - left;

        return new string(' ', left) + value + new string(' ', right);
    }

    /// <summary>
    /// Example with width 40: rightWidth and leftWidth are both 20. "Credit value" (12 chars) with
    /// 150 gives "150.00" (6), and 12+1+6 = 19 fits, so gap = 2. The result is 20 spaces followed
    /// by "Credit value  150.00". "CREDIT BALANCE" (14) with "1234.50" (7) needs 22, so the label
    /// is cut to 12 as "CREDIT BALAN" with a gap of 1. The amount uses the current culture's
    /// decimal separator.
    /// </summary>
    private static string AmountLineRightHalf(string label, decimal amount, int width)
    {
        var rightWidth = width / 2;
        var leftWidth = width - rightWidth;

        var safeLabel = label.TrimEnd();
        var amountText = amount.ToString("0.00");

        if (safeLabel.Length + 1 + amountText.Length > leftWidth)
            safeLabel = Truncate(safeLabel, leftWidth - 1 - amountText.Length);

        var gap = leftWidth - safeLabel.Length - amountText.Length;
        if (gap < 1) gap = 1;

        var leftContent = safeLabel + new string(' ', gap) + amountText;

        return new string(' ', rightWidth) + leftContent;
    }

    /// <summary>
    /// A 10-character rule in a 20-column half gets 20 + 10 = 30 leading spaces, so it ends at
    /// column 40 flush with the amounts above it. Text longer than the half keeps only its
    /// rightmost characters.
    /// </summary>
    private static string SeparatorRightHalf(string text, int width)
    {
        var rightWidth = width / 2;
        var leftWidth = width - rightWidth;

        text = text.Trim();
        if (text.Length > leftWidth)
            text = text[^leftWidth..];

        var padding = leftWidth - text.Length;
        if (padding < 0) padding = 0;

        return new string(' ', rightWidth + padding) + text;
    }

    /// <summary>
    /// Null or empty input gives an empty string; otherwise the first length characters are kept.
    /// </summary>
    private static string Truncate(string value, int length)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value.Length <= length
            ? value
            : value[..length];
    }

    private static IEnumerable<string> WrapText(string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();

        foreach (var w in words)
        {
            if (line.Length == 0)
            {
                line.Append(w);
                continue;
            }

            if (line.Length + 1 + w.Length <= width)
            {
                line.Append(' ').Append(w);
            }
            else
            {
                yield return line.ToString();
                line.Clear();
                line.Append(w);
            }
        }

        if (line.Length > 0)
            yield return line.ToString();
    }
}
