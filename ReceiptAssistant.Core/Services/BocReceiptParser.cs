using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReceiptAssistant.Core.Services;

/// <summary>中国银行电子回单（文字层）：按回单标题切段，付款人与收款人并排成行。</summary>
public static class BocReceiptParser
{
    /// <summary>
    /// Title headers of BOC receipts; SegmentDetector cuts a page at each header line holding one.
    /// </summary>
    public static IReadOnlyList<string> ReceiptTitles { get; } =
    [
        "国内支付业务收款回单",
        "国内支付业务付款回单",
        "客户付费回单",
        "产业数字人民币交易回单",
        "受理回单",
        "结息清单",
    ];

    /// <summary>Banks whose own receipts can carry a BOC-like title, e.g. CCB's 客户付费回单.</summary>
    private static readonly string[] OtherBanks = ["招商银行", "网商银行", "建设银行"];

    /// <summary>
    /// A party's bank (开户行) names another bank than the issuer, so its value is dropped before
    /// the issuer is judged.
    /// </summary>
    private static readonly Regex PartyBankRegex = new(
        @"开户(?:银)?行\s*[:：]?\s*\S+",
        RegexOptions.Compiled);

    /// <summary>Labels that end a name written side by side with the next cell.</summary>
    private const string NextLabel = @"(?:付款|收款)(?:人|方)|账号|帐号|开户行|开户银行|金额|币种|用途|摘要|附言|日期";

    private static readonly Regex PayerRegex = PartyRegex("付款");

    private static readonly Regex PayeeRegex = PartyRegex("收款");

    /// <summary>
    /// The amount follows 金额 or 小写 within a few characters, with an optional CNY, RMB, 人民币 or
    /// yuan sign, e.g. 金额(小写): 人民币 1,234.50.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"(?:金额|小写)[^\d]{0,12}?(?:CNY|RMB|人民币|[¥￥])?\s*(\d[\d,]*\.\d{2})",
        RegexOptions.Compiled);

    private static readonly Regex FeeNameRegex = new(
        @"(?:收费项目|摘要|业务种类)\s*[:：]?\s*([^\s:：|]+)",
        RegexOptions.Compiled);

    /// <summary>Whole-page text, joined without separators: BOC by bank name or receipt title.</summary>
    public static bool LooksLikeBocText(string text) =>
        text.Contains("中国银行", StringComparison.Ordinal) ||
        ReceiptTitles.Any(t => text.Contains(t, StringComparison.Ordinal));

    /// <summary>
    /// A segment is BOC when, outside its 开户行 values, it names 中国银行, or carries a BOC title
    /// without naming another bank.
    /// </summary>
    public static bool LooksLikeBoc(IReadOnlyList<string> lines)
    {
        var own = Compact(PartyBankRegex.Replace(string.Join(' ', lines), string.Empty));
        if (own.Contains("中国银行", StringComparison.Ordinal))
            return true;

        return ReceiptTitles.Any(t => own.Contains(t, StringComparison.Ordinal)) &&
               !OtherBanks.Any(b => own.Contains(b, StringComparison.Ordinal));
    }

    /// <summary>
    /// Payer and payee are read line by line; each name ends where the next label starts, so one
    /// line may hold both. The first line naming each party wins.
    /// </summary>
    public static (string Fukuan, string Shoukuan) ParseHuming(IReadOnlyList<string> lines)
    {
        var fukuan = string.Empty;
        var shoukuan = string.Empty;
        foreach (var line in lines)
        {
            if (fukuan.Length == 0 && PayerRegex.Match(line) is { Success: true } payer)
                fukuan = CmbReceiptParser.CleanValue(payer.Groups[1].Value);

            if (shoukuan.Length == 0 && PayeeRegex.Match(line) is { Success: true } payee)
                shoukuan = CmbReceiptParser.CleanValue(payee.Groups[1].Value);
        }

        return (fukuan, shoukuan);
    }

    /// <summary>
    /// Searches the lines joined in reading order, so a label and its amount on the next line still
    /// match; returns 0 when none is found.
    /// </summary>
    public static decimal ParseAmount(IReadOnlyList<string> lines) =>
        ReceiptTextParser.TryParseAmountMatch(AmountRegex.Match(string.Join(' ', lines))) ?? 0m;

    /// <summary>A BOC 客户付费回单, or another BOC receipt listing a 收费项目.</summary>
    public static bool IsFeeReceipt(IReadOnlyList<string> lines)
    {
        if (!LooksLikeBoc(lines))
            return false;

        var text = Compact(string.Join(' ', lines));
        return text.Contains("客户付费回单", StringComparison.Ordinal) ||
               text.Contains("收费项目", StringComparison.Ordinal);
    }

    /// <summary>The first value after 收费项目, 摘要 or 业务种类; empty when absent.</summary>
    public static string ParseFeeName(IReadOnlyList<string> lines)
    {
        foreach (var line in lines)
        {
            var m = FeeNameRegex.Match(line);
            if (m.Success)
                return CmbReceiptParser.CleanValue(m.Groups[1].Value);
        }

        return string.Empty;
    }

    /// <summary>A party's name label (e.g. 付款人名称, 收款方:) and its value up to the next label.</summary>
    private static Regex PartyRegex(string side) => new(
        side + @"(?:人|方)(?:(?:名称|户名|全称)\s*[:：]?|\s*[:：])\s*(.+?)\s*(?=" + NextLabel + "|$)",
        RegexOptions.Compiled);

    private static string Compact(string text) => Regex.Replace(text, @"\s+", string.Empty);
}
