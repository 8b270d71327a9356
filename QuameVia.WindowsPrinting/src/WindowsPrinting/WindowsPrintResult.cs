/*
 * Holds the outcome of a print call (success flag, message, printer name and any caught
 * exception), and Failure builds the unsuccessful case.
 */
using System;

namespace QuameVia.WindowsPrinting;

public sealed class WindowsPrintResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? PrinterUsed { get; set; }
    public Exception? Error { get; set; }

    public static WindowsPrintResult Failure(
        string message,
        string? printerUsed = null,
        Exception? error = null) =>
        new()
        {
            Ok = false,
            Message = message,
            PrinterUsed = printerUsed,
            Error = error
        };
}
