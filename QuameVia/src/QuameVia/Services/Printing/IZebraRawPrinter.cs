/*
 * Contract that sends a ZPL string to a host and port and returns a string reply, with a 4000 ms
 * default read timeout.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuameVia.Services.Printing;

public interface IZebraRawPrinter
{
    Task<string> SendAndReceiveAsync(
        string host,
        int port,
        string zpl,
        int readTimeoutMs = 4000,
        CancellationToken ct = default);
}
