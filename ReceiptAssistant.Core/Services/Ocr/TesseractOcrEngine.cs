/*
 * Wraps one process-wide Tesseract engine for simplified Chinese. TryGetShared builds it lazily
 * once tessdata is found. ExtractLines then renders a segment, runs OCR on it and returns its
 * non-empty trimmed lines.
 */
using System.Drawing.Imaging;
using ReceiptAssistant.Core.Models;
using Tesseract;

namespace ReceiptAssistant.Core.Services.Ocr;

/// <summary>
/// Tesseract 中文 OCR。
/// </summary>
public sealed class TesseractOcrEngine : IDisposable
{
    private static readonly object Gate = new();
    private static TesseractOcrEngine? _shared;

    private readonly TesseractEngine _engine;

    private TesseractOcrEngine(string tessDataPath)
    {
        _engine = new TesseractEngine(tessDataPath, "chi_sim", EngineMode.Default)
        {
            DefaultPageSegMode = PageSegMode.Auto,
        };
    }

    public static bool TryGetShared(out TesseractOcrEngine? engine)
    {
        var dataPath = OcrOptions.ResolveTessDataPath();
        if (dataPath is null)
        {
            engine = null;
            return false;
        }

        // The same lock guards creation and every recognition call, so concurrent callers run OCR
        // one at a time on the shared engine.
        lock (Gate)
        {
            // Created only on the first successful call; the data path found then stays in use
            // even if TessDataPath changes later.
            _shared ??= new TesseractOcrEngine(dataPath);
            engine = _shared;
            return true;
        }
    }

    public IReadOnlyList<string> ExtractLines(
        string pdfPath,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        SegmentBounds segment)
    {
        lock (Gate)
        {
            using var bitmap = PdfSegmentRenderer.RenderSegment(pdfPath, pageIndex, pageWidth, pageHeight, segment);
            using var stream = new MemoryStream();
            // The bitmap is encoded as PNG in memory so Pix can load it from bytes.
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            using var pix = Pix.LoadFromMemory(stream.ToArray());
            using var page = _engine.Process(pix);
            var text = page.GetText();
            return text
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
        }
    }

    public void Dispose() => _engine.Dispose();
}
