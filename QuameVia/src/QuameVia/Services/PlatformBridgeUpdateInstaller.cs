/*
 * Declares the exception for refused update consent and an installer that rejects every install
 * with PlatformNotSupportedException, for platforms without automatic updates.
 */
namespace QuameVia.Services;

public sealed class BridgeUpdateConsentException : Exception
{
    public BridgeUpdateConsentException(string message) : base(message)
    {
    }
}

public sealed class UnsupportedBridgeUpdateInstaller : IBridgeUpdateInstaller
{
    public Task InstallAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException("Automatic updates are available on Windows and Android.");
    }
}
