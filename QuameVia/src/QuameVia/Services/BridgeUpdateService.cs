using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services.Http;

namespace QuameVia.Services;

/// <summary>
/// Reads the newest release from the update feed and downloads its verified package.
/// </summary>
public sealed class BridgeUpdateService
{
    public const string FeedVariableName = "DALMETEC_UPDATE_FEED_URL";
    public const string DefaultFeedUrl = "https://updates.bridge-vendor.example/";
    public const string ReleasePath = "/downloads/latest.json";
    /// <summary>
    /// Caps are 64 KiB for the release JSON and 512 MiB (536,870,912 bytes) for a package.
    /// </summary>
    private const int MaxReleaseBytes = 64 * 1024;
    private const long MaxPackageBytes = 512L * 1024 * 1024;

    private readonly ILogger<BridgeUpdateService> _logger;
    private readonly Uri _feedBase;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public BridgeUpdateService(ILogger<BridgeUpdateService> logger)
        : this(logger, new Uri(Environment.GetEnvironmentVariable(FeedVariableName)?.Trim() is { Length: > 0 } url ? url : DefaultFeedUrl))
    {
    }

    public BridgeUpdateService(ILogger<BridgeUpdateService> logger, Uri feedBase)
    {
        _logger = logger;
        _feedBase = feedBase;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QuameVia/" + BridgeProductInfo.Version);
    }

    public async Task<BridgeRelease> GetLatestAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(new Uri(_feedBase, ReleasePath), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A bounded read, so an oversized feed answer throws instead of being held in memory.
        var raw = await BoundedHttpContentReader.ReadAsUtf8StringAsync(response.Content, MaxReleaseBytes, ct);
        return JsonSerializer.Deserialize<BridgeRelease>(raw, _jsonOptions)
            ?? throw new InvalidDataException("The update feed returned no release.");
    }

    /// <summary>
    /// Downloads the platform's package ("windows" or "android") into the folder and returns its path,
    /// only when its SHA-256 matches the release.
    /// </summary>
    public async Task<string> DownloadAsync(
        BridgeRelease release,
        string platform,
        string folder,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var (packagePath, expectedSha256) = platform switch
        {
            "windows" => (release.Windows, release.WindowsSha256),
            "android" => (release.Android, release.AndroidSha256),
            _ => throw new ArgumentException($"Updates are not published for '{platform}'.", nameof(platform))
        };
        if (string.IsNullOrWhiteSpace(packagePath) || string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidDataException("The release does not name a verifiable package for this platform.");

        // A relative package path resolves against the feed base; an absolute URL in the release
        // replaces it entirely.
        var source = new Uri(_feedBase, packagePath);
        Directory.CreateDirectory(folder);
        // Only the last segment is kept, so ".../x/Setup.exe" is saved as folder/Setup.exe.
        var target = Path.Combine(folder, Path.GetFileName(source.LocalPath));
        // Bytes land in the ".download" file first, so target only ever receives a package whose
        // hash has matched.
        var partial = target + ".download";
        progress?.Report(0);

        using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        // A missing Content-Length (null) passes this check; the loop below still enforces the cap
        // as bytes arrive.
        if (length > MaxPackageBytes)
            throw new InvalidDataException("The update package is larger than permitted.");

        try
        {
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(partial))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    received += read;
                    if (received > MaxPackageBytes)
                        throw new InvalidDataException("The update package is larger than permitted.");

                    sha256.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Fractions are reported only when the length is known and positive; otherwise
                    // progress jumps from 0 straight to 1.
                    if (length > 0)
                        progress?.Report((double)received / length.Value);
                }
            }

            // ToHexString gives uppercase hex; the published value is trimmed and compared
            // ignoring case.
            if (!Convert.ToHexString(sha256.GetHashAndReset()).Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Update package {Package} did not match its published SHA-256.", source);
                throw new InvalidDataException("The downloaded update did not match its published SHA-256 and was discarded.");
            }

            // Overwrite replaces an earlier package with the same file name.
            File.Move(partial, target, overwrite: true);
            progress?.Report(1);
            return target;
        }
        finally
        {
            // Runs on every path. After a successful move the partial file is already gone, and on
            // any failure this removes what was written.
            File.Delete(partial);
        }
    }
}
