// Stand-in for MAUI Essentials' MainThread (Microsoft.Maui.ApplicationModel) and for the platform's UI loop:
// the MAUI workload is not available here. Work posted from any thread runs on the host's main loop when one
// runs, else at once.
using System.Collections.Concurrent;

namespace Microsoft.Maui.ApplicationModel;

public static class MainThread
{
    public static void BeginInvokeOnMainThread(Action action)
    {
        if (!MainLoop.TryPost(action))
            action();
    }
}

// Not a MAUI type: the single-thread loop that the stand-in host runs in place of the platform's UI loop.
// Awaits on it resume on it. Application.Quit stops it; it still runs queued work and pending async void
// handlers (such as the window's Destroying handlers) for up to ten seconds before it returns.
public static class MainLoop
{
    private static readonly TimeSpan DrainLimit = TimeSpan.FromSeconds(10);
    private static BlockingCollection<Action>? _queue;
    private static int _pendingOperations;
    private static volatile bool _stopRequested;

    public static void Run(Action started)
    {
        _stopRequested = false;
        var queue = new BlockingCollection<Action> { started };
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new LoopContext());
        _queue = queue;
        try
        {
            DateTime? drainUntil = null;
            while (true)
            {
                if (_stopRequested)
                {
                    drainUntil ??= DateTime.UtcNow + DrainLimit;
                    if ((queue.Count == 0 && Volatile.Read(ref _pendingOperations) == 0) || DateTime.UtcNow > drainUntil)
                        break;
                }

                if (queue.TryTake(out var action, 50))
                    action();
            }
        }
        finally
        {
            _queue = null;
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    internal static void Stop() => _stopRequested = true;

    internal static bool TryPost(Action action)
    {
        var queue = _queue;
        if (queue is null)
            return false;
        queue.Add(action);
        return true;
    }

    private sealed class LoopContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            if (!TryPost(() => callback(state)))
                ThreadPool.QueueUserWorkItem(_ => callback(state));
        }

        public override void OperationStarted() => Interlocked.Increment(ref _pendingOperations);

        public override void OperationCompleted() => Interlocked.Decrement(ref _pendingOperations);

        public override SynchronizationContext CreateCopy() => this;
    }
}
