/*
 * Builds the text of a pick slip: a heading ("PICK SLIP" unless Header.Heading is set, then
 * upper-cased), labelled header rows, one row per line sorted by Line, then the line count and
 * total quantity. A null lines list is treated as empty.
 */
using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

public static class PickSlipFormatter
{
    private const int W = 42;

    public static string BuildPickSlipText(PickSlipHeaderDto header, List<PickSlipLineDto> lines)
    {
        var sb = new StringBuilder();
        var hr = new string('-', W);

        sb.AppendLine((header.BranchName ?? "").Trim());
        sb.AppendLine(string.IsNullOrWhiteSpace(header.Heading) ? "PICK SLIP" : header.Heading.Trim().ToUpperInvariant());
        sb.AppendLine("");

        sb.AppendLine($"Pick No   : {header.PickNo}");
        if (!string.IsNullOrWhiteSpace(header.OrderNumber))
            sb.AppendLine($"Order No  : {header.OrderNumber}");
        if (!string.IsNullOrWhiteSpace(header.CustomerName))
            sb.AppendLine($"Customer  : {header.CustomerName}");
        if (header.Date != null)
            sb.AppendLine($"Date      : {header.Date:yyyy-MM-dd}");
        sb.AppendLine("Time      : " + header.PrintTime.ToString("HH:mm:ss"));
        sb.AppendLine(hr);

        decimal totalQty = 0;
        foreach (var l in (lines ?? new List<PickSlipLineDto>()).OrderBy(x => x.Line))
        {
            var ean = (l.Ean ?? "").Trim();
            var desc = (l.Description ?? "").Trim();
            var qty = l.Quantity.ToString("0.##");
            totalQty += l.Quantity;
            // The row is 14 + 2 + 12 + 2 + 5 characters plus the quantity, so a qty of "3.5" makes
            // it 38 wide.
            sb.AppendLine($"{TrimTo(ean, 14),-14}  {TrimTo(desc, 12),-12}  QTY: {qty}");
        }

        sb.AppendLine(hr);
        sb.AppendLine($"Lines: {lines?.Count ?? 0}");
        // Uses the decimal's default text, so trailing zeros stay, e.g. 1.50 + 2 prints "3.50".
        sb.AppendLine($"Total Qty: {totalQty}");
        sb.AppendLine("");

        return sb.ToString();
    }

    private static string TrimTo(string s, int len)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= len ? s : s.Substring(0, len);
    }
}
