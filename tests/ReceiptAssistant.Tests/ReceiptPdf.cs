using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Operations.General;
using UglyToad.PdfPig.Writer;

namespace ReceiptAssistant.Tests;

/// <summary>Builds text-layer receipt PDFs on A4 pages; every y is measured from the page top.</summary>
internal sealed class ReceiptPdf
{
    private const double PageHeight = 842;
    private static readonly byte[] FontBytes =
        File.ReadAllBytes("/usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf");

    private readonly PdfDocumentBuilder _builder = new();
    private readonly PdfDocumentBuilder.AddedFont _font;
    private PdfPageBuilder _page;

    public ReceiptPdf()
    {
        _font = _builder.AddTrueTypeFont(FontBytes);
        _page = _builder.AddPage(595, PageHeight);
    }

    /// <summary>
    /// The baseline is moved to the nearest y ≡ 2 (mod 3) so that every word of the row, CJK or
    /// digits, falls in the same 3-pt band of ReceiptTextParser.BuildLines.
    /// </summary>
    public ReceiptPdf Text(double yFromTop, string text, double x = 60)
    {
        var baseline = Math.Round(yFromTop / 3) * 3 + 2;
        _page.AddText(text, 10, new PdfPoint(x, PageHeight - baseline), _font);
        return this;
    }

    public ReceiptPdf Card(double top, double height, bool filled)
    {
        if (filled)
            _page.SetTextAndFillColor(240, 240, 240);
        _page.DrawRectangle(new PdfPoint(40, PageHeight - top - height), 500, height, 1, filled);
        _page.SetTextAndFillColor(0, 0, 0);
        return this;
    }

    public ReceiptPdf DashedLine(double yFromTop)
    {
        _page.CurrentStream.Operations.Add(new SetLineDashPattern([3, 3], 0));
        SolidLine(yFromTop);
        _page.CurrentStream.Operations.Add(new SetLineDashPattern([], 0));
        return this;
    }

    public ReceiptPdf SolidLine(double yFromTop)
    {
        _page.DrawLine(new PdfPoint(40, PageHeight - yFromTop), new PdfPoint(540, PageHeight - yFromTop));
        return this;
    }

    public ReceiptPdf NewPage()
    {
        _page = _builder.AddPage(595, PageHeight);
        return this;
    }

    public string Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "回单.pdf");
        File.WriteAllBytes(path, _builder.Build());
        return path;
    }
}
