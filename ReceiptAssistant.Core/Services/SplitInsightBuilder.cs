/*
 * Turns grouped split results into a short multi-line summary: a headline of counts and totals,
 * the largest 收款 and 付款 counterparties, and a count of groups with repeated amounts. An empty
 * group list yields an empty string.
 */
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 将拆分结果转为轻量説明，不依赖外部模型。
/// </summary>
public static class SplitInsightBuilder
{
    public static string BuildSummary(SplitResult result)
    {
        var groups = result.Groups;
        if (groups.Count == 0)
        {
            return string.Empty;
        }

        var receiptTotal = groups.Where(g => g.Kind == "收款").Sum(g => g.TotalAmount);
        var paymentTotal = groups.Where(g => g.Kind == "付款").Sum(g => g.TotalAmount);
        // The two totals are added as stored, so 付款 amounts enter with whatever sign their groups
        // carry.
        var net = receiptTotal + paymentTotal;

        var lines = new List<string>
        {
            $"本次 {result.TotalReceipts} 笔，涉及 {groups.Count} 户 · 收款 ¥{receiptTotal:N2} + 付款 ¥{paymentTotal:N2} = ¥{net:N2}",
        };

        var topReceipt = groups
            .Where(g => g.Kind == "收款")
            .OrderByDescending(g => g.TotalAmount)
            .FirstOrDefault();
        // Skipped when no such group exists or its total is not positive; on equal totals, the
        // earlier group in list order wins.
        if (topReceipt is not null && topReceipt.TotalAmount > 0)
        {
            lines.Add($"最大收款：{topReceipt.Counterparty}（¥{topReceipt.TotalAmount:N2}，{topReceipt.Receipts.Count} 笔）");
        }

        var topPayment = groups
            .Where(g => g.Kind == "付款")
            .OrderByDescending(g => g.TotalAmount)
            .FirstOrDefault();
        if (topPayment is not null && topPayment.TotalAmount > 0)
        {
            lines.Add($"最大付款：{topPayment.Counterparty}（¥{topPayment.TotalAmount:N2}，{topPayment.Receipts.Count} 笔）");
        }

        var duplicateCount = CountDuplicateAmountCounterparties(groups);
        if (duplicateCount > 0)
        {
            lines.Add($"留意：{duplicateCount} 户存在同额多笔（≥3 笔），建议核对");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Counts groups, not receipts: a group with three receipts of 100.00 counts once, and one with
    /// amounts 100, 100 and 50 does not count at all.
    /// </summary>
    public static int CountDuplicateAmountCounterparties(IReadOnlyList<ReceiptGroup> groups)
    {
        var duplicateCount = 0;
        foreach (var group in groups)
        {
            var hasDuplicateAmount = group.Receipts
                .GroupBy(r => r.Amount)
                .Any(g => g.Count() >= 3);
            if (hasDuplicateAmount)
            {
                duplicateCount++;
            }
        }

        return duplicateCount;
    }
}
