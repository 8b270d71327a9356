/*
 * Builds the plain-text shift-close slip from header, sales, reconciliation, general-info and
 * payment-breakdown DTOs. The sections are written in fixed order, with a dashed rule after each
 * one. Reconciliation prints a placeholder when its list is null or empty, and the payment
 * breakdown is left out entirely in that case. Amounts go through Money into fixed-width
 * right-aligned fields. The header, sales and info objects are used without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuameVia.Models;

namespace QuameVia.Helpers.Formatters;

public static class ShiftCloseSlipFormatter
{
    /// <summary>
    /// W only sets the length of the dashed separator; rows are not clipped to it.
    /// </summary>
    private const int W = 42;

    public static string BuildShiftCloseSlipText(
        ShiftCloseSlipHeaderDto header,
        ShiftCloseSlipSalesDto sales,
        List<ShiftCloseSlipReconLineDto> reconciliation,
        ShiftCloseSlipGeneralInfoDto info,
        List<ShiftCloseSlipPayTypeLineDto> paymentBreakdown)
    {
        var sb = new StringBuilder();
        var line = new string('-', W);

        // Header
        sb.AppendLine($"{header.BranchName}".Trim());
        sb.AppendLine("SHIFT CLOSE");
        sb.AppendLine("");
        sb.AppendLine($"Shift No : {header.ShiftNo}");
        if (header.TerminalNo.HasValue)
            sb.AppendLine($"Till No. : {header.TerminalNo.Value}");

        if (header.StartDateTime.HasValue)
        {
            var sdt = ToLocalForPrint(header.StartDateTime.Value);
            sb.AppendLine($"Start    : {sdt:yyyy-MM-dd HH:mm}");
        }

        if (header.EndDateTime.HasValue)
        {
            var edt = ToLocalForPrint(header.EndDateTime.Value);
            sb.AppendLine($"End      : {edt:yyyy-MM-dd HH:mm}");
        }

        if (!string.IsNullOrWhiteSpace(header.Cashier))
            sb.AppendLine($"Cashier  : {header.Cashier}");

        sb.AppendLine(line);

        // Sales summary
        sb.AppendLine("SALES SUMMARY");
        // Each amount is right-aligned in 12 characters after its label. For example, 1234.5
        // becomes "R 1234.50" (9 chars) with 3 leading spaces. The label widths differ from row to
        // row.
        sb.AppendLine($"Non-Debor Sales     : {Money(sales.NonDebtorSales),12}");
        sb.AppendLine($"Debtor Sales  : {Money(sales.DebtorSales),12}");
        sb.AppendLine($"Total Sales   : {Money(sales.TotalSales),12}");
        sb.AppendLine($"VAT Received  : {Money(sales.VatReceived),12}");
        sb.AppendLine(line);

        // Reconciliation
        sb.AppendLine("RECONCILIATION");

        if (reconciliation != null && reconciliation.Count > 0)
        {
            foreach (var r in reconciliation)
            {
                // The label is trimmed, cut to 18 characters and left-aligned in 18, then the
                // amount is right-aligned in 9. "R 1500.00" fills those 9 exactly, and larger
                // amounts widen the row.
                var row = $"{TrimTo((r.Label ?? "").Trim(), 18),-18} {Money(r.Expected),9}";
                sb.AppendLine(row);
            }
        }
        else
        {
            sb.AppendLine("No reconciliation lines.");
        }

        sb.AppendLine(line);

        // Payment Breakdown
        if (paymentBreakdown != null && paymentBreakdown.Count > 0)
        {
            sb.AppendLine("PAYMENT BREAKDOWN");
            // Rows are sorted with the default string comparer, which puts a null PayType first;
            // that row prints as "UNKNOWN".
            foreach (var payLine in paymentBreakdown
                         .OrderBy(x => x.PayType))
            {
                var row = $"{TrimTo((payLine.PayType ?? "UNKNOWN").Trim(), 18),-18} {Money(payLine.Amount),17}";
                sb.AppendLine(row);
            }

            sb.AppendLine(line);
        }

        sb.AppendLine("GENERAL");
        // The "0.##" format prints whole counts without decimals, so 12 prints as "12" and 1.5 as
        // "1.5".
        sb.AppendLine($"Items Sold    : {info.ItemsSold:0.##}");
        sb.AppendLine($"Discounts     : {Money(info.TotalDiscounts),12}");
        sb.AppendLine($"Total Returns : {Money(sales.TotalReturns),12}");
        // The payout count follows the amount in parentheses.
        sb.AppendLine($"Payouts       : {Money(info.TotalPayouts),12}  ({info.TotalPayoutCount})");
        sb.AppendLine($"Layby Pay     : {Money(info.LaybyPayments),12}");
        sb.AppendLine($"Debtor Pay    : {Money(info.DebtorPayments),12}");
        sb.AppendLine($"Vouchers Sold : {Money(info.VouchersSold),12}");
        sb.AppendLine($"CN Issued     : {Money(info.CreditNotesIssued),12}  ({info.CreditNoteCount})");
        sb.AppendLine($"IBT In    : {info.IbtIn}");
        sb.AppendLine($"IBT Out    : {info.IbtOut}");

        sb.AppendLine(line);
        sb.AppendLine("");

        return sb.ToString();
    }

    /// <summary>
    /// Amounts get an "R " prefix and two decimals in current-culture format, so -5 prints as "R
    /// -5.00".
    /// </summary>
    private static string Money(decimal v) => "R " + v.ToString("0.00");

    private static string TrimTo(string s, int len)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= len ? s : s.Substring(0, len);
    }

    /// <summary>
    /// CR characters are removed and LF becomes a space, then the text is cut into width-sized
    /// chunks without regard to word boundaries. Null or whitespace input yields nothing.
    /// </summary>
    private static IEnumerable<string> Wrap(string s, int width)
    {
        if (string.IsNullOrWhiteSpace(s))
            yield break;

        s = s.Replace("\r", "").Replace("\n", " ").Trim();

        for (int i = 0; i < s.Length; i += width)
            yield return s.Substring(i, Math.Min(width, s.Length - i));
    }

    /// <summary>
    /// UTC values are converted to local time, and Unspecified values are treated as UTC before
    /// converting. For example, Unspecified 10:00 prints 12:00 on a UTC+2 machine. Local values are
    /// returned unchanged.
    /// </summary>
    private static DateTime ToLocalForPrint(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Utc)
            return dt.ToLocalTime();

        if (dt.Kind == DateTimeKind.Unspecified)
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();

        return dt;
    }
}
