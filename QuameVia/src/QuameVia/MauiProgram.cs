/*
 * Builds the MAUI app's dependency container. It registers the app and two fonts, then option
 * objects read from the environment, followed by the bridge, device, printing and server services,
 * and finally the view model and pages. Every registration is a singleton, so each type resolves
 * to one shared instance for the app's lifetime.
 */
using Microsoft.Extensions.Logging;
using QuameVia.Models;
using QuameVia.Platforms.Windows.Updates;
using QuameVia.Services;
using QuameVia.Services.Printing;
using QuameVia.ViewModels;

namespace QuameVia;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // FromEnvironment runs here, once, and the resulting instance is registered, so
        // environment changes after startup are not seen.
        builder.Services.AddSingleton(LocalBridgeOptions.FromEnvironment());
        builder.Services.AddSingleton(DeviceSessionBridgeOptions.FromEnvironment());
        builder.Services.AddSingleton(LocalBridgeSecurityOptions.FromEnvironment());
        builder.Services.AddSingleton<BridgeActivityService>();
        builder.Services.AddSingleton<BridgeUpdateService>();
        if (OperatingSystem.IsWindows())
            builder.Services.AddSingleton<IBridgeUpdateInstaller, WindowsBridgeUpdateInstaller>();
        else
            builder.Services.AddSingleton<IBridgeUpdateInstaller, UnsupportedBridgeUpdateInstaller>();
        builder.Services.AddSingleton<DeviceIdentityService>();
        builder.Services.AddSingleton<DevicePairingStore>();
        builder.Services.AddSingleton<DeviceEnrollmentService>();
        builder.Services.AddSingleton<DeviceSessionResolver>();
        builder.Services.AddSingleton<SbgPosTerminalClient>();
        builder.Services.AddSingleton<IZebraRawPrinter, ZebraRawPrinter>();
        if (OperatingSystem.IsWindows())
            builder.Services.AddSingleton<ITextPrinter, WindowsTextPrinterAdapter>();
        else
            builder.Services.AddSingleton<ITextPrinter, UnsupportedTextPrinter>();
        builder.Services.AddSingleton<LocalBridgeServer>();
        builder.Services.AddSingleton<DeviceSessionLocalServer>();
        builder.Services.AddSingleton<MainPageViewModel>();
        // Pages are singletons, so returning to one reuses its instance and state.
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddSingleton<EnrollerPage>();
        builder.Services.AddSingleton<ErpLoginPage>();
        builder.Services.AddSingleton<MainTabsPage>();
        // Messages below Information, such as Debug and Trace, are dropped.
        builder.Logging.SetMinimumLevel(LogLevel.Information);

        return builder.Build();
    }
}
