/*
 * Turns one recorded bridge HTTP event into text for an operator screen. The caller sets the raw
 * fields. The computed properties read those fields on every access and never change them.
 * Operation names the route in plain words. DisplayDetail picks a sentence from the status code
 * first, and only then from the method and server. The Is flags sort the status, and IsUserVisible
 * decides whether the event is shown at all.
 */
namespace QuameVia.Models;

/// <summary>
/// A diagnostic HTTP event in a form safe and useful for a person rather than
/// a developer.
/// </summary>
public sealed class BridgeActivityItem
{
    /// <summary>
    /// Converted with ToLocalTime for display, so a value of Unspecified kind is treated as UTC and
    /// shifted.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public string Server { get; set; } = "";
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public int StatusCode { get; set; }

    /// <summary>
    /// A sentence that avoids exposing route names, endpoint paths, or
    /// low-level network terminology in the primary operator surface.
    /// </summary>
    public string Summary { get; set; } = "";

    public string DisplayTime => Timestamp.ToLocalTime().ToString("HH:mm");

    public string DisplayDate => Timestamp.ToLocalTime().ToString("dd MMM");

    public string Operation
    {
        get
        {
            // Only the path is matched, ignoring case, so a query string left in Path prevents a
            // match. A START event falls back on Server: "Print Bridge" gives the printing and
            // payments service, and any other server gives the secure sessions service. Everything
            // else is a generic request.
            return Path.ToLowerInvariant() switch
            {
                "/api/print" => "Document printing",
                "/api/print-barcode-labels" => "Barcode label printing",
                "/api/print-invoice" => "Invoice printing",
                "/api/print-quotation" => "Quotation printing",
                "/api/print-credit-note" => "Credit note printing",
                "/api/print-debtor-receipt" => "Debtor receipt printing",
                "/api/print-gift-note" => "Gift note printing",
                "/api/print-layby-receipt" => "Lay-by receipt printing",
                "/api/print-ibt" => "IBT printing",
                "/api/print-pick" => "Pick slip printing",
                "/api/print-shift-close" => "Shift report printing",
                "/api/print-pay-out" => "Pay-out printing",
                "/api/sbg-pos/purchase" => "Card payment",
                "/api/sbg-pos/refund" => "Card refund",
                "/api/sbg-pos/query-status" => "Card transaction status",
                "/api/sbg-pos/cancel" => "Card transaction cancellation",
                "/api/sbg-pos/close-batch" or "/api/sbg-pos/settlement" => "Terminal settlement",
                "/api/device/session" => "Secure device session",
                "/api/admin/devices/register" => "Device setup",
                _ when Method.Equals("START", StringComparison.OrdinalIgnoreCase) =>
                    Server.Equals("Print Bridge", StringComparison.OrdinalIgnoreCase)
                        ? "Printing & payments service"
                        : "Secure sessions service",
                _ => "Local bridge request"
            };
        }
    }

    public string DisplayDetail
    {
        get
        {
            // Error statuses are checked first, so a START or enrollment event with status 500
            // still shows the generic failure sentence. Only 403 gets the security wording.
            if (StatusCode >= 400)
                return StatusCode == 403
                    ? "The request was blocked for security."
                    : "The request could not be completed.";

            // Reached only below 400: a START with 201 reads as started, while 0 or 302 reads as
            // not started.
            if (Method.Equals("START", StringComparison.OrdinalIgnoreCase))
                return StatusCode is >= 200 and < 300
                    ? "Service started successfully."
                    : "Service could not be started.";

            if (Server.Equals("Enrollment", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(Summary)
                    ? "Device setup completed."
                    : Summary;

            return "Request received from Dalmetec ERP.";
        }
    }

    /// <summary>
    /// The three flags do not cover every value: a status from 1 to 199 leaves all of them false.
    /// </summary>
    public bool IsCompleted => StatusCode is >= 200 and < 300;

    public bool IsReceived => StatusCode <= 0;

    public bool IsFailed => StatusCode >= 300;

    /// <summary>
    /// Print routes match by prefix, so every /api/print route named in Operation passes, as does
    /// any other path starting that way.
    /// </summary>
    public bool IsUserVisible =>
        Method.Equals("START", StringComparison.OrdinalIgnoreCase) ||
        Server.Equals("Enrollment", StringComparison.OrdinalIgnoreCase) ||
        Path.Equals("/api/device/session", StringComparison.OrdinalIgnoreCase) ||
        Path.StartsWith("/api/print", StringComparison.OrdinalIgnoreCase) ||
        Path.StartsWith("/api/sbg-pos/", StringComparison.OrdinalIgnoreCase);
}
