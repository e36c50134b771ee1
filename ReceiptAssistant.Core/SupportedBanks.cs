/*
 * Lists the supported and planned banks and builds display strings from the Supported list.
 * TryDetect maps receipt text to one Supported entry by checking keywords in a fixed order.
 */
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core;

/// <summary>
/// 当前支持的开户行与状态。
/// </summary>
public static class SupportedBanks
{
    /// <summary>
    /// Joins the display names with " · " and tags OCR-level banks; with the current list, only the
    /// CCB entry gets "（图片型）".
    /// </summary>
    public static string ShortSummary =>
        string.Join(" · ", Supported.Select(b =>
            b.Level == BankSupportLevel.SupportedWithOcr
                ? b.DisplayName + "（图片型）"
                : b.DisplayName));

    /// <summary>窗口标题栏展示（逻辑银行独立列出，与实现模块区分）。</summary>
    public static string ToolbarSummary =>
        "网商 · 招商 · 建行（图片型） · 中行";

    /// <summary>
    /// Uses the same names as ShortSummary but without the OCR tag.
    /// </summary>
    public static string UnsupportedHint =>
        "当前支持：" + string.Join("、", Supported.Select(b => b.DisplayName)) + "。";

    /// <summary>本公司回单户名比对说明。</summary>
    public static string CompanyNameHint =>
        "本公司户名须与回单完全一致（精确匹配，不支持模糊）。";

    /// <summary>
    /// TryDetect looks these Ids up with First, so removing or renaming an entry makes detection
    /// throw InvalidOperationException.
    /// </summary>
    public static IReadOnlyList<SupportedBank> Supported { get; } =
    [
        new("mybank", "网商银行", BankSupportLevel.Supported, "文字层 PDF，适用于批量电子回单。"),
        new("cmb", "招商银行", BankSupportLevel.Supported, "文字层 PDF，一页可含多条回单。"),
        new("ccb", "中国建设银行", BankSupportLevel.SupportedWithOcr, "图片型 PDF 自动 OCR；支持结息、手续费、工资、社保代扣等特殊回单。"),
        new("boc", "中国银行", BankSupportLevel.Supported, "文字层 PDF；按回单标题切段，支持汇兑、缴税、手续费等。"),
    ];

    /// <summary>
    /// Neither TryDetect nor the summary strings read this list.
    /// </summary>
    public static IReadOnlyList<SupportedBank> ComingSoon { get; } =
    [
        new("icbc", "工商银行", BankSupportLevel.ComingSoon, "需样例回单后接入。"),
        new("abc", "农业银行", BankSupportLevel.ComingSoon, "需样例回单后接入。"),
        new("bocom", "交通银行", BankSupportLevel.ComingSoon, "需样例回单后接入。"),
        new("cmbc", "民生银行", BankSupportLevel.ComingSoon, "需样例回单后接入。"),
    ];

    public static bool TryDetect(string text, out SupportedBank? bank)
    {
        bank = null;
        // For null or whitespace text, bank stays null and the method returns false.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // The order sets the priority between banks: text containing both "中国银行" and "建设银行" is
        // detected as boc, because boc is checked before ccb.
        if (text.Contains("网商银行", StringComparison.Ordinal) ||
            text.Contains("浙江网商银行", StringComparison.Ordinal))
        {
            bank = Supported.First(b => b.Id == "mybank");
            return true;
        }

        if (text.Contains("招商银行", StringComparison.Ordinal))
        {
            bank = Supported.First(b => b.Id == "cmb");
            return true;
        }

        // BOC is also recognised by its receipt titles when the bank name is missing from the
        // text.
        if (text.Contains("中国银行", StringComparison.Ordinal) ||
            text.Contains("国内支付业务收款回单", StringComparison.Ordinal) ||
            text.Contains("国内支付业务付款回单", StringComparison.Ordinal) ||
            text.Contains("客户付费回单", StringComparison.Ordinal))
        {
            bank = Supported.First(b => b.Id == "boc");
            return true;
        }

        if (text.Contains("建设银行", StringComparison.Ordinal))
        {
            bank = Supported.First(b => b.Id == "ccb");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any level not listed here maps to an empty string.
    /// </summary>
    public static string GetStatusLabel(BankSupportLevel level) => level switch
    {
        BankSupportLevel.Supported => "已支持",
        BankSupportLevel.SupportedWithOcr => "已支持（OCR）",
        BankSupportLevel.ComingSoon => "即将支持",
        _ => string.Empty,
    };
}
