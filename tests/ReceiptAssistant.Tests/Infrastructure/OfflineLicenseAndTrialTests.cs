/*
 * Holds TestConfig, the shared builder of configs with a fixed machine id, a trial start daysAgo
 * days back and a use count. The tests cover OfflineLicenseService's trial checks, use counting,
 * reminders and key refusal, and TrialGuard's signing. The cases fix a 30-day, 30-use trial.
 */
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;
using Xunit;

namespace ReceiptAssistant.Tests.Infrastructure;

internal static class TestConfig
{
    public const string MachineId = "TEST-MACHINE-0001";

    public static AppConfig New(int daysAgo = 0, int uses = 0)
    {
        // Keep the real app's registry backup untouched should these run on Windows.
        TrialGuard.RegistryKeyPath = @"Software\ReceiptAssistant.Tests";
        var config = new AppConfig { MachineId = MachineId };
        // The start date is written as yyyy-MM-dd; daysAgo 10 puts it ten days before today.
        config.Trial.FirstLaunchDate = DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");
        config.Trial.TotalUses = uses;
        return config;
    }
}

public sealed class OfflineLicenseAndTrialTests
{
    private readonly OfflineLicenseService _svc = new();

    /// <summary>
    /// 10 days and 4 uses gone leave 30 − 10 = 20 days and 30 − 4 = 26 uses.
    /// </summary>
    [Fact]
    public void Trial_in_progress_is_allowed_with_days_and_uses_left() =>
        Assert.Equal(new LicenseCheckResult(true, "试用中（剩 20 天 / 26 次）", false),
            _svc.Check(TestConfig.New(daysAgo: 10, uses: 4)));

    [Theory]
    [InlineData(31, 0, "试用期已过，请激活")]
    [InlineData(0, 30, "试用次数已用完，请激活")]
    public void Exhausted_trial_is_denied(int daysAgo, int uses, string message) =>
        Assert.Equal(new LicenseCheckResult(false, message, false), _svc.Check(TestConfig.New(daysAgo, uses)));

    [Fact]
    public void Successful_split_counts_a_trial_use()
    {
        var config = TestConfig.New(uses: 3);
        _svc.RecordSuccessfulSplit(config);
        Assert.Equal(4, config.Trial.TotalUses);
    }

    /// <summary>
    /// At 10 days and 10 uses in, far from both limits, no reminder shows.
    /// </summary>
    [Theory]
    [InlineData(0, 1, false, true)]   // first use
    [InlineData(0, 25, false, true)]  // 5 uses left
    [InlineData(29, 10, false, true)] // 1 day left
    [InlineData(10, 10, false, false)]
    [InlineData(0, 1, true, false)]   // activated result never reminds
    public void Trial_reminder_shows_only_near_limits(int daysAgo, int uses, bool activated, bool expected)
    {
        var license = new LicenseCheckResult(true, "x", activated);
        Assert.Equal(expected, _svc.ShouldShowTrialReminder(TestConfig.New(daysAgo, uses), license));
    }

    [Fact]
    public void Wrong_activation_key_is_refused_and_does_not_activate()
    {
        Assert.False(ActivationCode.Verify(TestConfig.MachineId, "0000-0000-0000-0000"));
        var config = TestConfig.New(uses: 30);
        config.License = new LicenseConfig { Key = "0000-0000-0000-0000" };
        // A stored key that fails verification does not count as activation, so the
        // exhausted-trial denial stands.
        Assert.Equal(new LicenseCheckResult(false, "试用次数已用完，请激活", false), _svc.Check(config));
    }

    [Fact]
    public void Signed_trial_snapshot_verifies_and_any_change_is_refused()
    {
        var config = TestConfig.New(daysAgo: 5, uses: 7);
        // SignAndBackup stores the signature in config.Trial.Signature. Changing the use count or
        // the start date must break it.
        TrialGuard.SignAndBackup(config);
        var signed = new TrialSnapshot(config.Trial.FirstLaunchDate, 7, TestConfig.MachineId, config.Trial.Signature!);
        Assert.True(TrialGuard.Verify(signed));
        Assert.False(TrialGuard.Verify(signed with { TotalUses = 0 }));
        Assert.False(TrialGuard.Verify(signed with { FirstLaunchDate = DateTime.Today.ToString("yyyy-MM-dd") }));
    }
}
