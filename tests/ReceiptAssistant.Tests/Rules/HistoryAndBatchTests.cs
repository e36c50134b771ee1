/*
 * Covers three batch helpers. HistoryService keeps monthly per-counterparty counts and totals in a
 * JSON file and adds each batch into them; BatchFolderScanner lists a folder's PDFs;
 * BatchOutputPathBuilder picks an output folder named by bank and month. Tests that touch the disk
 * use a fresh temp path and remove it in finally.
 */
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using Xunit;
using static ReceiptAssistant.Tests.Rules.TestReceipts;

namespace ReceiptAssistant.Tests.Rules;

public class HistoryServiceTests
{
    [Fact]
    public void MissingOrBrokenFile_LoadsEmpty_AndMergeLeavesABrokenFileAsItIs()
    {
        var dir = NewTempDir();
        try
        {
            Directory.CreateDirectory(dir);
            // A missing file and unparsable JSON both load as empty. Merging into unparsable JSON,
            // however, throws InvalidDataException and leaves the file's text exactly as it was.
            Assert.Empty(new HistoryService(Path.Combine(dir, "none.json")).Load());
            var broken = Path.Combine(dir, "broken.json");
            File.WriteAllText(broken, "{ not json");
            Assert.Empty(new HistoryService(broken).Load());
            Assert.Throws<InvalidDataException>(() => new HistoryService(broken).MergeFromBatch("我方",
                new[] { new SourcedReceipt("a.pdf", R("甲", 1m, date: "2026-01-15")) }));
            Assert.Equal("{ not json", File.ReadAllText(broken));
        }
        finally { Clean(dir); }
    }

    [Fact]
    public void MergeFromBatch_KeysRows_AndSecondMergeAccumulates()
    {
        var dir = NewTempDir();
        try
        {
            // The history path lies in a subfolder that does not exist yet, so the first merge has
            // to create it.
            var svc = new HistoryService(Path.Combine(dir, "sub", "history.json"));
            // Rows are keyed by month, own party, bank and counterparty. The two January 招商银行
            // receipts fold into one row (2 receipts, 150), a blank bank becomes 未知, and the
            // compact date 20260305 still yields 2026-03, which gives four rows.
            var batch = new[]
            {
                new SourcedReceipt("a.pdf", R("甲", 100m, bank: "招商银行", date: "2026-01-15")),
                new SourcedReceipt("a.pdf", R("甲", 50m, bank: "招商银行", date: "2026-01-20")),
                new SourcedReceipt("a.pdf", R("甲", 7m, bank: "招商银行", date: "2026-02-01")),
                new SourcedReceipt("b.pdf", R("甲", 3m, bank: " ", date: "2026-01-02")),
                new SourcedReceipt("c.pdf", R("甲", 9m, bank: "招商银行", date: "20260305")),
            };

            svc.MergeFromBatch("我方", batch);
            var first = svc.Load();
            Assert.Equal(4, first.Count);
            Assert.Contains(new HistoryEntry("2026-01", "我方", "招商银行", "甲", 2, 150m), first);
            Assert.Contains(new HistoryEntry("2026-02", "我方", "招商银行", "甲", 1, 7m), first);
            Assert.Contains(new HistoryEntry("2026-01", "我方", "未知", "甲", 1, 3m), first);
            Assert.Contains(new HistoryEntry("2026-03", "我方", "招商银行", "甲", 1, 9m), first);

            // Merging the first two receipts again adds to the existing row rather than replacing
            // it: count 2 + 2 = 4 and total 150 + 150 = 300, while the number of rows stays at
            // four.
            svc.MergeFromBatch("我方", batch.Take(2).ToList());
            var second = svc.Load();
            Assert.Equal(4, second.Count);
            Assert.Contains(new HistoryEntry("2026-01", "我方", "招商银行", "甲", 4, 300m), second);
        }
        finally { Clean(dir); }
    }
}

public class BatchFolderScannerTests
{
    [Fact]
    public void ScanPdfFiles_RecursiveSortedSkipsResultFolders()
    {
        var root = NewTempDir();
        try
        {
            // Creates any missing parent folders and writes a one-character file, then returns the
            // full path for comparison.
            string Touch(params string[] parts)
            {
                var p = Path.Combine(new[] { root }.Concat(parts).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, "x");
                return p;
            }
            var b = Touch("b.pdf");
            var a = Touch("a.pdf");
            var nested = Touch("子", "深", "c.pdf");
            Touch("notes.txt");
            Touch("分类结果", "old.pdf");
            Touch("子", "分类结果", "old2.pdf");

            // Expects only .pdf files, found recursively and sorted case-insensitively, with every
            // 分类结果 folder skipped at any depth. A missing root yields an empty result.
            var found = BatchFolderScanner.ScanPdfFiles(root);

            Assert.Equal(new[] { a, b, nested }.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), found);
            Assert.Empty(BatchFolderScanner.ScanPdfFiles(Path.Combine(root, "missing")));
        }
        finally { Clean(root); }
    }
}

public class BatchOutputPathBuilderTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "root");

    [Fact]
    public void Resolve_BankAndMonthFromFileName_NoNoteWhenContentAgrees()
    {
        // Bank and month come from the file name 招商银行_202601 even though the receipt is dated
        // 2025-07. The note stays null because the bank found in the content agrees.
        var (folder, note) = BatchOutputPathBuilder.Resolve(Root, Path.Combine(Root, "招商银行_202601.pdf"),
            new[] { R("甲", 1m, bank: "招商银行", date: "2025-07-01") });

        Assert.Equal(Path.Combine(Root, "分类结果", "招商银行_202601"), folder);
        Assert.Null(note);
    }

    [Fact]
    public void Resolve_NameWithoutBankOrMonth_UsesReceiptModes()
    {
        // With no bank or month in the file name, the most frequent bank (中国银行, two of three) and
        // the most frequent month (2025-11, two of three) are used.
        var (folder, note) = BatchOutputPathBuilder.Resolve(Root, "回单.pdf", new[]
        {
            R("甲", 1m, bank: "中国银行", date: "2025-12-01"),
            R("乙", 1m, bank: "中国银行", date: "2025-11-03"),
            R("丙", 1m, bank: "招商银行", date: "2025-11-20"),
        });

        Assert.Equal(Path.Combine(Root, "分类结果", "中国银行_202511"), folder);
        Assert.Null(note);
    }

    [Fact]
    public void Resolve_ChineseDateAndTimeWithSingleDigitMonth_GivesThatMonth()
    {
        // A date written as 2026年1月5日 followed by a time still gives month 1, padded to 202601.
        var (folder, _) = BatchOutputPathBuilder.Resolve(Root, "回单.pdf", new[] { R("甲", 1m, bank: "中国银行", date: "2026年1月5日 10:20") });

        Assert.Equal(Path.Combine(Root, "分类结果", "中国银行_202601"), folder);
    }

    [Fact]
    public void Resolve_FileBankDiffersFromContent_UsesContentAndNotes()
    {
        // The content outvotes the file name for the bank (网商银行, two to one), and the note records
        // the mismatch. The month 202601 still comes from the file name, since these receipts have
        // no date.
        var (folder, note) = BatchOutputPathBuilder.Resolve(Root, "招商银行_202601.pdf", new[]
        {
            R("甲", 1m, bank: "网商银行"), R("乙", 1m, bank: "网商银行"), R("丙", 1m, bank: "招商银行"),
        });

        Assert.Equal(Path.Combine(Root, "分类结果", "网商银行_202601"), folder);
        Assert.Equal("文件名标注招商银行，实际识别为网商银行", note);
    }
}
