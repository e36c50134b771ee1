/*
 * Wraps two JSON POST calls to a license server, activate and verify, both built on the PostAsync
 * helper, which appends the action name to a base URL. Responses are read into private DTOs whose
 * attributes map the snake_case wire fields. They are then turned into result records, with empty
 * strings and default messages filling in missing fields. A null body becomes a Failed or
 * Unavailable result, while HTTP error statuses and network errors surface as exceptions to the
 * caller.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ReceiptAssistant.Infrastructure.License;

public sealed class CloudLicenseApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _apiBaseUrl;

    public CloudLicenseApiClient(HttpClient httpClient, string? apiBaseUrl = null)
    {
        _httpClient = httpClient;
        // A blank base URL falls back to a built-in default. A supplied one has its trailing
        // slashes removed, so PostAsync can join it with "/" and the action without a double
        // slash.
        _apiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
            ? "https://api.example.com/v1/license"
            : apiBaseUrl.TrimEnd('/');
    }

    public async Task<CloudActivateResult> ActivateAsync(
        string machineId,
        string accountId,
        string activationCode,
        CancellationToken cancellationToken = default)
    {
        // Account ID and code are trimmed before sending, but the machine ID is sent as given.
        var response = await PostAsync<ActivateResponseDto>(
            "activate",
            new
            {
                machine_id = machineId,
                account_id = accountId.Trim(),
                activation_code = activationCode.Trim()
            },
            cancellationToken);

        if (response is null)
            return CloudActivateResult.Failed("服务无响应，请稍后重试。");

        return new CloudActivateResult(
            response.Success,
            response.Token ?? string.Empty,
            response.ExpiresAt ?? string.Empty,
            response.Message ?? (response.Success ? "订阅已开通" : "开通失败"));
    }

    public async Task<CloudVerifyResult> VerifyAsync(
        string machineId,
        string token,
        CancellationToken cancellationToken = default)
    {
        var response = await PostAsync<VerifyResponseDto>(
            "verify",
            new
            {
                machine_id = machineId,
                token
            },
            cancellationToken);

        if (response is null)
            return CloudVerifyResult.Unavailable("无法连接订阅服务。");

        return new CloudVerifyResult(
            response.Valid,
            response.ExpiresAt ?? string.Empty,
            response.Message ?? (response.Valid ? "订阅有效" : "订阅无效"));
    }

    private async Task<T?> PostAsync<T>(
        string action,
        object body,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{_apiBaseUrl}/{action}", body, cancellationToken);
        // Non-2xx statuses throw here rather than return null, so callers must catch them; null
        // only comes from a JSON body that is literally null.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    private sealed class ActivateResponseDto
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    private sealed class VerifyResponseDto
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}

public sealed record CloudActivateResult(bool Success, string Token, string ExpiresAt, string Message)
{
    public static CloudActivateResult Failed(string message) =>
        new(false, string.Empty, string.Empty, message);
}

/// <summary>
/// IsAvailable separates "server not reachable" from a definite answer. The three-argument
/// constructor is meant for real server answers and always sets it true, while Unavailable sets
/// both flags false.
/// </summary>
public sealed record CloudVerifyResult(bool IsAvailable, bool Valid, string ExpiresAt, string Message)
{
    public static CloudVerifyResult Unavailable(string message) =>
        new(false, false, string.Empty, message);

    public CloudVerifyResult(bool valid, string expiresAt, string message)
        : this(true, valid, expiresAt, message)
    {
    }
}
