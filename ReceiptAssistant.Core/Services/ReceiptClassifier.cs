namespace ReceiptAssistant.Core.Services;

/// <summary>
/// Business rules:
/// 1. Interest receipt → 收款; Counterparty = resolved interest name
/// 2. Bank fee receipt → 付款; Counterparty = resolved fee name
/// 3. Salary payment → 付款; Counterparty = 收款人户名
/// 4. Social security receipt → 付款; Counterparty = resolved social security name
/// 5. Else direction and counterparty from the payer/payee names; an unknown counterparty
///    is filled from the CMB 摘要 or the BOC fee name when present
/// </summary>
public static class ReceiptClassifier
{
    /// <summary>
    /// The rules are checked in order and the first match wins, so an interest or fee receipt is
    /// never classified by payer name even when it also names myCompany.
    /// </summary>
    public static (string Direction, string Counterparty) Classify(
        string myCompany,
        string fukuanHuming,
        string shoukuanHuming,
        IReadOnlyList<string> lines,
        decimal amount = 0)
    {
        if (BankSpecialReceiptParser.IsLikelyInterestReceipt(lines, myCompany, fukuanHuming, shoukuanHuming, amount))
        {
            return ("收款", BankSpecialReceiptParser.ResolveInterestCounterparty(lines));
        }

        // Any of three fee checks is enough, and the counterparty always comes from the fee name,
        // never from shoukuanHuming.
        if (BankSpecialReceiptParser.IsBankFeeReceipt(lines, shoukuanHuming)
            || BankSpecialReceiptParser.IsLikelyCcbFeeReceipt(lines, shoukuanHuming, amount)
            || BocReceiptParser.IsFeeReceipt(lines))
        {
            return ("付款", BankSpecialReceiptParser.ResolveBankFeeCounterparty(lines));
        }
        // Salary is checked after fees, so a fee receipt that also looks like salary stays a fee.
        if (BankSpecialReceiptParser.IsSalaryPayment(lines, myCompany, fukuanHuming, shoukuanHuming))
        {
            return ("付款", shoukuanHuming);
        }

        if (BankSpecialReceiptParser.IsSocialSecurityReceipt(lines))
        {
            return ("付款", BankSpecialReceiptParser.ResolveSocialSecurityCounterparty(lines, shoukuanHuming));
        }

        // Direction here depends only on whether the payer is myCompany; the payee is used only to
        // pick the counterparty.
        var direction = GroupingService.ResolveDirection(myCompany, fukuanHuming);
        var counterparty = GroupingService.ResolveCounterparty(direction, fukuanHuming, shoukuanHuming);

        // The CMB and BOC fallbacks apply only when the name-based counterparty is exactly "未知"; a
        // blank parse result keeps "未知".
        if (counterparty == "未知" && CmbReceiptParser.LooksLikeCmb(lines))
        {
            var zhaiyaoCounterparty = CmbReceiptParser.ParseZhaiYao(lines);
            if (!string.IsNullOrWhiteSpace(zhaiyaoCounterparty))
                counterparty = zhaiyaoCounterparty;
        }

        if (counterparty == "未知" && BocReceiptParser.LooksLikeBoc(lines))
        {
            var summaryCounterparty = BocReceiptParser.ParseFeeName(lines);
            if (!string.IsNullOrWhiteSpace(summaryCounterparty))
                counterparty = summaryCounterparty;
        }

        return (direction, counterparty);
    }
}
