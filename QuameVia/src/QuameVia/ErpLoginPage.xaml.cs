/*
 * Shows the paired back-office portal in a web view once the local device session service is
 * running, and shows a status panel instead while it waits or when loading fails. LoadPortalAsync
 * runs when the page appears and when Reload is tapped. It resolves the portal address from the
 * first stored pairing and loads it. OnNavigating keeps every page load on HTTPS, loopback HTTP or
 * the about scheme, and OnNavigated swaps the status panel for the web view on success.
 */
using Microsoft.Extensions.Logging;
using QuameVia.Services;

namespace QuameVia;

public partial class ErpLoginPage : ContentPage
{
    private readonly DevicePairingStore _pairingStore;
    private readonly DeviceSessionLocalServer _sessionBridge;
    private readonly ILogger<ErpLoginPage> _logger;
    /// <summary>
    /// Holds the last URL sent to the web view, so that showing the page again does not reload the
    /// same portal; it is emptied when no usable pairing exists.
    /// </summary>
    private string _currentUrl = "";

    public ErpLoginPage(DevicePairingStore pairingStore, DeviceSessionLocalServer sessionBridge, ILogger<ErpLoginPage> logger)
    {
        InitializeComponent();
        _pairingStore = pairingStore;
        _sessionBridge = sessionBridge;
        _logger = logger;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs without awaiting so the page appears at once, and passes false so an unchanged
        // portal is not reloaded.
        _ = LoadPortalAsync(false);
    }

    private async void OnReloadClicked(object sender, EventArgs eventArgs)
    {
        await LoadPortalAsync(true);
    }

    private async Task LoadPortalAsync(bool forceReload)
    {
        if (!_sessionBridge.IsRunning)
        {
            // Forces a fresh load even for an unchanged URL, then polls up to 20 times at 100 ms,
            // about two seconds, for the service to start.
            forceReload = true;
            ShowStatus("Starting secure login", "Preparing the local device session service.", true);
            for (var attempt = 0; attempt < 20 && !_sessionBridge.IsRunning; attempt++)
            {
                await Task.Delay(100);
            }
        }

        if (!_sessionBridge.IsRunning)
        {
            ErpWebView.IsVisible = false;
            ShowStatus("Secure login is unavailable", "Return to Overview, check the service status, and use Reload to try again.", false);
            return;
        }

        var pairing = _pairingStore.ReadAllForApp("backoffice").FirstOrDefault();
        // A missing pairing, or an ApiBase that TryGetPortalUri rejects, leaves the user at the
        // registration prompt.
        if (pairing is null || !TryGetPortalUri(pairing.ApiBase, out var portalUri))
        {
            _currentUrl = "";
            ErpWebView.IsVisible = false;
            ShowStatus("Register this device first", "Complete Device Setup, then return here to sign in.", false);
            return;
        }

        var url = portalUri.ToString();
        if (!forceReload && string.Equals(_currentUrl, url, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _currentUrl = url;
        // The web view stays hidden until OnNavigated reports success.
        ErpWebView.IsVisible = false;
        ShowStatus("Opening Norvane ERP", "Loading the secure sign-in page.", true);
        ErpWebView.Source = new UrlWebViewSource { Url = url };
    }

    private void OnNavigating(object sender, WebNavigatingEventArgs eventArgs)
    {
        // URLs that cannot be parsed as absolute are cancelled as well as disallowed schemes.
        if (!Uri.TryCreate(eventArgs.Url, UriKind.Absolute, out var uri) || !IsAllowedNavigation(uri))
        {
            eventArgs.Cancel = true;
            _logger.LogWarning("Blocked non-secure ERP web navigation.");
        }
    }

    private void OnNavigated(object sender, WebNavigatedEventArgs eventArgs)
    {
        LoadingIndicator.IsRunning = false;
        if (eventArgs.Result == WebNavigationResult.Success)
        {
            StatusPanel.IsVisible = false;
            ErpWebView.IsVisible = true;
            return;
        }

        ErpWebView.IsVisible = false;
        ShowStatus("Norvane ERP could not be opened", "Check the internet connection and use Reload to try again.", false);
    }

    private void ShowStatus(string title, string detail, bool isLoading)
    {
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
        LoadingIndicator.IsVisible = isLoading;
        LoadingIndicator.IsRunning = isLoading;
        StatusPanel.IsVisible = true;
    }

    private static bool TryGetPortalUri(string? value, out Uri portalUri)
    {
        portalUri = null!;
        if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
        {
            return false;
        }

        portalUri = uri;
        return true;
    }

    private static bool IsAllowedNavigation(Uri uri)
    {
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        {
            return true;
        }

        // Allows about: pages such as about:blank alongside the secure schemes.
        return uri.Scheme == "about";
    }
}
