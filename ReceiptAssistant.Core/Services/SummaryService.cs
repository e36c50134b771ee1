/*
 * Builds a plain-text reconciliation summary from a SummaryRequest; persisting it is a separate
 * step. Build collects the receipts from the request items, computes counts and inflow and outflow
 * totals, and runs AnomalyDetector.Detect. It then appends sections in a fixed order: partial-run
 * notice, overview, banks, two top-five lists, anomalies, and warning lines picked from
 * request.Warnings by substring. It returns the text together with the counts and the anomaly
 * list, and WriteToFile only saves a document's text.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 摘要文本生成器：纯函数式 build，无 I/O；<see cref="WriteToFile"/> 单独负责写盘。
/// </summary>
public static class SummaryService
{
    /// <summary>从请求构建摘要文档（纯函数，无副作用）。</summary>
    public static SummaryDocument Build(SummaryRequest request)
    {
        // Only receipts whose direction is exactly "收款" or "付款" enter the inflow and outflow
        // totals; any other direction still counts toward total and distinctCounterparties.
        var receipts = request.Items.Select(i => i.Receipt).ToList();
        int total = receipts.Count;
        // Distinctness is ordinal, so counterparty names that differ in case or spacing count
        // separately.
        int distinctCounterparties = receipts.Select(r => r.Counterparty).Distinct(StringComparer.Ordinal).Count();

        var credits = receipts.Where(r => r.Direction == "收款").ToList();
        var debits = receipts.Where(r => r.Direction == "付款").ToList();
        decimal inflow = credits.Sum(r => r.Amount);
        decimal outflow = debits.Sum(r => r.Amount);
        decimal net = inflow - outflow;

        var anomalies = AnomalyDetector.Detect(request);

        var sb = new StringBuilder();

        if (request.IsPartial)
        {
            // Clamped at zero, so a processed count above the total never prints a negative
            // remainder.
            int remaining = Math.Max(0, request.TotalCount - request.ProcessedCount);
            sb.AppendLine($"[部分完成] 已处理 {request.ProcessedCount}/{request.TotalCount}，剩余 {remaining} 个已取消");
            sb.AppendLine();
        }

        sb.AppendLine($"回单对账摘要 — {request.Title}");
        // The timestamp is read from the local clock, so two builds of the same request can differ
        // in this line.
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine();
        sb.AppendLine("【本批概况】");
        sb.AppendLine($"- 共处理 {total} 笔回单（涉及 {distinctCounterparties} 个对方户名）");
        if (total == 0)
        {
            // 全部失败：回单 0 笔
            int failed = request.TotalCount > 0 ? request.TotalCount : request.Warnings.Count;
            sb.AppendLine($"- 0 笔成功 / {failed} 笔失败");
        }
        else
        {
            sb.AppendLine($"- 总收款 {FormatYen(inflow)}（{credits.Count} 笔）/ 总付款 {FormatYen(outflow)}（{debits.Count} 笔）");
            // Only a non-negative net gets an explicit "+"; a negative one carries the minus from
            // the number format, e.g. net -300 prints "净流入 ¥-300.00" and zero prints "+¥0.00".
            sb.AppendLine($"- 净流入 {(net >= 0 ? "+" : "")}{FormatYen(net)}");
        }

        // 涉及银行：存在非空 Bank 时追加一行
        var banks = receipts
            .Select(r => r.Bank)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (banks.Count > 0)
        {
            // Banks appear in first-seen order and are joined with the Chinese enumeration comma.
            sb.AppendLine($"- 涉及 {banks.Count} 家银行：{string.Join("、", banks)}");
        }

        sb.AppendLine();

        // These filters use the same exact direction strings as credits and debits, so other
        // directions appear in neither list.
        AppendTop5(sb, "【TOP 5 收款户】 按金额降序", receipts.Where(r => r.Direction == "收款"));
        sb.AppendLine();
        AppendTop5(sb, "【TOP 5 付款户】 按金额降序", receipts.Where(r => r.Direction == "付款"));
        sb.AppendLine();

        sb.AppendLine("【⚠\uFE0F 异常提示】");
        // When detection is disabled the anomalies are still computed and their count and list
        // still go into the returned document; only the printed section changes.
        if (!request.Config.Enabled)
        {
            sb.AppendLine("- （异常检测已关闭）");
        }
        else if (anomalies.Count == 0)
        {
            sb.AppendLine("- 未发现异常");
        }
        else
        {
            // 按 Section 首次出现的顺序分节，同节内部保留 Detect 给出的顺序。
            foreach (var section in anomalies.Select(a => a.Section).Distinct(StringComparer.Ordinal))
            {
                sb.AppendLine();
                sb.AppendLine($"【{section}】");
                foreach (var a in anomalies.Where(a => a.Section == section))
                {
                    sb.AppendLine($"- {a.Message}");
                }
            }
        }

        // 金额识别失败追加（即使无其他异常，也作为提示留痕）。
        var failedAmountWarnings = request.Warnings
            .Where(w => w.Contains("金额识别失败", StringComparison.Ordinal))
            .ToList();
        if (failedAmountWarnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"- 金额识别失败：{failedAmountWarnings.Count} 笔，详见处理警告");
        }

        // 文件名标注相关的警告一并追加到正文末段。
        foreach (var w in request.Warnings.Where(w => w.Contains("文件名标注", StringComparison.Ordinal)))
        {
            sb.AppendLine($"- {w}");
        }

        // 末尾统一保留一个换行。
        string text = sb.ToString().TrimEnd() + Environment.NewLine;
        // Besides the text, callers get the receipt total, the counterparty count and the anomaly
        // count and list.
        return new SummaryDocument(text, total, distinctCounterparties, anomalies.Count, anomalies);
    }

    /// <summary>
    /// 写到磁盘：UTF-8 BOM，文件名默认 _本次对账摘要.txt，自动覆盖同名旧文件。
    /// </summary>
    public static string WriteToFile(string directoryOrFileDir, SummaryDocument doc, string fileName = "_本次对账摘要.txt")
    {
        Directory.CreateDirectory(directoryOrFileDir);
        // The full combined path is returned so callers can locate the written file.
        string path = Path.Combine(directoryOrFileDir, fileName);
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        File.WriteAllText(path, doc.Text, encoding);
        return path;
    }

    private static void AppendTop5(StringBuilder sb, string title, IEnumerable<Receipt> receipts)
    {
        sb.AppendLine(title);
        // Sums per counterparty, sorts by sum descending and breaks ties by ordinal name; e.g. A
        // 300 (2 receipts) and B 300 (1 receipt) list A first, then B.
        var rows = receipts
            .GroupBy(r => r.Counterparty, StringComparer.Ordinal)
            .Select(g => (Name: g.Key, Sum: g.Sum(x => x.Amount), Count: g.Count()))
            .OrderByDescending(x => x.Sum)
            .ThenBy(x => x.Name, StringComparer.Ordinal)
            .Take(5)
            .ToList();

        // An empty direction prints "（无）" instead of a numbered list.
        if (rows.Count == 0)
        {
            sb.AppendLine("（无）");
            return;
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            sb.AppendLine($"{i + 1}. {r.Name} {FormatYen(r.Sum)}（{r.Count} 笔）");
        }
    }

    /// <summary>
    /// The shared money format for every amount in the summary; negative values print as
    /// "¥-1,234.00".
    /// </summary>
    private static string FormatYen(decimal amount)
        => "¥" + amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
