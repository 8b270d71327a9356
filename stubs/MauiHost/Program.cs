// Stand-in for the MAUI platform host (on Windows, WinUI's Program and App): it does the platform's part only.
// It builds the app through MauiProgram, has the app create its window, lets the first tab appear and runs the
// main loop; on Ctrl+C or SIGTERM it quits the app, which destroys the window (App then stops the bridges),
// and exits once that work is done.
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

await using var mauiApp = QuameVia.MauiProgram.CreateMauiApp();
var application = (Application)mauiApp.Services.GetRequiredService<IApplication>();

void Quit() => MainThread.BeginInvokeOnMainThread(application.Quit);
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    Quit();
};
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
{
    context.Cancel = true;
    Quit();
});

MainLoop.Run(() =>
{
    var window = (Window)((IApplication)application).CreateWindow(null);
    window.Page?.SendAppearing();
});
