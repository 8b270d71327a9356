/*
 * Hosts the app window and ties the lifetime of two local servers to it. Creating the first window
 * starts the servers in the background (the print server only on Windows), and each resume starts
 * any that are not running; a one-slot semaphore keeps start and stop runs from overlapping. On
 * Windows and Android a one-minute timer, and every resume, ask the first MainPage tab to check
 * for updates. Shutdown runs once, from window destruction or a direct call: it cancels pending
 * starts, stops the servers within five seconds, then disposes the shared token source and
 * semaphore.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuameVia.Services;
using QuameVia.ViewModels;
namespace QuameVia;
public partial class App : Application
{
    private readonly MainTabsPage _mainTabsPage;
    private readonly LocalBridgeServer _localBridgeServer;
    private readonly DeviceSessionLocalServer _deviceSessionLocalServer;
    private readonly MainPageViewModel _viewModel;
    private readonly BridgeActivityService _activity;
    private readonly ILogger<App> _logger;
    /// <summary>
    /// One-shot flags used with Interlocked.Exchange: 0 means not yet done, and the first caller to
    /// swap in 1 wins.
    /// </summary>
    private int _startupTriggered;
    private int _shutdownTriggered;
    /// <summary>
    /// Cancelled by shutdown; every start run uses its token, so a resume after shutdown starts
    /// nothing.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly SemaphoreSlim _serverLifecycleGate = new(1, 1);
    private IDispatcherTimer? _updateTimer;
    public App(IServiceProvider services, ILogger<App> logger)
    {
        InitializeComponent();
        _mainTabsPage = services.GetRequiredService<MainTabsPage>();
        _localBridgeServer = services.GetRequiredService<LocalBridgeServer>();
        _deviceSessionLocalServer = services.GetRequiredService<DeviceSessionLocalServer>();
        _viewModel = services.GetRequiredService<MainPageViewModel>();
        _activity = services.GetRequiredService<BridgeActivityService>();
        _logger = logger;
    }
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(_mainTabsPage) { Title = "Bridge" };
        window.MinimumWidth = 760;
        window.MinimumHeight = 620;
        window.Width = 1120;
        window.Height = 780;
        window.Destroying += OnWindowDestroying;
        window.Resumed += OnWindowResumed;
        if (OperatingSystem.IsWindows() || OperatingSystem.IsAndroid())
        {
            _updateTimer = window.Dispatcher.CreateTimer();
            _updateTimer.Interval = TimeSpan.FromMinutes(1);
            _updateTimer.Tick += (_, _) => CheckForUpdates();
            _updateTimer.Start();
        }
        // Exchange returns the previous value, so only the first window created starts the
        // servers.
        if (Interlocked.Exchange(ref _startupTriggered, 1) == 0)
        {
            // Fire-and-forget is acceptable here because StartServersAsync handles its own
            // cancellation and each server's failures.
            _ = StartServersAsync(_lifetimeCts.Token);
        }
        return window;
    }
    private async Task StartServersAsync(CancellationToken ct)
    {
        // The flag lets finally release the gate only when WaitAsync succeeded; a cancelled wait
        // must not release a slot it never took.
        var gateAcquired = false;
        try
        {
            await _serverLifecycleGate.WaitAsync(ct);
            gateAcquired = true;
            if (OperatingSystem.IsWindows() && !_localBridgeServer.IsRunning)
            {
                await StartServerAsync(
                    "Print Bridge",
                    _localBridgeServer.BaseUrl,
                    _localBridgeServer.StartAsync,
                    ct);
            }
            if (!_deviceSessionLocalServer.IsRunning)
            {
                await StartServerAsync(
                    "Session Bridge",
                    _deviceSessionLocalServer.BaseUrl,
                    _deviceSessionLocalServer.StartAsync,
                    ct);
            }
            // Runs even when a server failed to start, because StartServerAsync logs and swallows
            // failures instead of throwing.
            MainThread.BeginInvokeOnMainThread(_viewModel.MarkStartupComplete);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown began before listeners finished binding.
        }
        finally
        {
            if (gateAcquired)
            {
                _serverLifecycleGate.Release();
            }
        }
    }
    private void OnWindowResumed(object? sender, EventArgs e)
    {
        CheckForUpdates();
        if (!_lifetimeCts.IsCancellationRequested)
        {
            _ = StartServersAsync(_lifetimeCts.Token);
        }
    }
    private void CheckForUpdates()
    {
        // Only the first MainPage among the tabs is asked; with none, no update check happens.
        var page = _mainTabsPage.Children.OfType<MainPage>().FirstOrDefault();
        if (page is not null)
        {
            _ = page.CheckForUpdatesAsync(false);
        }
    }
    private async Task StartServerAsync(
        string name,
        string baseUrl,
        Func<CancellationToken, Task> startAsync,
        CancellationToken ct)
    {
        try
        {
            await startAsync(ct);
            // The activity log records 200 for a successful start and 500 for a failure, alongside
            // the server's base URL.
            _activity.Add(name, "START", baseUrl, 200, "Service started");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller cancelled startup while sockets were binding.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "{ServiceName} failed to start at {BaseUrl}.", name, baseUrl);
            _activity.Add(name, "START", baseUrl, 500, "Service failed to start");
        }
    }
    private async void OnWindowDestroying(object? sender, EventArgs e)
    {
        await StopForUpdateAsync();
    }
    public async Task StopForUpdateAsync()
    {
        // A second caller returns at once without waiting for the first shutdown to finish.
        if (Interlocked.Exchange(ref _shutdownTriggered, 1) != 0)
        {
            return;
        }
        _updateTimer?.Stop();
        // Cancelling before waiting on the gate makes an in-progress start run stop early and
        // release the gate.
        _lifetimeCts.Cancel();
        // One five-second budget covers the gate wait and both stops together; when it runs out,
        // the cancellation is caught below and shutdown continues to disposal.
        using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var gateAcquired = false;
        try
        {
            await _serverLifecycleGate.WaitAsync(shutdownCts.Token);
            gateAcquired = true;
            // The session server stops first, the reverse of the order they were started in.
            await StopServerAsync(
                "Session Bridge",
                _deviceSessionLocalServer.StopAsync,
                shutdownCts.Token);
            if (OperatingSystem.IsWindows())
            {
                await StopServerAsync(
                    "Print Bridge",
                    _localBridgeServer.StopAsync,
                    shutdownCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // A wedged listener does not keep the process alive after the graceful shutdown window.
        }
        finally
        {
            if (gateAcquired)
            {
                _serverLifecycleGate.Release();
            }
        }
        _lifetimeCts.Dispose();
        _serverLifecycleGate.Dispose();
    }
    private async Task StopServerAsync(
        string name,
        Func<CancellationToken, Task> stopAsync,
        CancellationToken ct)
    {
        try
        {
            await stopAsync(ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "{ServiceName} did not stop cleanly.", name);
        }
    }
}
