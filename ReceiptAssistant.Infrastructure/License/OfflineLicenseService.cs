/*
 * Decides whether the app may run, based on an offline activation key or, failing that, the
 * trial's day and use limits. It also counts trial uses and decides when to remind the user. It
 * only reads and changes AppConfig; saving, and therefore signing the new TotalUses, is left to
 * the caller.
 */
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.Infrastructure.License;

public sealed class OfflineLicenseService : ILicenseService
{
    private const int TrialDays = CloudLicenseOptions.TrialDays;
    private const int TrialMaxUses = CloudLicenseOptions.TrialMaxUses;

    public LicenseCheckResult Check(AppConfig config) => CheckTrialOrActivation(config);

    public Task<LicenseCheckResult> CheckAsync(AppConfig config)
        => Task.FromResult(Check(config));

    /// <summary>
    /// Increments only in memory; the new count is signed and persisted when ConfigService.Save
    /// runs.
    /// </summary>
    public void RecordSuccessfulSplit(AppConfig config)
    {
        if (IsActivated(config)) return;
        config.Trial.TotalUses++;
    }

    /// <summary>
    /// True right after the first use, when five or fewer uses remain (for example TotalUses 25),
    /// or when one day or less remains.
    /// </summary>
    public bool ShouldShowTrialReminder(AppConfig config, LicenseCheckResult license)
    {
        if (license.IsActivated) return false;

        var firstLaunch = DateTime.Parse(config.Trial.FirstLaunchDate);
        int elapsed = (DateTime.Today - firstLaunch).Days;
        int remainUses = TrialMaxUses - config.Trial.TotalUses;
        int remainDays = TrialDays - elapsed;

        if (config.Trial.TotalUses == 1) return true;
        if (remainUses <= 5) return true;
        if (remainDays <= 1) return true;
        return false;
    }

    private static LicenseCheckResult CheckTrialOrActivation(AppConfig config)
    {
        if (IsActivated(config))
            return new LicenseCheckResult(Allowed: true, Message: "已激活", IsActivated: true);

        var firstLaunch = DateTime.Parse(config.Trial.FirstLaunchDate);
        int elapsed = (DateTime.Today - firstLaunch).Days;
        int remainUses = TrialMaxUses - config.Trial.TotalUses;
        int remainDays = TrialDays - elapsed;

        // Strictly greater than, so day 30 is still allowed and shows 0 days left. A malformed
        // FirstLaunchDate makes DateTime.Parse throw.
        if (elapsed > TrialDays)
            return new LicenseCheckResult(Allowed: false, Message: "试用期已过，请激活", IsActivated: false);

        if (remainUses <= 0)
            return new LicenseCheckResult(Allowed: false, Message: "试用次数已用完，请激活", IsActivated: false);

        return new LicenseCheckResult(
            Allowed: true,
            Message: $"试用中（剩 {remainDays} 天 / {remainUses} 次）",
            IsActivated: false);
    }

    /// <summary>
    /// Only the offline key counts here; the cloud subscription is not consulted.
    /// </summary>
    private static bool IsActivated(AppConfig config)
    {
        var key = config.License?.Key;
        if (string.IsNullOrEmpty(key)) return false;
        return ActivationCode.Verify(config.MachineId, key);
    }
}
