/*
 * Splits a bank PDF that holds several receipts into one record per receipt, plus grouped output
 * PDFs. SplitAsync runs the synchronous SplitCore on the thread pool. SplitCore opens the document
 * and logs notices about the bank layout and the text layer. It then walks the detected segments
 * of each page, skipping those that ShouldProcessSegment rejects. For each kept segment it
 * extracts text lines, parses the names and the amount, classifies the receipt and crops the
 * segment into its own PDF bytes. Grouping and export happen once, after the last page.
 */
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services.Ocr;
using UglyToad.PdfPig.Content;

namespace ReceiptAssistant.Core.Services;

public sealed class PdfSplitter : IPdfSplitter
{
    public Task<SplitResult> SplitAsync(
        string srcPdfPath,
        string myCompany,
        string outputDir,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Parsing is synchronous, so it is moved off the caller's thread. The token given to
        // Task.Run only stops a task that has not started yet; the checks inside SplitCore stop
        // the work between pages and between segments.
        return Task.Run(() =>
            SplitCore(srcPdfPath, myCompany, outputDir, progress, cancellationToken),
            cancellationToken);
    }

    private static SplitResult SplitCore(
        string srcPdfPath,
        string myCompany,
        string outputDir,
        IProgress<(int current, int total)>? progress,
        CancellationToken cancellationToken)
    {
        var log = new List<string>();
        var receipts = new List<Receipt>();

        using var document = UglyToad.PdfPig.PdfDocument.Open(srcPdfPath);
        // Uses the same detection and filter as the main loop, so the counted segments line up
        // with the progress reports.
        var total = EstimateTotalSegments(document);
        var processed = 0;
        var allImageOnly = Enumerable.Range(1, document.NumberOfPages).All(i =>
            !document.GetPage(i).GetWords().Any());

        // The bank layout is detected only from the words on page 1. A failed detection just adds
        // a hint to the log, and processing continues.
        if (!SupportedBanks.TryDetect(string.Join(' ', document.GetPage(1).GetWords().Select(w => w.Text)), out _))
        {
            log.Add("暂未识别该回单的银行版式。" + SupportedBanks.UnsupportedHint);
        }

        if (allImageOnly)
        {
            log.Add(OcrOptions.IsAvailable
                ? "该 PDF 为图片型回单，已启用 OCR 识别"
                : "该 PDF 为图片型回单（无文字层），且未找到 OCR 语言包，仅按版式拆分");
        }

        for (var pageIndex = 0; pageIndex < document.NumberOfPages; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = document.GetPage(pageIndex + 1);
            var pageWidth = page.Width;
            var pageHeight = page.Height;
            var segments = SegmentDetector.DetectSegments(page);

            for (var segIndex = 0; segIndex < segments.Count; segIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var segment = segments[segIndex];
                if (!ReceiptTextParser.ShouldProcessSegment(page, segment))
                    continue;

                var lines = SegmentTextExtractor.ExtractLines(
                    page, segment, srcPdfPath, pageIndex, pageWidth, pageHeight);
                // When no lines were extracted, both failure log entries below are skipped, so
                // such segments still become receipts but produce no warning.
                var usedOcr = lines.Count > 0;
                var (fukuanHuming, shoukuanHuming) = ReceiptTextParser.ParseHumingFromLines(lines);
                if (string.IsNullOrEmpty(fukuanHuming) && string.IsNullOrEmpty(shoukuanHuming) && usedOcr)
                    log.Add($"第{pageIndex + 1}页第{segIndex + 1}段：户名识别失败");

                var amount = ReceiptTextParser.ParseAmountFromLines(lines);
                var (direction, counterparty) = ReceiptClassifier.Classify(
                    myCompany, fukuanHuming, shoukuanHuming, lines, amount);
                if (amount == 0m && usedOcr)
                    log.Add($"第{pageIndex + 1}页第{segIndex + 1}段：金额识别失败");

                var pdfBytes = PdfPageCropper.CropPage(srcPdfPath, pageIndex, pageHeight, segment.Top, segment.Bottom);
                receipts.Add(new Receipt(
                    SrcPage: pageIndex + 1,
                    SegmentIndex: segIndex + 1,
                    FukuanHuming: fukuanHuming,
                    ShoukuanHuming: shoukuanHuming,
                    Direction: direction,
                    Counterparty: counterparty,
                    Amount: amount,
                    CroppedPageBytes: pdfBytes));

                // Rejected segments `continue` before this point, so only kept segments advance
                // the progress count.
                processed++;
                progress?.Report((processed, total));
            }
        }

        // The groups returned by AttachPdfPaths replace the originals in the result.
        var groups = GroupingService.BuildGroups(receipts);
        var groupPdfPaths = ExportService.ExportGroupPdfs(groups, outputDir);
        groups = ExportService.AttachPdfPaths(groups, groupPdfPaths);
        return new SplitResult(receipts.Count, groups, groupPdfPaths, outputDir, log);
    }

    private static int EstimateTotalSegments(UglyToad.PdfPig.PdfDocument document)
    {
        var total = 0;
        for (var i = 1; i <= document.NumberOfPages; i++)
        {
            var page = document.GetPage(i);
            total += SegmentDetector.DetectSegments(page).Count(segment =>
                ReceiptTextParser.ShouldProcessSegment(page, segment));
        }

        // Floored at 1 so the total is never zero. For example, three pages with 2, 0 and 1 kept
        // segments give 3, and a document with none gives 1.
        return Math.Max(total, 1);
    }
}
