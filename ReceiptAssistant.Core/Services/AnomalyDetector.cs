/*
 * Runs rule-based anomaly checks over a batch of receipt items and returns the hits as text.
 * Detect runs four checks in a fixed order, appending to one shared hit list. The same-PDF
 * duplicate check records each key it reports in a shared set, and the cross-PDF check skips those
 * keys, so it must run second. Amount outliers are judged against the median of the batch's
 * positive amounts. The churn check compares history rows inside a month window with the keys
 * present in this batch.
 */
using System.Globalization;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 异常检测。纯内存规则，零 API 调用。
/// 本批次内检查：按 SourceFile 分组（同 PDF 内疑似重复）、第二遍跨 PDF 分组重复检测、
/// 单笔金额异常小/异常大。
/// 历史趋势检查：历史窗口内出现过的（MyCompany+Bank+Counterparty）组合若本批未出现，
/// 输出"历史有但本批未出现"。
/// AnomalyHit 永远不来自 AI，本模块无法输出幻觉内容。
/// </summary>
/// <remarks>
/// AnomalyConfig 由 SummaryRequest 提供。
/// </remarks>
public static class AnomalyDetector
{
    public static IReadOnlyList<AnomalyHit> Detect(SummaryRequest request)
    {
        // A disabled config or an empty batch returns an empty array, so the churn check is also
        // skipped when the batch is empty, even if history exists.
        if (!request.Config.Enabled || request.Items.Count == 0)
            return Array.Empty<AnomalyHit>();

        var hits = new List<AnomalyHit>();
        // 同 PDF 重复命中过的 DupKey 在跨 PDF 检测里整体跳过，
        // 避免同一异常被重复输出。
        var reportedKeys = new HashSet<string>(StringComparer.Ordinal);

        // This order matters: reportedKeys is only filled here and only read by the next call.
        DetectSamePdfDuplicates(request, hits, reportedKeys);
        DetectCrossPdfDuplicates(request, hits, reportedKeys);
        DetectAmountOutliers(request, hits);
        DetectChurn(request, hits);

        return hits;
    }

    /// <summary>
    /// 本批内检查（非空批次）：按 SourceFile 分组，单 PDF 内同 DupKey（MyCompany+Bank+Counterparty+Amount）≥ N 笔。
    /// </summary>
    private static void DetectSamePdfDuplicates(
        SummaryRequest request, List<AnomalyHit> hits, HashSet<string> reportedKeys)
    {
        // Each source file is grouped on its own. A key that repeats in two files yields one hit
        // per file that reaches the threshold.
        int threshold = request.Config.DuplicateAmountThreshold;
        var bySource = request.Items.GroupBy(i => i.SourceFile, StringComparer.OrdinalIgnoreCase);
        foreach (var sourceGroup in bySource)
        {
            var byKey = sourceGroup
                .Where(i => i.Receipt.Amount > 0)
                .GroupBy(i => DupKey(request.MyCompany, i.Receipt));
            foreach (var dupGroup in byKey)
            {
                // With a threshold of 3, three positive receipts in one file with the same bank,
                // counterparty and amount produce one hit; two produce none.
                if (dupGroup.Count() < threshold) continue;

                // Recorded so the cross-PDF pass does not report this key a second time.
                reportedKeys.Add(dupGroup.Key);
                decimal amount = dupGroup.First().Receipt.Amount;
                string counterparty = dupGroup.First().Receipt.Counterparty;
                hits.Add(new AnomalyHit(
                    "同 PDF 内疑似重复",
                    $"{counterparty} 同金额 ≥ {threshold} 笔 {FormatYen(amount)}（来源：{sourceGroup.Key}）"));
            }
        }
    }

