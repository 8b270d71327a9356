namespace QuameVia.Models;

/// <summary>
/// Response returned after a print request has completed.
/// </summary>
public sealed class PrintJobResponse
{
    public bool Ok { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so callers must handle a response that names no printer.
    /// </summary>
    public string? PrinterUsed { get; set; }
}
