/*
 * Pulls the payer name, the payee name and the amount out of the text lines of one receipt
 * segment. Lines come either from BuildLines, which rebuilds rows from PdfPig word positions, or
 * from a caller such as the splitter. Each parse tries bank-specific parsers and a fixed cascade
 * of regexes in priority order and returns the first hit. When nothing matches, it falls back to
 * empty names or zero. Every regex input here passes through Normalize first, so full-width
 * parentheses and colons match the ASCII patterns.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ReceiptAssistant.Core.Models;
using UglyToad.PdfPig.Content;

namespace ReceiptAssistant.Core.Services;

public static class ReceiptTextParser
{
    /// <summary>
    /// The lookbehind rejects 户名 when a CJK character comes right before it, so 账户名 does not match.
    /// The captured name is the next run of non-space characters.
    /// </summary>
    private static readonly Regex HumingRegex = new(
        @"(?<![\u4e00-\u9fff])户名\s*[:：]?\s*(\S+)", RegexOptions.Compiled);

    private static readonly Regex PayerRegex = new(
        @"付款人[：:]\s*(\S+)", RegexOptions.Compiled);

    private static readonly Regex PayeeRegex = new(
        @"收款人[：:]\s*(\S+)", RegexOptions.Compiled);

    /// <summary>
    /// The colon is optional and 全称 is allowed, so this catches 付款人全称：X, which PayerRegex misses
    /// because it needs a colon right after 付款人. Names are 3 to 30 characters, with no spaces or
    /// pipes.
    /// </summary>
    private static readonly Regex CcbPayerRegex = new(
        @"(?:付款人全称|付款人)\s*[:：]?\s*([^\s|]{3,30})", RegexOptions.Compiled);

    private static readonly Regex CcbPayeeRegex = new(
        @"(?:收款人全称|收款人)\s*[:：]?\s*([^\s|]{3,30})", RegexOptions.Compiled);

    /// <summary>
    /// Needs exactly two decimal places and allows an optional yen sign, which is stripped later;
    /// for example, 小写：¥1,234.50 gives 1234.50.
    /// </summary>
    private static readonly Regex XiaoxieAmountRegex = new(
        @"(?:小写|金额\(小写\)|金额（小写）)\s*[:：]?\s*([¥￥]?\s*[\d,]+\.\d{2})", RegexOptions.Compiled);

    private static readonly Regex CnyAmountRegex = new(
        @"CNY([\d,]+\.\d{2})", RegexOptions.Compiled);

    private static readonly Regex CmbAmountRegex = new(
        @"交易金额\(小写\)[：:\s]*CNY([\d,]+\.\d{2})", RegexOptions.Compiled);

    private static readonly Regex AmountBeforeCurrencyRegex = new(
        @"([\d,]+\.\d{2})\s+币种", RegexOptions.Compiled);

    private static readonly Regex AmountBeforeTxnRegex = new(
        @"([\d,]+\.\d{2})\s+(?:他行转入|跨行转账|结息|实时扣税|行内转账|转账到支付宝)", RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the start of the line, so it only matches a line that begins with the amount. It
    /// is used for amounts that sit on their own line next to a 小写 label.
    /// </summary>
    private static readonly Regex OrphanAmountRegex = new(
        @"^([¥￥]?\s*[\d,]+\.\d{2})(?:\s|$)", RegexOptions.Compiled);

    private static readonly Regex LooseAmountRegex = new(
        @"([¥￥]\s*[\d,]+\.\d{2})", RegexOptions.Compiled);

    public static bool SegmentHasText(Page page, SegmentBounds segment)
        => BuildLines(page, segment).Any(line => !string.IsNullOrWhiteSpace(line));

    /// <summary>
    /// A segment with text is kept. A textless segment is kept only when the whole page has no
    /// words at all.
    /// </summary>
    public static bool ShouldProcessSegment(Page page, SegmentBounds segment)
    {
        if (SegmentHasText(page, segment))
            return true;

        // Image-only PDF: no extractable words, but still worth OCR
        return !page.GetWords().Any();
    }

    public static (string Fukuan, string Shoukuan) ParseHuming(Page page, SegmentBounds segment)
    {
        return ParseHumingFromLines(BuildLines(page, segment).ToList());
    }

    public static decimal ParseAmount(Page page, SegmentBounds segment)
    {
        return ParseAmountFromLines(BuildLines(page, segment).ToList());
    }

    /// <summary>
    /// When the lines look like BOC, the BOC parser takes over completely. Otherwise patterns are
    /// tried from most to least specific. Each regex-based result passes through the CMB payee
    /// fallback, but the CCB OCR result does not.
    /// </summary>
    public static (string Fukuan, string Shoukuan) ParseHumingFromLines(IReadOnlyList<string> lines)
    {
        if (BocReceiptParser.LooksLikeBoc(lines))
            return BocReceiptParser.ParseHuming(lines);

        // 同一行两个户名："户名: 公司A  户名: 公司B"
        foreach (var line in lines)
        {
            // The first line with any 户名 match decides the result. Two matches give the payer and
            // then the payee; one match gives only the payer, with an empty payee. Later lines are
            // not examined.
            var normalized = Normalize(line);
            var matches = HumingRegex.Matches(normalized);
            if (matches.Count >= 2)
            {
                return ApplyCmbShoukuanFallback(
                    CleanName(matches[0].Groups[1].Value),
                    CleanName(matches[1].Groups[1].Value),
                    lines);
            }

            if (matches.Count == 1)
            {
                return ApplyCmbShoukuanFallback(
                    CleanName(matches[0].Groups[1].Value),
                    string.Empty,
                    lines);
            }
        }

        // Payer and payee labels may sit on different lines, so these searches run over all lines
        // joined with spaces.
        var joined = Normalize(string.Join(" ", lines));
        var payerMatch = PayerRegex.Match(joined);
        var payeeMatch = PayeeRegex.Match(joined);
        if (payerMatch.Success || payeeMatch.Success)
        {
            return ApplyCmbShoukuanFallback(
                payerMatch.Success ? CleanName(payerMatch.Groups[1].Value) : string.Empty,
                payeeMatch.Success ? CleanName(payeeMatch.Groups[1].Value) : string.Empty,
                lines);
        }

        var ccbPayer = CcbPayerRegex.Match(joined);
        var ccbPayee = CcbPayeeRegex.Match(joined);
        if (ccbPayer.Success || ccbPayee.Success)
        {
            return ApplyCmbShoukuanFallback(
                ccbPayer.Success ? CleanName(ccbPayer.Groups[1].Value) : string.Empty,
                ccbPayee.Success ? CleanName(ccbPayee.Groups[1].Value) : string.Empty,
                lines);
        }

        if (CcbOcrParser.LooksLikeCcbOcr(lines))
            return CcbOcrParser.ParseHuming(lines);

        return ("", "");
    }

    private static (string Fukuan, string Shoukuan) ApplyCmbShoukuanFallback(
        string fukuan,
        string shoukuan,
        IReadOnlyList<string> lines)
    {
        // Only CMB layouts get the payee resolved from the other lines; for other banks the pair
        // is returned unchanged.
        if (!CmbReceiptParser.LooksLikeCmb(lines))
            return (fukuan, shoukuan);

        return (fukuan, CmbReceiptParser.ResolveShoukuanWhenUnknown(shoukuan, lines));
    }

    public static decimal ParseAmountFromLines(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return 0m;

        if (BocReceiptParser.LooksLikeBoc(lines))
        {
            var bocAmount = BocReceiptParser.ParseAmount(lines);
            // A BOC result of 0 or less is ignored, and the generic cascade continues.
            if (bocAmount > 0)
                return bocAmount;
        }

        var joined = Normalize(string.Join(" ", lines));
        // The label-bound CMB amount is tried on the joined text before any per-line pattern, so
        // it wins over a different CNY amount elsewhere on the receipt.
        var cmbAmount = TryParseAmountMatch(CmbAmountRegex.Match(joined));
        if (cmbAmount is not null)
            return cmbAmount.Value;

        foreach (var line in lines)
        {
            var normalized = Normalize(line);
            var amount = TryParseAmountMatch(CnyAmountRegex.Match(normalized));
            if (amount is not null)
                return amount.Value;
        }

        foreach (var line in lines)
        {
            var amount = TryParseAmountMatch(XiaoxieAmountRegex.Match(Normalize(line)));
            if (amount is not null)
                return amount.Value;
        }

        foreach (var line in lines)
        {
            var amount = TryParseAmountMatch(AmountBeforeTxnRegex.Match(Normalize(line)));
            if (amount is not null)
                return amount.Value;
        }

        foreach (var line in lines)
        {
            var amount = TryParseAmountMatch(AmountBeforeCurrencyRegex.Match(Normalize(line)));
            if (amount is not null)
                return amount.Value;
        }

        var xiaoxieBlock = TryParseXiaoxieBlock(lines);
        if (xiaoxieBlock is not null)
            return xiaoxieBlock.Value;

        foreach (var line in lines)
        {
            var normalized = Normalize(line);
            // Lines that mention 用途 or 保险 are skipped, so a yen figure inside them is not taken as
            // the amount.
            if (normalized.Contains("用途", StringComparison.Ordinal) ||
                normalized.Contains("保险", StringComparison.Ordinal))
                continue;

            var amount = TryParseAmountMatch(LooseAmountRegex.Match(normalized));
            if (amount is not null)
                return amount.Value;
        }

        // 金额单独成行，紧邻「小写」标签
        for (var i = 0; i < lines.Count; i++)
        {
            if (!Normalize(lines[i]).Contains("小写", StringComparison.Ordinal))
                continue;

            if (i > 0)
            {
                // The line before the label is checked first, then the line after it. The first 小写
                // line with a matching neighbour wins.
                var backAmount = TryParseAmountMatch(OrphanAmountRegex.Match(Normalize(lines[i - 1])));
                if (backAmount is not null)
                    return backAmount.Value;
            }

            if (i < lines.Count - 1)
            {
                var forwardAmount = TryParseAmountMatch(OrphanAmountRegex.Match(Normalize(lines[i + 1])));
                if (forwardAmount is not null)
                    return forwardAmount.Value;
            }
        }

        if (CcbOcrParser.LooksLikeCcbOcr(lines))
            return CcbOcrParser.ParseAmount(lines);

        return 0m;
    }

    /// <summary>
    /// Handles amounts broken across lines. For each line containing 小写, it joins that line with
    /// the next seven and glues digits that are split after the decimal point by spaces or quotes,
    /// so `12. " 34` becomes 12.34. It then retries XiaoxieAmountRegex on the result.
    /// </summary>
    private static decimal? TryParseXiaoxieBlock(IReadOnlyList<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (!Normalize(lines[i]).Contains("小写", StringComparison.Ordinal))
                continue;

            var window = string.Join(" ", lines.Skip(i).Take(8).Select(Normalize));
            window = Regex.Replace(window, @"(\d+)\.(?:\s|""|'|“|”)*(\d{2})", "$1.$2");

            var block = TryParseAmountMatch(XiaoxieAmountRegex.Match(window));
            if (block is not null)
                return block;

            // In 小写金额 1200. the text after 小写 is 金额, which the earlier pattern does not accept. So
            // here the integer part is taken from the window, and the cents come from the first of
            // the next nine lines that is exactly two digits. For example, 小写金额 1200. followed
            // later by a line reading 50 gives 1200.50.
            var split = Regex.Match(window, @"小写金额\s*[""“”]?\s*(\d+)\.");
            if (split.Success)
            {
                for (var j = i + 1; j < Math.Min(lines.Count, i + 10); j++)
                {
                    var cents = Normalize(lines[j]).Trim();
                    if (Regex.IsMatch(cents, @"^\d{2}$") &&
                        decimal.TryParse($"{split.Groups[1].Value}.{cents}", NumberStyles.Number, CultureInfo.InvariantCulture, out var merged))
                    {
                        return merged;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reconstructs the text lines of a segment from word geometry.
    /// </summary>
    internal static IEnumerable<string> BuildLines(Page page, SegmentBounds segment)
    {
        var pageHeight = page.Height;
        var words = page.GetWords()
            .Select(w => new WordInfo(
                Text: w.Text,
                YFromTop: pageHeight - w.BoundingBox.TopRight.Y,
                X: w.BoundingBox.BottomLeft.X))
            .Where(w => segment.ContainsYFromTop(w.YFromTop))
            .ToList();

        // Y is measured from the page top. Words whose Y rounds to the same multiple of 3 points
        // form one row; for example, 99.2 and 100.1 both round to 99. Rows are emitted top to
        // bottom, with words ordered left to right by their left edge.
        var rows = words
            .GroupBy(w => Math.Round(w.YFromTop / 3.0) * 3.0)
            .OrderBy(g => g.Key);

        foreach (var row in rows)
        {
            var line = string.Join(" ", row.OrderBy(w => w.X).Select(w => w.Text));
            if (!string.IsNullOrWhiteSpace(line))
                yield return line;
        }
    }

    private static string Normalize(string text)
        => text.Replace("（", "(").Replace("）", ")").Replace('：', ':');

    /// <summary>
    /// Strips surrounding whitespace and trailing label punctuation that the \S+ captures can pick
    /// up; for example, 甲公司， becomes 甲公司.
    /// </summary>
    private static string CleanName(string value)
        => value.Trim().TrimEnd(':', '：', '|', ')', '(', '，', ',');

    /// <summary>
    /// Reads group 1, removes thousands separators, yen signs and surrounding whitespace, and
    /// parses with the invariant culture. It returns null when the match failed or the text cannot
    /// be parsed; for example, ¥ 1,234.50 gives 1234.50.
    /// </summary>
    internal static decimal? TryParseAmountMatch(Match match)
    {
        if (!match.Success)
            return null;

        var raw = match.Groups[1].Value.Replace(",", "").Replace("¥", "").Replace("￥", "").Trim();
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private sealed record WordInfo(string Text, double YFromTop, double X);
}
