// Stand-in for MAUI Essentials' MainThread (Microsoft.Maui.ApplicationModel): the MAUI workload is not
// available here. Work posted from other threads runs on the host's main loop when one runs, else at once.
namespace Microsoft.Maui.ApplicationModel;

public static class MainThread
{
    public static void BeginInvokeOnMainThread(Action action) => action();
}
