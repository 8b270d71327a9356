namespace QuameVia;

/// <summary>
/// The window's page: the Overview, Device setup and ERP sign-in tabs. Device setup stays at index 1, where
/// the Overview's Manage button switches to.
/// </summary>
public sealed class MainTabsPage : TabbedPage
{
    public MainTabsPage(MainPage overview, EnrollerPage deviceSetup, ErpLoginPage erpSignIn)
    {
        Title = "Bridge";
        Children.Add(overview);
        // Must remain the second child added; a tab inserted before it moves it off index 1.
        Children.Add(deviceSetup);
        Children.Add(erpSignIn);
    }
}
