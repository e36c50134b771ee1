/*
 * Turns a naming template with {name} placeholders into a file-name segment for each receipt
 * group. ApplyToGroups builds a NamingRenderContext from each group and its first receipt, then
 * calls Render for each group. It passes all candidate names to EnsureUniqueNames and copies each
 * group with the name at the same index. Render validates the template, derives each placeholder
 * value (mapped counterparty, short direction, normalized date, formatted amount), substitutes
 * them through the shared PlaceholderRegex and ends with SanitizeFileName.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 重命名模板渲染服务。
/// 关键约束：
///   - 字面量按字面输出，保证「全字面模板」始终产生非空结果；
///   - 输出作为文件名 segment 时再统一做 Windows 非法字符替换（替换为 "_"）；
///   - 未知变量在校验时即被拒绝；渲染时的兜底是按字面输出。
/// </summary>
public static class NamingTemplateService
{
    /// <summary>
    /// Names must match ordinally, both in ValidateTemplate and in Render's switch; a name added
    /// here without a matching switch arm would render as its own literal text.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownPlaceholders =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "方向", "日期", "金额", "对方户名", "对方户名简称",
            "原页", "段", "分组名",
            "银行",
        };

    /// <summary>
    /// Matches a brace pair holding one or more non-brace characters, so "{}" and nested braces are
    /// not placeholders and stay literal; group 1 is the bare name.
    /// </summary>
    private static readonly Regex PlaceholderRegex =
        new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    private static readonly char[] WindowsIllegal =
        new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    public static void ValidateTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
            throw new ArgumentException("模板不能为空", nameof(template));
        // Only text inside brace matches is checked; for example "{金额}-{x}" throws on "x" while
        // plain literal text passes.
        foreach (Match m in PlaceholderRegex.Matches(template))
        {
            string name = m.Groups[1].Value;
            if (!KnownPlaceholders.Contains(name))
                throw new ArgumentException($"未识别变量：{name}", nameof(template));
        }
    }

    public static string Render(string template, NamingRenderContext ctx, IReadOnlyDictionary<string, string> replacements)
    {
        ValidateTemplate(template);

        string counterparty = ctx.Counterparty;
        // The raw counterparty is the lookup key; an empty mapped value is ignored so the name
        // never collapses to empty, and the mapped value feeds both 对方户名 and 对方户名简称.
        if (replacements.TryGetValue(counterparty, out string? mapped) && !string.IsNullOrEmpty(mapped))
        {
            counterparty = mapped;
        }

        // Only the two exact direction words are shortened; any other value passes through
        // unchanged.
        string directionShort = ctx.Direction switch
        {
            "收款" => "收",
            "付款" => "付",
            _ => ctx.Direction,
        };

        string date = NormalizeDate(ctx.SrcDate);

        // Example: 1234567.5 becomes "1,234,567.50"; the invariant culture keeps the comma group
        // separator and dot decimal regardless of the machine locale.
        string amount = ctx.TotalAmount.ToString("#,##0.00", CultureInfo.InvariantCulture);

        // Truncation counts UTF-16 chars, so a 12-character name keeps its first 8 and shorter
        // names stay whole.
        string shortName = counterparty.Length <= 8 ? counterparty : counterparty.Substring(0, 8);

        string bank = ctx.Bank ?? string.Empty;

        string rendered = PlaceholderRegex.Replace(template, m =>
        {
            string key = m.Groups[1].Value;
            return key switch
            {
                "方向"        => directionShort,
                "日期"        => date,
                "金额"        => amount,
                "对方户名"    => counterparty,
                "对方户名简称" => shortName,
                "原页"        => ctx.SrcPage.ToString(CultureInfo.InvariantCulture),
                "段"          => ctx.SegmentIndex.ToString(CultureInfo.InvariantCulture),
                "分组名"      => ctx.GroupName,
                "银行"        => bank,
                _             => m.Value,
            };
        });

        // Sanitizing runs after substitution, so illegal characters that arrive through values,
        // such as a "/" in a counterparty name, become "_" as well.
        return SanitizeFileName(rendered);
    }

    /// <summary>
    /// 对给定 groups 应用命名模板（返回新 list，不修改入参）：
    ///   - 按插入顺序对每个目标 name 调 <see cref="Render"/>
    ///   - 重名加 _2 / _3 后缀（参 <see cref="EnsureUniqueNames"/>）
    /// </summary>
    public static IReadOnlyList<ReceiptGroup> ApplyToGroups(
        IReadOnlyList<ReceiptGroup> groups,
        NamingTemplateOptions options)
    {
        // A null options falls back to Default, and the template is validated even when the groups
        // list is empty.
        options ??= NamingTemplateOptions.Default;
        ValidateTemplate(options.Template);

        // 默认模板且无 replacements 时直接返回，省一次 list 分配
        if (options.Template == "{分组名}" && options.Replacements.Count == 0)
        {
            // Returning the input list as-is also skips EnsureUniqueNames, so duplicate group
            // names survive in this case.
            return groups;
        }

        var candidate = new List<string>(groups.Count);
        foreach (var g in groups)
        {
            // A group without receipts renders page 0, segment 0, and empty bank and date, since
            // Render turns null Bank and SrcDate into empty strings.
            var firstReceipt = g.Receipts.Count > 0 ? g.Receipts[0] : null;
            var ctx = new NamingRenderContext(
                GroupName: g.Name,
                Direction: g.Kind,
                Counterparty: g.Counterparty,
                TotalAmount: g.TotalAmount,
                SrcPage: firstReceipt?.SrcPage ?? 0,
                SegmentIndex: firstReceipt?.SegmentIndex ?? 0,
                Bank: firstReceipt?.Bank,
                SrcDate: firstReceipt?.SrcDate);
            candidate.Add(Render(options.Template, ctx, options.Replacements));
        }

        // Uniqueness is resolved only after all candidates exist, so the earliest occurrence keeps
        // the bare name.
        var unique = EnsureUniqueNames(candidate);

        // Relies on unique matching groups in length and order; the with expression copies each
        // record, leaving the input groups untouched.
        return groups.Select((g, i) => g with { Name = unique[i] }).ToList();
    }

    /// <summary>
    /// 重名加 _2 / _3 后缀；返回与入参等长的 list。
    /// </summary>
    public static IReadOnlyList<string> EnsureUniqueNames(IReadOnlyList<string> names)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(names.Count);
        foreach (var name in names)
        {
            // Blank names become "_" first. Example: ["A","A","A_2","A"] yields A, A_2, then A_2_2
            // (A_2 is taken), then A_3.
            string n = string.IsNullOrWhiteSpace(name) ? "_" : name;
            if (used.Add(n))
            {
                result.Add(n);
                continue;
            }
            int i = 2;
            while (!used.Add($"{n}_{i}")) i++;
            result.Add($"{n}_{i}");
        }
        return result;
    }

    // 把各种 SrcDate 格式统一为 yyyy-MM-dd；兜底返回原始字符串
    private static string NormalizeDate(string? srcDate)
    {
        if (string.IsNullOrWhiteSpace(srcDate)) return string.Empty;

        if (DateOnly.TryParse(srcDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The DateTime fallback accepts strings with a time part and drops the time.
        if (DateTime.TryParse(srcDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return DateOnly.FromDateTime(dt).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // 去掉非数字后为 8 位 yyyyMMdd（如 20260517）兜底
        string digits = Regex.Replace(srcDate, @"\D", string.Empty);
        if (digits.Length == 8 && DateOnly.TryParseExact(digits, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ymd))
            return ymd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Unparseable input is returned unchanged; Render's final sanitizing still replaces any
        // illegal characters in it.
        return srcDate;
    }

    private static string SanitizeFileName(string name)
    {
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Control characters below space are replaced too, not just the listed symbols.
            if (WindowsIllegal.Contains(chars[i]) || chars[i] < ' ') chars[i] = '_';
        }
        // Trailing spaces and dots are trimmed, and an empty remainder becomes "_", so "..."
        // renders as "_" and Render never returns an empty string.
        string cleaned = new string(chars).TrimEnd(' ', '.');
        return cleaned.Length == 0 ? "_" : cleaned;
    }
}
