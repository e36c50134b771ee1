/*
 * Shared trial limits, read by the offline license check and by TrialGuard.
 */
namespace ReceiptAssistant.Infrastructure.License;

public static class CloudLicenseOptions
{
    public const string DefaultApiBaseUrl = "https://api.example.com/v1/license";

    public const int TrialDays = 30;
    public const int TrialMaxUses = 30;
    public const int OfflineGraceDays = 14;
}
