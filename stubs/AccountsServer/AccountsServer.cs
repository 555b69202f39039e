// Stand-in for the PelteLix account and update servers, which cannot be had here. A small
// HttpListener on 127.0.0.1: sign-in with MFA (RFC 6238 via Otp.NET), sessions, per-device
// WireGuard provisioning and peer verification, the update manifest and installer, and an
// exit-IP echo. Users come from users.json; releases from a folder of PelteLix-Setup-X.Y.Z.exe.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OtpNet;

namespace PelteLix.Stubs;

public sealed class AccountsServer : IDisposable
{
    private const string CookieName = "peltelix_session";
    private static readonly TimeSpan SessionLife = TimeSpan.FromHours(12);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly List<User> _users;
    private readonly string _releasesDir;
    private readonly Dictionary<string, (User User, string? NewSecret)> _tickets = new();
    private readonly Dictionary<string, (User User, DateTimeOffset Expires)> _sessions = new();
    private readonly Dictionary<string, (string Config, DateTimeOffset Fetched)> _devices = new();
    private readonly string _serverPublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public AccountsServer(int port, string usersFile, string releasesDir)
    {
        _users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(usersFile), Json) ?? new();
        _releasesDir = releasesDir;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx.Request, ctx.Response); }
                catch (Exception ex) { Reply(ctx.Response, 500, new { error = ex.Message }); }
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath;
        var session = Session(req);
        switch (req.HttpMethod, path)
        {
            case ("POST", "/api/login"):
            {
                var body = Body(req);
                var user = _users.FirstOrDefault(u => u.Email.Equals(body.GetValueOrDefault("email"), StringComparison.OrdinalIgnoreCase)
                                                      && u.Password == body.GetValueOrDefault("password"));
                if (user is null) { Reply(resp, 401, new { error = "Wrong email or password." }); return; }
                if (user.Mfa == "none") { StartSession(resp, user); return; }
                var ticket = Token();
                if (user.Mfa == "enrolled")
                {
                    _tickets[ticket] = (user, null);
                    Reply(resp, 200, new { mfaRequired = true, ticket });
                    return;
                }
                // Setup required: the first right code for this new secret enrols it.
                var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                _tickets[ticket] = (user, secret);
                var recoveryCodes = Enumerable.Range(0, 4).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()).ToArray();
                Reply(resp, 200, new { mfaRequired = true, setupRequired = true, ticket, manualKey = secret, recoveryCodes });
                return;
            }
            case ("POST", "/api/mfa"):
            {
                var body = Body(req);
                if (!_tickets.TryGetValue(body.GetValueOrDefault("ticket") ?? "", out var t))
                { Reply(resp, 401, new { error = "The sign-in has expired. Sign in again." }); return; }
                var secret = t.NewSecret ?? t.User.Secret ?? "";
                var code = body.GetValueOrDefault("code") ?? "";
                if (!new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                { Reply(resp, 401, new { error = "That code is not right. Try again." }); return; }
                _tickets.Remove(body["ticket"]!);
                if (t.NewSecret is not null) { t.User.Secret = t.NewSecret; t.User.Mfa = "enrolled"; }
                StartSession(resp, t.User);
                return;
            }
            case ("GET", "/api/session"):
                if (session is null) { Reply(resp, 401, new { error = "Not signed in." }); return; }
                Reply(resp, 200, new { name = session.Value.User.Name, email = session.Value.User.Email, expires = session.Value.Expires });
                return;
            case ("POST", "/api/logout"):
                if (Cookie(req) is { } c) _sessions.Remove(c);
                Reply(resp, 200, new { });
                return;
            case ("GET", "/api/provision" or "/api/verify"):
            {
                if (session is null) { Reply(resp, 401, new { error = "Not signed in." }); return; }
                var device = req.QueryString["device"];
                if (string.IsNullOrWhiteSpace(device)) { Reply(resp, 400, new { error = "No device id." }); return; }
                if (path == "/api/verify")
                {
                    Reply(resp, 200, _devices.TryGetValue(device, out var d)
                        ? new { handshake = true, lastHandshakeSecs = (int?)(DateTimeOffset.UtcNow - d.Fetched).TotalSeconds }
                        : new { handshake = false, lastHandshakeSecs = (int?)null });
                    return;
                }
                var config = _devices.TryGetValue(device, out var known) ? known.Config : MakeConfig(_devices.Count + 2);
                _devices[device] = (config, DateTimeOffset.UtcNow);
                Send(resp, 200, "text/plain", Encoding.UTF8.GetBytes(config));
                return;
            }
            case ("GET", "/update/manifest.json"):
            {
                var newest = Releases().OrderByDescending(r => r.Version).FirstOrDefault();
                if (newest.File is null) { Reply(resp, 200, new { }); return; }
                var bytes = File.ReadAllBytes(newest.File);
                Reply(resp, 200, new
                {
                    win = new
                    {
                        version = newest.Version.ToString(),
                        setupUrl = $"{BaseUrl}/update/{Path.GetFileName(newest.File)}",
                        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                        size = bytes.LongLength
                    }
                });
                return;
            }
            case ("GET", _) when path.StartsWith("/update/"):
            {
                var file = Releases().FirstOrDefault(r => Path.GetFileName(r.File) == path["/update/".Length..]).File;
                if (file is null) { Reply(resp, 404, new { error = "No such release." }); return; }
                Send(resp, 200, "application/octet-stream", File.ReadAllBytes(file));
                return;
            }
            case ("GET", "/ip"):
                Send(resp, 200, "text/plain", Encoding.UTF8.GetBytes(req.RemoteEndPoint.Address.ToString()));
                return;
            default:
                Reply(resp, 404, new { error = "Not found." });
                return;
        }
    }

    private void StartSession(HttpListenerResponse resp, User user)
    {
        var token = Token();
        var expires = DateTimeOffset.UtcNow.Add(SessionLife);
        _sessions[token] = (user, expires);
        resp.AppendHeader("Set-Cookie", $"{CookieName}={token}; Path=/; HttpOnly; Max-Age={(int)SessionLife.TotalSeconds}");
        Reply(resp, 200, new { name = user.Name, email = user.Email, expires });
    }

    private (User User, DateTimeOffset Expires)? Session(HttpListenerRequest req)
    {
        if (Cookie(req) is not { } token || !_sessions.TryGetValue(token, out var s)) return null;
        if (s.Expires > DateTimeOffset.UtcNow) return s;
        _sessions.Remove(token);
        return null;
    }

    private static string? Cookie(HttpListenerRequest req) =>
        (req.Headers["Cookie"] ?? "").Split(';').Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith(CookieName + "="))?[(CookieName.Length + 1)..];

    /// <summary>A new WireGuard config for the device at host number <paramref name="host"/> of 10.66.0.0/24.</summary>
    private string MakeConfig(int host)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        key[0] &= 248; key[31] = (byte)((key[31] & 127) | 64);   // Curve25519 private key clamping
        return $"""
            [Interface]
            PrivateKey = {Convert.ToBase64String(key)}
            Address = 10.66.0.{host}/32
            DNS = 10.66.0.1

            [Peer]
            PublicKey = {_serverPublicKey}
            PresharedKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}
            Endpoint = 127.0.0.1:51820
            AllowedIPs = 0.0.0.0/0

            """;
    }

    private IEnumerable<(Version Version, string File)> Releases() =>
        (Directory.Exists(_releasesDir) ? Directory.GetFiles(_releasesDir, "PelteLix-Setup-*.exe") : [])
            .Select(f => (Match: Regex.Match(Path.GetFileName(f), @"^PelteLix-Setup-(\d+\.\d+\.\d+)\.exe$"), File: f))
            .Where(x => x.Match.Success)
            .Select(x => (Version.Parse(x.Match.Groups[1].Value), x.File));

    private static Dictionary<string, string?> Body(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return JsonSerializer.Deserialize<Dictionary<string, string?>>(reader.ReadToEnd()) ?? new();
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static void Reply(HttpListenerResponse resp, int status, object body) =>
        Send(resp, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(body, Json));

    private static void Send(HttpListenerResponse resp, int status, string type, byte[] body)
    {
        resp.StatusCode = status;
        resp.ContentType = type;
        resp.ContentLength64 = body.Length;
        resp.OutputStream.Write(body);
        resp.Close();
    }

    private sealed class User
    {
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>"none", "enrolled" (with Secret) or "setup" (the server makes the secret).</summary>
        public string Mfa { get; set; } = "none";
        public string? Secret { get; set; }
    }
}
