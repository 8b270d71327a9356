/*
 * Supplies the product name, company, description, version, build and two display lists for the
 * desktop UI. Version and Build each try a chain of sources in order and end on the assembly's own
 * version. This lets them still return text when MAUI application services throw or return blank.
 * The capability and endpoint lists are static display data, and nothing here pairs a capability
 * with an endpoint by position.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace QuameVia.Helpers;

/// <summary>
/// Friendly product details shown in the desktop UI.
/// </summary>
public static class BridgeProductInfo
{
    public const string ProductName = "Bridge";
    public const string CompanyName = "Dalmetec ERP";
    public const string Description =
        "Local printing, paired-device session, and payment-terminal connectivity for Dalmetec ERP.";

    public static string Version
    {
        get
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(AppInfo.Current.VersionString))
                    return AppInfo.Current.VersionString;
            }
            catch
            {
                // Application services may be unavailable; fall back to the assembly version.
            }

            return typeof(BridgeProductInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public static string Build
    {
        get
        {
            // The first AssemblyMetadata attribute keyed BridgeBuildNumber wins. It takes priority
            // over AppInfo.BuildString, which is consulted only when the attribute is missing or
            // blank.
            var buildNumber = typeof(BridgeProductInfo).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "BridgeBuildNumber")?.Value;
            if (!string.IsNullOrWhiteSpace(buildNumber))
                return buildNumber;

            try
            {
                if (!string.IsNullOrWhiteSpace(AppInfo.Current.BuildString))
                    return AppInfo.Current.BuildString;
            }
            catch
            {
                // Application services may be unavailable; fall back to the assembly version.
            }

            return typeof(BridgeProductInfo).Assembly.GetName().Version?.Revision.ToString() ?? "0";
        }
    }

    public static readonly IReadOnlyList<string> PrintCapabilities =
    [
        "Raw text",
        "Barcode labels (Code 128)",
        "Tax invoices",
        "Quotations",
        "Credit notes",
        "Debtor receipts",
        "Gift notes",
        "Lay-by receipts",
        "Inter-branch transfers",
        "Pick slips",
        "Shift close reports",
        "Pay-out slips",
        "SBG POS purchases, refunds, status recovery, cancellation, settlement, and batch reports"
    ];

    public static readonly IReadOnlyList<string> PrintEndpoints =
    [
        "/api/print",
        "/api/print-barcode-labels",
        "/api/print-invoice",
        "/api/print-quotation",
        "/api/print-credit-note",
        "/api/print-debtor-receipt",
        "/api/print-gift-note",
        "/api/print-layby-receipt",
        "/api/print-ibt",
        "/api/print-pick",
        "/api/print-shift-close",
        "/api/print-pay-out",
        "/api/sbg-pos/purchase",
        "/api/sbg-pos/refund",
        "/api/sbg-pos/query-status",
        "/api/sbg-pos/cancel",
        "/api/sbg-pos/settlement"
    ];
}
