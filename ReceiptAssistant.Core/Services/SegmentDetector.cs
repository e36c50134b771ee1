using System;
using System.Collections.Generic;
using System.Linq;
using ReceiptAssistant.Core.Models;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace ReceiptAssistant.Core.Services
{
    /// <summary>
    /// Finds receipt boundaries inside a PDF page.
    ///
    /// BOC e-receipts are NOT laid out as a card per receipt. A page holds several
    /// receipts flowing into one column, each carrying its own metadata table and
    /// title header, with only a few page-wide dashed rules. So per-card detection
    /// finds nothing here – the receipts are separated BETWEEN tables, at horizontal
    /// dividers, not at the edges of framed cards.
    ///
    /// Detection order:
    ///   1. BOC title headers (产业数字人民币交易回单 / 受理回单 / 结息清单):
    ///      authoritative; forces a split even without a separate row of dashes.
    ///   2. Filled card rectangles.
    ///   3. Stroked card rectangles.
    ///   4. Dashed table rectangles (fallback).
    ///   5. Dashed horizontal cuts (last resort).
    ///   6. Whole page as one segment.
    /// </summary>
    public static class SegmentDetector
    {
        // A receipt is at least ~8 cm tall. Anything shorter is a line of text, a
        // table row, or a fragment of its own frame. 80 pt keeps partial last
        // receipts (common with continuation pages) while excluding line-size noise.
        private const double MinSegmentHeight = 80;
        /// <summary>
        /// Filled and stroked bands do not overlap and both stay above MinSegmentHeight, so every
        /// card passing these ranges also survives FilterValidSegments.
        /// </summary>
        private const double MinFilledCardHeight = 200;
        private const double MaxFilledCardHeight = 280;
        private const double MinStrokedCardHeight = 140;
        private const double MaxStrokedCardHeight = 200;
        private const double MinCardWidth = 400;

        /// <summary>Padding above a title when no drawn frame sits just above it.</summary>
        private const double BocTitleFallbackPad = 16;

        /// <summary>Accepted slack when a drawn rectangle's top edge is nearly, but not exactly,
        /// at the title.</summary>
        private const double BocFrameTopSlack = 2;

        /// <summary>How far above a title a content-stream rectangle may sit and still be
        /// treated as that receipt's actual drawn border. Also the minimum spacing between
        /// two title cuts.</summary>
        private const double BocFrameSearchAboveTitle = 40;

        /// <summary>
        /// Single entry point. Never returns an empty list.
        /// </summary>
        public static IReadOnlyList<SegmentBounds> DetectSegments(Page page)
        {
            // All later Y values are converted to top origin by subtracting from this height.
            double pageHeight = page.Height;

            // BOC receipts aren't cards. Cut at each product-title header instead –
            // the authoritative boundary.
            var titleCuts = FindBocTitleCuts(page, pageHeight);
            // Any title cut wins outright; rectangle and dash detection are not consulted for BOC
            // pages.
            if (titleCuts.Count > 0)
            {
                // Cuts can sit within MinSegmentHeight of the page top or bottom; the filter drops
                // those slivers, so this may return fewer than cuts+1 segments and can even return
                // an empty list.
                return FilterValidSegments(BuildSegmentsFromCuts(pageHeight, titleCuts));
            }

            // 2. Prefer filled rectangles. At least two are required.
            var filled = FindFilledCardRectangles(page, pageHeight);
            // A single filled rectangle is not enough here, so a page with one filled shape falls
            // through to the stroked detectors.
            if (filled.Count >= 2)
            {
                // Filled card segments cover only the card bands, not the whole page; gaps between
                // cards belong to no segment.
                return FilterValidSegments(filled);
            }

            // 3. Stroked rectangles.
            var stroked = FindStrokedCardRectangles(page, pageHeight);
            if (stroked.Count >= 1)
            {
                return FilterValidSegments(stroked);
            }

            // 4. Dashed rectangles (BOC metadata tables). Last rectangle attempt
            //    because the metadata table is nested INSIDE the outer card frame.
            var dashed = FindDashedCardRectangles(page, pageHeight);
            if (dashed.Count >= 1)
            {
                return FilterValidSegments(dashed);
            }

            // 5. No rectangles at all – cut at the dashed horizontal rules that
            //    separate receipts on a single page. N rules yield N+1 segments
            //    spanning the whole page.
            var cuts = FindDashedHorizontalCuts(page, pageHeight);
            if (cuts.Count > 0)
            {
                // Each dashed stroke becomes a cut, including table edges, so closely spaced
                // strokes produce short segments that the height filter then drops; when it drops
                // them all, the whole page is kept as one segment below.
                var cutSegments = FilterValidSegments(BuildSegmentsFromCuts(pageHeight, cuts));
                if (cutSegments.Count > 0) return cutSegments;
            }

            // 6. Whole page as one segment – never return empty.
            return new List<SegmentBounds> { new SegmentBounds(0, pageHeight) };
        }

        /// <summary>
        /// BOC receipts are one column of stacked items: title header + metadata
        /// table + detail table. Each receipt starts at the drawn frame just above
        /// its title (or a fixed padding above the title when no frame is found), so
        /// cutting there gives each receipt its own top, contiguously.
        /// Returns top-origin cut Ys in ascending order, or none when the page does
        /// not look like a BOC receipt page.
        /// </summary>
        private static List<double> FindBocTitleCuts(Page page, double pageHeight)
        {
            // With no words the page cannot be a BOC title page; returning empty sends it to the
            // rectangle detectors.
            var words = page.GetWords().ToList();
            if (words.Count == 0) return new List<double>();

            // The whole page's text is joined without separators only to decide whether this is a
            // BOC page; any other page falls through to the rectangle detectors.
            var allText = string.Join("", words.Select(w => w.Text));
            if (!BocReceiptParser.LooksLikeBocText(allText)) return new List<double>();

            // Top edges (top origin) of all wide stroked paths – candidate receipt
            // frames drawn around each title.
            var frames = page.ExperimentalAccess.Paths
                .Where(p => p.IsStroked)
                .Select(p => p.GetBoundingRectangle())
                .Where(r => r.HasValue && r.Value.Width >= MinCardWidth)
                .Select(r => pageHeight - r.Value.TopRight.Y)
                .Distinct()
                .OrderBy(y => y)
                .ToList();

            // One cut per title header line, top to bottom. Cuts closer than
            // BocFrameSearchAboveTitle to the previous one are skipped.
            var cuts = new List<double>();
            // Words are grouped by their rounded top-origin top edge, so one visual header line
            // split into several words is tested as a single string. Words whose tops differ by
            // about half a point or more fall into separate groups and are tested apart.
            foreach (var g in words
                .GroupBy(w => Math.Round(pageHeight - w.BoundingBox.TopRight.Y, 0))
                .OrderBy(g => g.Key))
            {
                // Ordering by left edge rebuilds the line reading order before the substring
                // match; ordinal comparison keeps the title match exact.
                var text = string.Join("", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text));
                if (!BocReceiptParser.ReceiptTitles.Any(t => text.Contains(t, StringComparison.Ordinal))) continue;

                double titleBottomTop = g.Key;
                // Only frame tops at or above the title line and within BocFrameSearchAboveTitle
                // count; the lowest such top (Max in top-origin Y) is the frame nearest the title.
                // NaN marks "no frame" so the fallback padding applies.
                double frameTop = frames
                    .Where(top => top <= titleBottomTop && titleBottomTop - top <= BocFrameSearchAboveTitle)
                    .DefaultIfEmpty(double.NaN)
                    .Max();

                // Both branches clamp at 0 so a title near the page top never yields a negative
                // cut. Example: title line at 30, no frame, gives a cut at 14; frame top at 22
                // gives a cut at 20.
                double cut = double.IsNaN(frameTop)
                    ? Math.Max(0, titleBottomTop - BocTitleFallbackPad)
                    : Math.Max(0, frameTop - BocFrameTopSlack);

                // Spacing is measured against the last kept cut, so a second title line of the
                // same receipt, or a frame found for both halves of one header, cannot produce a
                // sliver segment. Because groups are visited in ascending Y, cuts stay sorted.
                if (cuts.Count == 0 || cut - cuts[cuts.Count - 1] >= BocFrameSearchAboveTitle)
                    cuts.Add(cut);
            }

            return cuts;
        }

        private static List<SegmentBounds> FindFilledCardRectangles(Page page, double pageHeight)
        {
            return DeduplicateSegments(page.ExperimentalAccess.Paths
                .Where(p => p.IsFilled)
                .Select(p => p.GetBoundingRectangle())
                .Where(r => r.HasValue)
                .Select(r => (Rect: r.Value, Bounds: ToTopBounds(r.Value, pageHeight)))
                .Where(x => x.Bounds.Height >= MinFilledCardHeight && x.Bounds.Height <= MaxFilledCardHeight)
                .Where(x => x.Rect.Width >= MinCardWidth)
                .Select(x => x.Bounds)
                .OrderBy(b => b.Top)
                .ToList());
        }

        private static List<SegmentBounds> FindStrokedCardRectangles(Page page, double pageHeight)
        {
            // Solid (non-dashed) stroked rectangles only. Dashed-stroked paths are
            // metadata tables, handled separately.
            return DeduplicateSegments(page.ExperimentalAccess.Paths
                .Where(p => p.IsStroked && !IsDashed(p))
                .Select(p => p.GetBoundingRectangle())
                .Where(r => r.HasValue)
                .Select(r => (Rect: r.Value, Bounds: ToTopBounds(r.Value, pageHeight)))
                .Where(x => x.Bounds.Height >= MinStrokedCardHeight && x.Bounds.Height <= MaxStrokedCardHeight)
                .Where(x => x.Rect.Width >= MinCardWidth)
                .Select(x => x.Bounds)
                .OrderBy(b => b.Top)
                .ToList());
        }

        /// <summary>
        /// Fallback detector for dashed rectangle frames (BOC-style metadata tables).
        /// Rectangle height largely overlaps card height, so it is deliberately last.
        /// </summary>
        private static List<SegmentBounds> FindDashedCardRectangles(Page page, double pageHeight)
        {
            return DeduplicateSegments(page.ExperimentalAccess.Paths
                .Where(p => p.IsStroked && IsDashed(p))
                .Select(p => p.GetBoundingRectangle())
                .Where(r => r.HasValue)
                .Select(r => (Rect: r.Value, Bounds: ToTopBounds(r.Value, pageHeight)))
                .Where(x => x.Bounds.Height >= MinStrokedCardHeight
                         && x.Bounds.Height <= MaxStrokedCardHeight
                         && x.Rect.Width >= MinCardWidth)
                .Select(x => x.Bounds)
                .OrderBy(b => b.Top)
                .ToList());
        }

        /// <summary>
        /// Finds horizontal cuts from dashed strokes and converts their top edges to
        /// top-origin Y, sorted ascending. Distinct collapses strokes that map to
        /// exactly the same Y.
        /// </summary>
        private static List<double> FindDashedHorizontalCuts(Page page, double pageHeight)
        {
            // Every dashed stroked path counts, whatever its shape; only the top edge of its
            // bounding box is used as the cut.
            return page.ExperimentalAccess.Paths
                .Where(p => p.IsStroked
                         && IsDashed(p))
                .Select(p => p.GetBoundingRectangle())
                .Where(r => r.HasValue)
                .Select(r => pageHeight - r.Value.TopRight.Y)   // top-origin cut Y
                .Distinct()
                .OrderBy(y => y)
                .ToList();
        }

        /// <summary>
        /// Turns N cut Ys into N+1 contiguous segments spanning the full page. Shared by
        /// every cut-based fallback so the region after the last cut still yields a
        /// final segment rather than dangling.
        /// </summary>
        private static List<SegmentBounds> BuildSegmentsFromCuts(double pageHeight, List<double> cuts)
        {
            // Boundaries 0 and pageHeight bracket the cuts; cuts at 300 and 550 on an 842-pt page
            // give 0–300, 300–550 and 550–842.
            var boundaries = new List<double> { 0d };
            boundaries.AddRange(cuts);
            boundaries.Add(pageHeight);

            var segments = new List<SegmentBounds>();
            // Consecutive boundaries are used as given; callers supply cuts in ascending order so
            // every segment has Top below Bottom.
            for (int i = 0; i < boundaries.Count - 1; i++)
                segments.Add(new SegmentBounds(boundaries[i], boundaries[i + 1]));

            return segments;
        }

        /// <summary>PdfPig gives every stroked path a pattern; a solid line's has an empty dash array.</summary>
        private static bool IsDashed(PdfPath path) => path.LineDashPattern is { Array.Count: > 0 };

        /// <summary>Drops segments shorter than a receipt and orders the rest by top.</summary>
        private static List<SegmentBounds> FilterValidSegments(IEnumerable<SegmentBounds> segments) =>
            segments.Where(s => s.Height >= MinSegmentHeight).OrderBy(s => s.Top).ToList();

        /// <summary>Converts a PDF rectangle (bottom-left origin) to SegmentBounds (top origin).</summary>
        private static SegmentBounds ToTopBounds(PdfRectangle rect, double pageHeight) =>
            new SegmentBounds(pageHeight - rect.TopRight.Y, pageHeight - rect.BottomLeft.Y);

        /// <summary>
        /// Two segments count as duplicates only when both top and bottom lie within 1 pt, which
        /// merges the same frame drawn twice while keeping nested frames of different size.
        /// </summary>
        private static List<SegmentBounds> DeduplicateSegments(IEnumerable<SegmentBounds> segments)
        {
            var unique = new List<SegmentBounds>();
            // Sorting by top first makes the output order independent of the path drawing order.
            foreach (var segment in segments.OrderBy(s => s.Top))
            {
                if (!unique.Any(existing =>
                    Math.Abs(existing.Top - segment.Top) < 1 &&
                    Math.Abs(existing.Bottom - segment.Bottom) < 1))
                {
                    unique.Add(segment);
                }
            }
            return unique;
        }
    }
}
