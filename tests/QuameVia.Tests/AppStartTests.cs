using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using QuameVia.Services;
using QuameVia.ViewModels;

namespace QuameVia.Tests;

/// <summary>The app as the platform host starts it: MauiProgram, the app's own window, its three tabs.</summary>
public sealed class AppStartTests
{
    private sealed class RunningApp : IAsyncDisposable
    {
        public RunningApp()
        {
            Environment.SetEnvironmentVariable("DALMETEC_SESSION_BRIDGE_PORT", TestNet.FreePort().ToString());
            Environment.SetEnvironmentVariable("DALMETEC_PAIRINGS_PATH", Directory.CreateTempSubdirectory("app-pairings").FullName);
            Maui = MauiProgram.CreateMauiApp();
            Window = (Window)Maui.Services.GetRequiredService<IApplication>().CreateWindow(null);
            Tabs = (MainTabsPage)Window.Page!;
            Tabs.SendAppearing();
            SessionBridge = Maui.Services.GetRequiredService<DeviceSessionLocalServer>();
        }

        public MauiApp Maui { get; }
        public Window Window { get; }
        public MainTabsPage Tabs { get; }
        public MainPageViewModel ViewModel => Maui.Services.GetRequiredService<MainPageViewModel>();
        public DeviceSessionLocalServer SessionBridge { get; }

        public async ValueTask DisposeAsync()
        {
            ((IWindow)Window).Destroying();
            await Until(() => !SessionBridge.IsRunning);
            await Maui.DisposeAsync();
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static IEnumerable<Element> Tree(Element element) => element switch
    {
        ContentPage page when page.Content is not null => Tree(page.Content).Prepend(element),
        ScrollView { Content: not null } scroll => Tree(scroll.Content).Prepend(element),
        Border { Content: not null } border => Tree(border.Content).Prepend(element),
        Layout layout => layout.Children.SelectMany(Tree).Prepend(element),
        _ => [element]
    };

    private static Button ButtonOf(Page page, string text) => Tree(page).OfType<Button>().Single(button => button.Text == text);

    [Fact]
    public async Task App_starts_with_three_tabs_and_the_session_bridge()
    {
        var app = new RunningApp();
        await using (app)
        {
            Assert.Equal(["Overview", "Device setup", "Norvane ERP"], app.Tabs.Children.Select(page => page.Title));
            Assert.IsType<MainPage>(app.Tabs.Children[0]);
            Assert.Equal(("Bridge", 760d, 620d), (app.Window.Title, app.Window.MinimumWidth, app.Window.MinimumHeight));
            await Until(() => app.ViewModel.StatusHeadline == "Device access is ready");
            using var http = new HttpClient();
            Assert.Contains("\"ok\":true", await http.GetStringAsync(app.SessionBridge.BaseUrl + "/health"));
            var started = Assert.Single(app.ViewModel.BridgeActivityItems);
            Assert.Equal(("Secure sessions service", "Service started successfully."), (started.Operation, started.DisplayDetail));
            Assert.Equal("Device access is ready", Tree(app.Tabs.Children[0]).OfType<Label>().Select(label => label.Text).First(text => text == "Device access is ready"));
        }
        Assert.False(app.SessionBridge.IsRunning);
    }

    [Fact]
    public async Task Overview_manage_and_clear_buttons_work()
    {
        await using var app = new RunningApp();
        var overview = app.Tabs.Children[0];
        await Until(() => app.ViewModel.BridgeActivityItems.Count == 1);

        ButtonOf(overview, "Manage →").SendClicked();
        ButtonOf(overview, "Clear").SendClicked();

        Assert.Same(app.Tabs.Children[1], app.Tabs.CurrentPage);
        Assert.Empty(app.ViewModel.BridgeActivityItems);
    }

    [Fact]
    public async Task Device_setup_enroll_button_checks_the_form()
    {
        await using var app = new RunningApp();

        ButtonOf(app.Tabs.Children[1], "Enroll device").SendClicked();

        await Until(() => app.ViewModel.EnrollmentHasError);
        Assert.Equal("Enter the company domain.", app.ViewModel.EnrollmentStatus);
    }

    [Fact]
    public async Task Erp_sign_in_tab_opens_the_back_office_portal_only_for_a_usable_pairing()
    {
        await using var erp = new Stubs.ErpApi.ErpApiStandIn(TestNet.FreePort(), "token", []);
        erp.Start();
        await using var app = new RunningApp();
        await Until(() => app.SessionBridge.IsRunning);
        var erpPage = app.Tabs.Children[2];
        var webView = Tree(erpPage).OfType<WebView>().Single();
        var store = app.Maui.Services.GetRequiredService<DevicePairingStore>();
        bool Shows(string text) => Tree(erpPage).OfType<Label>().Any(label => label.Text == text);

        app.Tabs.CurrentPage = erpPage;
        await Task.Delay(100);
        Assert.False(webView.IsVisible);
        Assert.True(Shows("Register this device first"));

        await store.WriteAsync(new DevicePairingFile { CompanyId = 1, ApiBase = erp.BaseUrl, CompanyDomain = "acme.example", App = "backoffice", TerminalGuid = "t", PairingProof = "p" });
        ButtonOf(erpPage, "Reload").SendClicked();
        await Until(() => webView.IsVisible);
        Assert.Equal(erp.BaseUrl + "/", ((UrlWebViewSource)webView.Source!).Url);

        await store.WriteAsync(new DevicePairingFile { CompanyId = 1, ApiBase = "http://erp.example", CompanyDomain = "acme.example", App = "backoffice", TerminalGuid = "t", PairingProof = "p" });
        ButtonOf(erpPage, "Reload").SendClicked();
        await Until(() => !webView.IsVisible);
        Assert.True(Shows("Register this device first"));
        Assert.False(Shows("Opening Norvane ERP"));
    }
}
