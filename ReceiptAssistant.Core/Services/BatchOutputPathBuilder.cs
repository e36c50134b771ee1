/*
 * Decides the output folder for one PDF in a batch. It reads a bank and a year-month from the file
 * name and takes the most common bank and month from the parsed receipts. The receipt bank wins
 * over the file-name bank, and the file-name month wins over the receipt month. When both banks
 * exist and differ after normalisation, it returns a note. The folder sits under the result
 * directory that the folder scanner skips on later runs.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 批量处理输出路径构建器。
/// 根据每份 PDF 的文件名和条目信息确定最终输出文件夹路径。
/// 命名规则：(1) 银行优先取条目 Bank 字段众数，其次文件名开头的银行名（如 RBC_202601.pdf → RBC）；
/// (2) 月份优先取文件名中的 YYYYMM，其次条目 SrcDate 众数月份；
/// (3) 文件名与内容银行不一致时按实际识别为准，并返回说明。
/// 输出结构：FolderRoot/分类结果/银行_年月。
/// </summary>
public static class BatchOutputPathBuilder
{
    // 文件名规则：开头为银行名（中文或拉丁字母），后跟月份 YYYYMM。
    private static readonly Regex FileNameBankMonth = new(
        @"^(?<bank>[\u4E00-\u9FFFA-Za-z]+)[_\-]?(?<ym>20\d{2}(?:0[1-9]|1[0-2]))",
        RegexOptions.Compiled);

    // 文件名中任意位置的 YYYYMM（备选月份来源）。
    private static readonly Regex FileNameMonth = new(
        @"(?<ym>20\d{2}(?:0[1-9]|1[0-2]))",
        RegexOptions.Compiled);

    /// <summary>
    /// 计算单份 PDF 的输出文件夹路径。
    /// - 银行：条目 Bank 众数，其次文件名银行名，均无则"未知银行"
    /// - 月份：文件名 YYYYMM，其次条目 SrcDate 众数月份，再次当前月份
    /// - 文件名/内容冲突时返回值中 BankMismatchNote 记录说明
    /// </summary>
    public static (string FolderPath, string? BankMismatchNote) Resolve(
        string folderRoot, string sourcePdfPath, IReadOnlyList<Receipt> receipts)
    {
        string baseName = Path.GetFileNameWithoutExtension(sourcePdfPath);

        // 1) 银行 + 月份（从文件名）
        string? fileBank = null;
        string? fileYm = null;
        // The bank must start the name and be followed directly, or after one "_" or "-", by a
        // 20YYMM month. Otherwise only a bare month is searched for anywhere in the name.
        var bankMonthMatch = FileNameBankMonth.Match(baseName);
        if (bankMonthMatch.Success)
        {
            fileBank = bankMonthMatch.Groups["bank"].Value;
            fileYm = bankMonthMatch.Groups["ym"].Value;
        }
        else
        {
            // 文件名没有银行名，但可能有月份
            var monthMatch = FileNameMonth.Match(baseName);
            if (monthMatch.Success)
                fileYm = monthMatch.Groups["ym"].Value;
        }

        // 2) 从条目推导银行与月份（众数）
        string? modeBank = MostCommonBank(receipts);
        string? modeYm = ModeYearMonth(receipts) ?? FirstYearMonth(receipts);

        // 3) 文件名 vs 内容冲突检测
        string? bankMismatchNote = null;
        // The note is produced only when both banks are known. A missing bank on either side never
        // counts as a conflict.
        if (!string.IsNullOrEmpty(modeBank) && !string.IsNullOrEmpty(fileBank)
            && !string.Equals(NormalizeBankToken(modeBank), NormalizeBankToken(fileBank), StringComparison.OrdinalIgnoreCase))
        {
            bankMismatchNote = $"文件名标注{fileBank}，实际识别为{modeBank}";
        }

        // 4) 最终银行/月份选择
        string bankToken = modeBank ?? fileBank ?? "未知银行";
        // The month order is the reverse of the bank order: the file name comes first, then the
        // receipt dates, then the current month.
        string ym = fileYm
            ?? modeYm
            ?? DateTime.Today.ToString("yyyyMM", CultureInfo.InvariantCulture);

        // 5) 结构：FolderRoot/分类结果/bank_yyyymm
        string safeBank = Sanitize(bankToken);
        string folderPath = Path.Combine(folderRoot, BatchFolderScanner.ResultDirName, safeBank + "_" + ym);
        return (folderPath, bankMismatchNote);
    }

    private static string? MostCommonBank(IReadOnlyList<Receipt> receipts)
    {
        // On a tie in count, the bank whose group first appears in receipt order wins, because
        // GroupBy keeps first-seen order and OrderByDescending is stable.
        return receipts
            .Select(r => r.Bank)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .GroupBy(b => b, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    private static string? ModeYearMonth(IReadOnlyList<Receipt> receipts)
    {
        var months = receipts
            .Select(r => ToYm(r.SrcDate))
            .Where(ym => ym is not null)
            .Cast<string>()
            .ToList();
        // Returns null rather than calling First on an empty sequence.
        if (months.Count == 0) return null;

        return months
            .GroupBy(x => x, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .First();
    }

    private static string? FirstYearMonth(IReadOnlyList<Receipt> receipts)
    {
        foreach (var r in receipts)
        {
            var ym = ToYm(r.SrcDate);
            if (ym is not null) return ym;
        }
        return null;
    }

    private static string? ToYm(string? srcDate)
    {
        if (string.IsNullOrWhiteSpace(srcDate)) return null;
        // SrcDate 可能为 yyyy-MM-dd（已规范化）、yyyy/MM/dd 或 yyyyMMdd
        if (DateOnly.TryParse(srcDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyyMM", CultureInfo.InvariantCulture);
        // Fallback: year and month are read as numbers, so "2026年1月5日 10:20" gives 202601 and
        // "20260105 10:20" gives 202601.
        var ym = Regex.Match(srcDate, @"(\d{4})\D{0,3}(\d{1,2})");
        // The month is padded to two digits, so a match of "2026" and "3" becomes "202603".
        return ym.Success ? ym.Groups[1].Value + ym.Groups[2].Value.PadLeft(2, '0') : null;
    }

    /// <summary>
    /// With these words removed, "中国工商银行" and "工商银行" both become "工商" and are treated as the same
    /// bank.
    /// </summary>
    private static string NormalizeBankToken(string bank) =>
        bank.Replace("银行", string.Empty, StringComparison.Ordinal)
            .Replace("中国", string.Empty, StringComparison.Ordinal);

    private static string Sanitize(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // If the name is only whitespace after replacement, the fixed default folder name is used
        // instead of an empty path segment.
        return string.IsNullOrWhiteSpace(name) ? "未知银行" : name.Trim();
    }
}
