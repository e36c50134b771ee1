/*
 * Derives an activation code offline from the upper-cased machine ID plus a fixed salt, and checks
 * a typed key by regenerating that code and comparing.
 */
namespace ReceiptAssistant.Infrastructure.License;

/// <summary>
/// 授权码生成与校验（本地离线模式）。
///
/// 算法：激活码 = SHA256(机器码 + 密钥盐值) 取前 16 位，每 4 位一组加横线。
/// </summary>
public static class ActivationCode
{
    private const string SecretSalt = "REPLACE_WITH_ACTIVATION_SALT";

    /// <summary>生成激活码（格式：XXXX-XXXX-XXXX-XXXX）</summary>
    public static string Generate(string machineId)
    {
        var input = machineId.ToUpperInvariant() + SecretSalt;
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        var hex = Convert.ToHexString(hash);
        // SHA-256 gives 64 uppercase hex characters, and only the first 16 are used, split into
        // four dash-separated groups.
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }

    /// <summary>校验激活码</summary>
    public static bool Verify(string machineId, string key)
    {
        var expected = Generate(machineId);
        return expected.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
