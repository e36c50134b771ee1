/*
 * Rasterises one PDF page at a fixed width and copies a segment's pixel rows into a new 32-bit
 * bitmap, which the caller owns and must dispose.
 */
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services.Ocr;

/// <summary>
/// 将 PDF 单页按段裁切栅格化为位图。
/// </summary>
public static class PdfSegmentRenderer
{
    /// <summary>渲染宽度（像素）；高度按页面比例计算。</summary>
    private const int TargetRenderWidth = 2200;

    public static System.Drawing.Bitmap RenderSegment(
        string pdfPath,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        SegmentBounds segment)
    {
        // Height follows the page ratio: for a 595 x 842 page, 2200 * 842 / 595 rounds to 3113
        // pixels, giving a scale of about 3.697 pixels per unit.
        var renderHeight = Math.Max(1, (int)Math.Round(TargetRenderWidth * pageHeight / pageWidth));
        var scale = renderHeight / pageHeight;

        var bytes = File.ReadAllBytes(pdfPath);
        using var reader = Docnet.Core.DocLib.Instance.GetDocReader(
            bytes,
            new Docnet.Core.Models.PageDimensions(TargetRenderWidth, renderHeight));
        using var page = reader.GetPageReader(pageIndex);

        var fullPixels = page.GetImage();
        var fullWidth = page.GetPageWidth();
        var fullHeight = page.GetPageHeight();

        // With that scale, Top 100 and Bottom 300 become rows 369 to 1110 (floor and ceiling),
        // which is 741 rows; the clamps keep at least one row inside the image.
        var cropTop = Math.Clamp((int)Math.Floor(segment.Top * scale), 0, fullHeight - 1);
        var cropBottom = Math.Clamp((int)Math.Ceiling(segment.Bottom * scale), cropTop + 1, fullHeight);
        var cropHeight = cropBottom - cropTop;

        var cropped = new System.Drawing.Bitmap(fullWidth, cropHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var rect = new System.Drawing.Rectangle(0, 0, fullWidth, cropHeight);
        var data = cropped.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, cropped.PixelFormat);
        try
        {
            var stride = data.Stride;
            var dest = new byte[stride * cropHeight];
            for (var row = 0; row < cropHeight; row++)
            {
                // Source rows are read as packed 4-byte pixels, while destination rows step by
                // Stride, which can be wider.
                var srcOffset = (cropTop + row) * fullWidth * 4;
                var dstOffset = row * stride;
                Array.Copy(fullPixels, srcOffset, dest, dstOffset, fullWidth * 4);
            }

            System.Runtime.InteropServices.Marshal.Copy(dest, 0, data.Scan0, dest.Length);
        }
        finally
        {
            cropped.UnlockBits(data);
        }

        return cropped;
    }
}
