/*
 * Payload for printing a gift note: a header plus invoice lines typed as InvoiceLineDto, with the
 * usual printer filter and job name. Unlike the credit-note header, this header carries no amounts
 * and no phone number. Lines starts as an empty list.
 */
using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a gift note.
/// </summary>
public sealed class GiftNotePrintJobRequest
{
    public GiftNoteHeaderDto Header { get; set; } = default!;

    public List<InvoiceLineDto> Lines { get; set; } = [];

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class GiftNoteHeaderDto
{
    public long Id { get; set; }

    public string GiftNoteNo { get; set; } = string.Empty;

    public string? BranchName { get; set; }

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public string? InvoiceNo { get; set; }

    public string? CustomerFirstName { get; set; }

    public string? CustomerSurname { get; set; }

    public DateTime Date { get; set; }

    public DateTime PrintTime { get; set; }

    public string? EmployeeFirstName { get; set; }

    public string? EmployeeSurname { get; set; }
}
