// Stand-in for MAUI Controls' WebView (Microsoft.Maui.Controls): the package is not served here and nothing
// renders pages. Given a UrlWebViewSource it raises Navigating (which may cancel), fetches the page with
// HttpClient and raises Navigated on the main loop: Success for a successful answer, else Failure.
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls;

public enum WebNavigationResult { Success = 1, Cancel = 2, Timeout = 3, Failure = 4 }

public abstract class WebViewSource;

public sealed class UrlWebViewSource : WebViewSource
{
    public string? Url { get; set; }
}

public abstract class WebNavigationEventArgs(WebViewSource source, string url) : EventArgs
{
    public WebViewSource Source { get; } = source;
    public string Url { get; } = url;
}

public sealed class WebNavigatingEventArgs(WebViewSource source, string url) : WebNavigationEventArgs(source, url)
{
    public bool Cancel { get; set; }
}

public sealed class WebNavigatedEventArgs(WebViewSource source, string url, WebNavigationResult result)
    : WebNavigationEventArgs(source, url)
{
    public WebNavigationResult Result { get; } = result;
}

public class WebView : View
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private WebViewSource? _source;

    public WebViewSource? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value is UrlWebViewSource { Url: { } url })
                _ = NavigateAsync(value, url);
        }
    }

    public event EventHandler<WebNavigatingEventArgs>? Navigating;
    public event EventHandler<WebNavigatedEventArgs>? Navigated;

    private async Task NavigateAsync(WebViewSource source, string url)
    {
        var navigating = new WebNavigatingEventArgs(source, url);
        Navigating?.Invoke(this, navigating);
        if (navigating.Cancel)
            return;

        var result = WebNavigationResult.Failure;
        try
        {
            using var response = await Http.GetAsync(url);
            if (response.IsSuccessStatusCode)
                result = WebNavigationResult.Success;
        }
        catch (Exception)
        {
            // An address that cannot be fetched is a failed navigation.
        }
        MainThread.BeginInvokeOnMainThread(() => Navigated?.Invoke(this, new WebNavigatedEventArgs(source, url, result)));
    }
}
