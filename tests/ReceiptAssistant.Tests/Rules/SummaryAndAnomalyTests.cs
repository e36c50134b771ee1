/*
 * Tests SummaryService.Build, which turns source-tagged receipts, history and warnings into a
 * SummaryDocument holding both the report text and a list of anomalies tagged by section. Req
 * fills in the default anomaly config and empty history and warnings unless a test passes its own.
 * Messages selects one section's anomaly messages for exact comparison.
 */
using System.Globalization;
using System.Text;
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using Xunit;
using static ReceiptAssistant.Tests.Rules.TestReceipts;

namespace ReceiptAssistant.Tests.Rules;

public class SummaryAndAnomalyTests
{
    private const string Me = "我方公司";

    private static SourcedReceipt S(string file, Receipt r) => new(file, r);

    private static SummaryRequest Req(IEnumerable<SourcedReceipt> items, AnomalyConfig? cfg = null,
        IReadOnlyList<HistoryEntry>? history = null, IReadOnlyList<string>? warnings = null) =>
        new("测试批次", Me, items.ToList(), warnings ?? Array.Empty<string>(), cfg ?? AnomalyConfig.Default,
            history ?? Array.Empty<HistoryEntry>());

    private static string[] Messages(SummaryDocument doc, string section) =>
        doc.Anomalies.Where(a => a.Section == section).Select(a => a.Message).ToArray();

