/*
 * Drives SupabaseClient and LiveAuth through a CaptiveHandler that records each request and
 * answers from a test callback, so nothing leaves the process. Sessions sit in a MemoryStore,
 * which the tests read back through Saved. The tests cover password sign-in storing the session, a
 * single shared refresh when parallel requests meet a near-expiry token, and a refused refresh
 * versus an offline restore. They also cover how error bodies map onto ApiException fields, and
 * the base64url web session ticket built without any request.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TeltaLix.Talleres.Core.Tests;

public class SupabaseClientTests
{
    const string Url = "https://backend.test";

    /// <summary>
    /// Declared with a return type so it fits where the handler callback must return a response,
    /// while always throwing.
    /// </summary>
    static HttpResponseMessage Throw(Exception e) => throw e;

    /// <summary>
    /// Unix seconds, the same unit as Session.ExpiresAt.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// A stored session expiring at the given unix time. Now + 10 is close enough to expiry that
    /// the client refreshes first. Now + 3600 is used as still valid, since the web-session test
    /// expects no request.
    /// </summary>
    static Session Signed(long expiresAt) => new()
    {
        AccessToken = "old", RefreshToken = "r1", ExpiresAt = expiresAt,
        User = new AuthUser { Id = "u1", Email = "taller@example.com" },
    };

    /// <summary>
    /// Shaped like the token endpoint reply. expires_in is relative (3600 s); the client turns it
    /// into an absolute ExpiresAt.
    /// </summary>
    static string SessionJson(string token) =>
        new JsonObject
        {
            ["access_token"] = token, ["refresh_token"] = "r2", ["expires_in"] = 3600,
            ["user"] = new JsonObject { ["id"] = "u1", ["email"] = "taller@example.com" },
        }.ToJsonString();

    [Fact]
    public async Task PasswordSignInStoresTheSession()
    {
        var store = new MemoryStore();
        var http = new CaptiveHandler((_, _) => CaptiveHandler.Json(SessionJson("t1")));
        var auth = new LiveAuth(new SupabaseClient(Url, "anon", store, http));

        // Spaces and capitals in the e-mail are removed before sending, as the body check below
        // shows.
        await auth.SignInWithPassword(" Taller@Example.com ", "secreto-largo");

        var sent = Assert.Single(http.Sent);
        Assert.Equal(Url + "/auth/v1/token?grant_type=password", sent.Url);
        Assert.Equal("taller@example.com", JsonNode.Parse(sent.Body)!["email"]!.GetValue<string>());
        Assert.Equal("t1", store.Saved!.AccessToken);
        // The 3590 to 3600 window allows for the seconds the test itself takes.
        Assert.InRange(store.Saved.ExpiresAt - Now, 3590, 3600);
        Assert.Equal("u1", auth.UserId);
        Assert.Equal("taller@example.com", auth.Email);
    }

    [Fact]
    public async Task AnExpiringTokenIsRefreshedOnceForParallelRequests()
    {
        var refreshes = 0;
        // The 50 ms delay keeps the first refresh in flight while the other requests arrive, so a
        // second refresh would be counted if the client did not share it.
        var http = new CaptiveHandler(async (req, _) =>
        {
            if (req.RequestUri!.AbsolutePath == "/auth/v1/token")
            {
                Interlocked.Increment(ref refreshes);
                await Task.Delay(50);
                return CaptiveHandler.Json(SessionJson("fresh"));
            }
            return CaptiveHandler.Json("[]");
        });
        var client = new SupabaseClient(Url, "anon", new MemoryStore(Signed(Now + 10)), http);

        // Four GETs start together against the same near-expiry session.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => client.Get<List<Shop>>("shops?select=*")));

        Assert.Equal(1, refreshes);
        // Every REST call, including those started before the refresh ended, carries the new
        // token.
        Assert.All(http.Sent.Where(s => s.Url.Contains("/rest/v1/")), s => Assert.Equal("fresh", s.Bearer));
    }

    [Fact]
    public async Task APasswordIsSetUnderARefreshedToken()
    {
        var http = new CaptiveHandler((req, _) => CaptiveHandler.Json(
            req.RequestUri!.AbsolutePath == "/auth/v1/token" ? SessionJson("fresh") : "{}"));
        var auth = new LiveAuth(new SupabaseClient(Url, "anon", new MemoryStore(Signed(Now + 10)), http));

        await auth.SetPassword("secreto-largo");

        // The password change is a PUT to the auth user endpoint, and it is sent only after the
        // token refresh.
        var put = Assert.Single(http.Sent, s => s.Method == HttpMethod.Put);
        Assert.Equal((Url + "/auth/v1/user", "fresh"), (put.Url, put.Bearer));
    }

    [Fact]
    public async Task ARefusedRefreshClearsTheSessionAndSignsOutAnOfflineOneKeepsIt()
    {
        // Already expired by 5 seconds, so Restore must refresh before anything else.
        var store = new MemoryStore(Signed(Now - 5));
        var http = new CaptiveHandler((_, _) => CaptiveHandler.Json(
            """{"error_code":"refresh_token_not_found","msg":"Invalid Refresh Token"}""", HttpStatusCode.BadRequest));
        var auth = new LiveAuth(new SupabaseClient(Url, "anon", store, http));
        var signedOut = 0;
        auth.SignedOut += () => signedOut++;

        // A 400 refusal from the refresh makes Restore return false. It also clears the store,
        // raises SignedOut once and leaves no user id.
        Assert.False(await auth.Restore());
        Assert.Null(store.Saved);
        Assert.Equal(1, signedOut);
        Assert.Null(auth.UserId);

        // offline: the start fails as offline and the stored session stays
        var kept = new MemoryStore(Signed(Now - 5));
        // A transport failure is not a refusal: Restore throws with Status 0 and the stored
        // session is left as it was.
        var offline = new LiveAuth(new SupabaseClient(Url, "anon", kept,
            new CaptiveHandler((_, _) => Throw(new HttpRequestException("no route")))));
        Assert.Equal(0, (await Assert.ThrowsAsync<ApiException>(() => offline.Restore())).Status);
        Assert.Equal("old", kept.Saved!.AccessToken);
    }

    [Fact]
    public async Task ErrorBodiesAndOfflineBecomeApiExceptions()
    {
        // The lambda captures this variable, so each reassignment below changes the reply to the
        // next request.
        HttpResponseMessage reply = new();
        var http = new CaptiveHandler((_, _) => reply);
        var client = new SupabaseClient(Url, "anon", new MemoryStore(), http);

        // A REST error body uses code/message; an auth error body, below, uses error_code/msg;
        // both land in Code and Message.
        reply = CaptiveHandler.Json("""{"code":"23505","message":"duplicate key"}""", HttpStatusCode.Conflict);
        var rest = await Assert.ThrowsAsync<ApiException>(() => client.Insert("shop_clients", new JsonObject()));
        Assert.Equal((409, "23505", "duplicate key"), (rest.Status, rest.Code, rest.Message));

        reply = CaptiveHandler.Json("""{"error_code":"otp_expired","msg":"Token has expired"}""", HttpStatusCode.Forbidden);
        var auth = await Assert.ThrowsAsync<ApiException>(() => client.VerifyCode("a@b.c", "123456"));
        Assert.Equal((403, "otp_expired", "Token has expired"), (auth.Status, auth.Code, auth.Message));

        // A 429 with a plain-text body gets the fixed code over_request_rate_limit and keeps the
        // body as the message.
        reply = new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("slow down") };
        var limited = await Assert.ThrowsAsync<ApiException>(() => client.SendCode("a@b.c"));
        Assert.Equal(("over_request_rate_limit", "slow down"), (limited.Code, limited.Message));

        var offline = new SupabaseClient(Url, "anon", new MemoryStore(),
            new CaptiveHandler((_, _) => Throw(new HttpRequestException("no route"))));
        var down = await Assert.ThrowsAsync<ApiException>(() => offline.Get<List<Shop>>("shops"));
        // A thrown HttpRequestException becomes Status 0 with code "offline".
        Assert.Equal((0, "offline"), (down.Status, down.Code));
    }

    [Fact]
    public async Task WebSessionIsTheSessionAsBase64UrlJson()
    {
        // The handler throws on any call, and the empty Sent list confirms that the still-valid
        // session is encoded without a request.
        var http = new CaptiveHandler((_, _) => Throw(new InvalidOperationException("no request expected")));
        var auth = new LiveAuth(new SupabaseClient(Url, "anon", new MemoryStore(Signed(Now + 3600)), http));

        var ticket = await auth.WebSession();

        Assert.DoesNotContain('=', ticket);
        // Undoes base64url: '-' and '_' go back to '+' and '/', and '=' is padded to a multiple of
        // 4. For example, length 10 gets (4 - 2) % 4 = 2 pads, and length 12 gets none.
        var b64 = ticket.Replace('-', '+').Replace('_', '/');
        var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))))!;
        Assert.Equal("old", json["access_token"]!.GetValue<string>());
        Assert.Equal("u1", json["user"]!["id"]!.GetValue<string>());
        // expires_in is worked out again from ExpiresAt minus the current time, so it is about
        // 3600 here.
        Assert.InRange(json["expires_in"]!.GetValue<long>(), 3590, 3600);
        Assert.Empty(http.Sent);
    }
}
