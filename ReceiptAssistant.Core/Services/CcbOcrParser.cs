/*
 * Extracts the FukuanHuming and ShoukuanHuming names and the amount from OCR text lines of one
 * receipt layout, where line breaks and spacing are unreliable. ParseHuming collects
 * company-suffixed names from all lines, then prefers a line carrying two 全称 labels. Only when no
 * such line yields a name does it fall back to the company order, a treasury-style payee or a lone
 * personal name. ParseAmount tries progressively looser patterns: the labelled 小写金额 figure, then a
 * window of lines after a 小写 label, then the first plausible decimal on any line. Each matcher
 * runs Normalize first, so full-width punctuation reads as ASCII.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReceiptAssistant.Core.Services;

internal static class CcbOcrParser
{
    /// <summary>
    /// Matches two 全称 labels on one line; the lazy first group stops at the whitespace before the
    /// second label, e.g. "全 称 ABC 全 称 XYZ" gives "ABC" and "XYZ".
    /// </summary>
    private static readonly Regex DualFullNameRegex = new(
        @"全\s*称\s*[""“”]?\s*(.+?)\s+全\s*称\s*[""“”]?\s*(.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the figure after the 小写金额 label; it may contain commas and OCR spaces but must end
    /// in a dot, optional spaces and exactly two digits.
    /// </summary>
    private static readonly Regex XiaoxieAmountRegex = new(
        @"小写金额\s*[""“”：:。\s]*([\d,\s]+\.\s*\d{2})",
        RegexOptions.Compiled);

    /// <summary>
    /// Tolerates OCR spaces after commas and the decimal point, and a space in place of a comma,
    /// e.g. "1, 234. 56" yields groups "1, 234" and "56", and "1 234.56" yields "1 234" and "56".
    /// </summary>
    private static readonly Regex SpacedAmountRegex = new(
        @"(\d{1,3}(?:[,\s]\s*\d{3})*|\d+)\.\s*(\d{2})",
        RegexOptions.Compiled);

    private static readonly Regex PersonalNameRegex = new(
        @"^[\u4e00-\u9fff·]{2,4}$",
        RegexOptions.Compiled);

    private static readonly Regex SingleFullNameRegex = new(
        @"^全\s*称\s*[""“”]?\s*(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Keywords that make a label-only payee name count as special in ExtractSpecialPayee.
    /// </summary>
    private static readonly Regex TreasuryPayeeRegex = new(
        "待报解|财库|国库|社会保险|社会保障|公积金",
        RegexOptions.Compiled);

    public static (string FukuanHuming, string ShoukuanHuming) ParseHuming(IReadOnlyList<string> lines)
    {
        // Company-suffixed names from all lines, deduplicated by exact text and with 银行 names
        // removed; the list back-fills ShoukuanHuming and drives the fallback below.
        var companies = lines
            .Select(Normalize)
            .SelectMany(ExtractCompanies)
            .Distinct(StringComparer.Ordinal)
            .Where(static name => !IsBankName(name))
            .ToList();

        // The first line with two 全称 labels that yields any non-bank name decides the result, even
        // if later lines also match.
        foreach (var line in lines)
        {
            var m = DualFullNameRegex.Match(Normalize(line));
            if (!m.Success)
            {
                continue;
            }

            var fukuan = CleanCompany(m.Groups[1].Value);
            var shoukuan = CleanCompany(m.Groups[2].Value);
            if (IsBankName(fukuan))
            {
                fukuan = string.Empty;
            }

            if (IsBankName(shoukuan))
            {
                shoukuan = string.Empty;
            }

            if (string.IsNullOrEmpty(fukuan) && string.IsNullOrEmpty(shoukuan))
            {
                continue;
            }

            // Only ShoukuanHuming is back-filled, with the first company that differs from
            // FukuanHuming; FukuanHuming itself may be returned empty.
            if (string.IsNullOrEmpty(shoukuan))
            {
                shoukuan = companies.FirstOrDefault(c => c != fukuan) ?? string.Empty;
            }

            return (fukuan, shoukuan);
        }

        // With no usable dual-label line, two or more companies give the first two in list order,
        // a single company becomes FukuanHuming, and no company leaves only a personal
        // ShoukuanHuming possible.
        return companies.Count switch
        {
            >= 2 => (companies[0], companies[1]),
            1 => ResolveSingleCompany(lines, companies[0]),
            _ => ResolveWithoutCompany(lines),
        };
    }

    /// <summary>支持「全 称」单收款方（国库、社保、公积金等无公司后缀的单位）。</summary>
    private static string? ExtractSpecialPayee(string line)
    {
        var m = SingleFullNameRegex.Match(Normalize(line));
        if (!m.Success)
        {
            return null;
        }

        var name = CleanCompany(m.Groups[1].Value);
        if (string.IsNullOrWhiteSpace(name) || IsBankName(name))
        {
            return null;
        }

        // Suffixed company names are left to the company path, so only keyword names without a
        // suffix are accepted.
        if (name.Contains("有限公司", StringComparison.Ordinal) ||
            name.Contains("股份有限公司", StringComparison.Ordinal))
        {
            return null;
        }

        return TreasuryPayeeRegex.IsMatch(name) ? name : null;
    }

    private static string? FindSpecialPayee(IReadOnlyList<string> lines) =>
        lines.Select(ExtractSpecialPayee).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

    /// <summary>
    /// A treasury-style payee wins over a personal name; if neither is found, ShoukuanHuming is
    /// empty.
    /// </summary>
    private static (string FukuanHuming, string ShoukuanHuming) ResolveSingleCompany(IReadOnlyList<string> lines, string company)
    {
        var special = FindSpecialPayee(lines);
        if (!string.IsNullOrEmpty(special))
        {
            return (company, special);
        }

        var personal = ExtractPersonalName(lines, company);
        return string.IsNullOrEmpty(personal) ? (company, string.Empty) : (company, personal);
    }

    private static (string FukuanHuming, string ShoukuanHuming) ResolveWithoutCompany(IReadOnlyList<string> lines)
    {
        var personal = ExtractPersonalName(lines, string.Empty);
        return string.IsNullOrEmpty(personal)
            ? (string.Empty, string.Empty)
            : (string.Empty, personal);
    }

    /// <summary>
    /// Returns the first line whose whole cleaned text passes every filter, so a name that shares a
    /// line with other text is never picked. If any line contains 工资, the account-number proximity
    /// test is waived for every candidate.
    /// </summary>
    private static string ExtractPersonalName(IReadOnlyList<string> lines, string fukuanCompany)
    {
        var isSalaryBatch = string.Join(' ', lines).Contains("工资", StringComparison.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var candidate = CleanCompany(Normalize(lines[i]));
            if (candidate.Length is < 2 or > 4)
            {
                continue;
            }

            // Fitting the name pattern is not enough: label characters and amount-word characters
            // also reject a candidate.
            if (!PersonalNameRegex.IsMatch(candidate) || IsBankName(candidate) || LooksLikeLabel(candidate) || LooksLikeAmountWord(candidate))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(fukuanCompany) && string.Equals(candidate, fukuanCompany, StringComparison.Ordinal))
            {
                continue;
            }

            if (!HasAdjacentPersonalAccount(lines, i) && !isSalaryBatch)
            {
                continue;
            }

            return candidate;
        }

        return string.Empty;
    }

    /// <summary>
    /// Checks the two lines above and the two below. Non-digits are stripped, so "卡号 6200 0000 0000
    /// 0000" gives 16 digits starting with 62 and passes; 15 or 20 digits, or another prefix, fail.
    /// </summary>
    private static bool HasAdjacentPersonalAccount(IReadOnlyList<string> lines, int index)
    {
        foreach (var offset in new[] { -2, -1, 1, 2 })
        {
            var j = index + offset;
            if (j < 0 || j >= lines.Count)
            {
                continue;
            }

            var digits = Regex.Replace(Normalize(lines[j]), @"\D", string.Empty);
            if (digits.Length >= 16 && digits.Length <= 19 && digits.StartsWith("62", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeAmountWord(string text) =>
        text.Contains('整', StringComparison.Ordinal) ||
        text.Contains('元', StringComparison.Ordinal) ||
        text.Contains('角', StringComparison.Ordinal) ||
        text.Contains('分', StringComparison.Ordinal) ||
        text.Any(ch => ch is '万' or '仟' or '伍' or '佰' or '叁' or '壹' or '拾' or '捌' or '柒' or '玖' or '肆' or '贰' or '陆');

    private static bool LooksLikeLabel(string text) =>
        text.Contains('银', StringComparison.Ordinal) ||
        text.Contains('行', StringComparison.Ordinal) ||
        text.Contains('公', StringComparison.Ordinal) ||
        text.Contains('司', StringComparison.Ordinal) ||
        text.Contains('账', StringComparison.Ordinal) ||
        text.Contains('号', StringComparison.Ordinal) ||
        text.Contains('钞', StringComparison.Ordinal) ||
        text.Contains('汇', StringComparison.Ordinal) ||
        text.Contains("收费", StringComparison.Ordinal) ||
        text.Contains("代扣", StringComparison.Ordinal) ||
        text.Contains("社保", StringComparison.Ordinal) ||
        text.Contains("结息", StringComparison.Ordinal) ||
        text.Contains("金额", StringComparison.Ordinal) ||
        text.Contains("小写", StringComparison.Ordinal);

    /// <summary>
    /// Runs three passes in order and returns 0 when all fail; only the last pass limits the value
    /// to above 0 and below 100,000,000. Example: "小写金额：1, 234. 56" normalizes to "小写金额:1, 234.
    /// 56", the label regex captures "1, 234. 56", and parsing gives 1234.56.
    /// </summary>
    public static decimal ParseAmount(IReadOnlyList<string> lines)
    {
        var merged = MergeSplitAmountLines(lines);
        var body = Normalize(string.Join(' ', merged));

        var xiaoxie = XiaoxieAmountRegex.Match(body);
        if (xiaoxie.Success)
        {
            var amount = TryParseSpacedAmount(SpacedAmountRegex.Match(Normalize(xiaoxie.Groups[1].Value)));
            if (amount.HasValue)
            {
                return amount.Value;
            }
        }

        if (TryParseXiaoxiePartialBlock(merged) is { } blockAmount)
        {
            return blockAmount;
        }

        foreach (var line in merged)
        {
            var normalized = Normalize(line);
            // Decimals on lines containing 用途 or 保险 are never taken as the amount.
            if (normalized.Contains("用途", StringComparison.Ordinal) || normalized.Contains("保险", StringComparison.Ordinal))
            {
                continue;
            }

            var match = SpacedAmountRegex.Match(normalized);
            var amount = TryParseSpacedAmount(match);
            if (amount.HasValue && amount.Value > 0 && amount.Value < 100_000_000m)
            {
                return amount.Value;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Each 小写 line opens a window of itself and up to seven following lines; the first window that
    /// yields an amount wins, and null means none did.
    /// </summary>
    private static decimal? TryParseXiaoxiePartialBlock(IReadOnlyList<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (!Normalize(lines[i]).Contains("小写", StringComparison.Ordinal))
            {
                continue;
            }

            var window = string.Join(' ', lines.Skip(i).Take(8).Select(Normalize));
            // Closes spaces or quotes between a dot and two digits, e.g. "1234. ”56" becomes
            // "1234.56".
            window = Regex.Replace(window, @"(\d+)\.(?:\s|""|'|“|”)*(\d{2})", "$1.$2");
            // If the window has a labelled figure, only that capture is parsed; otherwise the
            // first decimal anywhere in the window is taken.
            if (TryParseSpacedAmount(SpacedAmountRegex.Match(XiaoxieAmountRegex.Match(window).Success
                    ? Normalize(XiaoxieAmountRegex.Match(window).Groups[1].Value)
                    : window)) is { } inlineAmount)
            {
                return inlineAmount;
            }

            var xiaoxieOnly = Regex.Match(window, @"小写金额\s*[""“”]?\s*(\d+)\.");
            if (!xiaoxieOnly.Success)
            {
                continue;
            }

            // The fraction comes from the first of the nine lines after the label line that is
            // exactly two digits, e.g. "1234" and a later "56" give 1234.56.
            for (var n = i + 1; n < Math.Min(lines.Count, i + 10); n++)
            {
                var frac = Normalize(lines[n]).Trim();
                if (!Regex.IsMatch(frac, @"^\d{2}$"))
                {
                    continue;
                }

                if (decimal.TryParse(
                        xiaoxieOnly.Groups[1].Value + "." + frac,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var completed))
                {
                    return completed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A line ending in digits and a dot absorbs a following line of exactly two digits, so
    /// "1,234." and "56" become "1,234.56", and i++ skips the consumed line. Unmerged lines are
    /// kept as read, not normalized.
    /// </summary>
    private static List<string> MergeSplitAmountLines(IReadOnlyList<string> lines)
    {
        var result = new List<string>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var current = Normalize(lines[i]);
            if (i < lines.Count - 1 &&
                Regex.IsMatch(current, @"\d+\.$") &&
                Regex.IsMatch(Normalize(lines[i + 1]), @"^\d{2}$"))
            {
                result.Add(current + Normalize(lines[i + 1]).Trim());
                i++;
                continue;
            }

            result.Add(lines[i]);
        }

        return result;
    }

    /// <summary>
    /// The match starts as early as the allowed characters permit, so a leading 全称 label can be
    /// captured; CleanCompany strips it.
    /// </summary>
    private static IEnumerable<string> ExtractCompanies(string line)
    {
        foreach (Match match in Regex.Matches(line, @"([\u4e00-\u9fff()（）·\s]{2,50}?(?:有限责任公司|有限公司|股份有限公司))"))
        {
            var name = CleanCompany(match.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(name))
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// Strips commas and plain spaces from the integer part and parses with the invariant culture,
    /// so groups "1, 234" and "56" become 1234.56; returns null on a failed match.
    /// </summary>
    private static decimal? TryParseSpacedAmount(Match match)
    {
        if (!match.Success)
        {
            return null;
        }

        var integerPart = match.Groups[1].Value.Replace(",", string.Empty).Replace(" ", string.Empty);
        var fractionPart = match.Groups[2].Value;
        return decimal.TryParse(
            integerPart + "." + fractionPart,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : null;
    }

    private static bool IsBankName(string name) => name.Contains("银行", StringComparison.Ordinal);

    /// <summary>
    /// Full-width semicolon, comma, full stop and colon become ASCII so the patterns and decimal
    /// parsing can match them.
    /// </summary>
    private static string Normalize(string text) =>
        text.Replace('；', ';')
            .Replace('，', ',')
            .Replace('。', '.')
            .Replace('：', ':');

    /// <summary>
    /// Trims whitespace and edge quotes or punctuation before removing a leading 全称 label, e.g. "全
    /// 称 ABC。" becomes "ABC".
    /// </summary>
    private static string CleanCompany(string value)
    {
        var trimmed = value.Trim().Trim('"', '“', '”', '。', '.', ',', '，', ' ');
        return Regex.Replace(trimmed, @"^全\s*称\s*", string.Empty).Trim();
    }

    /// <summary>
    /// Lines are joined with spaces, so the marker counts only when it sits whole on one line.
    /// </summary>
    public static bool LooksLikeCcbOcr(IReadOnlyList<string> lines) =>
        string.Join(' ', lines).Contains("中国建设银行", StringComparison.Ordinal);
}
