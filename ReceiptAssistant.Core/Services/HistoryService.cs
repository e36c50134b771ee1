/*
 * Keeps a JSON file of receipt counts and amount totals, with one row for each year-month, our
 * company, bank and counterparty. Load reads that file into HistoryEntry records. It returns an
 * empty list when the file is missing or cannot be read or parsed. MergeFromBatch reloads the
 * file, groups the batch's receipts by the same four keys, adds them into matching rows or appends
 * new rows, and then rewrites the whole file. _loadFailed carries a read failure from Load into
 * MergeFromBatch, so the merge stops instead of replacing the history with only the batch.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// 历史记录服务（JSON 文件）。
public sealed class HistoryService
{
    private readonly string _path;
    /// <summary>
    /// Set only in Load's catch and cleared only by MergeFromBatch, so after a failed Load it stays
    /// true until the next merge.
    /// </summary>
    private bool _loadFailed;

    public HistoryService(string historyFilePath)
    {
        _path = historyFilePath;
    }

    public IReadOnlyList<HistoryEntry> Load()
    {
        if (!File.Exists(_path))
        {
            return Array.Empty<HistoryEntry>();
        }

        try
        {
            var json = File.ReadAllText(_path);
            // A JSON document holding just null is treated as an empty list. Missing strings in a
            // row become empty strings below.
            var rows = JsonSerializer.Deserialize<List<HistoryDto>>(json, JsonOptions) ?? new List<HistoryDto>();
            return rows.Select(r => new HistoryEntry(
                    r.YearMonth ?? string.Empty,
                    r.MyCompany ?? string.Empty,
                    r.Bank ?? string.Empty,
                    r.Counterparty ?? string.Empty,
                    r.ReceiptCount,
                    r.TotalAmount))
                .ToList();
        }
        catch
        {
            _loadFailed = true;
            return Array.Empty<HistoryEntry>();
        }
    }

    /// 批量处理后把新增记录合并进历史文件。先读 → 合并（同 (年月, 我方, 银行, 对手方) 累加） → 写回。
    public void MergeFromBatch(string myCompany, IReadOnlyList<SourcedReceipt> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Cleared before reloading so that a flag left by an earlier failed Load cannot block this
        // merge.
        _loadFailed = false;
        var existing = Load().ToList();
        // An unreadable file is left as it is rather than overwritten with this batch alone.
        if (_loadFailed) throw new InvalidDataException($"历史记录文件无法读取：{_path}");
        // An unreadable or blank date falls into the current month, and a blank bank becomes "未知".
        // For example, receipts of 100.50 and 20 with equal keys become one row with count 2 and
        // total 120.50.
        var newRows = items
            .GroupBy(i => (
                YearMonth: YearMonthOf(i.Receipt.SrcDate) ?? DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                MyCompany: myCompany,
                Bank: string.IsNullOrWhiteSpace(i.Receipt.Bank) ? "未知" : i.Receipt.Bank,
                Counterparty: i.Receipt.Counterparty))
            .Select(g => new HistoryEntry(
                g.Key.YearMonth,
                g.Key.MyCompany,
                g.Key.Bank,
                g.Key.Counterparty,
                g.Count(),
                g.Sum(x => x.Receipt.Amount)))
            .ToList();

        foreach (var row in newRows)
        {
            // Keys are compared by ordinal string equality. If the file already holds duplicate
            // rows for a key, only the first one is increased.
            var existingIndex = existing.FindIndex(e =>
                e.YearMonth == row.YearMonth &&
                e.MyCompany == row.MyCompany &&
                e.Bank == row.Bank &&
                e.Counterparty == row.Counterparty);
            if (existingIndex < 0)
            {
                existing.Add(row);
                continue;
            }

            var old = existing[existingIndex];
            // Replaces the record at the same index, so existing rows keep their order in the file
            // and new keys are appended after them.
            existing[existingIndex] = old with
            {
                ReceiptCount = old.ReceiptCount + row.ReceiptCount,
                TotalAmount = old.TotalAmount + row.TotalAmount
            };
        }

        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var dtoList = existing.Select(e => new HistoryDto
        {
            YearMonth = e.YearMonth,
            MyCompany = e.MyCompany,
            Bank = e.Bank,
            Counterparty = e.Counterparty,
            ReceiptCount = e.ReceiptCount,
            TotalAmount = e.TotalAmount
        }).ToList();
        File.WriteAllText(_path, JsonSerializer.Serialize(dtoList, JsonOptions));
    }

    private static string? YearMonthOf(string? srcDate)
    {
        if (string.IsNullOrWhiteSpace(srcDate))
        {
            return null;
        }

        // Tried first with the invariant culture, so separated forms such as yyyy-MM-dd or
        // yyyy/MM/dd are accepted.
        if (DateOnly.TryParse(srcDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        // As the renamer does, eight digits left once the rest is dropped ("20260105",
        // "2026年01月05号") are read as yyyyMMdd.
        var digits = Regex.Replace(srcDate, @"\D", string.Empty);
        // TryParseExact rejects impossible values such as month 13, which return null here and
        // fall back to the current month.
        if (digits.Length == 8 && DateOnly.TryParseExact(digits, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
        {
            return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        return null;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Maps the snake_case property names used in the file. Count and amount default to 0 when they
    /// are absent.
    /// </summary>
    private sealed class HistoryDto
    {
        [JsonPropertyName("year_month")] public string? YearMonth { get; set; }
        [JsonPropertyName("my_company")] public string? MyCompany { get; set; }
        [JsonPropertyName("bank")] public string? Bank { get; set; }
        [JsonPropertyName("counterparty")] public string? Counterparty { get; set; }
        [JsonPropertyName("receipt_count")] public int ReceiptCount { get; set; }
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
    }
}
