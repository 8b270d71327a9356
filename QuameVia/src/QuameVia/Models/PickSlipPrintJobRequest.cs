using QuameVia.Models;

namespace QuameVia.Models;

/// <summary>
/// Request model for printing a pick slip.
/// </summary>
public sealed class PickSlipPrintJobRequest
{
    /// <summary>
    /// Required. A body without a header leaves this null.
    /// </summary>
    public PickSlipHeaderDto Header { get; set; } = default!;

    /// <summary>
    /// Line items.
    /// </summary>
    public List<PickSlipLineDto> Lines { get; set; } = [];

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
/// Pick slip header data.
/// </summary>
public sealed class PickSlipHeaderDto
{
    public long Id { get; set; }

    /// <summary>
    /// Pick number.
    /// </summary>
    public string PickNo { get; set; } = string.Empty;

    /// <summary>
    /// The heading is optional and may be null.
    /// </summary>
    public string? Heading { get; set; }

    public string? BranchName { get; set; }

    public string? CustomerName { get; set; }

    public string? OrderNumber { get; set; }

    /// <summary>
    /// The pick date may be missing, but PrintTime always has a value.
    /// </summary>
    public DateTime? Date { get; set; }

    public DateTime PrintTime { get; set; }
}

/// <summary>
/// Pick slip line data.
/// </summary>
public sealed class PickSlipLineDto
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
