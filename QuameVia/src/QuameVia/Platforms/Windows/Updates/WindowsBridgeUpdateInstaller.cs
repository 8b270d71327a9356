using System.Diagnostics;
using QuameVia.Services;

namespace QuameVia.Platforms.Windows.Updates;

/// <summary>
/// Installs a downloaded Windows setup package: stops the bridges, starts the setup silently and closes
/// Bridge. The setup reopens Bridge when it finishes, with --update-recovery when it failed.
/// </summary>
public sealed class WindowsBridgeUpdateInstaller : IBridgeUpdateInstaller
{
    public async Task InstallAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The Windows installer runs only on Windows.");

        if (!File.Exists(packagePath))
            throw new FileNotFoundException("The downloaded update package is missing.", packagePath);

        // The bridges are stopped first so they are no longer serving while the setup runs.
        if (Application.Current is App app)
            await app.StopForUpdateAsync();

        // Not awaited. Bridge quits straight after starting the setup, which reopens it when it
        // finishes.
        Process.Start(new ProcessStartInfo(packagePath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
        {
            UseShellExecute = true
        });
        Application.Current?.Quit();
    }
}
