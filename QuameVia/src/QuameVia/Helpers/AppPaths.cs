/*
 * Resolves where the app keeps its device identity file and its device-pairing records. The
 * identity file sits in the MAUI app-data directory. The pairings directory is chosen in this
 * order: an environment-variable override, then on Windows an existing fixed directory or a folder
 * under local application data, and otherwise app-data. Neither getter creates a directory.
 */
using Microsoft.Maui.Storage;
using System;

namespace QuameVia.Helpers;

/// <summary>
/// Local storage paths for single-PC installs, pairing recovery, and app identity.
/// </summary>
public static class AppPaths
{
    public static string DeviceIdentityFile =>
        Path.Combine(FileSystem.Current.AppDataDirectory, "device-identity");

    public static string DevicePairingsDirectory
    {
        get
        {
            // The override is trimmed, any %VAR% references inside it are expanded, and
            // GetFullPath makes it absolute, so a relative value resolves against the process's
            // current directory.
            var configured = Environment.GetEnvironmentVariable("DALMETEC_PAIRINGS_PATH")?.Trim();
            if (!string.IsNullOrWhiteSpace(configured))
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));

            if (OperatingSystem.IsWindows())
            {
                // Preserve the install-wide pairing directory when it already exists.
                const string legacyDirectory = @"C:\dalmetec\device-pairings";
                if (Directory.Exists(legacyDirectory))
                    return legacyDirectory;

                var localApplicationData = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(
                    localApplicationData,
                    "Dalmetec ERP",
                    "QuameVia",
                    "device-pairings");
            }

            return Path.Combine(FileSystem.Current.AppDataDirectory, "device-pairings");
        }
    }
}
