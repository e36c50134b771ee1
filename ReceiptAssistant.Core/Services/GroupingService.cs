/*
 * Turns parsed receipts into named groups by direction and counterparty. ResolveDirection and
 * ResolveCounterparty decide a receipt's direction and counterparty, and BuildGroups groups and
 * totals the receipts. EnsureUniqueGroupNames keeps the sanitized names distinct, since they also
 * serve as PDF file names.
 */
using System.Text.RegularExpressions;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

public static class GroupingService
{
    private static readonly Regex SafeNameRegex = new(@"[^\w\u4e00-\u9fff]", RegexOptions.Compiled);

    public static string BuildGroupName(string direction, string counterparty)
    {
        var safe = SafeName(counterparty);
        // Any direction other than 收款 gets the 付款 prefix.
        return direction == "收款" ? $"收款_来自{safe}" : $"付款_给{safe}";
    }

    /// <summary>
    /// Only an exact ordinal match counts; a null or differently spaced name yields 收款.
    /// </summary>
    public static string ResolveDirection(string myCompany, string? fukuanHuming) =>
        string.Equals(myCompany, fukuanHuming, StringComparison.Ordinal) ? "付款" : "收款";

    public static string ResolveCounterparty(string direction, string? fukuanHuming, string? shoukuanHuming)
    {
        var name = direction == "付款" ? shoukuanHuming : fukuanHuming;
        return string.IsNullOrWhiteSpace(name) ? "未知" : name;
    }

    public static IReadOnlyList<ReceiptGroup> BuildGroups(IEnumerable<Receipt> receipts)
    {
        // Receipts sharing counterparty and direction form one group, named from its first
        // receipt, with amounts summed; groups are ordered by kind, then by counterparty.
        var list = receipts
            .GroupBy(r => $"{r.Counterparty}|{r.Direction}")
            .Select(g =>
            {
                var first = g.First();
                return new ReceiptGroup(
                    Name: BuildGroupName(first.Direction, first.Counterparty),
                    Kind: first.Direction,
                    Counterparty: first.Counterparty,
                    Receipts: g.ToList(),
                    TotalAmount: g.Sum(x => x.Amount));
            })
            .OrderBy(g => g.Kind)
            .ThenBy(g => g.Counterparty)
            .ToList();

        return EnsureUniqueGroupNames(list);
    }

    private static IReadOnlyList<ReceiptGroup> EnsureUniqueGroupNames(IReadOnlyList<ReceiptGroup> groups)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<ReceiptGroup>(groups.Count);

        foreach (var group in groups)
        {
            var baseName = group.Name;
            var name = baseName;
            var suffix = 2;
            // Different counterparties can sanitize to one name, e.g. "A,B" and "A.B" both give
            // "付款_给A_B"; the second becomes "付款_给A_B_2" and a third ends in "_3".
            while (!used.Add(name))
            {
                name = $"{baseName}_{suffix}";
                suffix++;
            }

            result.Add(group with { Name = name });
        }

        return result;
    }

    private static string SafeName(string name)
    {
        var cleaned = SafeNameRegex.Replace(name, "_");
        // Non-word characters become '_', and the result is cut to 30 characters.
        return cleaned.Length > 30 ? cleaned[..30] : cleaned;
    }
}