    /// <summary>
    /// 跨 PDF 检测（N ≥ 2 个 PDF 同批时）：按 DupKey（MyCompany+Bank+Counterparty+Amount）分组，
    /// 同组出现在 ≥ 2 个 PDF 且共 ≥ M 笔即为疑似重复。
    /// 跳过 reportedKeys 已记录过同 PDF 重复的 DupKey。
    /// </summary>
    private static void DetectCrossPdfDuplicates(
        SummaryRequest request, List<AnomalyHit> hits, HashSet<string> reportedKeys)
    {
        // 批次内不止一个 PDF 才有跨 PDF 概念
        int distinctSources = request.Items.Select(i => i.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // With one file, or files whose names differ only by case, every group would sit in a
        // single source, so the check exits early.
        if (distinctSources < 2) return;

        int threshold = request.Config.CrossPdfDuplicateThreshold;

        var byParty = request.Items
            .Where(i => i.Receipt.Amount > 0)
            .GroupBy(i => DupKey(request.MyCompany, i.Receipt));

        foreach (var partyGroup in byParty)
        {
            // A key already reported as a same-PDF duplicate is skipped even when it also spans
            // files.
            if (reportedKeys.Contains(partyGroup.Key)) continue;

            // 跨 PDF 的定义：出现在 ≥ 2 个不同 PDF（否则就是同 PDF 内的事）
            if (partyGroup.Select(x => x.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
                continue;

            // The threshold counts items across all files together. For example, two copies in one
            // file and one in another make 3.
            if (partyGroup.Count() < threshold) continue;

            // 报告整体一条 hit，列出跨 PDF 的金额和来源
            decimal amount = partyGroup.First().Receipt.Amount;
            string counterparty = partyGroup.First().Receipt.Counterparty;
            var sources = partyGroup.Select(x => x.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase);
            // Only the first four distinct sources are named, however many there are.
            string sourceList = string.Join(" + ", sources.Take(4));
            hits.Add(new AnomalyHit(
                "跨 PDF 整批疑似重复",
                $"{counterparty} 跨文件同金额 ≥ {threshold} 笔 {FormatYen(amount)}（来源：{sourceList}）"));
        }
    }

    /// <summary>
    /// 正数金额批内中位数：金额 < ¥1 报"异常小"，> 批内中位数 × 10 报"异常大"。
    /// </summary>
    private static void DetectAmountOutliers(SummaryRequest request, List<AnomalyHit> hits)
    {
        var positives = request.Items.Select(i => i.Receipt.Amount)
            .Where(a => a > 0)
            .OrderBy(a => a)
            .ToList();
        // With no positive amounts there is no median, and no item could be flagged.
        if (positives.Count == 0) return;

        // For amounts 10, 20, 500 the median is 20, so 500 > 200 is flagged as large. For 10, 20,
        // 30, 1000 the median is 25.
        decimal median = Median(positives);

        foreach (var item in request.Items)
        {
            decimal amount = item.Receipt.Amount;
            if (amount <= 0) continue;

            // < ¥1 视为异常小
            if (amount < 1m)
            {
                hits.Add(new AnomalyHit(
                    "金额异常小",
                    $"{item.Receipt.Counterparty} {FormatYen(amount)}（页 {item.Receipt.SrcPage}/段 {item.Receipt.SegmentIndex}）"));
                // An amount under ¥1 is reported only as small and never also tested against the
                // median.
                continue;
            }
            // 批内中位数 × 10 视为异常大
            if (median > 0 && amount > median * 10)
            {
                hits.Add(new AnomalyHit(
                    "金额异常大",
                    $"{item.Receipt.Counterparty} {FormatYen(amount)} > 本批中位数 {FormatYen(median)} × 10（页 {item.Receipt.SrcPage}/段 {item.Receipt.SegmentIndex}）"));
            }
        }
    }

    /// <summary>
    /// 客户流失趋势检测：
    /// 近 N 个月内出现月数达到阈值的（MyCompany+Bank+Counterparty）组合，
    /// 若本批未出现则报告。
    /// </summary>
    private static void DetectChurn(SummaryRequest request, List<AnomalyHit> hits)
    {
        if (request.History.Count == 0) return;

        var cfg = request.Config;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Months are compared by their first day, so the month containing windowStart is dropped
        // unless windowStart is that month's first day.
        var windowStart = today.AddMonths(-cfg.HistoryWindowMonths);

        // 本批出现过的组合 key 集合
        var currentKeys = request.Items
            .Select(i => PartyKey(request.MyCompany, i.Receipt))
            .ToHashSet(StringComparer.Ordinal);

        // Only this company's rows whose YearMonth parses count. Grouping uses the raw bank text,
        // while the comparison key below normalises blank banks.
        var byParty = request.History
            .Where(h => string.Equals(h.MyCompany, request.MyCompany, StringComparison.Ordinal))
            .Where(h => TryParseYearMonth(h.YearMonth, out var d) && d >= windowStart)
            .GroupBy(h => $"{h.MyCompany}\0{h.Bank}\0{h.Counterparty}", StringComparer.Ordinal);

        foreach (var g in byParty)
        {
            // Counts distinct month strings, so several rows in the same month count once.
            int monthCount = g.Select(x => x.YearMonth).Distinct(StringComparer.Ordinal).Count();
            if (monthCount < cfg.ChurnMinHistoryMonths) continue;

            var sample = g.First();
            // A blank history bank is read as "未知", as current keys do.
            string key = $"{sample.MyCompany}\0{(string.IsNullOrWhiteSpace(sample.Bank) ? "未知" : sample.Bank)}\0{sample.Counterparty}";

            if (currentKeys.Contains(key)) continue;

            hits.Add(new AnomalyHit(
                "历史有但本批未出现",
                $"{sample.Counterparty}（{sample.Bank}；过去 {cfg.HistoryWindowMonths} 个月出现 {monthCount} 个月，本批未出现）"));
        }
    }

    /// <summary>
    /// The \0 separators keep fields from running together. Decimal keeps its scale, so 100.0 and
    /// 100.00 give different keys.
    /// </summary>
    private static string DupKey(string myCompany, Receipt r)
        => $"{myCompany}\0{BankOf(r)}\0{r.Counterparty}\0{r.Amount.ToString(CultureInfo.InvariantCulture)}";

    private static string PartyKey(string myCompany, Receipt r)
        => $"{myCompany}\0{BankOf(r)}\0{r.Counterparty}";

    private static string BankOf(Receipt r)
        => string.IsNullOrWhiteSpace(r.Bank) ? "未知" : r.Bank;

    private static decimal Median(IReadOnlyList<decimal> sorted)
    {
        int n = sorted.Count;
        if (n == 0) return 0m;
        // For n = 4 the middle pair is sorted[1] and sorted[2]. The caller must pass a list
        // already in ascending order.
        if (n % 2 == 1) return sorted[n / 2];
        return (sorted[n / 2 - 1] + sorted[n / 2]) / 2m;
    }

    private static bool TryParseYearMonth(string ym, out DateOnly firstDay)
    {
        firstDay = default;
        // Appending "-01" turns a "yyyy-MM" value into the first day of that month. Any other
        // format fails to parse and the row is dropped.
        return DateOnly.TryParseExact(ym + "-01", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out firstDay);
    }

    /// <summary>
    /// 1234.5 is shown as "¥1,234.50" whatever the current culture is.
    /// </summary>
    private static string FormatYen(decimal amount) => "¥" + amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
