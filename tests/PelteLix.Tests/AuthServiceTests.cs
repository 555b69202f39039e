using System.Net.Http;
using OtpNet;
using PelteLix.Services;

namespace PelteLix.Tests;

/// <summary>
/// Every class that touches the data folder joins this xUnit collection, so their tests run one at
/// a time instead of in parallel.
/// </summary>
[Collection("DataDir")]
public class AuthServiceTests
{
    private static string Code(string base32) => new Totp(Base32Encoding.ToBytes(base32)).ComputeTotp();

    [Fact]
    public async Task SignIn_IsRestoredAtNextStart_AndSignOutEndsItOnTheServer()
    {
        using var server = TestEnvironment.StartStandIn();
        var auth = new AuthService(server.BaseUrl);
        var r = await auth.LoginAsync("alice@example.com", "alice-pass");
        Assert.True(r.Success);
        // The cookie and expiry are kept here so the same cookie can be put back after sign-out.
        Assert.True(SessionStore.TryLoad(out var cookie, out var expires));

        var restored = new AuthService(server.BaseUrl);
        var changes = 0;
        restored.StateChanged += () => changes++;
        await restored.ValidateStoredSessionAsync();
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(("Alice Example", "alice@example.com"), (restored.UserName, restored.UserEmail));
        // Restoring a session raises StateChanged exactly once.
        Assert.Equal(1, changes);

        await restored.SignOutAsync();
        Assert.False(restored.IsAuthenticated);
        Assert.False(SessionStore.TryLoad(out _, out _));
        // The server has forgotten the cookie too: a stored copy of it is refused and cleared.
        SessionStore.Save(cookie, expires);
        var later = new AuthService(server.BaseUrl);
        await later.ValidateStoredSessionAsync();
        Assert.False(later.IsAuthenticated);
        Assert.False(SessionStore.TryLoad(out _, out _));
    }

    [Fact]
    public async Task WrongPassword_GivesTheServersErrorAndNoSession()
    {
        using var server = TestEnvironment.StartStandIn();
        // Clearing first matters because an earlier test in the collection may have saved a
        // session, and the last assertion must prove this login saved none.
        SessionStore.Clear();
        var auth = new AuthService(server.BaseUrl);
        var r = await auth.LoginAsync("alice@example.com", "wrong");
        Assert.False(r.Success || r.MfaRequired);
        Assert.Equal("Wrong email or password.", r.Error);
        Assert.False(auth.IsAuthenticated);
        Assert.False(SessionStore.TryLoad(out _, out _));
    }

    [Fact]
    public async Task UnreachableServer_SaysSo_AndKeepsTheStoredSession()
    {
        string url;
        // The server is disposed as soon as the URL is read, so later calls go to a port where
        // nothing listens.
        using (var server = TestEnvironment.StartStandIn()) url = server.BaseUrl;
        var auth = new AuthService(url);
        Assert.Contains("reach", (await auth.LoginAsync("alice@example.com", "alice-pass")).Error);

        // The cookie value is made up. A session that has not expired stays stored when the server
        // cannot be asked.
        SessionStore.Save("peltelix_session=abc", DateTimeOffset.UtcNow.AddHours(1));
        await auth.ValidateStoredSessionAsync();
        Assert.False(auth.IsAuthenticated);
        Assert.True(SessionStore.TryLoad(out _, out _));

        // An expired stored session is cleared without asking the server.
        SessionStore.Save("peltelix_session=abc", DateTimeOffset.UtcNow.AddMinutes(-1));
        await auth.ValidateStoredSessionAsync();
        Assert.False(SessionStore.TryLoad(out _, out _));
    }

