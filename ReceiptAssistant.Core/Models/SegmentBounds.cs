/*
 * Vertical band of a page, measured downward from the page top; both ends count as inside when
 * testing a text Y.
 */
namespace ReceiptAssistant.Core.Models;

/// <summary>按明细页划分的页内一段（纵向区间，PdfPig 页顶部为 0）。</summary>
public readonly record struct SegmentBounds(double Top, double Bottom)
{
    public double Height => Bottom - Top;

    /// <summary>文字 Y（自页顶计）是否落在本段区间内（含边界）。</summary>
    public bool ContainsYFromTop(double yFromTop) => yFromTop >= Top && yFromTop <= Bottom;
}
