/*
 * Payload for printing a debtor receipt. It holds a header with receipt number, branch, customer,
 * balances, dates and employee. It also carries the invoice allocations of the payment and the
 * payments typed as InvoicePaymentDto. Both lists start empty, so a request that omits them gets
 * empty collections rather than null.
 */
using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a debtor receipt.
/// </summary>
public sealed class DebtorReceiptPrintJobRequest
{
    public DebtorReceiptHeaderDto Header { get; set; } = default!;

    public List<DebtorReceiptAllocationDto> Allocations { get; set; } = [];

    public List<InvoicePaymentDto> Payments { get; set; } = [];

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class DebtorReceiptHeaderDto
{
    public long Id { get; set; }

    public string ReceiptNo { get; set; } = string.Empty;

    public string? BranchName { get; set; }

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public long? CustomerId { get; set; }

    public string? CustomerFirstName { get; set; }

    public string? CustomerSurname { get; set; }

    public string? CustomerPhone { get; set; }

    /// <summary>
    /// Opening balance, amount paid and new balance arrive as separate values, and nothing here
    /// derives one from the others or checks that they agree.
    /// </summary>
    public decimal OpeningBalance { get; set; }

    public decimal AmountPaid { get; set; }

    public decimal NewBalance { get; set; }

    public DateTime Date { get; set; }

    public DateTime PrintTime { get; set; }

    public string? EmployeeFirstName { get; set; }

    public string? EmployeeSurname { get; set; }
}

public sealed class DebtorReceiptAllocationDto
{
    public string? InvoiceNo { get; set; }

    /// <summary>
    /// Nullable, so an allocation can name an invoice without a date.
    /// </summary>
    public DateTime? InvoiceDate { get; set; }

    public decimal AmountAllocated { get; set; }
}
