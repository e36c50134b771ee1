/*
 * Decides whether the app may run. A stored token and expiry select the subscription path;
 * otherwise a trial applies, limited by days since first launch and by the count of successful
 * uses. The subscription path rejects an expired local date and then asks the server: a definite
 * answer either rejects the check or refreshes the stored record, and an unreachable server is
 * tolerated for 14 days after the last successful verification. All state lives in the passed
 * AppConfig, which these methods mutate in place but never save.
 */
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.Infrastructure.License;

/// <summary>
/// 订阅制授权检查：试用 / 订阅 / 到期 / 离线宽限。
/// </summary>
public sealed class CloudLicenseService : ILicenseService
{
    private readonly CloudLicenseApiClient _apiClient;

    public CloudLicenseService(CloudLicenseApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public LicenseCheckResult Check(AppConfig config)
    {
        return CheckAsync(config).GetAwaiter().GetResult();
    }

    public async Task<LicenseCheckResult> CheckAsync(AppConfig config)
    {
        if (HasLocalSubscription(config))
        {
            // An unparseable expiry becomes DateTimeOffset.MinValue, so it counts as already
            // expired.
            var localExpiry = ParseInstant(config.CloudSubscription!.ExpiresAt);
            if (localExpiry <= DateTimeOffset.UtcNow)
            {
                return new LicenseCheckResult(false, "订阅已到期，请续费", false);
            }

            var verify = await TryVerifyOnlineAsync(config);
            // Only a reachable server that answers "invalid" rejects here; a null result or an
            // unavailable one falls through.
            if (verify is not null && verify.IsAvailable && !verify.Valid)
            {
                return new LicenseCheckResult(false, verify.Message, false);
            }

            if (verify is not null && verify.IsAvailable && verify.Valid)
            {
                // Keeps the token but stores the server's expiry and stamps LastVerifiedAt, which
                // restarts the offline grace window. The message still shows the local expiry read
                // before this refresh.
                UpdateSubscription(config, config.CloudSubscription!.Token, verify.ExpiresAt);
                return new LicenseCheckResult(
                    true,
                    BuildSubscriptionMessage(localExpiry),
                    true);
            }

            // Reached when verification threw or returned no body. Running continues only if the
            // last successful verification is no more than 14 days old.
            if (IsWithinOfflineGrace(config))
            {
                return new LicenseCheckResult(
                    true,
                    BuildSubscriptionMessage(localExpiry, offline: true),
                    true);
            }

            return new LicenseCheckResult(false, "无法验证订阅，请检查网络后重试", false);
        }

        return CheckTrial(config);
    }

    public void RecordSuccessfulSplit(AppConfig config)
    {
        if (HasLocalSubscription(config))
        {
            return;
        }

        // Only trial users are counted; each successful split uses up one of the 30 trial uses.
        config.Trial.TotalUses++;
    }

    public bool ShouldShowTrialReminder(AppConfig config, LicenseCheckResult license)
    {
        if (license.IsActivated)
        {
            return false;
        }

        var firstLaunch = DateTime.Parse(config.Trial.FirstLaunchDate);
        var daysUsed = (DateTime.Today - firstLaunch).Days;
        var usesLeft = 30 - config.Trial.TotalUses;
        var daysLeft = 30 - daysUsed;

        // Any one condition is enough: first use, 5 or fewer uses left (TotalUses 25 gives 5), or
        // at most one day left (day 29 gives 1).
        if (config.Trial.TotalUses == 1)
        {
            return true; // 首次
        }

        if (usesLeft <= 5)
        {
            return true; // 剩余 5 次以下
        }

        if (daysLeft <= 1)
        {
            return true; // 剩余 1 天以下
        }

        return false;
    }

    public async Task<CloudActivateResult> ActivateAsync(
        AppConfig config,
        string accountId,
        string activationCode,
        CancellationToken cancellationToken = default)
    {
        var result = await _apiClient.ActivateAsync(config.MachineId, accountId, activationCode, cancellationToken);
        if (!result.Success)
        {
            return result;
        }

        // The config is overwritten only on success, with the new token and expiry plus the
        // trimmed account ID.
        UpdateSubscription(config, result.Token, result.ExpiresAt, accountId.Trim());
        return result;
    }

    private async Task<CloudVerifyResult?> TryVerifyOnlineAsync(AppConfig config)
    {
        // Any exception becomes null, so CheckAsync can fall back to the offline grace rule.
        try
        {
            return await _apiClient.VerifyAsync(config.MachineId, config.CloudSubscription!.Token);
        }
        catch
        {
            return null;
        }
    }

    private static LicenseCheckResult CheckTrial(AppConfig config)
    {
        var firstLaunch = DateTime.Parse(config.Trial.FirstLaunchDate);
        var daysUsed = (DateTime.Today - firstLaunch).Days;
        var usesLeft = 30 - config.Trial.TotalUses;
        var daysLeft = 30 - daysUsed;

        // daysUsed counts whole days since FirstLaunchDate, so day 30 still passes and day 31
        // blocks. The use limit is checked next: TotalUses 30 gives usesLeft 0, which blocks.
        if (daysUsed > 30)
        {
            return new LicenseCheckResult(false, "试用期已过，请开通订阅", false);
        }

        if (usesLeft <= 0)
        {
            return new LicenseCheckResult(false, "试用次数已用完，请开通订阅", false);
        }

        return new LicenseCheckResult(true, $"试用中（剩 {daysLeft} 天 / {usesLeft} 次）", false);
    }

    private static bool HasLocalSubscription(AppConfig config)
    {
        var sub = config.CloudSubscription;
        // Token and ExpiresAt must both be non-empty. A record with only one of them does not
        // count, so the user stays on the trial.
        return sub?.Token is { Length: > 0 } && sub.ExpiresAt is { Length: > 0 };
    }

    private static bool IsWithinOfflineGrace(AppConfig config)
    {
        var lastVerified = config.CloudSubscription?.LastVerifiedAt;
        if (string.IsNullOrEmpty(lastVerified))
        {
            return false;
        }

        if (!DateTimeOffset.TryParse(lastVerified, out var verifiedAt))
        {
            return false;
        }

        // Example: a verification 13 days ago passes and one 15 days ago fails; an unparseable
        // timestamp also fails.
        return DateTimeOffset.UtcNow - verifiedAt <= TimeSpan.FromDays(14);
    }

    private static void UpdateSubscription(AppConfig config, string token, string expiresAt, string? accountId = null)
    {
        config.CloudSubscription ??= new CloudSubscriptionConfig();
        config.CloudSubscription.Token = token;
        config.CloudSubscription.ExpiresAt = expiresAt;
        // The round-trip "O" format keeps the offset, so IsWithinOfflineGrace's TryParse reads it
        // back exactly.
        config.CloudSubscription.LastVerifiedAt = DateTimeOffset.UtcNow.ToString("O");
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            config.CloudSubscription.AccountId = accountId;
        }
    }

    private static DateTimeOffset ParseInstant(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : DateTimeOffset.MinValue;
    }

    private static string BuildSubscriptionMessage(DateTimeOffset expiresAt, bool offline = false)
    {
        var localText = expiresAt.ToLocalTime().ToString("yyyy-MM-dd");
        return offline
            ? $"订阅有效（离线宽限，到期 {localText}）"
            : $"订阅有效（到期 {localText}）";
    }
}
