using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a pay-out slip.
/// </summary>
public sealed class PayOutPrintJobRequest
{
    /// <summary>
    /// Required. A body without a header leaves this null.
    /// </summary>
    public PayOutSlipHeaderDto Header { get; set; } = default!;

    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

public sealed class PayOutSlipHeaderDto
{
    /// <summary>
    /// BranchName is non-nullable here, unlike the nullable branch fields on the other headers.
    /// </summary>
    public string BranchName { get; set; } = string.Empty;

    public string? BranchMessage { get; set; }

    public string? BranchCondition { get; set; }

    public string PayOutNo { get; set; } = string.Empty;

    public string? Type { get; set; }

    public decimal Amount { get; set; }

    public string? ShiftNo { get; set; }

    public int? TerminalNo { get; set; }

    /// <summary>
    /// The pay-out date may be missing, but PrintTime always has a value.
    /// </summary>
    public DateTime? Date { get; set; }

    public DateTime PrintTime { get; set; }

    public string? Supplier { get; set; }

    public string? Reference { get; set; }

    public string? Cashier { get; set; }
}
