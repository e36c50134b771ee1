/*
 * Returns a segment's text lines from the PDF text layer when that yields any, and falls back to
 * shared Tesseract OCR only for segments with no text.
 */
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services.Ocr;
using UglyToad.PdfPig.Content;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 段文字提取：文字层有字则直接用，否则转 OCR。
/// </summary>
public static class SegmentTextExtractor
{
    public static IReadOnlyList<string> ExtractLines(
        Page page,
        SegmentBounds segment,
        string pdfPath,
        int pageIndex,
        double pageWidth,
        double pageHeight)
    {
        var texted = ReceiptTextParser.BuildLines(page, segment).ToList();
        if (texted.Count > 0)
        {
            return texted;
        }

        // When tessdata is missing, or when OCR throws, the empty text-layer result is returned,
        // so callers get an empty list rather than an error.
        if (!TesseractOcrEngine.TryGetShared(out var ocr) || ocr is null)
        {
            return texted;
        }

        try
        {
            return ocr.ExtractLines(pdfPath, pageIndex, pageWidth, pageHeight, segment);
        }
        catch
        {
            return texted;
        }
    }
}
