/*
 * Checks how GroupingService splits receipts into one group per counterparty and direction, naming
 * each group with a direction prefix and a file-safe counterparty. Also checks how ExportService
 * writes receipts as a UTF-8 CSV with a BOM.
 */
using System.Text;
using ReceiptAssistant.Core.Services;
using Xunit;
using static ReceiptAssistant.Tests.Rules.TestReceipts;

namespace ReceiptAssistant.Tests.Rules;

public class GroupingServiceTests
{
    [Fact]
    public void BuildGroups_GroupsByCounterpartyAndDirection_AndSums()
    {
        // Three groups result: 甲公司 incoming (100 + 50.5 = 150.5), 甲公司 outgoing (30), and 乙 公司
        // outgoing, whose space becomes an underscore in the group name.
        var groups = GroupingService.BuildGroups(new[]
        {
            R("甲公司", 100m), R("甲公司", 50.5m), R("甲公司", 30m, "付款"), R("乙 公司", 7m, "付款"),
        });

        Assert.Equal(3, groups.Count);
        var inGroup = Assert.Single(groups, g => g.Kind == "收款");
        Assert.Equal("收款_来自甲公司", inGroup.Name);
        Assert.Equal(2, inGroup.Receipts.Count);
        Assert.Equal(150.5m, inGroup.TotalAmount);
        var outGroup = Assert.Single(groups, g => g.Kind == "付款" && g.Counterparty == "甲公司");
        Assert.Equal("付款_给甲公司", outGroup.Name);
        Assert.Equal(30m, outGroup.TotalAmount);
        Assert.Contains(groups, g => g.Name == "付款_给乙_公司");
    }

    [Fact]
    public void BuildGroups_CollidingSafeNames_GetSuffix()
    {
        // Thirty repeated characters make both long names come out as the same cut-down prefix, so
        // the second one gets _2. In the same way, A/B and A_B collide once / becomes _.
        var prefix = new string('长', 30);
        var groups = GroupingService.BuildGroups(new[]
        {
            R("A/B", 1m, "付款"), R("A_B", 2m, "付款"), R(prefix + "甲", 3m), R(prefix + "乙", 4m),
        });

        Assert.Equal(4, groups.Count);
        // Both sides are sorted ordinally before comparing, so the test does not depend on the
        // order of the groups.
        Assert.Equal(
            new[] { "付款_给A_B", "付款_给A_B_2", "收款_来自" + prefix, "收款_来自" + prefix + "_2" }.OrderBy(x => x, StringComparer.Ordinal),
            groups.Select(g => g.Name).OrderBy(x => x, StringComparer.Ordinal));
    }
}

public class ExportServiceTests
{
    [Fact]
    public void ExportCsv_WritesHeaderRowsQuotingAndBom()
    {
        var dir = NewTempDir();
        try
        {
            var path = ExportService.ExportCsv(new[]
            {
                R("甲公司", 100.5m, "收款", 1, 2),
                R("乙,\"丙\"", 20m, "付款", 3, 1),
            }, dir);

            var bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            // Skips the three BOM bytes before decoding and accepts either line ending.
            var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.Equal("原页,段,收/付,对方户名,金额,分组名", lines[0]);
            Assert.Equal("1,2,收款,甲公司,100.5,收款_来自甲公司", lines[1]);
            // The counterparty containing a comma and quotes is wrapped in quotes with each inner
            // quote doubled. Its group name turns the comma and both quotes into underscores.
            Assert.Equal("3,1,付款,\"乙,\"\"丙\"\"\",20,付款_给乙__丙_", lines[2]);
        }
        finally { Clean(dir); }
    }
}
