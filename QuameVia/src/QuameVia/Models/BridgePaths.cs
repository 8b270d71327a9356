/*
 * Holds, as constants, the relative routes the print bridge serves: two health checks, a version
 * route, one print route per document type, and the sbg-pos routes for purchase, refund, status
 * query, cancel and settlement.
 */
namespace QuameVia.Models;

/// <summary>
/// Routes of the print bridge.
/// </summary>
public static class BridgePaths
{
    /// <summary>
    /// There are two health routes, one at the root and one under /api/admin.
    /// </summary>
    public const string HealthPath = "/health";
    public const string AdminHealthPath = "/api/admin/health";
    public const string VersionPath = "/api/version";
    /// <summary>
    /// The generic print route has no suffix, and each of the others ends in its document name.
    /// </summary>
    public const string PrintPath = "/api/print";
    public const string PrintBarcodeLabelsPath = "/api/print-barcode-labels";
    public const string PrintInvoicePath = "/api/print-invoice";
    public const string PrintQuotationPath = "/api/print-quotation";
    public const string PrintCreditNotePath = "/api/print-credit-note";
    public const string PrintDebtorReceiptPath = "/api/print-debtor-receipt";
    public const string PrintGiftNotePath = "/api/print-gift-note";
    public const string PrintLaybyReceiptPath = "/api/print-layby-receipt";
    public const string PrintIbtPath = "/api/print-ibt";
    public const string PrintPickPath = "/api/print-pick";
    public const string PrintShiftClosePath = "/api/print-shift-close";
    public const string PrintPayOutPath = "/api/print-pay-out";
    /// <summary>
    /// These routes sit under /api/sbg-pos, one per operation.
    /// </summary>
    public const string SbgPosPurchasePath = "/api/sbg-pos/purchase";
    public const string SbgPosRefundPath = "/api/sbg-pos/refund";
    public const string SbgPosQueryStatusPath = "/api/sbg-pos/query-status";
    public const string SbgPosCancelPath = "/api/sbg-pos/cancel";
    public const string SbgPosSettlementPath = "/api/sbg-pos/settlement";
}
