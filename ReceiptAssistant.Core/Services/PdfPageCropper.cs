using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ReceiptAssistant.Core.Services;

public static class PdfPageCropper
{
    /// <summary>Crop a horizontal band from a PDF page. Y coordinates are measured from the top of the page.</summary>
    public static byte[] CropPage(string srcPdfPath, int pageIndex, double pageHeight, double y0Top, double y1Top)
    {
        // PDF y runs upward from the bottom, so top-based band edges are flipped; with height 842,
        // band 100–400 becomes 442–742.
        var pdfBottom = pageHeight - y1Top;
        var pdfTop = pageHeight - y0Top;

        using var srcDoc = PdfReader.Open(srcPdfPath, PdfDocumentOpenMode.Import);
        using var outDoc = new PdfDocument();
        var page = outDoc.AddPage(srcDoc.Pages[pageIndex]);
        var width = page.Width.Point;
        var cropBox = new PdfRectangle(
            new XPoint(0, pdfBottom),
            new XPoint(width, pdfTop));
        // Setting MediaBox as well as CropBox makes the output page itself the band size, not just
        // the visible area.
        page.MediaBox = cropBox;
        page.CropBox = cropBox;

        using var ms = new MemoryStream();
        outDoc.Save(ms, false);
        return ms.ToArray();
    }
}
