/*
 * Exercises CompanyService on a fresh TestConfig: adding, renaming, removing and activating
 * companies, and the copy of the active name kept in MyCompany. It also covers migration of a lone
 * MyCompany and the output folder built from a PDF path and a company name.
 */
using ReceiptAssistant.Infrastructure.Config;
using Xunit;

namespace ReceiptAssistant.Tests.Infrastructure;

public sealed class CompanyServiceTests
{
    private readonly CompanyService _svc = new();

    private (AppConfig, CompanyProfile, CompanyProfile) TwoCompanies()
    {
        var config = TestConfig.New();
        // The first name has surrounding spaces, which AddCompany trims to 甲公司.
        return (config, _svc.AddCompany(config, " 甲公司 "), _svc.AddCompany(config, "乙公司"));
    }

    [Fact]
    public void First_added_company_becomes_active_and_fills_MyCompany()
    {
        var (config, a, _) = TwoCompanies();
        Assert.Equal(a.Id, config.ActiveCompanyId);
        Assert.Equal("甲公司", config.MyCompany);
        Assert.Equal(2, config.Companies.Count);
    }

    [Fact]
    public void Duplicate_and_blank_names_are_refused()
    {
        var (config, a, _) = TwoCompanies();
        // Duplicates are found after trimming, so 乙公司 with a trailing space clashes. A clash
        // throws InvalidOperationException, and a blank name throws ArgumentException.
        Assert.Throws<InvalidOperationException>(() => _svc.AddCompany(config, "乙公司 "));
        Assert.Throws<ArgumentException>(() => _svc.AddCompany(config, "  "));
        Assert.Throws<InvalidOperationException>(() => _svc.RenameCompany(config, a.Id, "乙公司"));
        // Refused calls leave the list unchanged and in insertion order.
        Assert.Equal(new[] { "甲公司", "乙公司" }, config.Companies.Select(c => c.Name));
    }

    [Fact]
    public void Renaming_the_active_company_updates_MyCompany()
    {
        var (config, a, _) = TwoCompanies();
        _svc.RenameCompany(config, a.Id, "丙公司");
        Assert.Equal("丙公司", config.MyCompany);
    }

    [Fact]
    public void Removing_the_active_company_moves_active_to_the_first_and_the_last_one_stays()
    {
        var (config, a, b) = TwoCompanies();
        _svc.SetActiveCompany(config, b.Id);
        _svc.RemoveCompany(config, b.Id);
        Assert.Equal(a.Id, config.ActiveCompanyId);
        Assert.Equal("甲公司", config.MyCompany);
        // Removing the one remaining company throws and leaves it in place.
        Assert.Throws<InvalidOperationException>(() => _svc.RemoveCompany(config, a.Id));
        Assert.Single(config.Companies);
    }

    [Fact]
    public void Unknown_active_id_falls_back_to_the_first_company()
    {
        var (config, a, _) = TwoCompanies();
        config.ActiveCompanyId = "gone";
        // An id matching no company resolves to the first in the list, as the same instance.
        Assert.Same(a, _svc.GetActiveCompany(config));
    }

    [Fact]
    public void Legacy_MyCompany_is_migrated_into_an_active_company()
    {
        var config = TestConfig.New();
        config.MyCompany = "  旧公司 ";
        _svc.MigrateLegacyConfig(config);
        var only = Assert.Single(config.Companies);
        Assert.Equal("旧公司", only.Name);
        Assert.Equal(only.Id, config.ActiveCompanyId);
        Assert.Equal("旧公司", config.MyCompany);
    }

    /// <summary>
    /// The characters /, :, * and ? become underscores while - stays, and a name is cut to its
    /// first 30 characters.
    /// </summary>
    [Theory]
    [InlineData("甲公司-北京", "甲公司-北京")]
    [InlineData("A/B:C*D?", "A_B_C_D_")]
    [InlineData("一二三四五六七八九十一二三四五六七八九十一二三四五六七八九十超出部分", "一二三四五六七八九十一二三四五六七八九十一二三四五六七八九十")]
    public void Output_dir_is_a_safe_company_folder_under_the_pdf(string company, string folder)
    {
        var pdfDir = Path.Combine(Path.GetTempPath(), "收据");
        Assert.Equal(Path.Combine(pdfDir, "分类结果", folder),
            _svc.BuildOutputDir(Path.Combine(pdfDir, "x.pdf"), company));
    }
}
