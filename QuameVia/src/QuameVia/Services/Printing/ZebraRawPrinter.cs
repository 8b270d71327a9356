/*
 * Sends label-printer command text to a network printer over raw TCP and collects any reply. One
 * static semaphore lets only one send run at a time across all instances, so concurrent callers
 * queue. Each call connects, writes the UTF-8 bytes, then either returns at once or reads until
 * the printer goes quiet.
 */
using System.Net.Sockets;
using System.Text;

namespace QuameVia.Services.Printing;

public sealed class ZebraRawPrinter : IZebraRawPrinter
{
    private static readonly SemaphoreSlim _mutex = new(1, 1);

    public async Task<string> SendAndReceiveAsync(
        string host,
        int port,
        string zpl,
        int readTimeoutMs = 12000,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Printer host is required.", nameof(host));

        if (port <= 0)
            throw new ArgumentOutOfRangeException(nameof(port));

        await _mutex.WaitAsync(ct);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(zpl);
            // Math.Max(1, ...) keeps a zero or negative timeout from becoming 0, which the socket
            // treats as no timeout.
            using var client = new TcpClient
            {
                ReceiveTimeout = Math.Max(1, readTimeoutMs),
                SendTimeout = 5000
            };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers connect, write and all reads. It is 30 s when no reply is
            // awaited, otherwise three read timeouts with a 10 s floor. The default 12000 ms gives
            // 36 s, and 2000 ms gives 10 s.
            var overallTimeoutMs = readTimeoutMs <= 0 ? 30000 : Math.Max(readTimeoutMs * 3, 10000);
            cts.CancelAfter(TimeSpan.FromMilliseconds(overallTimeoutMs));

            await client.ConnectAsync(host, port, cts.Token);
            await using var stream = client.GetStream();

            await stream.WriteAsync(bytes.AsMemory(0, bytes.Length), cts.Token);
            await stream.FlushAsync(cts.Token);

            if (readTimeoutMs <= 0)
                return string.Empty;

            var buffer = new byte[8192];
            var response = new StringBuilder();
            stream.ReadTimeout = readTimeoutMs;
            // An I/O error, or one read passing readTimeoutMs, ends the reply with what was
            // gathered. Cancellation from the overall deadline or the caller still propagates.
            try
            {
                while (true)
                {
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    readCts.CancelAfter(readTimeoutMs);
                    var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), readCts.Token);
                    if (read <= 0)
                        break;

                    response.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    // With nothing buffered the loop waits 50 ms once more, so a reply arriving in
                    // pieces more than 50 ms apart ends at that gap.
                    if (client.Available == 0)
                    {
                        await Task.Delay(50, cts.Token);
                        if (client.Available == 0)
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (OperationCanceledException) when (!cts.IsCancellationRequested)
            {
            }

            return response.ToString();
        }
        finally
        {
            _mutex.Release();
        }
    }
}
