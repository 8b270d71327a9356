/*
 * Tests BridgeUpdateService against an HttpListener feed on 127.0.0.1. The feed serves a release
 * record and a package of repeated text. The tests check the release lookup, a download with
 * progress and hash check, refusal on a hash mismatch, failure when no feed is reachable, and how
 * BridgeRelease.IsNewerThan orders version and build.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using QuameVia.Helpers;
using QuameVia.Models;
using QuameVia.Services;

namespace QuameVia.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// 20,000 copies of a 23-character string give 460,000 bytes, enough for the more than three
    /// progress reports the first test expects.
    /// </summary>
    private static readonly byte[] Package = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("QuameVia setup package ", 20_000)));

    /// <summary>A release feed on 127.0.0.1 that serves the release record and the Windows package.</summary>
    private sealed class LoopbackFeed : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _serving;

        public LoopbackFeed(string windowsSha256)
        {
            BaseUrl = $"http://127.0.0.1:{TestNet.FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Doubled braces are literal braces in the interpolated string; the record always
            // claims version 99.1.0, build 42 and the hash given to the constructor.
            var release = $"{{\"version\":\"99.1.0\",\"build\":42,\"windowsSha256\":\"{windowsSha256}\"}}";
            _serving = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stop makes a pending GetContextAsync throw, and either exception ends the
                    // serving loop.
                    try { context = await _listener.GetContextAsync(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    // Only the release path and the setup package path get a body; any other path
                    // gets an empty 404.
                    var body = context.Request.Url!.AbsolutePath switch
                    {
                        BridgeUpdateService.ReleasePath => Encoding.UTF8.GetBytes(release),
                        "/downloads/QuameVia-Setup.exe" => Package,
                        _ => null
                    };
                    context.Response.StatusCode = body is null ? 404 : 200;
                    context.Response.ContentLength64 = body?.Length ?? 0;
                    await context.Response.OutputStream.WriteAsync(body ?? []);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public async ValueTask DisposeAsync()
        {
            _listener.Stop();
            // Awaiting the loop after Stop keeps the serving task from outliving the test.
            await _serving;
        }
    }

    private sealed class RecordingProgress : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    private static BridgeUpdateService Service(string baseUrl) => new(NullLogger<BridgeUpdateService>.Instance, new Uri(baseUrl));

    [Fact]
    public async Task Newer_release_is_found_and_its_package_downloaded_with_progress_and_hash_checked()
    {
        // The expected hash is the package's SHA-256 as lowercase hex.
        await using var feed = new LoopbackFeed(Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant());
        var service = Service(feed.BaseUrl);
        var folder = Directory.CreateTempSubdirectory("updates").FullName;
        var progress = new RecordingProgress();

        var release = await service.GetLatestAsync();
        var path = await service.DownloadAsync(release, "windows", folder, progress);

        Assert.True(release.IsNewerThan(BridgeProductInfo.Version, BridgeProductInfo.Build));
        Assert.Equal(Path.Combine(folder, "QuameVia-Setup.exe"), path);
        Assert.Equal(Package, File.ReadAllBytes(path));
        // Progress must start at 0, end at 1 and never decrease: Order() matches the list only if
        // it is already sorted ascending.
        Assert.Equal(0, progress.Values[0]);
        Assert.Equal(1, progress.Values[^1]);
        Assert.True(progress.Values.Count > 3);
        Assert.Equal(progress.Values.Order(), progress.Values);
    }

    [Fact]
    public async Task Package_with_another_hash_is_refused_and_nothing_is_left()
    {
        // The feed announces a hash that does not match the package, so the download must fail its
        // check.
        await using var feed = new LoopbackFeed(new string('0', 64));
        var service = Service(feed.BaseUrl);
        var folder = Directory.CreateTempSubdirectory("updates").FullName;

        var release = await service.GetLatestAsync();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(release, "windows", folder));

        Assert.Contains("SHA-256", error.Message);
        // The folder being empty shows the mismatched download was removed, not kept.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task Feed_that_cannot_be_reached_fails_the_check()
    {
        // Nothing listens on the port FreePort returns, so the connection is refused and surfaces
        // as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Service($"http://127.0.0.1:{TestNet.FreePort()}/").GetLatestAsync());
    }

    /// <summary>
    /// Version decides first: 1.3.0 beats 1.2.9 although build 10 is below 50. Equal versions fall
    /// back to build, so 11 beats 10 but 10 ties. A lower version loses even with build 99. An
    /// unparsable version on either side, or build 0, gives false.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", 10, "1.2.9", "50", true)]
    [InlineData("1.2.0", 11, "1.2.0", "10", true)]
    [InlineData("1.2.0", 10, "1.2.0", "10", false)]
    [InlineData("1.1.0", 99, "1.2.0", "10", false)]
    [InlineData("latest", 10, "1.0.0", "1", false)]
    [InlineData("2.0.0", 10, "dev", "1", false)]
    [InlineData("2.0.0", 0, "1.0.0", "1", false)]
    public void IsNewerThan_compares_version_before_build(string version, long build, string installedVersion, string installedBuild, bool newer)
    {
        Assert.Equal(newer, new BridgeRelease { Version = version, Build = build }.IsNewerThan(installedVersion, installedBuild));
    }
}
