/*
 * Recognises receipts by keywords and pulls the value after the 交易摘要 label, which
 * ResolveShoukuanWhenUnknown uses in place of a placeholder shoukuan. Only blank or placeholder
 * names on recognised receipts are changed; any other name passes through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReceiptAssistant.Core.Services;

/// <summary>招商银行电子回单：交易摘要内嵌真实对方（如企汇宝支付）。</summary>
public static class CmbReceiptParser
{
    private static readonly Regex CmbZhaiYaoRegex = new(
        @"交易摘要[：:]\s*(\S+)",
        RegexOptions.Compiled);

    private static readonly Regex CmbAmountRegex = new(
        @"交易金额\(小写\)[：:\s]*CNY([\d,]+\.\d{2})",
        RegexOptions.Compiled);

    /// <summary>
    /// Any one of the three signals is enough.
    /// </summary>
    public static bool LooksLikeCmb(IReadOnlyList<string> lines)
    {
        var body = string.Join(' ', lines);
        return body.Contains("招商银行", StringComparison.Ordinal) ||
               body.Contains("交易摘要", StringComparison.Ordinal) ||
               CmbAmountRegex.IsMatch(body);
    }

    /// <summary>
    /// Takes the first non-space run after the label on the earliest matching line; the joined-body
    /// retry also finds a value that sits on the line after the label.
    /// </summary>
    public static string ParseZhaiYao(IReadOnlyList<string> lines)
    {
        foreach (var line in lines)
        {
            var m = CmbZhaiYaoRegex.Match(Normalize(line));
            if (m.Success)
            {
                return CleanValue(m.Groups[1].Value);
            }
        }

        var body = Normalize(string.Join(' ', lines));
        var bodyMatch = CmbZhaiYaoRegex.Match(body);
        return bodyMatch.Success ? CleanValue(bodyMatch.Groups[1].Value) : string.Empty;
    }

    /// <summary>收款方登记为「未知」时尝试用交易摘要兜底（CMB）。</summary>
    public static string? ResolveShoukuanWhenUnknown(string? shoukuan, IReadOnlyList<string> lines)
    {
        if (!LooksLikeCmb(lines) || !IsUnknownParty(shoukuan))
        {
            return shoukuan;
        }

        // Without a summary the payee placeholder is kept.
        var zhaiyao = ParseZhaiYao(lines);
        return string.IsNullOrEmpty(zhaiyao) ? shoukuan : zhaiyao;
    }

    /// <summary>
    /// Blank text and these placeholders count as unknown, including the 未知 that
    /// GroupingService.ResolveCounterparty produces.
    /// </summary>
    public static bool IsUnknownParty(string? name) =>
        string.IsNullOrWhiteSpace(name) ||
        name is "未知" or "—" or "-" or "暂无" or "无" or "不详";

    private static string Normalize(string text) => text.Replace('：', ':');

    /// <summary>
    /// Trims whitespace, then only trailing punctuation; leading punctuation stays.
    /// </summary>
    internal static string CleanValue(string value) =>
        value.Trim().TrimEnd(':', '：', '|', ')', '(', '，', ',', '；', ';');
}
