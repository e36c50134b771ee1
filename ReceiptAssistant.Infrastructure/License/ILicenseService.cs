/*
 * Declares license operations on an AppConfig: synchronous and asynchronous checks, recording a
 * successful split, and deciding on a trial reminder from a check result.
 */
using System.Threading.Tasks;
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.Infrastructure.License;

public interface ILicenseService
{
    LicenseCheckResult Check(AppConfig config);
    Task<LicenseCheckResult> CheckAsync(AppConfig config);
    void RecordSuccessfulSplit(AppConfig config);
    bool ShouldShowTrialReminder(AppConfig config, LicenseCheckResult license);
}
