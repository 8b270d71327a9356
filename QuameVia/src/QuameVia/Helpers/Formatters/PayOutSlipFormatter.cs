/*
 * Builds the text of a payout slip from one header: branch name and a fixed PAYOUT heading,
 * labelled detail rows, a signature block between two dashed rules, then optional branch message
 * and condition text. Each optional row is left out when its value is null or blank, while Payout
 * No, Amount and Time always print. It only builds a string and keeps no state between calls.
 */
using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

public static class PayOutSlipFormatter
{
    /// <summary>
    /// W sets the length of the dashed rules and the wrap width for Reference, BranchMessage and
    /// BranchCondition; the labelled rows are not clipped to it.
    /// </summary>
    private const int W = 42;

    public static string BuildPayOutSlipText(PayOutSlipHeaderDto header)
    {
        var sb = new StringBuilder();
        var hr = new string('-', W);

        sb.AppendLine((header.BranchName ?? "").Trim());
        sb.AppendLine("PAYOUT");
        sb.AppendLine("");

        sb.AppendLine($"Payout No: {header.PayOutNo}");
        if (!string.IsNullOrWhiteSpace(header.Type))
            sb.AppendLine($"Type    : {header.Type}");
        sb.AppendLine($"Amount  : {Money(header.Amount)}");
        if (!string.IsNullOrWhiteSpace(header.ShiftNo))
            sb.AppendLine($"Shift No: {header.ShiftNo}");
        if (header.TerminalNo != null)
            sb.AppendLine($"Terminal: {header.TerminalNo}");
        if (header.Date != null)
            sb.AppendLine($"Date    : {header.Date:yyyy-MM-dd}");
        sb.AppendLine("Time    : " + header.PrintTime.ToString("HH:mm:ss"));

        if (!string.IsNullOrWhiteSpace(header.Supplier))
            sb.AppendLine($"Supplier: {TrimTo(header.Supplier.Trim(), 28)}");
        if (!string.IsNullOrWhiteSpace(header.Reference))
        {
            sb.AppendLine("Ref     :");
            foreach (var l in Wrap(header.Reference.Trim(), W)) sb.AppendLine(l);
        }
        if (!string.IsNullOrWhiteSpace(header.Cashier))
            sb.AppendLine($"Cashier : {header.Cashier}");

        sb.AppendLine(hr);
        sb.AppendLine("Signature:");
        sb.AppendLine("");
        sb.AppendLine("_______________________________");
        sb.AppendLine("");
        sb.AppendLine(hr);

        if (!string.IsNullOrWhiteSpace(header.BranchMessage))
        {
            foreach (var l in Wrap(header.BranchMessage.Trim(), W))
                sb.AppendLine(l);
        }
        if (!string.IsNullOrWhiteSpace(header.BranchCondition))
        {
            sb.AppendLine("");
            foreach (var l in Wrap(header.BranchCondition.Trim(), W))
                sb.AppendLine(l);
        }

        sb.AppendLine("");
        return sb.ToString();
    }

    /// <summary>
    /// Always uses an "R " prefix and two decimals, e.g. 12.5 gives "R 12.50".
    /// </summary>
    private static string Money(decimal v) => "R " + v.ToString("0.00");

    private static string TrimTo(string s, int len)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= len ? s : s.Substring(0, len);
    }

    /// <summary>
    /// Splits hard every width characters with no regard for word breaks, after dropping carriage
    /// returns and turning newlines into spaces; 90 characters at width 42 give pieces of 42, 42
    /// and 6.
    /// </summary>
    private static IEnumerable<string> Wrap(string s, int width)
    {
        // Blank input yields no lines at all, so nothing is printed for it.
        if (string.IsNullOrWhiteSpace(s)) yield break;
        s = s.Replace("\r", "").Replace("\n", " ").Trim();
        int i = 0;
        while (i < s.Length)
        {
            yield return s.Substring(i, Math.Min(width, s.Length - i));
            i += width;
        }
    }
}