    [Fact]
    public async Task Mfa_RefusesAWrongCode_AcceptsTheRightOne_AndEnrolsASetupUser()
    {
        using var server = TestEnvironment.StartStandIn();
        var auth = new AuthService(server.BaseUrl);
        var r = await auth.LoginAsync("bob@example.com", "bob-pass");
        Assert.True(r.MfaRequired && !r.SetupRequired && !string.IsNullOrEmpty(r.Ticket));

        var right = Code("JBSWY3DPEHPK3PXPJBSWY3DPEHPK3PXP");
        // Adding 500000 modulo 1000000 always gives a different six-digit code, e.g. 123456
        // becomes 623456 and 700001 becomes 200001. D6 keeps leading zeros.
        var wrong = ((int.Parse(right) + 500000) % 1000000).ToString("D6");
        var refused = await auth.SubmitMfaAsync(r.Ticket!, wrong);
        Assert.False(refused.Success);
        Assert.False(string.IsNullOrEmpty(refused.Error));
        // The same ticket still works after a refusal because the server removes a ticket only
        // once a right code arrives.
        Assert.True((await auth.SubmitMfaAsync(r.Ticket!, right)).Success);
        Assert.True(auth.IsAuthenticated);

        var setup = await new AuthService(server.BaseUrl).LoginAsync("carol@example.com", "carol-pass");
        Assert.True(setup.MfaRequired && setup.SetupRequired);
        Assert.NotEmpty(setup.RecoveryCodes!);
        var carol = new AuthService(server.BaseUrl);
        // A fresh AuthService can finish the sign-in because the ticket alone carries it. The
        // first right code for ManualKey enrols that secret.
        Assert.True((await carol.SubmitMfaAsync(setup.Ticket!, Code(setup.ManualKey!))).Success);
    }

    [Fact]
    public async Task SessionTheServerNoLongerKnows_IsDroppedOnVerify()
    {
        using var server = TestEnvironment.StartStandIn();
        var auth = new AuthService(server.BaseUrl);
        await auth.LoginAsync("alice@example.com", "alice-pass");
        Assert.True(SessionStore.TryLoad(out var cookie, out _));
        using (var http = new HttpClient())
        using (var req = new HttpRequestMessage(HttpMethod.Post, server.BaseUrl + "/api/logout"))
        {
            // Logging out straight on the server makes it forget the session while the client
            // still holds the cookie.
            req.Headers.Add("Cookie", cookie);
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        var changes = 0;
        auth.StateChanged += () => changes++;

        // Verification answers null once the server refuses the session, and the client then drops
        // its session, raising StateChanged once and clearing the store.
        Assert.Null(await auth.VerifyPeerAsync(server.BaseUrl + "/api/verify", "dev"));
        Assert.False(auth.IsAuthenticated);
        Assert.Equal(1, changes);
        Assert.False(SessionStore.TryLoad(out _, out _));
    }

    [Fact]
    public async Task Provisioning_GivesAnImportableConfig_TheSameForOneDevice_AndVerifiesIt()
    {
        using var server = TestEnvironment.StartStandIn();
        var auth = new AuthService(server.BaseUrl);
        // Without a session, provisioning gives null.
        Assert.Null(await auth.FetchProvisionedConfigAsync(server.BaseUrl + "/api/provision", "dev-1"));
        await auth.LoginAsync("alice@example.com", "alice-pass");

        var first = await auth.FetchProvisionedConfigAsync(server.BaseUrl + "/api/provision", "dev-1");
        var again = await auth.FetchProvisionedConfigAsync(server.BaseUrl + "/api/provision", "dev-1");
        // The server keeps one config per device id, so a second fetch returns the same text.
        Assert.Equal(first, again);
        Assert.Equal("0.0.0.0/0", ConfigStore.ImportText(first!).AllowedIps);

        Assert.True((await auth.VerifyPeerAsync(server.BaseUrl + "/api/verify", "dev-1"))!.Handshake);
        // Only a device that has been provisioned reports a handshake.
        Assert.False((await auth.VerifyPeerAsync(server.BaseUrl + "/api/verify", "never-provisioned"))!.Handshake);
    }
}
