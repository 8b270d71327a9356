namespace QuameVia.Models;

/// <summary>
/// What the operator enters on the Device setup tab to register this device with Dalmetec ERP.
/// </summary>
public sealed class DeviceEnrollmentRequest
{
    public string ApiBase { get; set; } = "";
    public string CompanyDomain { get; set; } = "";
    public string App { get; set; } = "";
    public string MacAddress { get; set; } = "";
    /// <summary>
    /// BranchId is a long and TerminalNo an int.
    /// </summary>
    public long BranchId { get; set; }
    public int TerminalNo { get; set; }
    public string IpAddress { get; set; } = "";

    /// <summary>
    /// The administrator's token; sent as the bearer credential and never stored.
    /// </summary>
    public string AdminJwt { get; set; } = "";
}

/// <summary>
/// Dalmetec ERP's answer to a device registration: the pairing to save, or why it was refused.
/// A status code of 0 means the ERP could not be reached.
/// </summary>
public sealed class DeviceEnrollmentResult
{
    /// <summary>
    /// When Ok is false, Message says why. StatusCode is 0 if the ERP was never reached, and
    /// otherwise holds its reply status.
    /// </summary>
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public int StatusCode { get; set; }
    public string ApiBase { get; set; } = "";
    public int CompanyId { get; set; }
    public string CompanyDomain { get; set; } = "";
    public string App { get; set; } = "";
    public string TerminalGuid { get; set; } = "";
    public string PairingProof { get; set; } = "";
    public DateTime PairedUtc { get; set; }
}
