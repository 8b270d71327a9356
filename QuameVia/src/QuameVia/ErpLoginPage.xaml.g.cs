// The C# form of ErpLoginPage.xaml (nothing compiles XAML here): it builds what the XAML declares, with its
// named parts, its event handlers wired and its static resources taken from the application.
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Xaml;

namespace QuameVia;

public partial class ErpLoginPage
{
    private WebView ErpWebView;
    private VerticalStackLayout StatusPanel;
    private ActivityIndicator LoadingIndicator;
    private Label StatusTitle;
    private Label StatusDetail;

    [MemberNotNull(nameof(ErpWebView), nameof(StatusPanel), nameof(LoadingIndicator), nameof(StatusTitle), nameof(StatusDetail))]
    private void InitializeComponent()
    {
        Title = "Norvane ERP";

        var headerEmblem = new Image
        {
            Source = ImageSource.FromFile("quantum_tunnel.png"),
            WidthRequest = 42,
            HeightRequest = 42,
        };
        SemanticProperties.SetDescription(headerEmblem, "Bridge quantum tunnel emblem");

        var reloadButton = new Button
        {
            Text = "Reload",
            TextColor = (Color)Resource("BrandAccent"),
            BackgroundColor = Color.FromArgb("#192B3E"),
            VerticalOptions = LayoutOptions.Center,
        };
        reloadButton.Clicked += OnReloadClicked;
        Grid.SetColumn(reloadButton, 1);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 16,
            Padding = new Thickness(24, 18),
            BackgroundColor = (Color)Resource("BrandInk"),
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    Children =
                    {
                        headerEmblem,
                        new VerticalStackLayout
                        {
                            Spacing = 0,
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                new Label { Text = "Bridge", FontFamily = "OpenSansSemibold", FontSize = 22, TextColor = Colors.White },
                                new Label { Text = "by Norvane", FontSize = 10, TextColor = (Color)Resource("HeroText") },
                            },
                        },
                    },
                },
                reloadButton,
            },
        };

        ErpWebView = new WebView { IsVisible = false };
        ErpWebView.Navigating += OnNavigating;
        ErpWebView.Navigated += OnNavigated;

        LoadingIndicator = new ActivityIndicator
        {
            IsVisible = false,
            IsRunning = false,
            Color = (Color)Resource("BrandAccentStrong"),
        };

        StatusTitle = new Label
        {
            Text = "Register this device first",
            Style = (Style)Resource("PageTitleStyle"),
            HorizontalTextAlignment = TextAlignment.Center,
        };

        StatusDetail = new Label
        {
            Text = "Complete Device Setup, then return here to sign in.",
            Style = (Style)Resource("BodySecondaryStyle"),
            HorizontalTextAlignment = TextAlignment.Center,
        };

        StatusPanel = new VerticalStackLayout
        {
            Padding = new Thickness(28),
            Spacing = 16,
            MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Image
                {
                    Source = ImageSource.FromFile("quantum_tunnel.png"),
                    WidthRequest = 120,
                    HeightRequest = 120,
                    HorizontalOptions = LayoutOptions.Center,
                },
                new Label
                {
                    Text = "YOUR WORKSPACE, WITH YOU",
                    Style = (Style)Resource("EyebrowStyle"),
                    HorizontalTextAlignment = TextAlignment.Center,
                },
                LoadingIndicator,
                StatusTitle,
                StatusDetail,
            },
        };

        var body = new Grid { Children = { ErpWebView, StatusPanel } };
        Grid.SetRow(body, 1);

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { header, body },
        };
    }

    private static object Resource(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;
        throw new XamlParseException($"StaticResource not found for key {key}");
    }
}
