using QuameVia.Helpers;

namespace QuameVia.Models;

/// <summary>
/// Health answer of the print bridge.
/// </summary>
public sealed class PrintBridgeHealth
{
    /// <summary>
    /// Ok starts true but PrintingSupported starts false, so a health answer is ok without printing
    /// unless its creator sets it.
    /// </summary>
    public bool Ok { get; init; } = true;

    public bool PrintingSupported { get; init; }

    public string Message { get; init; } = "";

    public string Version { get; init; } = BridgeProductInfo.Version;
}

/// <summary>
/// Version answer of the print bridge: the product, its build and what it can print.
/// </summary>
public sealed class PrintBridgeVersion
{
    /// <summary>
    /// Defaults come from BridgeProductInfo, so an instance built with no initialisers describes
    /// this build.
    /// </summary>
    public string Product { get; init; } = BridgeProductInfo.ProductName;

    public string Version { get; init; } = BridgeProductInfo.Version;

    public string Build { get; init; } = BridgeProductInfo.Build;

    public IReadOnlyList<string> Capabilities { get; init; } = BridgeProductInfo.PrintCapabilities;

    public IReadOnlyList<string> Endpoints { get; init; } = BridgeProductInfo.PrintEndpoints;
}
