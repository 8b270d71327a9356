// Stand-in for the SBG POS payment terminal, used because no terminal can be had here.
// Usage: SbgTerminal --address <ip> [--port 45001] [--decline-above 1000.00]
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using QuameVia.Stubs.SbgTerminal;

IPAddress? address = null;
var port = 45001;
var declineAbove = 1000.00m;

for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    var ok = args[i] switch
    {
        "--address" => IPAddress.TryParse(value, out address),
        "--port" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 0 and <= 65535,
        "--decline-above" => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out declineAbove),
        _ => false
    };
    if (!ok)
    {
        Console.Error.WriteLine($"Invalid or unknown option: {args[i]} {value}");
        address = null;
        break;
    }
    i++;
}

if (address is null)
{
    Console.Error.WriteLine("Usage: SbgTerminal --address <ip> [--port 45001] [--decline-above 1000.00]");
    return 2;
}

var stopped = new TaskCompletionSource();
void OnSignal(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

await using var terminal = new SbgTerminalStandIn(address, port, declineAbove);
terminal.Start();
Console.WriteLine($"SBG terminal stand-in listening on {address}:{terminal.Port}");

await stopped.Task;
await terminal.StopAsync();
return 0;
