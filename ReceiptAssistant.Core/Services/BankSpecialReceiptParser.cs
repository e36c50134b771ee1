/*
 * Sorts bank receipt text into special categories (interest, bank fee, salary, social-security
 * withholding) and picks a display counterparty name for some of them. Each check joins the lines
 * into one space-separated string and looks for fixed markers with ordinal substring matches.
 * IsLikelyInterestReceipt and IsLikelyCcbFeeReceipt add heuristics for CCB-style OCR text, gated
 * by CcbOcrParser.LooksLikeCcbOcr and a small-amount range. LooksLikeFeeParseArtifact lets a
 * parsed payee name that holds amount or fee wording count as no payee. No state is kept between
 * calls.
 */
namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 建行等银行的特殊回单分类：结息、银行收费、工资、社保代扣。
/// </summary>
public static class BankSpecialReceiptParser
{
    public static bool IsBankFeeReceipt(IReadOnlyList<string> lines, string? shoukuanHuming)
    {
        // A real payee name rules out a fee receipt, but a name containing "小写", "金额" or "收费" is
        // taken as a mis-parsed field and ignored.
        if (!string.IsNullOrWhiteSpace(shoukuanHuming) &&
            !LooksLikeFeeParseArtifact(shoukuanHuming))
            return false;

        var blob = string.Join(' ', lines);
        // "收费" alone is not enough; one further marker must also appear. For example, text with
        // "收费" and "摘要" returns true, while text with only "收费" returns false.
        if (!blob.Contains("收费", StringComparison.Ordinal))
            return false;
        return blob.Contains("收费项目", StringComparison.Ordinal) ||
               blob.Contains("手续费", StringComparison.Ordinal) ||
               blob.Contains("异地", StringComparison.Ordinal) ||
               blob.Contains("摘 要", StringComparison.Ordinal) ||
               blob.Contains("摘要", StringComparison.Ordinal);
    }

    public static bool IsInterestReceipt(IReadOnlyList<string> lines)
    {
        var blob = string.Join(' ', lines);
        return blob.Contains("结息", StringComparison.Ordinal) ||
               blob.Contains("利息", StringComparison.Ordinal) ||
               blob.Contains("储息", StringComparison.Ordinal);
    }

    /// <summary>
    /// 图片 OCR 中「客户付费回单」常见付款方误判为本公司。
    /// 特征：摘要为结息/套餐费等小额费用，无收款方，付款方识别为本公司。
    /// </summary>
    public static bool IsLikelyInterestReceipt(
        IReadOnlyList<string> lines,
        string? myCompany,
        string fukuanHuming,
        string? shoukuanHuming,
        decimal amount)
    {
        if (IsInterestReceipt(lines))
            return true;

        // Past the explicit interest markers, only text that looks like CCB OCR output can take
        // the heuristic path.
        if (!CcbOcrParser.LooksLikeCcbOcr(lines))
            return false;

        // Any non-blank payee name fails here, so the later fee check runs with no payee and
        // depends on the text markers alone.
        if (!string.IsNullOrWhiteSpace(shoukuanHuming))
            return false;

        // The allowed range is (0, 500]: 12.50 and 500 pass, while 0 and 500.01 fail.
        if (amount <= 0 || amount > 500)
            return false;

        if (IsBankFeeReceipt(lines, shoukuanHuming))
            return false;

        var blob = string.Join(' ', lines);
        if (blob.Contains("工资", StringComparison.Ordinal) ||
            blob.Contains("社保", StringComparison.Ordinal) ||
            blob.Contains("代扣", StringComparison.Ordinal) ||
            blob.Contains("收费", StringComparison.Ordinal))
            return false;

        // The last step is exact ordinal equality with the company name, so a null myCompany does
        // not match a non-null payer name.
        return string.Equals(myCompany, fukuanHuming, StringComparison.Ordinal);
    }

