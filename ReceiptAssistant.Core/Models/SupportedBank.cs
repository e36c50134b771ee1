/*
 * A bank's id, display name, description and BankSupportLevel: supported, supported with OCR, or
 * coming soon.
 */
namespace ReceiptAssistant.Core.Models;

public enum BankSupportLevel { Supported, SupportedWithOcr, ComingSoon }

/// <summary>一家开户行的支持状态与说明。</summary>
public sealed record SupportedBank(string Id, string DisplayName, BankSupportLevel Level, string Description);
