namespace QuameVia.Models;

public sealed class BridgeRelease
{
    public string Version { get; set; } = "";
    public long Build { get; set; }
    public string Windows { get; set; } = "/downloads/QuameVia-Setup.exe";
    public string Android { get; set; } = "/downloads/QuameVia.apk";
    public string WindowsSha256 { get; set; } = "";
    public string AndroidSha256 { get; set; } = "";

    /// <summary>
    /// The update comparison intentionally evaluates the semantic version
    /// before the numeric build. Otherwise, a stale, higher CI counter could
    /// mask a genuinely newer packaged release during manual runs.
    /// </summary>
    public bool IsNewerThan(string installedVersion, string installedBuild)
    {
        // An unparseable version on either side, or a build of zero or less, never reports an
        // update.
        if (!System.Version.TryParse(Version, out var remoteVersion) ||
            !System.Version.TryParse(installedVersion, out var localVersion) ||
            Build <= 0)
            return false;

        remoteVersion = new System.Version(
            remoteVersion.Major,
            remoteVersion.Minor,
            Math.Max(0, remoteVersion.Build));
        localVersion = new System.Version(
            localVersion.Major,
            localVersion.Minor,
            Math.Max(0, localVersion.Build));

        // Build decides only on equal versions. An unparseable installed build means no update.
        return remoteVersion > localVersion ||
               (remoteVersion == localVersion && long.TryParse(installedBuild, out var localBuild) && Build > localBuild);
    }
}
