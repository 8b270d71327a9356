// Stand-in for MAUI's app builder (Microsoft.Maui.Hosting): the MAUI workload is not available here. It uses
// the real Microsoft.Extensions dependency injection and logging (console output). Fonts are kept as names:
// no font files are loaded.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Microsoft.Maui.Hosting;

public sealed class MauiApp : IDisposable, IAsyncDisposable
{
    private readonly ServiceProvider _services;

    internal MauiApp(ServiceProvider services) => _services = services;

    public IServiceProvider Services => _services;

    public static MauiAppBuilder CreateBuilder() => new();

    public void Dispose() => _services.Dispose();

    public ValueTask DisposeAsync() => _services.DisposeAsync();
}

public sealed class MauiAppBuilder
{
    internal MauiAppBuilder()
    {
        Logging = new LoggingBuilder(Services.AddLogging());
        Logging.AddConsole();
    }

    public IServiceCollection Services { get; } = new ServiceCollection();
    public ILoggingBuilder Logging { get; }

    public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configureDelegate)
    {
        var fonts = new FontCollection();
        configureDelegate(fonts);
        // Each call registers another IFontCollection, and resolving it gives the last one, so
        // fonts from earlier calls are lost to it. MAUI gathers the fonts of every ConfigureFonts
        // call.
        Services.AddSingleton<IFontCollection>(fonts);
        return this;
    }

    public MauiApp Build() => new(Services.BuildServiceProvider());

    private sealed class LoggingBuilder(IServiceCollection services) : ILoggingBuilder
    {
        public IServiceCollection Services => services;
    }
}

public interface IFontCollection
{
    IFontCollection AddFont(string filename, string? alias = null);
}

internal sealed class FontCollection : IFontCollection
{
    public List<(string Filename, string? Alias)> Fonts { get; } = [];

    public IFontCollection AddFont(string filename, string? alias = null)
    {
        Fonts.Add((filename, alias));
        return this;
    }
}
