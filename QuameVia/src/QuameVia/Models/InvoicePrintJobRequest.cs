/*
 * Data contracts for invoice and quotation print jobs. A request carries an optional header and
 * line items, and invoices also carry payments. Both kinds add optional printer-selection text and
 * a job name. The classes hold no logic, and collections start empty rather than null, so a
 * request with no lines still has a list to iterate. Amounts are decimal throughout. Text fields
 * other than InvoiceNo and the line and payment Description are nullable.
 */
namespace QuameVia.Models;

public sealed class InvoicePrintJobRequest
{
    /// <summary>
    /// Nullable; nothing here requires a header to be present.
    /// </summary>
    public InvoiceHeaderDto? Header { get; set; }
    public List<InvoiceLineDto> Lines { get; set; } = [];
    public List<InvoicePaymentDto> Payments { get; set; } = [];
    public string? PrinterNameContains { get; set; }
    public string? JobName { get; set; }
}

/// <summary>Quotation print job. Shares the same header and line shape as the
/// invoice contract.</summary>
public sealed class QuotationPrintJobRequest
{
    public InvoiceHeaderDto? Header { get; set; }
    public List<InvoiceLineDto> Lines { get; set; } = [];
    public string? PrinterNameContains { get; set; }
    public string? JobName { get; set; }
}

public sealed class InvoiceHeaderDto
{
    public long Id { get; set; }

    public string? BranchName { get; set; }
    public string? BranchMessage { get; set; }
    public string? BranchCondition { get; set; }
    public string? BranchAddress { get; set; }

    public string? CompanyVatNo { get; set; }
    public string? CompanyCrn { get; set; }

    public string? CustomerCompany { get; set; }
    public string? CustomerCrn { get; set; }
    public string? CustomerFirstName { get; set; }
    public string? CustomerSurname { get; set; }
    public long? CustomerId { get; set; }
    public string? CustomerNo { get; set; }
    public string? CustomerVatNo { get; set; }
    public string? CustomerPassport { get; set; }
    public string? CustomerAddress { get; set; }

    public string InvoiceNo { get; set; } = "";
    public DateTime? Date { get; set; }
    /// <summary>
    /// Unlike Date this is not nullable, so it holds DateTime.MinValue when not supplied.
    /// </summary>
    public DateTime PrintTime { get; set; }
    public long? EmployeeId { get; set; }
    public string? EmployeeFirstName { get; set; }
    public string? EmployeeMiddleName { get; set; }
    public string? EmployeeSurname { get; set; }

    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal TotalAt { get; set; }
    /// <summary>
    /// A count held on the header, separate from the request's Lines list; nothing here keeps the
    /// two in step.
    /// </summary>
    public int Lines { get; set; }
    public string? SaleModeAtPost { get; set; }
    public bool Paid { get; set; }
    public decimal Balance { get; set; }
}

public sealed class InvoiceLineDto
{
    public int Line { get; set; }
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal LineTotalAt { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal Price { get; set; }
    public string? Ean { get; set; }
}

public sealed class InvoicePaymentDto
{
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}
