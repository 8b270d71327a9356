/*
 * Defines the payload for printing a credit note: the server-issued header plus an optional
 * printer-name filter and job name. The header carries numbers, branch, customer and employee
 * names, date, print time and two amounts. CreditNoteSlipFormatter reads most of these fields, but
 * not Id, BranchMessage or BranchCondition.
 */
using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a credit note.
/// </summary>
public sealed class CreditNotePrintJobRequest
{
    /// <summary>
    /// default! leaves Header null when a request omits it, and the formatter reads it without
    /// checking, so callers must supply it.
    /// </summary>
    public CreditNoteHeaderDto Header { get; set; } = default!;

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class CreditNoteHeaderDto
{
    public long Id { get; set; }

    public string CreditNoteNo { get; set; } = string.Empty;

    public string? BranchName { get; set; }

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public string? InvoiceNo { get; set; }

    public string? CustomerFirstName { get; set; }

    public string? CustomerSurname { get; set; }

    public string? CustomerPhone { get; set; }

    public DateTime Date { get; set; }

    /// <summary>
    /// In the slip, Date fills the dd/MM/yyyy row and PrintTime fills the HH:mm:ss row.
    /// </summary>
    public DateTime PrintTime { get; set; }

    public string? EmployeeFirstName { get; set; }

    public string? EmployeeSurname { get; set; }

    public decimal CreditValue { get; set; }

    public decimal CreditBalance { get; set; }
}
