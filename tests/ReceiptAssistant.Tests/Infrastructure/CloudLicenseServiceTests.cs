/*
 * Tests CloudLicenseService against a local LicenseUpdateStubServer whose activate endpoint always
 * refuses and whose verify endpoint always answers invalid. Each test gets a fresh server and
 * HttpClient, and both are disposed afterwards.
 */
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;
using ReceiptAssistant.Stubs;
using Xunit;

namespace ReceiptAssistant.Tests.Infrastructure;

public sealed class CloudLicenseServiceTests : IDisposable
{
    private readonly LicenseUpdateStubServer _server = new();
    private readonly HttpClient _http = new();
    private readonly CloudLicenseService _service;

    public CloudLicenseServiceTests() =>
        _service = new CloudLicenseService(new CloudLicenseApiClient(_http, _server.LicenseApiBaseUrl));

    public void Dispose() { _http.Dispose(); _server.Dispose(); }

    [Fact]
    public async Task Refused_activation_stores_no_subscription()
    {
        var config = TestConfig.New();
        // A refused activation must leave CloudSubscription null, so nothing from the failed call
        // is kept.
        var result = await _service.ActivateAsync(config, "acct-1", "ANY-CODE");
        Assert.False(result.Success);
        Assert.Null(config.CloudSubscription);
    }

    [Fact]
    public async Task Without_subscription_the_trial_applies()
    {
        var result = await _service.CheckAsync(TestConfig.New(daysAgo: 10, uses: 4));
        // With no subscription the trial decides: 10 days and 4 uses gone leave 20 days and 26
        // uses, the same message OfflineLicenseService gives.
        Assert.Equal(new LicenseCheckResult(true, "试用中（剩 20 天 / 26 次）", false), result);
    }

    [Fact]
    public async Task Subscription_the_server_calls_invalid_is_denied()
    {
        var config = TestConfig.New();
        // Recently verified, so only the server's "invalid" answer (not the offline grace) decides.
        config.CloudSubscription = new CloudSubscriptionConfig
        {
            Token = "stored-token",
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(60).ToString("O"),
            LastVerifiedAt = DateTimeOffset.UtcNow.AddDays(-1).ToString("O"),
        };
        var result = await _service.CheckAsync(config);
        // The result is denied and not activated, and the message carries the server's 无效 wording.
        Assert.False(result.Allowed);
        Assert.False(result.IsActivated);
        Assert.Contains("无效", result.Message);
    }
}
