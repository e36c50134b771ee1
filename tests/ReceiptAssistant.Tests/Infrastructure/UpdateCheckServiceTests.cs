/*
 * Runs UpdateCheckService.CheckAsync against a local server serving a manifest text, comparing the
 * current version with the manifest's, and also checks AppVersion.Compare directly. An unusable
 * answer must fail the check with no version: an empty or invalid manifest, a 404, a closed port
 * or an empty URL.
 */
using ReceiptAssistant.Infrastructure.Updates;
using ReceiptAssistant.Stubs;
using Xunit;

namespace ReceiptAssistant.Tests.Infrastructure;

public sealed class UpdateCheckServiceTests
{
    /// <summary>
    /// Version 1.2.0 with a download URL on the reserved .invalid domain, so no real host is
    /// reached.
    /// </summary>
    private const string Manifest120 =
        "{\"version\":\"1.2.0\",\"download_url\":\"http://dl.invalid/setup-1.2.0.exe\",\"notes\":\"修复\"}";
    private readonly UpdateCheckService _service = new();

    [Fact]
    public async Task Newer_manifest_version_is_reported()
    {
        using var server = new LicenseUpdateStubServer(Manifest120);
        var r = await _service.CheckAsync("1.1.9", server.ManifestUrl);
        Assert.True(r.Succeeded);
        Assert.True(r.IsUpdateAvailable);
        Assert.Equal("1.2.0", r.LatestVersion);
        Assert.Equal("http://dl.invalid/setup-1.2.0.exe", r.DownloadUrl);
    }

    /// <summary>
    /// 1.3 counts as newer than 1.2.0 even though it has fewer parts.
    /// </summary>
    [Theory]
    [InlineData("1.2.0")]
    [InlineData("1.3")]
    public async Task Equal_or_older_manifest_version_means_already_latest(string current)
    {
        using var server = new LicenseUpdateStubServer(Manifest120);
        var r = await _service.CheckAsync(current, server.ManifestUrl);
        Assert.True(r.Succeeded);
        Assert.False(r.IsUpdateAvailable);
        Assert.Contains("最新", r.Message);
    }

    [Theory]
    [InlineData("{}", "manifest")]
    [InlineData("not json", "manifest")]
    [InlineData(Manifest120, "missing")]
    [InlineData(Manifest120, "nobody-listening")]
    [InlineData(Manifest120, "empty")]
    public async Task Unusable_answer_is_a_failed_check(string manifest, string where)
    {
        using var server = new LicenseUpdateStubServer(manifest);
        var url = where switch
        {
            "manifest" => server.ManifestUrl,
            "missing" => server.ManifestUrl + ".missing",
            "nobody-listening" => LicenseUpdateStubServer.UnboundUrl("/update/manifest.json"),
            _ => "",
        };
        var r = await _service.CheckAsync("1.0.0", url);
        Assert.False(r.Succeeded);
        Assert.False(r.IsUpdateAvailable);
        Assert.Null(r.LatestVersion);
    }

    /// <summary>
    /// Missing parts count as zero and each part compares as a number: 1.0 equals 1.0.0, and 1.2 is
    /// older than 1.10.
    /// </summary>
    [Theory]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.2", "1.10", -1)]
    [InlineData("2", "1.9.9", 1)]
    public void Compare_handles_uneven_version_strings(string current, string latest, int sign) =>
        Assert.Equal(sign, Math.Sign(AppVersion.Compare(current, latest)));
}
