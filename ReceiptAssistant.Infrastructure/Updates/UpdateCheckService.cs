/*
 * Fetches a JSON version manifest over HTTP and compares its version with the running one.
 * AppVersion reduces each version string to three integers and compares them in order. CheckAsync
 * turns every outcome, including timeouts, HTTP failures and malformed JSON, into an
 * UpdateCheckResult instead of throwing, so Succeeded and IsUpdateAvailable together say what
 * happened.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReceiptAssistant.Infrastructure.Updates;

/// <summary>
/// 远程版本清单。
/// 字段均使用 snake_case 序列化：version / download_url / release_date / notes。
/// 未识别字段忽略。
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("release_date")]
    public string? ReleaseDate { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// 检查更新结果。
/// Succeeded 用于区分“网络/解析失败”与“查询成功但已最新”：
/// 两者 IsUpdateAvailable 都是 false，但 Succeeded 不同。
/// </summary>
public sealed record UpdateCheckResult(
    bool Succeeded,
    bool IsUpdateAvailable,
    string? LatestVersion,
    string? DownloadUrl,
    string? ReleaseNotes,
    string Message);

/// <summary>
/// 版本号比对（三段比较）。
/// </summary>
public static class AppVersion
{
    /// <summary>返回值：current 小于 latest 为负数，相等为 0，大于为正数。</summary>
    public static int Compare(string current, string latest)
    {
        var a = Parse(current);
        var b = Parse(latest);
        for (var i = 0; i < 3; i++)
        {
            var diff = a[i] - b[i];
            if (diff != 0) return diff;
        }

        return 0;
    }

    private static int[] Parse(string version)
    {
        // Empty segments are dropped, so 1..2 reads as 1.2.0. A segment that int.TryParse rejects,
        // such as 3-beta or v1, becomes 0.
        var core = version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new[] { ParsePart(core, 0), ParsePart(core, 1), ParsePart(core, 2) };
    }

    private static int ParsePart(string[] parts, int index) =>
        parts.Length > index && int.TryParse(parts[index], out var value) ? value : 0;
}

/// <summary>
/// 远程更新检查服务。只做 HTTP 拉取与比对，下载与安装由调用方在独立窗口中执行。
/// </summary>
public sealed class UpdateCheckService
{
    // 静态共享 HttpClient（避免端口耗尽）；10 秒超时。
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public async Task<UpdateCheckResult> CheckAsync(
        string currentVersion,
        string manifestUrl,
        CancellationToken cancellationToken = default)
    {
        // A blank URL returns a failed result without sending any request.
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return new UpdateCheckResult(false, false, null, null, null, "未配置更新检查地址。");

        try
        {
            using var response = await HttpClient.GetAsync(manifestUrl, cancellationToken);
            response.EnsureSuccessStatusCode(); // 404 时抛出，由下方 catch 统一兜底

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Default serializer options apply, so names must match the JsonPropertyName values
            // case-sensitively and unknown fields are ignored. Invalid JSON throws JsonException,
            // which lands in the last catch.
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
                return new UpdateCheckResult(false, false, null, null, null, "更新信息格式无效。");

            // A current version equal to or newer than the manifest's counts as up to date, but
            // the manifest's version, URL and notes are still returned.
            if (AppVersion.Compare(currentVersion, manifest.Version) >= 0)
                return new UpdateCheckResult(true, false, manifest.Version, manifest.DownloadUrl, manifest.Notes,
                    $"当前已是最新版本（{currentVersion}）。");

            return new UpdateCheckResult(true, true, manifest.Version, manifest.DownloadUrl, manifest.Notes,
                $"发现新版本 {manifest.Version}。");
        }
        catch (TaskCanceledException)
        {
            // Catches request cancellation, whether it comes from the 10-second timeout or from
            // the caller's token, and reports both as a timeout.
            return new UpdateCheckResult(false, false, null, null, null, "检查更新超时，请稍后重试。");
        }
        catch (HttpRequestException)
        {
            // 典型场景：DNS 不可解析、服务器宕机、无外网
            return new UpdateCheckResult(false, false, null, null, null, "无法连接更新服务器，请检查网络或联系客服获取安装包。");
        }
        catch (Exception)
        {
            return new UpdateCheckResult(false, false, null, null, null, "检查更新失败，请稍后重试或联系客服。");
        }
    }
}
