/*
 * Renders an IBT slip as plain text: header lines, then one row per line item in ascending Line
 * order, then the row count and summed quantity. W sets only the width of the dashed dividers;
 * rows are not clipped to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

public static class IbtSlipFormatter
{
    private const int W = 42;

    public static string BuildIbtSlipText(IbtHeaderDto header, List<IbtLineDto> lines)
    {
        var sb = new StringBuilder();
        var line = new string('-', W);

        sb.AppendLine((header.BranchName ?? "").Trim());
        sb.AppendLine("IBT");
        sb.AppendLine("");

        // Labels are padded by hand so the colons line up.
        sb.AppendLine($"IBT No   : {header.IbtNo}");
        sb.AppendLine($"Branch To: {header.BranchToName ?? ""}");

        // The date row is omitted when no date is set; when present it prints as yyyy-MM-dd.
        if (header.Date.HasValue)
            sb.AppendLine($"Date     : {header.Date.Value:yyyy-MM-dd}");

        sb.AppendLine($"Time     : {header.PrintTime:HH:mm:ss}");
        sb.AppendLine(line);

        decimal totalQty = 0;

        // A null list prints no rows and counts as 0 lines.
        foreach (var ln in (lines ?? new List<IbtLineDto>()).OrderBy(x => x.Line))
        {
            var code = (ln.Ean ?? "").Trim();
            // "0.##" drops trailing zeros: 2.50 prints "2.5", and 3.00 prints "3".
            var qty = ln.Quantity.ToString("0.##");
            var desc = (ln.Description ?? "").Trim();

            totalQty += ln.Quantity;

            // EAN (13) + 2 + DESC (13) + 2 + QTY...
            sb.AppendLine($"{TrimTo(code, 13),-13}  {TrimTo(desc, 13),-13}  QTY: {qty}");
        }

        sb.AppendLine(line);
        sb.AppendLine($"Lines: {(lines?.Count ?? 0)}");
        // The total uses default decimal formatting, which keeps scale, so 2.50 + 1 prints "3.50".
        sb.AppendLine($"Total Qty: {totalQty}");
        sb.AppendLine("");

        return sb.ToString();
    }

    /// <summary>
    /// Null or empty gives "", otherwise the first len characters.
    /// </summary>
    private static string TrimTo(string s, int len)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= len ? s : s.Substring(0, len);
    }

    private static IEnumerable<string> Wrap(string s, int width)
    {
        if (string.IsNullOrWhiteSpace(s)) yield break;
        s = s.Replace("\r", "").Replace("\n", " ").Trim();

        for (int i = 0; i < s.Length; i += width)
            yield return s.Substring(i, Math.Min(width, s.Length - i));
    }
}
