// Stand-in for the Dalmetec ERP API, which cannot be had here: runs ErpApiStandIn as a console server.
// Usage: ErpApi --admin-token TOKEN [--port 5080] [--user alice=acme.example ...]
using System.Runtime.InteropServices;
using QuameVia.Stubs.ErpApi;

const string usage = "Usage: ErpApi --admin-token TOKEN [--port 5080] [--user username=companydomain ...]";

var port = 5080;
string? adminToken = null;
var users = new List<KeyValuePair<string, string>>();

for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--port" when int.TryParse(value, out var parsed) && parsed is > 0 and <= 65535:
            port = parsed;
            i++;
            break;
        case "--admin-token" when !string.IsNullOrWhiteSpace(value):
            adminToken = value;
            i++;
            break;
        case "--user" when value?.Split('=', 2) is [var name, var domain] &&
                           !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(domain):
            users.Add(new(name.Trim(), domain.Trim()));
            i++;
            break;
        default:
            Console.Error.WriteLine($"Unexpected or invalid argument: {args[i]}");
            Console.Error.WriteLine(usage);
            return 2;
    }
}

if (adminToken is null)
{
    Console.Error.WriteLine(usage);
    return 2;
}

var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
void OnSignal(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}

using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

await using var server = new ErpApiStandIn(port, adminToken, users);
server.Start();
Console.WriteLine($"Dalmetec ERP stand-in listening on {server.BaseUrl}");

await stop.Task;
Console.WriteLine("Stopping.");
return 0;
