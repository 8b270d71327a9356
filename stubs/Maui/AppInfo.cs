// Stand-in for MAUI Essentials' AppInfo (Microsoft.Maui.ApplicationModel): the MAUI workload is not available
// here. The app runs without a platform package, so it has no package version to report; callers fall back
// to the assembly version.
namespace Microsoft.Maui.ApplicationModel;

public interface IAppInfo
{
    string VersionString { get; }
    string BuildString { get; }
}

public static class AppInfo
{
    public static IAppInfo Current { get; } = new UnpackagedAppInfo();

    private sealed class UnpackagedAppInfo : IAppInfo
    {
        /// <summary>
        /// Fixed empty values here; MAUI's AppInfo reports the running app's version and build.
        /// </summary>
        public string VersionString => "";
        public string BuildString => "";
    }
}
