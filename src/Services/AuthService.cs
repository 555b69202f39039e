using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelteLix.Services;

/// <summary>
/// Sign-in against the account server: password, MFA, a session cookie kept in SessionStore across
/// restarts, per-device config provisioning and server-side peer verification. JSON over HTTP.
/// </summary>
public sealed class AuthService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _baseUrl;
    private string? _cookie;
    private Timer? _expiry;

    /// <summary>Raised when the signed-in state or identity changes; may fire on a worker thread.</summary>
    public event Action? StateChanged;

    public AuthService(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    public bool IsAuthenticated => _cookie is not null;
    public string? UserName { get; private set; }
    public string? UserEmail { get; private set; }

    /// <summary>
    /// Restores the stored session if the server still knows it. A rejected session is cleared; an
    /// unreachable server leaves it stored for the next start.
    /// </summary>
    public async Task ValidateStoredSessionAsync()
    {
        if (!SessionStore.TryLoad(out var cookie, out var expires)) return;
        if (expires <= DateTimeOffset.UtcNow) { SessionStore.Clear(); return; }
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, _baseUrl + "/api/session", cookie);
            if (!resp.IsSuccessStatusCode) return;
            SignIn(cookie, expires, await ReadAsync(resp));
        }
        catch (Exception ex) { Logger.Warn("session check failed, keeping the stored session: " + ex.Message); }
    }

    public Task<AuthResult> LoginAsync(string email, string password) =>
        AuthenticateAsync("/api/login", new { email, password });

    public Task<AuthResult> SubmitMfaAsync(string ticket, string code) =>
        AuthenticateAsync("/api/mfa", new { ticket, code });

    private async Task<AuthResult> AuthenticateAsync(string path, object body)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(_baseUrl + path, body, Json);
            var r = await ReadAsync(resp);
            if (r?.MfaRequired == true)
                return new AuthResult(false, true, r.SetupRequired, r.Ticket, r.ManualKey, r.RecoveryCodes);
            // The session cookie is the first name=value pair of Set-Cookie.
            var cookie = resp.Headers.TryGetValues("Set-Cookie", out var set) ? set.First().Split(';')[0] : null;
            if (!resp.IsSuccessStatusCode || r is null || cookie is null)
                return new AuthResult(false, Error: r?.Error ?? $"Sign-in failed (HTTP {(int)resp.StatusCode}).");
            SignIn(cookie, r.Expires ?? DateTimeOffset.UtcNow.AddHours(12), r);
            return new AuthResult(true);
        }
        catch (Exception ex)
        {
            Logger.Warn("sign-in request failed: " + ex.Message);
            return new AuthResult(false, Error: "Couldn't reach the sign-in server. Check your connection and try again.");
        }
    }

    public async Task SignOutAsync()
    {
        if (_cookie is { } cookie)
        {
            try { using var _ = await SendAsync(HttpMethod.Post, _baseUrl + "/api/logout", cookie); }
            catch (Exception ex) { Logger.Warn("sign-out request failed: " + ex.Message); }
        }
        Drop("signed out");
    }

    /// <summary>This device's WireGuard config text, or null.</summary>
    public async Task<string?> FetchProvisionedConfigAsync(string provisionUrl, string deviceId)
    {
        try
        {
            using var resp = await DeviceQueryAsync(provisionUrl, deviceId);
            return resp is { IsSuccessStatusCode: true } ? await resp.Content.ReadAsStringAsync() : null;
        }
        catch (Exception ex) { Logger.Warn("provisioning failed: " + ex.Message); return null; }
    }

    /// <summary>Whether the server sees this device's peer with a handshake; null when the query fails.</summary>
    public async Task<PeerStatus?> VerifyPeerAsync(string verifyUrl, string deviceId)
    {
        try
        {
            using var resp = await DeviceQueryAsync(verifyUrl, deviceId);
            if (resp is not { IsSuccessStatusCode: true }) return null;
            return await ReadAsync(resp) is { } r ? new PeerStatus(r.Handshake, r.LastHandshakeSecs) : null;
        }
        catch (Exception ex) { Logger.Warn("peer verification failed: " + ex.Message); return null; }
    }

    private async Task<HttpResponseMessage?> DeviceQueryAsync(string url, string deviceId) =>
        _cookie is { } cookie
            ? await SendAsync(HttpMethod.Get, url + "?device=" + Uri.EscapeDataString(deviceId), cookie)
            : null;

    /// <summary>A call with the session that the server answers 401 drops the session.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string cookie)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Add("Cookie", cookie);
        var resp = await _http.SendAsync(req);
        if (resp.StatusCode == HttpStatusCode.Unauthorized) Drop("the server ended the session");
        return resp;
    }

    private static async Task<Reply?> ReadAsync(HttpResponseMessage resp)
    {
        try { return await resp.Content.ReadFromJsonAsync<Reply>(Json); }
        catch { return null; }
    }

    private void SignIn(string cookie, DateTimeOffset expires, Reply? who)
    {
        _cookie = cookie;
        UserName = who?.Name;
        UserEmail = who?.Email;
        SessionStore.Save(cookie, expires);
        // Timer due times stop at about 49 days; a longer session is checked again at the next start.
        var due = TimeSpan.FromMilliseconds(Math.Clamp((expires - DateTimeOffset.UtcNow).TotalMilliseconds, 0, uint.MaxValue - 1));
        _expiry?.Dispose();
        _expiry = new Timer(_ => Drop("session expired"), null, due, Timeout.InfiniteTimeSpan);
        Logger.Info("signed in as " + (UserEmail ?? "?"));
        StateChanged?.Invoke();
    }

    private void Drop(string why)
    {
        Logger.Info("session ended: " + why);
        _expiry?.Dispose();
        _expiry = null;
        _cookie = null;
        UserName = UserEmail = null;
        SessionStore.Clear();
        StateChanged?.Invoke();
    }

    private sealed record Reply(string? Name, string? Email, DateTimeOffset? Expires, bool MfaRequired, bool SetupRequired,
        string? Ticket, string? ManualKey, string[]? RecoveryCodes, string? Error, bool Handshake, int? LastHandshakeSecs);
}

public sealed record AuthResult(bool Success, bool MfaRequired = false, bool SetupRequired = false, string? Ticket = null,
    string? ManualKey = null, string[]? RecoveryCodes = null, string? Error = null);

public sealed record PeerStatus(bool Handshake, int? LastHandshakeSecs);
