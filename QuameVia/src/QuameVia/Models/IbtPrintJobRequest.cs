using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing an Inter-Branch Transfer (IBT) slip.
/// </summary>
public sealed class IbtPrintJobRequest
{
    /// <summary>
    /// Required. A body without a header leaves this null.
    /// </summary>
    public IbtHeaderDto Header { get; set; } = default!;

    /// <summary>
    /// Line items.
    /// </summary>
    public List<IbtLineDto> Lines { get; set; } = [];

    /// <summary>
    /// Optional preferred printer name/alias.
    /// Example: "Pitman QP-20"
    /// When empty, the first detected printer is used.
    /// </summary>
    public string? PrinterNameContains { get; set; }

    /// <summary>
    /// Optional spool job name; generated automatically if not supplied.
    /// </summary>
    public string? JobName { get; set; }
}

/// <summary>
/// IBT header data.
/// </summary>
public sealed class IbtHeaderDto
{
    public long Id { get; set; }

    /// <summary>
    /// Transfer number.
    /// </summary>
    public string IbtNo { get; set; } = string.Empty;

    public string? BranchName { get; set; }

    public string? BranchToName { get; set; }

    /// <summary>
    /// The transfer date may be missing. PrintTime is non-nullable, so if omitted it falls back to
    /// its default value.
    /// </summary>
    public DateTime? Date { get; set; }

    public DateTime PrintTime { get; set; }
}

/// <summary>
/// IBT line data.
/// </summary>
public sealed class IbtLineDto
{
    /// <summary>
    /// The line number is kept as supplied and is not checked here for order or duplicates.
    /// </summary>
    public int Line { get; set; }

    public string? Ean { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Decimal, so fractional quantities are allowed.
    /// </summary>
    public decimal Quantity { get; set; }
}
