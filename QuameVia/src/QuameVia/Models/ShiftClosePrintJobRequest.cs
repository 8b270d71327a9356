/*
 * Payload for printing a shift-close report. It carries a header for shift, terminal, period and
 * cashier, then sales totals, then reconciliation lines of expected against actual amounts, then a
 * breakdown by payment type, and finally optional general figures. Header and Sales use default!,
 * so they are null if omitted. The two lists start empty, and GeneralInfo may be null.
 */
using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a shift close slip.
/// </summary>
public sealed class ShiftClosePrintJobRequest
{
    public ShiftCloseSlipHeaderDto Header { get; set; } = default!;

    public ShiftCloseSlipSalesDto Sales { get; set; } = default!;

    public List<ShiftCloseSlipReconLineDto> Reconciliation { get; set; } = [];

    public List<ShiftCloseSlipPayTypeLineDto> PaymentBreakdown { get; set; } = [];

    public ShiftCloseSlipGeneralInfoDto? GeneralInfo { get; set; }

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class ShiftCloseSlipHeaderDto
{
    public string BranchName { get; set; } = string.Empty;

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public string ShiftNo { get; set; } = string.Empty;

    public int? TerminalNo { get; set; }

    /// <summary>
    /// Start and end are each nullable, so either may be absent.
    /// </summary>
    public DateTime? StartDateTime { get; set; }

    public DateTime? EndDateTime { get; set; }

    public string? Cashier { get; set; }

    public DateTime PrintTime { get; set; }
}

public sealed class ShiftCloseSlipSalesDto
{
    public decimal TotalSales { get; set; }

    public decimal NonDebtorSales { get; set; }

    public decimal DebtorSales { get; set; }

    public decimal CashSales { get; set; }

    public decimal TotalReturns { get; set; }

    public decimal VatReceived { get; set; }
}

public sealed class ShiftCloseSlipReconLineDto
{
    public string Label { get; set; } = string.Empty;

    public decimal Expected { get; set; }

    public decimal Actual { get; set; }

    /// <summary>
    /// Difference is carried as sent, and nothing here checks it against Expected and Actual or
    /// fixes its sign.
    /// </summary>
    public decimal Difference { get; set; }
}

public sealed class ShiftCloseSlipGeneralInfoDto
{
    public decimal TotalDiscounts { get; set; }

    public decimal TotalPayouts { get; set; }

    public int TotalPayoutCount { get; set; }

    public decimal LaybyPayments { get; set; }

    public decimal DebtorPayments { get; set; }

    public decimal VouchersSold { get; set; }

    public decimal CreditNotesIssued { get; set; }

    public int CreditNoteCount { get; set; }

    /// <summary>
    /// IBT and transaction figures are whole counts, while ItemsSold is a decimal so fractional
    /// quantities fit.
    /// </summary>
    public int IbtOut { get; set; }

    public int IbtIn { get; set; }

    public int TransactionCount { get; set; }

    public decimal ItemsSold { get; set; }
}

public sealed class ShiftCloseSlipPayTypeLineDto
{
    public string PayType { get; set; } = string.Empty;

    public decimal Amount { get; set; }
}
