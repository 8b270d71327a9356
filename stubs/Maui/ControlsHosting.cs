// Stand-in for MAUI Controls' app-builder extension (Microsoft.Maui.Controls.Hosting): the package is not
// served here. The application type becomes the app's singleton, also served as IApplication.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
    {
        // Only the app is registered here; MAUI's UseMauiApp also sets up the default control
        // handlers.
        builder.Services.AddSingleton<TApp>();
        builder.Services.AddSingleton<IApplication>(services => services.GetRequiredService<TApp>());
        return builder;
    }
}
