/*
 * Contract for installing a package from a file path asynchronously, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuameVia.Services;

public interface IBridgeUpdateInstaller
{
    Task InstallAsync(string packagePath, CancellationToken cancellationToken = default);
}
