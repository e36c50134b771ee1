/*
 * Holds a naming template and its replacement pairs. The default template is {分组名}, with an empty
 * ordinal map.
 */
namespace ReceiptAssistant.Core.Services;

/// 命名模板选项。
public sealed record NamingTemplateOptions(
    string Template,
    IReadOnlyDictionary<string, string> Replacements)
{
    public static NamingTemplateOptions Default { get; } = new(
        Template: "{分组名}",
        Replacements: new Dictionary<string, string>(StringComparer.Ordinal));
}
