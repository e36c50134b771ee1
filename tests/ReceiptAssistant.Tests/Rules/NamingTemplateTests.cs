/*
 * Exercises NamingTemplateService, which fills brace placeholders in a template from a
 * NamingRenderContext to build a group name. It applies counterparty replacements, turns
 * characters that are illegal in file names into underscores, and keeps names unique with numbered
 * suffixes.
 */
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using Xunit;
using static ReceiptAssistant.Tests.Rules.TestReceipts;

namespace ReceiptAssistant.Tests.Rules;

public class NamingTemplateServiceTests
{
    private static readonly Dictionary<string, string> NoRepl = new();

    /// <summary>
    /// Every test shares these context values, so expected strings can be read straight off them:
    /// amount 1234.5, page 3, segment 2, date 20260517.
    /// </summary>
    private static NamingRenderContext Ctx(string cp = "杭州某某科技有限公司", string dir = "付款") =>
        new("付款_给杭州某某科技有限公司", dir, cp, 1234.5m, 3, 2, "招商银行", "20260517");

    [Fact]
    public void Render_FillsEveryPlaceholder()
    {
        var s = NamingTemplateService.Render(
            "{方向}-{日期}-{金额}-{对方户名}-{对方户名简称}-{原页}-{段}-{分组名}-{银行}", Ctx(), NoRepl);

        // The direction shrinks to its first character, the date gains dashes, and the amount gets
        // a group separator and two decimals. The short counterparty name here is the full name
        // without 公司.
        Assert.Equal("付-2026-05-17-1,234.50-杭州某某科技有限公司-杭州某某科技有限-3-2-付款_给杭州某某科技有限公司-招商银行", s);
        Assert.Equal("收", NamingTemplateService.Render("{方向}", Ctx(dir: "收款"), NoRepl));
    }

    [Fact]
    public void Render_UnknownPlaceholder_Throws() =>
        Assert.Throws<ArgumentException>(() => NamingTemplateService.Render("{方向}{客户}", Ctx(), NoRepl));

    [Fact]
    public void Render_AppliesReplacementThenReplacesIllegalChars()
    {
        var repl = new Dictionary<string, string> { ["旧名"] = "新名/甲:乙" };
        // The replacement is applied first, so the / and : it introduces are still turned into
        // underscores.
        Assert.Equal("新名_甲_乙_x", NamingTemplateService.Render("{对方户名}_x", Ctx("旧名"), repl));
        Assert.Equal("a_b_c_d_e_f_g_h_i", NamingTemplateService.Render("{对方户名}", Ctx("a<b>c\"d\\e|f?g*h\ti"), NoRepl));
    }

    [Fact]
    public void ApplyToGroups_RendersUniqueNames()
    {
        var groups = new List<ReceiptGroup>
        {
            new("g1", "收款", "杭州某某科技有限公司一", new[] { R("x", 1m, page: 5) }, 1m),
            new("g2", "收款", "杭州某某科技有限公司二", new[] { R("y", 2m) }, 2m),
            new("g3", "付款", "乙", new[] { R("z", 3m) }, 3m),
        };

        var result = NamingTemplateService.ApplyToGroups(groups,
            new NamingTemplateOptions("{方向}{对方户名简称}", new Dictionary<string, string>()));

        // Both long names shorten to the same text, so the second gets _2. The input list is not
        // modified, as g1 still has its old name.
        Assert.Equal(new[] { "收杭州某某科技有限", "收杭州某某科技有限_2", "付乙" }, result.Select(g => g.Name));
        Assert.Equal(groups.Select(g => g.Counterparty), result.Select(g => g.Counterparty));
        Assert.Equal("g1", groups[0].Name);
    }

    [Fact]
    public void ApplyToGroups_DefaultTemplate_ReturnsGroupsUnchanged()
    {
        var groups = new List<ReceiptGroup> { new("同名", "收款", "甲", new[] { R("甲", 1m) }, 1m), new("同名", "收款", "乙", new[] { R("乙", 1m) }, 1m) };
        // The default template returns the very same list object, duplicate names included, so no
        // renaming or uniqueness pass is applied.
        Assert.Same(groups, NamingTemplateService.ApplyToGroups(groups, NamingTemplateOptions.Default));
    }

    [Fact]
    public void EnsureUniqueNames_SuffixesRepeatsAndBlanks()
    {
        // A third repeat gets _3, and a name of only spaces becomes a single underscore.
        Assert.Equal(new[] { "a", "a_2", "b", "a_3", "_" },
            NamingTemplateService.EnsureUniqueNames(new[] { "a", "a", "b", "a", "  " }));
    }
}
