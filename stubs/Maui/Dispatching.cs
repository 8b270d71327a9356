// Stand-in for MAUI's dispatcher (Microsoft.Maui.Dispatching): the MAUI workload is not available here.
// Timers tick on the host's main loop when one runs (else on a thread-pool thread).
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    IDispatcherTimer CreateTimer();
}

public interface IDispatcherTimer
{
    TimeSpan Interval { get; set; }
    bool IsRunning { get; }
    event EventHandler? Tick;
    void Start();
    void Stop();
}

internal sealed class MainLoopDispatcher : IDispatcher
{
    public static MainLoopDispatcher Instance { get; } = new();

    public IDispatcherTimer CreateTimer() => new LoopTimer();

    private sealed class LoopTimer : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start() => _timer ??= new Timer(_ => MainThread.BeginInvokeOnMainThread(OnTick), null, Interval, Interval);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (IsRunning)
                Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
