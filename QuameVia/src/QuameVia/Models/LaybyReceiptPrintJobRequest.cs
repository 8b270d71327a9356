/*
 * Payload for printing a lay-by payment receipt. The header is keyed by InvoiceNo with an optional
 * PaymentNo and a single CustomerName field, along with the payment amounts and a FullyPaid flag.
 * The request also carries a payment list that starts empty.
 */
using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a deposit receipt.
/// </summary>
public sealed class LaybyReceiptPrintJobRequest
{
    public LaybyReceiptHeaderDto Header { get; set; } = default!;

    public List<InvoicePaymentDto> Payments { get; set; } = [];

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class LaybyReceiptHeaderDto
{
    public long Id { get; set; }

    public string InvoiceNo { get; set; } = string.Empty;

    public string? PaymentNo { get; set; }

    public string? BranchName { get; set; }

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public string? CustomerName { get; set; }

    public decimal AmountPaid { get; set; }

    /// <summary>
    /// TotalPaid, RemainingBalance and FullyPaid are supplied independently, and this class does
    /// not compute or reconcile them.
    /// </summary>
    public decimal TotalPaid { get; set; }

    public decimal RemainingBalance { get; set; }

    public bool FullyPaid { get; set; }

    public DateTime Date { get; set; }

    public DateTime PrintTime { get; set; }

    public string? EmployeeFirstName { get; set; }

    public string? EmployeeSurname { get; set; }
}