    public static bool IsLikelyCcbFeeReceipt(
        IReadOnlyList<string> lines,
        string? shoukuanHuming,
        decimal amount)
    {
        if (!CcbOcrParser.LooksLikeCcbOcr(lines))
            return false;

        if (!string.IsNullOrWhiteSpace(shoukuanHuming) &&
            !LooksLikeFeeParseArtifact(shoukuanHuming))
            return false;

        var blob = string.Join(' ', lines);
        if (!blob.Contains("收费", StringComparison.Ordinal))
            return false;

        // Interest markers or "工资" override "收费", so salary and interest receipts are not counted
        // as fees.
        if (IsInterestReceipt(lines) || blob.Contains("工资", StringComparison.Ordinal))
            return false;

        // The bounds are strict here: 499.99 passes and 500 fails.
        return amount > 0 && amount < 500;
    }

    public static bool IsSalaryPayment(
        IReadOnlyList<string> lines,
        string myCompany,
        string fukuanHuming,
        string? shoukuanHuming)
    {
        // The payee name must be 2 to 4 UTF-16 characters long. A three-character personal name
        // passes; a longer company name fails.
        if (string.IsNullOrWhiteSpace(shoukuanHuming) ||
            shoukuanHuming.Length is < 2 or > 4)
            return false;

        var blob = string.Join(' ', lines);
        return blob.Contains("工资", StringComparison.Ordinal);
    }

    public static bool IsSocialSecurityReceipt(IReadOnlyList<string> lines)
    {
        var blob = string.Join(' ', lines);
        // && binds tighter than ||, so this is true for "社保代扣" or when "社保" and "代扣" both appear
        // anywhere in the text.
        return blob.Contains("社保代扣", StringComparison.Ordinal) ||
               blob.Contains("社保", StringComparison.Ordinal) && blob.Contains("代扣", StringComparison.Ordinal);
    }

    /// <summary>收款户名为空或为待报解/财库时归类为「社保」。</summary>
    public static string ResolveSocialSecurityCounterparty(
        IReadOnlyList<string> lines,
        string? shoukuanHuming)
    {
        // Blank names and names containing "待报解" or "财库" become "社保"; any other name is returned
        // unchanged.
        if (!string.IsNullOrWhiteSpace(shoukuanHuming) &&
            (shoukuanHuming.Contains("待报解", StringComparison.Ordinal) ||
             shoukuanHuming.Contains("财库", StringComparison.Ordinal)))
            return "社保";

        return string.IsNullOrWhiteSpace(shoukuanHuming) ? "社保" : shoukuanHuming;
    }

    public static string ResolveBankFeeCounterparty(IReadOnlyList<string> lines)
    {
        var blob = string.Join(' ', lines);
        // Banks are checked in this fixed order, so text naming several banks resolves to the
        // first match. Without a bank name, fee wording gives "银行手续费" and anything else gives
        // "银行收费".
        if (blob.Contains("建设银行", StringComparison.Ordinal))
            return "建设银行";
        if (blob.Contains("中国银行", StringComparison.Ordinal))
            return "中国银行";
        if (blob.Contains("网商", StringComparison.Ordinal))
            return "网商银行";
        if (blob.Contains("招商", StringComparison.Ordinal))
            return "招商银行";
        if (blob.Contains("手续费", StringComparison.Ordinal) ||
            blob.Contains("异地", StringComparison.Ordinal))
            return "银行手续费";
        return "银行收费";
    }

    public static string ResolveInterestCounterparty(IReadOnlyList<string> lines)
    {
        var blob = string.Join(' ', lines);
        // Uses the same bank order as the fee lookup and falls back to "银行利息".
        if (blob.Contains("建设银行", StringComparison.Ordinal))
            return "建设银行";
        if (blob.Contains("中国银行", StringComparison.Ordinal))
            return "中国银行";
        if (blob.Contains("网商", StringComparison.Ordinal))
            return "网商银行";
        if (blob.Contains("招商", StringComparison.Ordinal))
            return "招商银行";
        return "银行利息";
    }

    private static bool LooksLikeFeeParseArtifact(string shoukuanHuming) =>
        shoukuanHuming.Contains("小写", StringComparison.Ordinal) ||
        shoukuanHuming.Contains("金额", StringComparison.Ordinal) ||
        shoukuanHuming.Contains("收费", StringComparison.Ordinal);
}
