/*
 * Runs whole splits on PDFs built by ReceiptPdf and saved under a per-test temp folder that
 * Dispose deletes. The tests check receipt counts, progress, output paths, groups and page
 * cropping. Segments come from filled or stroked card rectangles, Boc receipt titles or dashed
 * rules. A page with none of these stays one receipt, read top to bottom. The last test calls
 * SegmentDetector directly on three pages to pin down segment bounds.
 */
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using ReceiptAssistant.Infrastructure.Config;
using UglyToad.PdfPig;
using Xunit;

namespace ReceiptAssistant.Tests.Core;

public sealed class SplitJobTests : IDisposable
{
    private const string Me = "杭州甲科技有限公司";
    /// <summary>
    /// A GUID in the folder name keeps repeated or parallel runs from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ra-split-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Keeps only the latest report, so a test can check the final (current, total) pair.
    /// </summary>
    private sealed class RecordingProgress : IProgress<(int current, int total)>
    {
        public (int current, int total) Last { get; private set; }
        public void Report((int current, int total) value) => Last = value;
    }

    /// <summary>Runs the split as MainViewModel does: output folder from CompanyService.BuildOutputDir.</summary>
    private async Task<SplitResult> Split(ReceiptPdf pdf, IProgress<(int current, int total)>? progress = null)
    {
        var src = pdf.Save(_root);
        var outputDir = new CompanyService().BuildOutputDir(src, Me);
        return await new PdfSplitter().SplitAsync(src, Me, outputDir, progress);
    }

    [Fact]
    public async Task MybankCards_GiveOneCroppedPdfPerCounterparty()
    {
        var progress = new RecordingProgress();
        var result = await Split(new ReceiptPdf()
            .Card(80, 240, filled: true).Text(110, "浙江网商银行 电子回单")
            .Text(140, $"户名: {Me} 户名: 上海乙贸易有限公司").Text(170, "金额 小写: ¥1,234.50")
            .Card(360, 240, filled: true).Text(390, "浙江网商银行 电子回单")
            .Text(420, $"户名: 上海丙商贸有限公司 户名: {Me}").Text(450, "小写: ¥88.00"), progress);

        Assert.Equal(2, result.TotalReceipts);
        Assert.Empty(result.Warnings);
        // The final report is (2, 2), matching the two receipts found on the page.
        Assert.Equal((2, 2), progress.Last);
        // Output goes to a 分类结果 folder beside the source PDF, then into a folder named after Me.
        Assert.Equal(Path.Combine(_root, "分类结果", Me), result.OutputDir);

        var paid = Assert.Single(result.Groups, g => g.Kind == "付款");
        // A paid group is named 付款_给 plus the counterparty, and its total is that single receipt's
        // amount.
        Assert.Equal(("上海乙贸易有限公司", 1234.50m, "付款_给上海乙贸易有限公司"), (paid.Counterparty, paid.TotalAmount, paid.Name));
        var received = Assert.Single(result.Groups, g => g.Kind == "收款");
        Assert.Equal(("上海丙商贸有限公司", 88.00m), (received.Counterparty, received.TotalAmount));

        foreach (var group in result.Groups)
        {
            Assert.Equal(Path.Combine(result.OutputDir, group.Name + ".pdf"), group.PdfPath);
            using var doc = PdfDocument.Open(group.PdfPath!);
            var page = Assert.Single(doc.GetPages());
            // Each group PDF holds one page cropped to its card, so the page height equals the
            // card's 240.
            Assert.Equal(240, page.Height, 1);
        }
    }

    [Fact]
    public async Task BocPage_IsCutAtEachTitleWithoutCards()
    {
        var result = await Split(new ReceiptPdf()
            .Text(60, "中国银行 国内支付业务付款回单")
            .Text(90, $"付款人名称: {Me} 收款人名称: 北京丁服务有限公司")
            .Text(120, "收款人开户行: 中国建设银行北京分行")
            .Text(150, "金额(小写): 人民币 2,000.00")
            .Text(400, "中国银行 国内支付业务收款回单")
            .Text(430, $"付款人名称: 广州戊实业有限公司 收款人名称: {Me}")
            .Text(460, "金额: CNY 35,600.00"));

        // Ordering by SegmentIndex restores page order, since the groups need not keep it.
        var receipts = result.Groups.SelectMany(g => g.Receipts).OrderBy(r => r.SegmentIndex).ToList();
        Assert.Equal(2, receipts.Count);
        Assert.Equal((Me, "北京丁服务有限公司", "付款", 2000.00m),
            (receipts[0].FukuanHuming, receipts[0].ShoukuanHuming, receipts[0].Direction, receipts[0].Amount));
        Assert.Equal(("广州戊实业有限公司", Me, "收款", 35600.00m),
            (receipts[1].FukuanHuming, receipts[1].ShoukuanHuming, receipts[1].Direction, receipts[1].Amount));
    }

    [Fact]
    public async Task PageWithoutCardsOrDashes_StaysOneReceiptReadTopDown()
    {
        // A solid rule under the title is no dashed cut; each label sits on the row above its value.
        var result = await Split(new ReceiptPdf()
            .Text(100, "电子回单").SolidLine(110)
            .Text(140, "付款人:").Text(160, Me)
            .Text(180, "收款人:").Text(200, "上海乙贸易有限公司")
            .Text(220, "小写金额").Text(240, "300.00"));

        // The two Single calls require exactly one group holding exactly one receipt, from page 1
        // as segment 1.
        var receipt = Assert.Single(Assert.Single(result.Groups).Receipts);
        Assert.Equal((1, 1, Me, "上海乙贸易有限公司", "付款", 300.00m),
            (receipt.SrcPage, receipt.SegmentIndex, receipt.FukuanHuming, receipt.ShoukuanHuming, receipt.Direction, receipt.Amount));
    }

    [Fact]
    public void StrokedCardsAndDashedRules_BoundTheSegments()
    {
        var pdf = new ReceiptPdf()
            .Card(100, 160, filled: false).Card(300, 160, filled: false)
            .NewPage().DashedLine(300).DashedLine(550)
            .NewPage();
        for (var y = 70; y < 842; y += 70)
            pdf.DashedLine(y);
        var src = pdf.Save(_root);

        using var doc = PdfDocument.Open(src);
        // A stroked card bounds its segment from its top over its height: the card at 100 with
        // height 160 gives 100 to 260.
        Assert.Equal([new(100, 260), new(300, 460)], SegmentDetector.DetectSegments(doc.GetPage(1)));
        // Dashed rules at 300 and 550 cut the 842-high page into three bands, from 0 to the page
        // bottom.
        Assert.Equal([new(0, 300), new(300, 550), new(550, 842)], SegmentDetector.DetectSegments(doc.GetPage(2)));
        // Rules closer than a receipt's height leave the page whole.
        Assert.Equal([new(0, 842)], SegmentDetector.DetectSegments(doc.GetPage(3)));
    }
}
