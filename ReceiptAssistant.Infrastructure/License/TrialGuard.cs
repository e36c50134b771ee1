/*
 * Protects the trial counters from being reset or edited. It signs them with an HMAC keyed on the
 * machine ID and mirrors them to an HKCU registry value. On load, Reconcile checks both copies,
 * keeps whichever verify, and merges them in favor of the more-used trial. A config that has a
 * signature but no verifying copy is locked as expired. Activated configs, by offline key or
 * unexpired cloud subscription, are left untouched.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.Infrastructure.License;

/// <summary>
/// One signed copy of the trial state, read from either the config or the registry.
/// </summary>
public sealed record TrialSnapshot(
    string FirstLaunchDate,
    int TotalUses,
    string MachineId,
    string Signature);

public static class TrialGuard
{
    public static string RegistryKeyPath { get; set; } = @"Software\ReceiptAssistant";

    private const string SecretSalt = "<TRIAL_INTEGRITY_SALT>";
    private const string RegistryValueName = "TrialBackup";

    /// <summary>
    /// Ensures a machine ID before reading snapshots, so the config snapshot is built with the ID
    /// that signing will later use.
    /// </summary>
    public static void Reconcile(AppConfig config, bool configFileExists)
    {
        if (IsActivated(config)) return;

        var machineId = RequireMachineId(config);
        // When there is no config file, its trial fields are only defaults, so they are not
        // treated as a candidate.
        var configSnapshot = configFileExists ? ReadConfigSnapshot(config) : null;
        var registrySnapshot = ReadRegistrySnapshot();
        var trusted = new List<TrialSnapshot>();

        if (configSnapshot is not null && Verify(configSnapshot))
            trusted.Add(configSnapshot);

        if (registrySnapshot is not null && Verify(registrySnapshot))
            trusted.Add(registrySnapshot);

        // Merging keeps the earliest start date and the highest use count. It re-signs the result
        // and rewrites both copies, which repairs a missing or stale one.
        if (trusted.Count > 0)
        {
            ApplySnapshot(config, MergeTrusted(trusted));
            SignAndBackup(config);
            return;
        }

        if (!configFileExists)
        {
            // 首次启动，且没有任何可信备份，正式开启试用期。
            ApplyFreshTrial(config, machineId);
            return;
        }

        if (string.IsNullOrWhiteSpace(config.Trial.Signature))
        {
            // 可能是旧版本升级，补充签名和备份。
            SignAndBackup(config);
            return;
        }

        // 配置文件存在、有签名（可能版本不同导致签名不匹配），但其他来源不可信或没有 -> 锁定
        LockTrial(config, machineId);
    }

    /// <summary>
    /// The signature is stored only in memory here. It reaches disk when ConfigService.Save
    /// serializes the config, while the registry copy is written immediately.
    /// </summary>
    public static void SignAndBackup(AppConfig config)
    {
        if (IsActivated(config)) return;

        var machineId = RequireMachineId(config);
        var snapshot = CreateSnapshot(config.Trial.FirstLaunchDate, config.Trial.TotalUses, machineId);

        config.Trial.Signature = snapshot.Signature;

        try
        {
            WriteRegistry(snapshot);
        }
        catch
        {
            // 配置文件仍保存签名；注册表会在下次成功使用或启动时重试。
        }
    }

    /// <summary>
    /// A blank machine ID, date or signature fails without any hashing. Otherwise the signature is
    /// recomputed and compared ignoring case.
    /// </summary>
    public static bool Verify(TrialSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.MachineId) ||
            string.IsNullOrWhiteSpace(snapshot.FirstLaunchDate) ||
            string.IsNullOrWhiteSpace(snapshot.Signature))
        {
            return false;
        }

        var expected = ComputeSignature(snapshot.MachineId, snapshot.FirstLaunchDate, snapshot.TotalUses);
        return FixedTimeEquals(expected, snapshot.Signature);
    }

    private static TrialSnapshot CreateSnapshot(string firstLaunchDate, int totalUses, string machineId)
    {
        var signature = ComputeSignature(machineId, firstLaunchDate, totalUses);
        return new TrialSnapshot(firstLaunchDate, totalUses, machineId, signature);
    }

    /// <summary>
    /// Because the machine ID is uppercased in both the payload and the key, its letter case does
    /// not change the signature.
    /// </summary>
    private static string ComputeSignature(string machineId, string firstLaunchDate, int totalUses)
    {
        var payload = $"{machineId.ToUpperInvariant()}|{firstLaunchDate}|{totalUses}";
        using var hmac = new HMACSHA256(DeriveKey(machineId));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Produces a 32-byte HMAC key from SHA-256 of the uppercased machine ID joined with the salt.
    /// </summary>
    private static byte[] DeriveKey(string machineId)
    {
        var input = machineId.ToUpperInvariant() + SecretSalt;
        return SHA256.HashData(Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// Uppercases both sides so hex case does not matter. Inputs of different lengths compare as
    /// unequal.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(left.ToUpperInvariant()),
            Encoding.UTF8.GetBytes(right.ToUpperInvariant()));
    }

    private static TrialSnapshot? ReadConfigSnapshot(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.MachineId))
            return null;

        return new TrialSnapshot(
            config.Trial.FirstLaunchDate,
            config.Trial.TotalUses,
            config.MachineId,
            config.Trial.Signature ?? string.Empty);
    }

    /// <summary>
    /// A missing key, a missing value or a non-string value all yield null, which counts as no
    /// registry backup.
    /// </summary>
    private static TrialSnapshot? ReadRegistrySnapshot()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
        var raw = key?.GetValue(RegistryValueName) as string;
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        return Deserialize(raw);
    }

    private static void WriteRegistry(TrialSnapshot snapshot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, true);
        key.SetValue(RegistryValueName, Serialize(snapshot));
    }

    /// <summary>
    /// Stored as date|uses|machineId|signature, for example "2024-01-05|3|ABCD…|9F…".
    /// </summary>
    internal static string Serialize(TrialSnapshot snapshot)
        => $"{snapshot.FirstLaunchDate}|{snapshot.TotalUses}|{snapshot.MachineId}|{snapshot.Signature}";

    /// <summary>
    /// Anything other than exactly four pipe-separated parts, or a non-integer use count, is
    /// treated as no backup.
    /// </summary>
    internal static TrialSnapshot? Deserialize(string raw)
    {
        var parts = raw.Split('|');
        if (parts.Length != 4) return null;

        if (!int.TryParse(parts[1], out var totalUses))
            return null;

        return new TrialSnapshot(parts[0], totalUses, parts[2], parts[3]);
    }

    /// <summary>
    /// Uses the first trusted snapshot's machine ID, which is the config's when both verified. The
    /// result is a newly signed snapshot.
    /// </summary>
    private static TrialSnapshot MergeTrusted(IReadOnlyList<TrialSnapshot> trusted)
    {
        var machineId = trusted[0].MachineId;
        var firstLaunchDate = trusted
            .Select(s => DateTime.Parse(s.FirstLaunchDate))
            .Min()
            .ToString("yyyy-MM-dd");
        var totalUses = trusted.Max(s => s.TotalUses);
        return CreateSnapshot(firstLaunchDate, totalUses, machineId);
    }

    private static void ApplyFreshTrial(AppConfig config, string machineId)
    {
        config.Trial.FirstLaunchDate = DateTime.Today.ToString("yyyy-MM-dd");
        config.Trial.TotalUses = 0;
        SignAndBackup(config);
    }

    /// <summary>
    /// Setting the start to 30 days ago and uses to 30 gives elapsed 30 and remainUses 0, so
    /// CheckTrialOrActivation denies the run.
    /// </summary>
    private static void LockTrial(AppConfig config, string machineId)
    {
        config.Trial.FirstLaunchDate = DateTime.Today.AddDays(-CloudLicenseOptions.TrialDays).ToString("yyyy-MM-dd");
        config.Trial.TotalUses = CloudLicenseOptions.TrialMaxUses;
        SignAndBackup(config);
    }

    private static void ApplySnapshot(AppConfig config, TrialSnapshot snapshot)
    {
        config.Trial.FirstLaunchDate = snapshot.FirstLaunchDate;
        config.Trial.TotalUses = snapshot.TotalUses;
        config.Trial.Signature = snapshot.Signature;
    }

    /// <summary>
    /// Writes the computed ID back into the config so later signing and activation checks use the
    /// same value.
    /// </summary>
    private static string RequireMachineId(AppConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.MachineId))
            return config.MachineId;

        config.MachineId = MachineIdService.GetMachineId();
        return config.MachineId;
    }

    private static bool IsActivated(AppConfig config)
        => HasOfflineActivation(config) || HasActiveCloudSubscription(config);

    private static bool HasOfflineActivation(AppConfig config)
    {
        var key = config.License?.Key;
        if (string.IsNullOrEmpty(key)) return false;
        return ActivationCode.Verify(config.MachineId, key);
    }

    /// <summary>
    /// Requires a non-blank token and an ExpiresAt that parses to a time after the current UTC
    /// time; a missing or unparsable expiry counts as inactive.
    /// </summary>
    private static bool HasActiveCloudSubscription(AppConfig config)
    {
        var cloud = config.CloudSubscription;
        if (string.IsNullOrWhiteSpace(cloud?.Token))
            return false;

        if (string.IsNullOrWhiteSpace(cloud.ExpiresAt) ||
            !DateTimeOffset.TryParse(cloud.ExpiresAt, out var expiresAt))
        {
            return false;
        }

        return expiresAt > DateTimeOffset.UtcNow;
    }
}
