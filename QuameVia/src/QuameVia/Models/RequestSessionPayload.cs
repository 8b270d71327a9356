namespace QuameVia.Models;

/// <summary>
/// Body of a session request from the Dalmetec ERP web app: the user to sign in and the application
/// ("pos" or "backoffice") whose pairing vouches for this device.
/// </summary>
public sealed class RequestSessionPayload
{
    /// <summary>
    /// Both are null when the body omits them, so check them before use.
    /// </summary>
    public string? Username { get; set; }

    public string? App { get; set; }
}
