/*
 * Builds the Overview page in code and stacks its parts in a scroll view: a header with Refresh, a
 * hero card with the service status, three service cards, the activity list and an update card.
 * Text, flags and the activity items are bound by MainPageViewModel property names, and the
 * buttons are wired to click handlers of the partial class. Styles and colours are looked up in
 * Application.Current's resources while the page is built, so those resources must be loaded
 * before the page is created.
 */
using Microsoft.Maui.Graphics;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using QuameVia.Models;
using QuameVia.ViewModels;

namespace QuameVia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// InitializeComponent assigns every one of these fields, as its MemberNotNull attribute
    /// promises the compiler.
    /// </summary>
    private VerticalStackLayout PageLayout;
    private Image HeroEmblem;
    private Grid ServiceCards;
    private Border PrintCard;
    private Border SessionCard;
    private Border PairingCard;
    private Grid UpdateHeader;
    private Button CheckUpdatesButton;
    private Label UpdateStatusLabel;
    private ProgressBar UpdateProgressBar;

    public MainPage()
    {
        InitializeComponent();
    }

    [MemberNotNull(
        nameof(PageLayout),
        nameof(HeroEmblem),
        nameof(ServiceCards),
        nameof(PrintCard),
        nameof(SessionCard),
        nameof(PairingCard),
        nameof(UpdateHeader),
        nameof(CheckUpdatesButton),
        nameof(UpdateStatusLabel),
        nameof(UpdateProgressBar))]
    private void InitializeComponent()
    {
        Title = "Overview";

        // Header
        var headerEmblem = new Image
        {
            Source = ImageSource.FromFile("quantum_tunnel.png"),
            WidthRequest = 54,
            HeightRequest = 54,
            Aspect = Aspect.AspectFit,
        };
        SemanticProperties.SetDescription(headerEmblem, "Bridge quantum tunnel emblem");

        var refreshButton = new Button
        {
            Text = "Refresh",
            Style = (Style)FindResource("SecondaryButtonStyle"),
            VerticalOptions = LayoutOptions.Center,
        };
        refreshButton.Clicked += OnRefreshClicked;
        Grid.SetColumn(refreshButton, 1);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 16,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        headerEmblem,
                        new VerticalStackLayout
                        {
                            Spacing = 0,
                            VerticalOptions = LayoutOptions.Center,
                            Children =
                            {
                                new Label
                                {
                                    Text = "Bridge",
                                    FontFamily = "OpenSansSemibold",
                                    FontSize = 30,
                                    CharacterSpacing = -1,
                                },
                                new Label
                                {
                                    Text = "by Corvane",
                                    Style = (Style)FindResource("CaptionStyle"),
                                    FontSize = 11,
                                    CharacterSpacing = 0.6,
                                },
                            },
                        },
                    },
                },
                refreshButton,
            },
        };

        // Hero card
        var eyebrowLabel = new Label
        {
            Text = "YOUR LOCAL CONNECTION",
            FontFamily = "OpenSansSemibold",
            FontSize = 10,
            CharacterSpacing = 2.2,
        };
        SetResource(eyebrowLabel, Label.TextColorProperty, "BrandAccent");

        var introLabel = new Label
        {
            Text = "A seamless link between Corvane ERP and the devices you work with.",
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap,
            MaximumWidthRequest = 480,
        };
        SetResource(introLabel, Label.TextColorProperty, "HeroText");

        var statusDot = new Ellipse
        {
            WidthRequest = 7,
            HeightRequest = 7,
            VerticalOptions = LayoutOptions.Center,
        };
        SetResource(statusDot, Shape.FillProperty, "BrandAccent");
        var serviceIssueTrigger = new DataTrigger(typeof(Ellipse))
        {
            Binding = new Binding(nameof(MainPageViewModel.HasServiceIssue)),
            Value = true,
        };
        serviceIssueTrigger.Setters.Add(new Setter
        {
            Property = Shape.FillProperty,
            Value = new SolidColorBrush(Color.FromArgb("#F2BA6A")),
        });
        statusDot.Triggers.Add(serviceIssueTrigger);

        var statusHeadlineLabel = new Label
        {
            TextColor = Color.FromArgb("#E5F9F4"),
            FontFamily = "OpenSansSemibold",
            FontSize = 13,
        };
        statusHeadlineLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.StatusHeadline));

        var statusLabel = new Label
        {
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
            MaximumWidthRequest = 530,
        };
        statusLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.Status));
        SetResource(statusLabel, Label.TextColorProperty, "HeroText");

        HeroEmblem = new Image
        {
            Source = ImageSource.FromFile("quantum_tunnel.png"),
            WidthRequest = 220,
            HeightRequest = 220,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(HeroEmblem, "Concentric rings opening into a quantum tunnel");
        Grid.SetColumn(HeroEmblem, 1);

        var heroCard = new Border
        {
            Style = (Style)FindResource("HeroCardStyle"),
            Content = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 24,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 14,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            eyebrowLabel,
                            new Label
                            {
                                Text = "Everything, connected.",
                                Style = (Style)FindResource("HeroTitleStyle"),
                            },
                            introLabel,
                            new HorizontalStackLayout
                            {
                                Spacing = 8,
                                Margin = new Thickness(0, 8, 0, 0),
                                Children = { statusDot, statusHeadlineLabel },
                            },
                            statusLabel,
                        },
                    },
                    HeroEmblem,
                },
            },
        };

        // Connected services
        var printStatusLabel = new Label { Style = (Style)FindResource("SuccessTextStyle") };
        printStatusLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.PrintBridgeStatus));
        printStatusLabel.Triggers.Add(CreateNotReadyTrigger(nameof(MainPageViewModel.IsPrintServiceReady)));

        var printingDetailLabel = new Label
        {
            Style = (Style)FindResource("BodySecondaryStyle"),
            FontSize = 12,
        };
        printingDetailLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.PrintingStatus));

        PrintCard = new Border
        {
            Style = (Style)FindResource("CardStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CreateIconWell("ic_print.png", "Printer"),
                    new Label
                    {
                        Text = "Printing & payments",
                        Style = (Style)FindResource("ServiceTitleStyle"),
                    },
                    printStatusLabel,
                    printingDetailLabel,
                },
            },
        };

        var sessionStatusLabel = new Label { Style = (Style)FindResource("SuccessTextStyle") };
        sessionStatusLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.SessionBridgeStatus));
        sessionStatusLabel.Triggers.Add(CreateNotReadyTrigger(nameof(MainPageViewModel.IsSessionServiceReady)));

        SessionCard = new Border
        {
            Style = (Style)FindResource("CardStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    CreateIconWell("ic_session.png", "Secure lock"),
                    new Label
                    {
                        Text = "Secure sessions",
                        Style = (Style)FindResource("ServiceTitleStyle"),
                    },
                    sessionStatusLabel,
                    new Label
                    {
                        Text = "A trusted connection for approved Corvane ERP devices.",
                        Style = (Style)FindResource("BodySecondaryStyle"),
                        FontSize = 12,
                    },
                },
            },
        };
        Grid.SetColumn(SessionCard, 1);

        var manageButton = new Button
        {
            Text = "Manage →",
            Style = (Style)FindResource("QuietButtonStyle"),
            VerticalOptions = LayoutOptions.Center,
        };
        manageButton.Clicked += OnManagePairingClicked;
        Grid.SetColumn(manageButton, 1);

        var pairingHeadlineLabel = new Label { Style = (Style)FindResource("ServiceStateStyle") };
        pairingHeadlineLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.PairingHeadline));

        var pairingSummaryLabel = new Label
        {
            Style = (Style)FindResource("BodySecondaryStyle"),
            FontSize = 12,
        };
        pairingSummaryLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.PairingSummary));

        PairingCard = new Border
        {
            Style = (Style)FindResource("CardStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                        Children =
                        {
                            CreateIconWell("ic_device.png", "Device"),
                            manageButton,
                        },
                    },
                    new Label
                    {
                        Text = "Device pairing",
                        Style = (Style)FindResource("ServiceTitleStyle"),
                    },
                    pairingHeadlineLabel,
                    pairingSummaryLabel,
                },
            },
        };
        Grid.SetColumn(PairingCard, 2);

        ServiceCards = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 16,
            RowSpacing = 14,
            Children = { PrintCard, SessionCard, PairingCard },
        };

        var servicesSection = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                new Label
                {
                    Text = "Connected services",
                    Style = (Style)FindResource("SectionTitleStyle"),
                },
                ServiceCards,
            },
        };

        // Activity
        var clearButton = new Button
        {
            Text = "Clear",
            Style = (Style)FindResource("QuietButtonStyle"),
        };
        clearButton.Clicked += OnClearActivityClicked;
        Grid.SetColumn(clearButton, 1);

        var emptyIconWell = CreateIconWell("ic_activity.png", null);
        emptyIconWell.HorizontalOptions = LayoutOptions.Center;

        var activityList = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            HeightRequest = 260,
            EmptyView = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(20, 28),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    emptyIconWell,
                    new Label
                    {
                        Text = "Ready when you are",
                        Style = (Style)FindResource("ServiceTitleStyle"),
                        HorizontalTextAlignment = TextAlignment.Center,
                    },
                    new Label
                    {
                        Text = "Print, payment and session activity will appear here.",
                        Style = (Style)FindResource("CaptionStyle"),
                        HorizontalTextAlignment = TextAlignment.Center,
                    },
                },
            },
            ItemTemplate = new DataTemplate(CreateActivityItemView),
        };
        activityList.SetBinding(ItemsView.ItemsSourceProperty, nameof(MainPageViewModel.BridgeActivityItems));

        var activityCard = new Border
        {
            Style = (Style)FindResource("CardStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 18,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                        ColumnSpacing = 12,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new Label
                                    {
                                        Text = "Activity",
                                        Style = (Style)FindResource("SectionTitleStyle"),
                                    },
                                    new Label
                                    {
                                        Text = "Your latest device and service requests.",
                                        Style = (Style)FindResource("CaptionStyle"),
                                    },
                                },
                            },
                            clearButton,
                        },
                    },
                    activityList,
                },
            },
        };

        // Updates
        var versionLabel = new Label
        {
            Style = (Style)FindResource("CaptionStyle"),
            FontSize = 11,
        };
        versionLabel.SetBinding(Label.TextProperty, nameof(MainPageViewModel.VersionText));

        CheckUpdatesButton = new Button
        {
            Text = "Check for updates",
            Style = (Style)FindResource("SecondaryButtonStyle"),
        };
        CheckUpdatesButton.Clicked += OnCheckForUpdatesClicked;
        Grid.SetColumn(CheckUpdatesButton, 1);

        UpdateHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 12,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 4,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = "Always up to date",
                            FontFamily = "OpenSansSemibold",
                            FontSize = 13,
                        },
                        versionLabel,
                    },
                },
                CheckUpdatesButton,
            },
        };

        UpdateStatusLabel = new Label
        {
            Text = "Updates download and install automatically.",
            Style = (Style)FindResource("CaptionStyle"),
            FontSize = 11,
        };

        UpdateProgressBar = new ProgressBar { IsVisible = false };
        SetResource(UpdateProgressBar, ProgressBar.ProgressColorProperty, "BrandAccentStrong");

        var updateCard = new Border
        {
            Style = (Style)FindResource("InsetCardStyle"),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Padding = new Thickness(20),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { UpdateHeader, UpdateStatusLabel, UpdateProgressBar },
            },
        };

        PageLayout = new VerticalStackLayout
        {
            Padding = new Thickness(32, 28),
            Spacing = 24,
            MaximumWidthRequest = 1160,
            HorizontalOptions = LayoutOptions.Fill,
            Children = { header, heroCard, servicesSection, activityCard, updateCard },
        };

        Content = new ScrollView { Content = PageLayout };
    }

    private static Border CreateIconWell(string imageFile, string? description)
    {
        var icon = new Image { Source = ImageSource.FromFile(imageFile) };
        if (description != null)
            SemanticProperties.SetDescription(icon, description);

        return new Border
        {
            Style = (Style)FindResource("IconWellStyle"),
            Content = icon,
        };
    }

    private static DataTrigger CreateNotReadyTrigger(string readyPath)
    {
        var setter = new Setter { Property = Label.TextColorProperty };
        // The warning colour follows the app theme: the Warning resource in light mode and a fixed
        // colour in dark mode.
        setter.Value = CreateThemeBinding(setter, FindResource("Warning"), Color.FromArgb("#F2BA6A"));

        // The trigger applies only while the bound readiness flag is false, and then it overrides
        // the colour of the label's SuccessTextStyle.
        var trigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding(readyPath),
            Value = false,
        };
        trigger.Setters.Add(setter);
        return trigger;
    }

    private static BindingBase CreateThemeBinding(Setter setter, object light, object dark)
    {
        var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
        // The extension is given a target of the Setter and its Value property, so it returns a
        // binding that a setter can hold rather than a plain value.
        var services = new XamlServiceProvider();
        services.Add(
            typeof(IProvideValueTarget),
            new ValueTargetProvider(setter, typeof(Setter).GetProperty(nameof(Setter.Value))!));
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(services);
    }

    private static void SetResource(BindableObject target, BindableProperty property, string key)
    {
        target.SetValue(property, FindResource(key));
    }

    private static object FindResource(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;

        // This also throws when no application exists, so a missing key shows up at build time
        // rather than as a blank style.
        throw new KeyNotFoundException($"Resource '{key}' was not found.");
    }
}
