/*
 * Writes grouping results to disk: one merged PDF per group built from the receipts' cropped page
 * bytes, and a UTF-8 CSV listing every receipt. AttachPdfPaths then links each group back to its
 * PDF by file name, so it expects the list that ExportGroupPdfs returned.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf.IO;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

public static class ExportService
{
    public static IReadOnlyList<string> ExportGroupPdfs(
        IReadOnlyList<ReceiptGroup> groups,
        string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        var outputFiles = new List<string>();

        foreach (var group in groups)
        {
            // Group names become file names directly; ToDictionary in AttachPdfPaths throws if two
            // paths share a name.
            var outPath = Path.Combine(outputDir, group.Name + ".pdf");
            WritePdf(outPath, group.Receipts.Select(r => r.CroppedPageBytes));
            outputFiles.Add(outPath);
        }

        return outputFiles;
    }

    public static string ExportCsv(IReadOnlyList<Receipt> receipts, string outputDir)
    {
        Directory.CreateDirectory(outputDir);
        var csvPath = Path.Combine(outputDir, "回单清单.csv");
        var sb = new StringBuilder();
        sb.AppendLine("原页,段,收/付,对方户名,金额,分组名");

        foreach (var receipt in receipts)
        {
            // Recomputed from direction and counterparty alone, so it lacks any numeric suffix
            // that EnsureUniqueGroupNames gave the group.
            var groupName = GroupingService.BuildGroupName(receipt.Direction, receipt.Counterparty);
            // The amount uses the invariant culture, so its decimal separator is always '.', never
            // a comma that would split the column; only the counterparty and group name are
            // escaped.
            sb.AppendLine(string.Join(',',
                receipt.SrcPage,
                receipt.SegmentIndex,
                receipt.Direction,
                EscapeCsv(receipt.Counterparty),
                receipt.Amount.ToString(CultureInfo.InvariantCulture),
                EscapeCsv(groupName)));
        }

        File.WriteAllText(csvPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return csvPath;
    }

    public static IReadOnlyList<ReceiptGroup> AttachPdfPaths(
        IReadOnlyList<ReceiptGroup> groups,
        IReadOnlyList<string> outputFiles)
    {
        var pdfByName = outputFiles
            .Where(p => Path.GetFileNameWithoutExtension(p) is not null)
            .ToDictionary(
                p => Path.GetFileNameWithoutExtension(p)!,
                p => p,
                StringComparer.Ordinal);

        // Groups with no matching file get a null PdfPath.
        return groups.Select(g => g with
        {
            PdfPath = pdfByName.TryGetValue(g.Name, out var path) ? path : null,
        }).ToList();
    }

    private static void WritePdf(string path, IEnumerable<byte[]> pages)
    {
        using var outDoc = new PdfSharp.Pdf.PdfDocument();
        foreach (var page in pages)
        {
            // Import mode is what lets the page be added to another document; only the first page
            // of each byte array is used.
            using var src = PdfReader.Open(new MemoryStream(page), PdfDocumentOpenMode.Import);
            outDoc.AddPage(src.Pages[0]);
        }

        outDoc.Save(path);
    }

    /// <summary>
    /// Wraps a value containing a comma or quote in quotes and doubles inner quotes, e.g. a"b
    /// becomes "a""b".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }
}
