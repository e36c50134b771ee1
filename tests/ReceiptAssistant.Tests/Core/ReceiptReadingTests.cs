/*
 * Checks how a segment's lines become payer, payee, amount, direction and counterparty. Read calls
 * ReceiptTextParser and then ReceiptClassifier, with Me as the own company. The cases cover Cmb,
 * OCR'd, special and Boc receipts.
 */
using ReceiptAssistant.Core.Services;
using Xunit;

namespace ReceiptAssistant.Tests.Core;

/// <summary>Reading and classifying a segment's lines, in the order PdfSplitter calls the parsers.</summary>
public sealed class ReceiptReadingTests
{
    private const string Me = "杭州甲科技有限公司";

    /// <summary>
    /// The amount is parsed before classifying because Classify takes it as input. The tuple lets
    /// one Assert.Equal check all five results.
    /// </summary>
    private static (string Fukuan, string Shoukuan, decimal Amount, string Direction, string Counterparty) Read(params string[] lines)
    {
        var (fukuan, shoukuan) = ReceiptTextParser.ParseHumingFromLines(lines);
        var amount = ReceiptTextParser.ParseAmountFromLines(lines);
        var (direction, counterparty) = ReceiptClassifier.Classify(Me, fukuan, shoukuan, lines, amount);
        return (fukuan, shoukuan, amount, direction, counterparty);
    }

    [Fact]
    public void Cmb_NamingBocAsPayeeBank_StaysOnCmbPath()
    {
        var read = Read(
            "招商银行 付款回单",
            $"付款人: {Me}",
            "收款人: 未知",
            "收款人开户行: 中国银行深圳分行",
            "交易金额(小写): CNY12,345.60",
            "交易摘要: 企汇宝支付");

        // The payee line reads 未知, yet payee and counterparty come out as the summary value. The
        // Boc bank named only in the payee's 开户行 line leaves the receipt on the Cmb reading.
        Assert.Equal((Me, "企汇宝支付", 12345.60m, "付款", "企汇宝支付"), read);
    }

    /// <summary>
    /// One case splits the amount across two lines after a stray quote; the other writes it with a
    /// space as the thousands separator. Both must read 12345.67.
    /// </summary>
    [Theory]
    [InlineData("小写金额 “12,345.", "67")]
    [InlineData("小写金额 12 345.67", "")]
    public void CcbOcr_DualFullNameLineAndSpacedOrSplitAmount(string amountLine, string nextLine)
    {
        var read = Read(
            "中国建设银行 单位客户专用回单",
            $"全 称 {Me} 全 称 南京庚材料有限公司",
            "开户行 中国建设银行杭州分行 开户行 中国银行南京分行",
            amountLine,
            nextLine);

        Assert.Equal((Me, "南京庚材料有限公司", 12345.67m, "付款", "南京庚材料有限公司"), read);
    }

    /// <summary>
    /// Rows give direction, counterparty, payer, payee and lines. Interest is received from the
    /// bank even with no names, and a fee is paid to the bank. Salary goes to the payee, and social
    /// insurance is filed under 社保 whatever the payee.
    /// </summary>
    [Theory]
    [InlineData("收款", "建设银行", "", "", new[] { "中国建设银行 结息回单", "摘要 结息" })]
    [InlineData("付款", "招商银行", Me, "", new[] { "招商银行 收费回单", "收费项目 手续费" })]
    [InlineData("付款", "王小明", Me, "王小明", new[] { "代发工资", "用途 工资" })]
    [InlineData("付款", "社保", Me, "待报解预算收入", new[] { "社保代扣", "用途 社会保险费" })]
    public void SpecialReceipts_GoToTheirFixedCounterparty(string direction, string counterparty, string fukuan, string shoukuan, string[] lines)
    {
        Assert.Equal((direction, counterparty), ReceiptClassifier.Classify(Me, fukuan, shoukuan, lines, 10m));
    }

    [Fact]
    public void Boc_BothNamesOnOneLineEndAtTheNextLabel()
    {
        var lines = new[] { "中国银行 国内支付业务收款回单", $"付款人名称 广州 戊实业有限公司 付款人账号 6217 收款人名称 {Me}" };

        Assert.Equal(("广州 戊实业有限公司", Me), ReceiptTextParser.ParseHumingFromLines(lines));
    }

    [Theory]
    [InlineData("金额(小写): CNY1,234.56")]
    [InlineData("小写 人民币 1,234.56")]
    [InlineData("交易金额 ¥1,234.56")]
    public void Boc_AmountFollowsItsLabel(string amountLine)
    {
        // The fee line 手续费 0.50 comes first, so the result must be the number after an amount
        // label, not the first decimal on the page.
        Assert.Equal(1234.56m, ReceiptTextParser.ParseAmountFromLines(["中国银行 国内支付业务付款回单", "手续费 0.50", amountLine]));
    }

    [Fact]
    public void Boc_FeeReceiptIsPaidToTheBank()
    {
        var read = Read("中国银行 客户付费回单", $"付款人名称: {Me}", "收费项目: 对公账户管理费", "金额: ¥100.00");

        Assert.Equal(("付款", "中国银行", 100.00m), (read.Direction, read.Counterparty, read.Amount));
    }

    [Fact]
    public void Boc_UnknownPayeeFallsBackToTheBusinessName()
    {
        var read = Read("中国银行 受理回单", $"付款人名称: {Me}", "业务种类: 增值税", "金额: ¥5,000.00");

        Assert.Equal(("付款", "增值税"), (read.Direction, read.Counterparty));
    }
}
