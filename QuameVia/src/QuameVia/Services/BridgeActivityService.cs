using System.Collections.ObjectModel;
using QuameVia.Models;

namespace QuameVia.Services;

/// <summary>
/// The newest operator-visible bridge events, shown in the Overview's activity list.
/// </summary>
public sealed class BridgeActivityService
{
    private const int MaxItems = 100;

    public ObservableCollection<BridgeActivityItem> RecentItems { get; } = [];

    public void Add(string server, string method, string path, int statusCode, string? summary = null)
    {
        var item = new BridgeActivityItem
        {
            Timestamp = DateTime.UtcNow,
            Server = server,
            Method = method,
            Path = path,
            StatusCode = statusCode,
            Summary = summary ?? ""
        };
        // Filtered before dispatch, so hidden events never reach the UI thread.
        if (!item.IsUserVisible)
            return;

        // RecentItems is shown in the UI, so every change is made on the main thread, whatever
        // thread calls Add.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Newest first; once past 100, the oldest items are dropped from the end.
            RecentItems.Insert(0, item);
            while (RecentItems.Count > MaxItems)
                RecentItems.RemoveAt(RecentItems.Count - 1);
        });
    }

    public void Clear() => MainThread.BeginInvokeOnMainThread(RecentItems.Clear);
}