    [Fact]
    public void SamePdfDuplicates_ReportedAtThresholdWithinOneFile()
    {
        // 甲 has three equal amounts in a.pdf and is reported. 乙 has only two, one short of the
        // threshold of three shown in the message.
        var doc = SummaryService.Build(Req(new[]
        {
            S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)),
            S("a.pdf", R("乙", 100m)), S("a.pdf", R("乙", 100m)),
        }));

        var msg = Assert.Single(Messages(doc, "同 PDF 内疑似重复"));
        Assert.Equal("甲 同金额 ≥ 3 笔 ¥100.00（来源：a.pdf）", msg);
        Assert.Contains("【同 PDF 内疑似重复】", doc.Text);
        Assert.Contains("- " + msg, doc.Text);
    }

    [Fact]
    public void CrossPdfDuplicates_SpanFiles_AndSkipKeysReportedInOnePdf()
    {
        // 乙 reaches three only by counting both files (2 + 1), so it is the single cross-file hit.
        // 甲, already reported within a.pdf, is not repeated, and 丙, with two, stays below the
        // threshold.
        var doc = SummaryService.Build(Req(new[]
        {
            S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)), S("b.pdf", R("甲", 100m)),
            S("a.pdf", R("乙", 100m)), S("a.pdf", R("乙", 100m)), S("b.pdf", R("乙", 100m)),
            S("a.pdf", R("丙", 100m)), S("a.pdf", R("丙", 100m)),
        }));

        Assert.Single(Messages(doc, "同 PDF 内疑似重复"));
        var cross = Assert.Single(Messages(doc, "跨 PDF 整批疑似重复"));
        Assert.Equal("乙 跨文件同金额 ≥ 3 笔 ¥100.00（来源：a.pdf + b.pdf）", cross);
    }

    [Fact]
    public void AmountOutliers_TooSmallAndTooLarge()
    {
        // Sorted, the seven amounts are 0.5, 100, 110, 120, 130, 1200 and 1201, so the median is
        // 120. 1201 exceeds 120 × 10 = 1200 and is flagged, while exactly 1200 is not. 0.5 is the
        // only amount flagged as too small, and its message names page 4 and segment 2.
        var doc = SummaryService.Build(Req(new[]
        {
            S("a.pdf", R("甲", 100m, page: 1)), S("a.pdf", R("乙", 110m, page: 2)), S("a.pdf", R("丙", 120m, page: 3)),
            S("a.pdf", R("小", 0.5m, page: 4, seg: 2)), S("a.pdf", R("丁", 130m, page: 7)),
            S("a.pdf", R("大", 1201m, page: 5)), S("a.pdf", R("临界", 1200m, page: 6)),
        }));

        Assert.Equal(new[] { "小 ¥0.50（页 4/段 2）" }, Messages(doc, "金额异常小"));
        var large = Assert.Single(Messages(doc, "金额异常大"));
        Assert.StartsWith("大 ¥1,201.00 > 本批中位数 ¥120.00 × 10", large);
    }

    [Fact]
    public void Churn_ReportsFrequentHistoryCounterpartyMissingFromBatch()
    {
        // Months are counted back from today, so the history always falls inside the six-month
        // window that the message names.
        string Ym(int back) => DateTime.Today.AddMonths(-back).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var history = new List<HistoryEntry>();
        // 老客户 appears in three past months for our party and is missing from the batch, so it is
        // reported. 现客户 is in the batch, 他人客户 belongs to another party, and 偶尔客户 has only two
        // months, so none of these is reported.
        foreach (var back in new[] { 1, 2, 3 })
        {
            history.Add(new(Ym(back), Me, "招商银行", "老客户", 1, 10m));
            history.Add(new(Ym(back), Me, "招商银行", "现客户", 1, 10m));
            history.Add(new(Ym(back), "别家公司", "招商银行", "他人客户", 1, 10m));
        }
        history.Add(new(Ym(1), Me, "招商银行", "偶尔客户", 1, 10m));
        history.Add(new(Ym(2), Me, "招商银行", "偶尔客户", 1, 10m));

        var doc = SummaryService.Build(Req(new[] { S("a.pdf", R("现客户", 10m, bank: "招商银行")) }, history: history));

        var msg = Assert.Single(Messages(doc, "历史有但本批未出现"));
        Assert.Equal("老客户（招商银行；过去 6 个月出现 3 个月，本批未出现）", msg);
    }

    [Fact]
    public void DetectionOff_PrintsClosedNoteAndNoHits()
    {
        var items = new[] { S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)), S("a.pdf", R("甲", 100m)) };
        // A with-copy of the default config turns detection off. The result has no anomalies even
        // though 甲 has three duplicates, and the text shows the closed note instead of the section
        // heading.
        var doc = SummaryService.Build(Req(items, AnomalyConfig.Default with { Enabled = false }));

        Assert.Contains("- （异常检测已关闭）", doc.Text);
        Assert.Empty(doc.Anomalies);
        Assert.DoesNotContain("同 PDF 内疑似重复", doc.Text);
    }

    [Fact]
    public void Build_PartialBatch_FailedAmountWarning_AndTotals()
    {
        // A partial run of 2 out of 5 reports 3 cancelled. Net inflow is 300 − 100 = +200, and
        // only the two warnings containing 金额识别失败 are counted.
        var req = Req(new[] { S("a.pdf", R("甲", 300m)), S("a.pdf", R("乙", 100m, "付款")) },
            warnings: new[] { "第 3 页：金额识别失败", "第 4 页：金额识别失败", "其他警告" })
            with { IsPartial = true, ProcessedCount = 2, TotalCount = 5 };

        var doc = SummaryService.Build(req);

        Assert.StartsWith("[部分完成] 已处理 2/5，剩余 3 个已取消", doc.Text);
        Assert.Contains("- 总收款 ¥300.00（1 笔）/ 总付款 ¥100.00（1 笔）", doc.Text);
        Assert.Contains("- 净流入 +¥200.00", doc.Text);
        Assert.Contains("- 金额识别失败：2 笔，详见处理警告", doc.Text);
        Assert.Contains("- 未发现异常", doc.Text);
        Assert.Equal(2, doc.ReceiptCount);
        Assert.Equal(2, doc.CounterpartyCount);
    }

    [Fact]
    public void WriteToFile_WritesTextWithBom()
    {
        var dir = NewTempDir();
        try
        {
            var doc = SummaryService.Build(Req(new[] { S("a.pdf", R("甲", 1m)) }));
            // The text is written to a fixed file name in the given directory, preceded by a UTF-8
            // BOM.
            var path = SummaryService.WriteToFile(dir, doc);

            Assert.Equal(Path.Combine(dir, "_本次对账摘要.txt"), path);
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal(doc.Text, Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }
        finally { Clean(dir); }
    }
}
