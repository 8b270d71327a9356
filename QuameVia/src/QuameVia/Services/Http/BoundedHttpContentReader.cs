/*
 * Reads an HTTP body into a UTF-8 string under a byte ceiling. A declared Content-Length above the
 * limit fails before any read. Otherwise the stream is copied chunk by chunk with a running total,
 * so an oversized body raises HttpContentTooLargeException instead of returning truncated text.
 */
namespace QuameVia.Services.Http;

/// <summary>
/// Reads an HTTP response body only until the configured ceiling is reached.
/// An incomplete or oversized response is never returned to a caller.
/// </summary>
internal static class BoundedHttpContentReader
{
    public static async Task<string> ReadAsUtf8StringAsync(
        HttpContent content,
        int maxBytes,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        if (content.Headers.ContentLength is { } contentLength && contentLength > maxBytes)
            throw new HttpContentTooLargeException(maxBytes);

        var input = await content.ReadAsStreamAsync(ct);
        await using (input)
        {
            using var output = new MemoryStream(Math.Min(maxBytes, 16 * 1024));
            var buffer = new byte[8192];

            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                if (read <= 0)
                    break;

                // The check runs before the write, so a body of exactly maxBytes passes. With
                // maxBytes 10000, reads of 8192 then 1808 reach exactly 10000 and succeed; one
                // more byte throws.
                if (output.Length + read > maxBytes)
                    throw new HttpContentTooLargeException(maxBytes);

                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }

            return System.Text.Encoding.UTF8.GetString(output.ToArray());
        }
    }
}

internal sealed class HttpContentTooLargeException : Exception
{
    public HttpContentTooLargeException(int maxBytes)
        : base($"HTTP response exceeded the permitted size of {maxBytes} bytes.")
    {
        MaxBytes = maxBytes;
    }

    public int MaxBytes { get; }
}
