namespace QuameVia.Models;

/// <summary>
/// Request model for a raw or pre-rendered print job.
/// </summary>
public sealed class PrintJobRequest
{
    /// <summary>
    /// Defaults to empty when absent from the body; nothing here requires it to contain text.
    /// </summary>
    public string Content { get; set; } = string.Empty;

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
