/*
 * Defines the JSON shape of the app's settings file and loads and saves it from a folder under the
 * roaming AppData directory. Load deserializes the file, migrates legacy company data, and then
 * lets TrialGuard reconcile the trial state. Save has TrialGuard re-sign the trial fields first,
 * so the stored signature always matches what is written.
 */
using System.IO;
using System.Text.Json;
using ReceiptAssistant.Infrastructure.License;

namespace ReceiptAssistant.Infrastructure.Config;

/// <summary>
/// Trial counters. Signature is the HMAC that TrialGuard computes over FirstLaunchDate, TotalUses
/// and the machine ID.
/// </summary>
public sealed class TrialConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("first_launch_date")]
    public string FirstLaunchDate { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");

    [System.Text.Json.Serialization.JsonPropertyName("total_uses")]
    public int TotalUses { get; set; } = 0;

    [System.Text.Json.Serialization.JsonPropertyName("sig")]
    public string? Signature { get; set; }
}

public sealed class LicenseConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("activated_at")]
    public string ActivatedAt { get; set; } = string.Empty;
}

public sealed class CloudSubscriptionConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("account_id")]
    public string AccountId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public string ExpiresAt { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("last_verified_at")]
    public string LastVerifiedAt { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("activated_at")]
    public string ActivatedAt { get; set; } = string.Empty;
}

public sealed class AppConfig
{
    /// <summary>
    /// Mirror of the active company's name, kept in sync by CompanyService.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("my_company")]
    public string MyCompany { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("companies")]
    public List<CompanyProfile> Companies { get; set; } = new();

    /// <summary>
    /// May be blank or stale; CompanyService falls back to the first profile.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("active_company_id")]
    public string ActiveCompanyId { get; set; } = string.Empty;

    /// <summary>
    /// Filled in on first need by TrialGuard; it is also the value the offline activation key is
    /// verified against.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("output_dir_mode")]
    public string OutputDirMode { get; set; } = "same_as_source";

    [System.Text.Json.Serialization.JsonPropertyName("last_pdf_path")]
    public string LastPdfPath { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("license")]
    public LicenseConfig? License { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("cloud_subscription")]
    public CloudSubscriptionConfig? CloudSubscription { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("trial")]
    public TrialConfig Trial { get; set; } = new();
}

public sealed class ConfigService
{
    private readonly string _configPath;
    /// <summary>
    /// Property names come from the JsonPropertyName attributes, and output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// A blank folder name falls back to the default. The directory is created up front, so Save
    /// can write without checking for it.
    /// </summary>
    public ConfigService(string? appDataFolderName = null)
    {
        var folder = string.IsNullOrWhiteSpace(appDataFolderName)
            ? "ReceiptAssistant"
            : appDataFolderName.Trim();
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            folder);
        Directory.CreateDirectory(dataDir);
        _configPath = Path.Combine(dataDir, "config.json");
    }

    public string ConfigPath => _configPath;

    public AppConfig Load()
    {
        // With no file, a fresh config is reconciled as a first launch; nothing is written to disk
        // here.
        if (!File.Exists(_configPath))
        {
            var emptyConfig = new AppConfig();
            TrialGuard.Reconcile(emptyConfig, configFileExists: false);
            return emptyConfig;
        }

        var json = File.ReadAllText(_configPath);
        // A file containing JSON null yields a default config rather than null.
        var config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
        // Migration runs before Reconcile; Reconcile then compares the loaded trial values with
        // the registry backup.
        new CompanyService().MigrateLegacyConfig(config);
        TrialGuard.Reconcile(config, configFileExists: true);
        return config;
    }

    public void Save(AppConfig config)
    {
        // Signing has to happen before serializing. Otherwise a TotalUses changed since the last
        // sign would be saved with an outdated signature, which the next Reconcile would reject.
        TrialGuard.SignAndBackup(config);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(_configPath, json);
    }
}
