/*
 * Pins the exact text of three Core helpers: the batch summary from SplitInsightBuilder, the
 * support messages from SupportFeedbackBuilder, and bank detection in SupportedBanks. Summaries
 * are built from receipts that GroupingService has grouped, and they are produced under invariant
 * culture, so the expected ¥ amounts with two decimals do not depend on the machine's culture.
 */
using System.Globalization;
using ReceiptAssistant.Core;
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using Xunit;
using static ReceiptAssistant.Tests.Rules.TestReceipts;

namespace ReceiptAssistant.Tests.Rules;

public class SplitInsightBuilderTests
{
    /// <summary>
    /// Switches CurrentCulture to invariant around both calls and restores it in finally, so an
    /// exception cannot leave the invariant culture in place for later tests on the same thread.
    /// </summary>
    private static string Summary(params Receipt[] receipts)
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var groups = GroupingService.BuildGroups(receipts);
            return SplitInsightBuilder.BuildSummary(new SplitResult(receipts.Length, groups, Array.Empty<string>(), "out", Array.Empty<string>()));
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void BuildSummary_NoGroups_IsEmpty() => Assert.Equal(string.Empty, Summary());

    [Fact]
    public void BuildSummary_ReportsCountsTotalsTopLinesAndDuplicateNote()
    {
        // Seven receipts across four counterparties: incoming 100 × 3 + 400 = 700 and outgoing 50
        // + 20 × 2 = 90. Only 甲 reaches three receipts of the same amount, so the note counts one
        // counterparty; 丁, with two, is not counted.
        var text = Summary(
            R("甲", 100m), R("甲", 100m), R("甲", 100m), R("乙", 400m),
            R("丙", 50m, "付款"), R("丁", 20m, "付款"), R("丁", 20m, "付款"));
        var lines = text.Split(Environment.NewLine);

        Assert.StartsWith("本次 7 笔，涉及 4 户 · 收款 ¥700.00 + 付款 ¥90.00", lines[0]);
        Assert.Contains("最大收款：乙（¥400.00，1 笔）", lines);
        Assert.Contains("最大付款：丙（¥50.00，1 笔）", lines);
        Assert.Contains("留意：1 户存在同额多笔（≥3 笔），建议核对", lines);
    }

    [Fact]
    public void BuildSummary_OnlyIncoming_NoPaymentLineNoDuplicateNote()
    {
        // Two incoming receipts of 10 sum to 20 in one group. With no outgoing group and fewer
        // than three repeats, neither the payment line nor the note appears.
        var text = Summary(R("甲", 10m), R("甲", 10m));
        Assert.Contains("最大收款：甲（¥20.00，2 笔）", text);
        Assert.DoesNotContain("最大付款", text);
        Assert.DoesNotContain("留意", text);
    }
}

public class SupportFeedbackBuilderTests
{
    [Fact]
    public void BuildGeneral_PdfLineOnlyWhenPathGiven()
    {
        var with = SupportFeedbackBuilder.BuildGeneral("M-1", "1.2.3", @"C:\a.pdf", new[] { "w1" });
        Assert.Contains("PDF：C:\\a.pdf", with);
        Assert.Contains("机器码：M-1", with);
        Assert.Contains("版本：1.2.3", with);
        Assert.Contains("- w1", with);

        // A path of only spaces counts as no path, and leaving out the warnings drops that
        // section. The text then ends with the description prompt followed by a newline.
        var without = SupportFeedbackBuilder.BuildGeneral("M-1", "1.2.3", "  ");
        Assert.DoesNotContain("PDF：", without);
        Assert.DoesNotContain("警告", without);
        Assert.Contains("机器码：M-1", without);
        Assert.EndsWith("问题描述：（请在此补充）" + Environment.NewLine, without);
    }

    [Fact]
    public void BuildWarningReport_NumbersWarningsFromOne()
    {
        var text = SupportFeedbackBuilder.BuildWarningReport("M-2", "2.0", "b.pdf", new[] { "第一条", "第二条" });
        var lines = text.Split(Environment.NewLine);
        Assert.Contains("PDF 文件：b.pdf", lines);
        Assert.Contains("机器码：M-2", lines);
        Assert.Contains("版本：2.0", lines);
        Assert.Contains("共 2 条警告：", lines);
        Assert.Contains("1. 第一条", lines);
        Assert.Contains("2. 第二条", lines);
        Assert.DoesNotContain("0. 第一条", lines);
    }
}

public class SupportedBanksTests
{
    /// <summary>
    /// The expected ids show which bank is chosen when the text names several. For example, the
    /// first row resolves to mybank even though cmb's name also appears, and the payment-receipt
    /// phrase alone maps to boc.
    /// </summary>
    [Theory]
    [InlineData("浙江网商银行 电子回单 付款行：招商银行", "mybank")]
    [InlineData("招商银行 电子回单", "cmb")]
    [InlineData("收款行：中国建设银行 付款行：中国银行", "boc")]
    [InlineData("国内支付业务付款回单", "boc")]
    [InlineData("中国建设银行 网上银行电子回执", "ccb")]
    public void TryDetect_FirstMatchingBankWins(string text, string expectedId)
    {
        Assert.True(SupportedBanks.TryDetect(text, out var bank));
        Assert.Equal(expectedId, bank!.Id);
    }

    [Fact]
    public void TryDetect_UnknownText_False()
    {
        Assert.False(SupportedBanks.TryDetect("工商银行 回单", out var bank));
        Assert.Null(bank);
    }
}
