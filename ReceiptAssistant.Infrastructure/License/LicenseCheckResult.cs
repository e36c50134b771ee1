/*
 * Result of a license check: whether to proceed, display message, activation state.
 */
namespace ReceiptAssistant.Infrastructure.License;

public sealed record LicenseCheckResult(bool Allowed, string Message, bool IsActivated);
