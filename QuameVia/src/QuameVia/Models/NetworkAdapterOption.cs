/*
 * Describes one network adapter for display; DisplayName is the name alone when no IP is set,
 * otherwise the name and IP joined by a dash.
 */
namespace QuameVia.Models;

/// <summary>
/// One operator-visible network adapter.
/// </summary>
public sealed class NetworkAdapterOption
{
    public string Name { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public bool HasDefaultGateway { get; init; }
    public bool IsGeneratedIdentity { get; init; }

    public string DisplayName =>
        string.IsNullOrWhiteSpace(IpAddress) ? Name : $"{Name} — {IpAddress}";
}
