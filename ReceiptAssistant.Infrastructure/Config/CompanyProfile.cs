/*
 * Manages the list of company profiles stored in AppConfig, along with which one is active. Each
 * public method edits config.Companies or config.ActiveCompanyId and then calls
 * SyncMyCompanyField, so the MyCompany field always ends up holding the active company's name, or
 * empty when there is none. MigrateLegacyConfig turns a config that has only a MyCompany string
 * into one profile. BuildOutputDir turns a company name into a folder path beside the source PDF.
 */
using System.Text.RegularExpressions;

namespace ReceiptAssistant.Infrastructure.Config;

public sealed class CompanyProfile
{
    /// <summary>
    /// Defaults to a new GUID as 32 hex digits without hyphens; a value in the JSON overwrites it
    /// on load.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Local time in the round-trip "O" format.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = DateTime.Now.ToString("O");
}

public sealed class CompanyService
{
    /// <summary>
    /// Matches any character that is not a word character, a CJK ideograph in U+4E00–U+9FFF, or a
    /// hyphen; BuildOutputDir replaces each match with "_".
    /// </summary>
    private static readonly Regex SafeDirRegex = new(@"[^\w\u4e00-\u9fff\-]", RegexOptions.Compiled);

    /// <summary>
    /// Only a config with no profiles and a non-blank MyCompany gets a profile; it is made from the
    /// trimmed MyCompany and becomes active.
    /// </summary>
    public void MigrateLegacyConfig(AppConfig config)
    {
        if (config.Companies.Count == 0 &&
            !string.IsNullOrWhiteSpace(config.MyCompany))
        {
            var legacyCompany = new CompanyProfile
            {
                Name = config.MyCompany.Trim(),
            };
            config.Companies.Add(legacyCompany);
            config.ActiveCompanyId = legacyCompany.Id;
        }

        // If the active ID is still blank, the first profile becomes active. An ID that matches no
        // profile is left as is, and GetActiveCompany falls back to the first profile.
        if (string.IsNullOrWhiteSpace(config.ActiveCompanyId) && config.Companies.Count > 0)
        {
            config.ActiveCompanyId = config.Companies[0].Id;
        }

        SyncMyCompanyField(config);
    }

    /// <summary>
    /// Returns the profile whose ID matches ActiveCompanyId, otherwise the first profile, or null
    /// when the list is empty.
    /// </summary>
    public CompanyProfile? GetActiveCompany(AppConfig config)
    {
        return config.Companies.FirstOrDefault(c => c.Id == config.ActiveCompanyId)
               ?? config.Companies.FirstOrDefault();
    }

    /// <summary>
    /// An unknown ID is ignored silently, so nothing changes and MyCompany is not re-synced.
    /// </summary>
    public void SetActiveCompany(AppConfig config, string companyId)
    {
        if (config.Companies.All(c => c.Id != companyId))
            return;

        config.ActiveCompanyId = companyId;
        SyncMyCompanyField(config);
    }

    public CompanyProfile AddCompany(AppConfig config, string name)
    {
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("公司户名不能为空。", nameof(name));
        if (config.Companies.Any(c => string.Equals(c.Name, trimmed, StringComparison.Ordinal)))
            throw new InvalidOperationException($"公司已存在：{trimmed}");

        var profile = new CompanyProfile { Name = trimmed };
        config.Companies.Add(profile);

        // The first company added becomes active automatically; later additions leave the active
        // one unchanged.
        if (config.Companies.Count == 1)
            config.ActiveCompanyId = profile.Id;

        SyncMyCompanyField(config);
        return profile;
    }

    public void RenameCompany(AppConfig config, string companyId, string newName)
    {
        var trimmed = newName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("公司户名不能为空。", nameof(newName));

        var target = config.Companies.FirstOrDefault(c => c.Id == companyId)
            ?? throw new InvalidOperationException("公司不存在。");

        // The company being renamed is excluded from the duplicate check, so renaming it to its
        // current name succeeds. The comparison is ordinal and case-sensitive.
        if (config.Companies.Any(c => c.Id != companyId && string.Equals(c.Name, trimmed, StringComparison.Ordinal)))
            throw new InvalidOperationException($"公司已存在：{trimmed}");

        target.Name = trimmed;
        SyncMyCompanyField(config);
    }

    public void RemoveCompany(AppConfig config, string companyId)
    {
        if (config.Companies.Count <= 1)
            throw new InvalidOperationException("至少保留一家公司。");

        var target = config.Companies.FirstOrDefault(c => c.Id == companyId)
            ?? throw new InvalidOperationException("公司不存在。");

        config.Companies.Remove(target);

        // If the removed company was active, the first remaining one takes over. The count check
        // above guarantees that index 0 exists.
        if (config.ActiveCompanyId == companyId)
            config.ActiveCompanyId = config.Companies[0].Id;

        SyncMyCompanyField(config);
    }

    /// <summary>
    /// Example: "A&amp;B Co." with a PDF in C:\docs gives "A_B_Co_", placed under the fixed results
    /// subfolder in C:\docs. Cleaned names longer than 30 characters are cut to 30.
    /// </summary>
    public string BuildOutputDir(string pdfPath, string companyName)
    {
        var safe = SafeDirRegex.Replace(companyName, "_");
        if (safe.Length > 30) safe = safe[..30];
        return Path.Combine(Path.GetDirectoryName(pdfPath)!, "分类结果", safe);
    }

    /// <summary>
    /// Keeps the legacy MyCompany field equal to the active company's name, or empty when there are
    /// no companies.
    /// </summary>
    private void SyncMyCompanyField(AppConfig config)
    {
        config.MyCompany = GetActiveCompany(config)?.Name ?? string.Empty;
    }
}
