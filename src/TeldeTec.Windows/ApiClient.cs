/*
 * Wraps a chat server's HTTP API: it logs in with email and password, keeps the returned tokens in
 * memory and in CredentialStore, and sends authorised JSON requests. Each public call goes through
 * SendAsync. SendAsync attaches the bearer token, refreshes it when it is near expiry or the
 * server answers 401, and retries once. RefreshAsync shares `_session` with every caller and runs
 * under a lock. ReadAsync turns every failure into an ApiException that carries a text message and
 * a machine-readable code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldeTec.Windows;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;
    private StoredSession? _session;
    /// <summary>
    /// Allows one refresh at a time, so concurrent calls with an expiring token do not each spend
    /// the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    public Uri? BaseUri { get; private set; }
    public bool HasSession => _session != null;

    public ApiClient()
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        }) { Timeout = TimeSpan.FromSeconds(45) };
        _json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TeldeTec-Windows/0.1.0");
        // A stored session is restored only if its server URL parses as absolute; otherwise
        // HasSession stays false until LoginAsync succeeds.
        var stored = CredentialStore.Load();
        if (stored != null && Uri.TryCreate(stored.ServerUrl, UriKind.Absolute, out var uri))
        {
            _session = stored;
            BaseUri = uri;
        }
    }

    public async Task<AuthResponse> LoginAsync(string serverUrl, string email, string password, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeServer(serverUrl);
        var response = await _http.PostAsJsonAsync(
            new Uri(normalized, "/api/v1/auth/login"),
            new
            {
                email,
                password,
                deviceId = DeviceIdentity.GetOrCreate(),
                deviceName = Environment.MachineName,
                deviceType = "windows",
                appVersion = "0.3.6"
            },
            cancellationToken);
        // ReadAsync throws on a non-success status before any field changes, so a failed login
        // leaves the previous session and BaseUri untouched.
        var result = await ReadAsync<AuthResponse>(response, cancellationToken);
        BaseUri = normalized;
        _session = new StoredSession
        {
            ServerUrl = normalized.ToString(),
            AccessToken = result.AccessToken,
            AccessTokenExpiresAt = result.AccessTokenExpiresAt,
            RefreshToken = result.RefreshToken,
            RefreshTokenExpiresAt = result.RefreshTokenExpiresAt
        };
        CredentialStore.Save(_session);
        return result;
    }

    public async Task<BootstrapResponse> BootstrapAsync(CancellationToken cancellationToken = default) =>
        await SendAsync<BootstrapResponse>(HttpMethod.Get, "/api/v1/bootstrap", null, cancellationToken);

    public async Task<MessagesResponse> GetMessagesAsync(string groupId, string? afterId = null, CancellationToken cancellationToken = default)
    {
        // The afterId query is left off when it is null or whitespace. For example, groupId "a b"
        // gives "/api/v1/groups/a%20b/messages".
        var path = $"/api/v1/groups/{Uri.EscapeDataString(groupId)}/messages" +
            (string.IsNullOrWhiteSpace(afterId) ? "" : "?afterId=" + Uri.EscapeDataString(afterId));
        return await SendAsync<MessagesResponse>(HttpMethod.Get, path, null, cancellationToken);
    }

    public async Task<MessageDto> SendMessageAsync(string groupId, string content, CancellationToken cancellationToken = default)
    {
        // The body object is built once, so a 401 retry inside SendAsync resends the same
        // clientMessageId. A new call gets a new 32-hex-digit id.
        var result = await SendAsync<SendMessageResponse>(
            HttpMethod.Post,
            $"/api/v1/groups/{Uri.EscapeDataString(groupId)}/messages",
            new { content, clientMessageId = Guid.NewGuid().ToString("N") },
            cancellationToken);
        return result.Message;
    }

    public async Task<FileAccessDto> GetFileAccessAsync(string fileId, CancellationToken cancellationToken = default) =>
        await SendAsync<FileAccessDto>(HttpMethod.Get, $"/api/v1/group-files/{Uri.EscapeDataString(fileId)}/access", null, cancellationToken);

    public async Task LogoutAsync()
    {
        // Server errors are swallowed, so the local session and stored credentials are always
        // cleared.
        try { if (_session != null) await SendAsync<JsonElement>(HttpMethod.Post, "/api/v1/auth/logout", new { }); }
        catch { }
        _session = null;
        BaseUri = null;
        CredentialStore.Clear();
    }

    /// <summary>
    /// The URI is combined with BaseUri, so a path starting with "/" replaces any path already in
    /// BaseUri.
    /// </summary>
    public Uri Resolve(string path) => BaseUri is null ? throw new InvalidOperationException("服务器地址尚未设置") : new Uri(BaseUri, path);

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (_session == null) throw new ApiException("请先登录", "UNAUTHORIZED");
        // Tokens within 30 seconds of expiry count as expired. With now = 1000, an expiry of 1030
        // triggers a refresh, while 1031 does not.
        if (_session.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30)
            await RefreshAsync(cancellationToken);
        return _session.AccessToken;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken = default, bool refreshed = false)
    {
        if (_session is null || BaseUri is null) throw new ApiException("请先登录", "UNAUTHORIZED");
        // The retry call passes refreshed = true, which skips this proactive check so one request
        // never refreshes twice.
        if (_session.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30 && !refreshed)
            await RefreshAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, new Uri(BaseUri, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, cancellationToken);
        // Only one retry is made. A second 401 reaches ReadAsync and is thrown as an ApiException.
        if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
        {
            await RefreshAsync(cancellationToken);
            return await SendAsync<T>(method, path, body, cancellationToken, refreshed: true);
        }
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // 同时过期的多个请求只刷新一次：等待中的请求发现刷新令牌已被轮换，就直接使用新的访问令牌。
        var seenRefreshToken = _session?.RefreshToken;
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
        if (_session is null || BaseUri is null) throw new ApiException("设备会话不存在", "UNAUTHORIZED");
        if (_session.RefreshToken != seenRefreshToken) return;
        // If the refresh request fails, ReadAsync throws, the session keeps its old tokens, and
        // the finally block still releases the lock.
        using var response = await _http.PostAsJsonAsync(new Uri(BaseUri, "/api/v1/auth/refresh"), new { refreshToken = _session.RefreshToken }, cancellationToken);
        var result = await ReadAsync<RefreshResponse>(response, cancellationToken);
        _session.AccessToken = result.AccessToken;
        _session.AccessTokenExpiresAt = result.AccessTokenExpiresAt;
        _session.RefreshToken = result.RefreshToken;
        _session.RefreshTokenExpiresAt = result.RefreshTokenExpiresAt;
        // Rotated tokens are persisted at once so that a restart, via the constructor, loads the
        // current refresh token.
        CredentialStore.Save(_session);
        }
        finally { _refreshLock.Release(); }
    }

    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            // Property names are matched case-insensitively through `_json`. A JSON null body
            // becomes EMPTY_RESPONSE instead of a null result.
            var value = await response.Content.ReadFromJsonAsync<T>(_json, cancellationToken);
            return value ?? throw new ApiException("服务器返回空数据", "EMPTY_RESPONSE");
        }
        // An error body that cannot be parsed yields null. For example, a 502 with an HTML body
        // becomes "请求失败（HTTP 502）" with code HTTP_ERROR.
        var error = await response.Content.ReadFromJsonAsync<ApiErrorEnvelope>(_json, cancellationToken).OrNullOnError();
        throw new ApiException(error?.Error?.Message ?? $"请求失败（HTTP {(int)response.StatusCode}）", error?.Error?.Code ?? "HTTP_ERROR");
    }

    private static Uri NormalizeServer(string value)
    {
        var normalized = value.Trim().TrimEnd('/');
        if (!normalized.Contains("://", StringComparison.Ordinal)) normalized = "https://" + normalized;
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new ApiException("服务器地址必须使用 HTTPS", "INVALID_SERVER");
        return uri;
    }
}

/// <summary>
/// Code holds values such as UNAUTHORIZED, EMPTY_RESPONSE, INVALID_SERVER or the server's own error
/// code, so callers can branch without parsing the message.
/// </summary>
internal sealed class ApiException(string message, string code) : Exception(message)
{
    public string Code { get; } = code;
}

internal static class HttpContentExtensions
{
    /// <summary>
    /// Any exception from the awaited task, including cancellation, becomes default, which is null
    /// for reference types.
    /// </summary>
    public static async Task<T?> OrNullOnError<T>(this Task<T?> task)
    {
        try { return await task; }
        catch { return default; }
    }
}
