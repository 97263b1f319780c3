using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeltaLix.Talleres.Core;

// The Windows PostgREST + Auth client.
//
// The HTTP handler is supplied by the caller; the anon key travels as the apikey header,
// and the session's access token (or the anon key without one) as the bearer.
public sealed class SupabaseClient
{
    private readonly HttpClient http;
    private readonly string url;     // gateway origin, no trailing slash
    private readonly string anonKey;
    private readonly ISessionStore store;

    public Session Session { get; private set; }
    public event Action SignedOut;

    private readonly SemaphoreSlim refreshing = new(1, 1);

    // handler is the seam: tests pass a captive one, Program passes its own.
    public SupabaseClient(string url, string anonKey, ISessionStore store,
        HttpMessageHandler handler = null)
    {
        // Trimmed so that joining with "/auth/v1/" and the other paths never produces "//".
        this.url = url.TrimEnd('/');
        this.anonKey = anonKey;
        this.store = store;
        http = handler == null ? new HttpClient() : new HttpClient(handler);
        // A timeout surfaces as TaskCanceledException, which Send reports as status 0, "offline".
        http.Timeout = TimeSpan.FromSeconds(30);
        Session = store.Load();
    }

    /// <summary>
    /// False when either value is empty; AppState then runs on the sample data.
    /// </summary>
    public bool Configured => url.Length > 0 && anonKey.Length > 0;

    // The User-Agent sent with every request. Set it once, before the first request;
    // null removes it.
    public string UserAgent
    {
        set
        {
            // Removing first lets a second assignment replace the value instead of adding another.
            // TryAddWithoutValidation accepts strings the typed parser rejects.
            http.DefaultRequestHeaders.Remove("User-Agent");
            if (value != null) http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", value);
        }
    }

    public string Url => url;

    // ── Auth ──
    public Task SendCode(string email) =>
        Auth(HttpMethod.Post, "otp", new JsonObject { ["email"] = email, ["create_user"] = true }, bearer: false);

    public async Task VerifyCode(string email, string code)
    {
        var body = await Auth(HttpMethod.Post, "verify",
            new JsonObject { ["type"] = "email", ["email"] = email, ["token"] = code }, bearer: false);
        Take(body);
    }

    public async Task SignInWithPassword(string email, string password)
    {
        var body = await Auth(HttpMethod.Post, "token?grant_type=password",
            new JsonObject { ["email"] = email, ["password"] = password }, bearer: false);
        Take(body);
    }

    public async Task SetPassword(string password)
    {
        await Auth(HttpMethod.Put, "user", new JsonObject { ["password"] = password }, bearer: true);
    }

    // Signing out is not conditional on the server agreeing: wiping the session locally
    // is what makes the app log out, so it happens even when the request fails.
    public async Task SignOut()
    {
        // The server is called only when there is a session. Clear runs in every case.
        if (Session != null)
            try { await Auth(HttpMethod.Post, "logout?scope=local", null, bearer: true); }
            catch { /* offline or 401 already: the session is wiped below regardless */ }
        Clear();
    }

    private void Clear()
    {
        Session = null;
        store.Save(null);
        // Handlers run after the store is wiped, so they see Session as null.
        SignedOut?.Invoke();
    }

    private void Take(string body)
    {
        var s = JsonSerializer.Deserialize<Session>(body, Json.Options)
            ?? throw new ApiException(500, null, "no session");
        // When the server sends no expires_at, it is derived from expires_in, or one hour. For
        // example, now = 1000 and expires_in = 0 give 4600.
        if (s.ExpiresAt == 0) s.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (s.ExpiresIn > 0 ? s.ExpiresIn : 3600);
        Session = s;
        store.Save(s);
    }

    public async Task<Session> FreshSession(int minutes)
    {
        // FreshSession(5) guarantees at least 300 seconds left on the token.
        await Token(margin: minutes * 60);
        return Session;
    }

    // Returns a token good for at least margin seconds, refreshing under a lock so
    // parallel requests share one refresh instead of racing refresh_token rotation.
    private async Task<string> Token(int margin = 60)
    {
        var s = Session;
        if (s == null) return null;
        // Fast path without the lock while the token is still good.
        if (s.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > margin) return s.AccessToken;

        await refreshing.WaitAsync();
        try
        {
            // Re-read under the lock: a caller that held it may already have refreshed or cleared
            // the session.
            s = Session;
            if (s == null) return null;
            if (s.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > margin) return s.AccessToken;
            try
            {
                // bearer must stay false. With true, Auth would call Token again and wait on the
                // semaphore this call already holds.
                var body = await Auth(HttpMethod.Post, "token?grant_type=refresh_token",
                    new JsonObject { ["refresh_token"] = s.RefreshToken }, bearer: false);
                Take(body);
                return Session?.AccessToken;
            }
            catch (ApiException x) when (x.Status >= 400 && x.Status < 500)
            {
                // A 4xx means the refresh token was refused, so the session ends. Offline (status
                // 0) and 5xx keep it and only rethrow.
                Clear();
                throw;
            }
        }
        finally { refreshing.Release(); }
    }

    // A stored session: verify it is still good, without logging out on a network error.
    public async Task<Session> Restore()
    {
        if (Session == null) return null;
        try { await Token(); }
        catch (ApiException x) when (x.Status != 0) { return null; }
        return Session;
    }

    private async Task<string> Auth(HttpMethod method, string path, JsonNode body, bool bearer)
    {
        using var req = new HttpRequestMessage(method, url + "/auth/v1/" + path);
        req.Headers.Add("apikey", anonKey);
        // Without a bearer, or with no session, the anon key is the bearer.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (bearer ? await Token() : null) ?? anonKey);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return await Send(req);
    }

    // ── PostgREST ──
    public async Task<T> Get<T>(string query)
    {
        using var req = await Rest(HttpMethod.Get, query, null);
        return JsonSerializer.Deserialize<T>(await Send(req), Json.Options);
    }

    public async Task<string> Rpc(string name, JsonObject args)
    {
        using var req = await Rest(HttpMethod.Post, "rpc/" + name, args);
        return await Send(req);
    }

    public async Task Insert(string table, JsonNode rows)
    {
        using var req = await Rest(HttpMethod.Post, table, rows);
        // PostgREST sends no body back; Send then returns an empty string.
        req.Headers.Add("Prefer", "return=minimal");
        await Send(req);
    }

    public async Task Update(string table, string filter, JsonObject columns)
    {
        // filter is appended as-is, so the caller must supply a URL-encoded PostgREST filter.
        using var req = await Rest(HttpMethod.Patch, table + "?" + filter, columns);
        req.Headers.Add("Prefer", "return=minimal");
        await Send(req);
    }

    public async Task Delete(string table, string filter)
    {
        using var req = await Rest(HttpMethod.Delete, table + "?" + filter, null);
        req.Headers.Add("Prefer", "return=minimal");
        await Send(req);
    }

    private async Task<HttpRequestMessage> Rest(HttpMethod method, string path, JsonNode body)
    {
        // The caller owns the returned request and disposes it.
        var req = new HttpRequestMessage(method, url + "/rest/v1/" + path);
        req.Headers.Add("apikey", anonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token() ?? anonKey);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return req;
    }

    // ── Storage ──
    public string PublicUrl(string bucket, string path) => $"{url}/storage/v1/object/public/{bucket}/{path}";

    public async Task Upload(string bucket, string path, byte[] data, string contentType, int? cacheSeconds = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{url}/storage/v1/object/{bucket}/{path}");
        req.Headers.Add("apikey", anonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token() ?? anonKey);
        // Uploading to a path that already exists fails rather than replacing the object.
        req.Headers.Add("x-upsert", "false");
        // Optional cache lifetime: objects are never overwritten (x-upsert false), so a
        // long cache cannot serve a stale picture.
        if (cacheSeconds is { } age) req.Headers.TryAddWithoutValidation("cache-control", $"max-age={age}");
        req.Content = new ByteArrayContent(data);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        await Send(req);
    }

    public async Task Remove(string bucket, string path)
    {
        // Removal is a DELETE on the bucket, with the object path sent in the JSON "prefixes"
        // list.
        using var req = new HttpRequestMessage(HttpMethod.Delete, url + "/storage/v1/object/" + bucket);
        req.Headers.Add("apikey", anonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token() ?? anonKey);
        req.Content = new StringContent(new JsonObject { ["prefixes"] = new JsonArray(path) }.ToJsonString(), Encoding.UTF8, "application/json");
        await Send(req);
    }

    // Reads or writes a backend file under the CURRENT session's bearer; without a session
    // it fails as not signed in. The server may answer with JSON or raw bytes, so the
    // caller gets the bytes and parses them itself.
    public async Task<byte[]> SessionFile(HttpMethod method, string fileUrl, byte[] body = null, string contentType = null)
    {
        using var req = new HttpRequestMessage(method, fileUrl);
        // There is no anon-key fallback and no apikey header here. Without a session it throws 401
        // before any network call.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            await Token() ?? throw new ApiException(401, "not_signed_in", "not signed in"));
        if (body != null) { req.Content = new ByteArrayContent(body); req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream"); }
        HttpResponseMessage res;
        try { res = await http.SendAsync(req); }
        catch (HttpRequestException x) { throw new ApiException(0, "offline", x.Message); }
        catch (TaskCanceledException x) { throw new ApiException(0, "offline", x.Message); }
        using (res)
        {
            if (res.IsSuccessStatusCode) return await res.Content.ReadAsByteArrayAsync();
            var status = (int)res.StatusCode; var text = await res.Content.ReadAsStringAsync();
            throw Error(status, text);
        }
    }

    // ── Transport ──
    private async Task<string> Send(HttpRequestMessage req)
    {
        HttpResponseMessage res;
        // Connection failures and timeouts both become status 0, which ErrorKeys and Restore read
        // as offline.
        try { res = await http.SendAsync(req); }
        catch (HttpRequestException x) { throw new ApiException(0, "offline", x.Message); }
        catch (TaskCanceledException x) { throw new ApiException(0, "offline", x.Message); }
        using (res)
        {
            // The body is read before the status check so that an error can carry it.
            var text = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode) return text;
            throw Error((int)res.StatusCode, text);
        }
    }

    private static ApiException Error(int status, string body)
    {
        // PostgREST sends { code, message }, Auth sends { error_code, error, msg }.
        string code = null, message = body;
        try
        {
            // A non-object or non-JSON body, such as an HTML error page, leaves code null and
            // message as the raw body.
            if (JsonNode.Parse(body) is JsonObject o)
            {
                code = Str(o, "error_code") ?? Str(o, "code") ?? Str(o, "error");
                message = Str(o, "msg") ?? Str(o, "message") ?? Str(o, "error_description") ?? body;
            }
        }
        catch (JsonException) { }
        // A bare 429 gets the Auth rate-limit code, so OfAuth reports it as rate limited.
        if (status == 429 && code == null) code = "over_request_rate_limit";
        return new ApiException(status, code, message);
    }

    private static string Str(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var v) && v is JsonValue j && j.TryGetValue<string>(out var s) ? s : null;
}

// Maps a failure to a message key, never a message: say what happened, never why.
public static class ErrorKeys
{
    public static string Of(Exception e)
    {
        // A message that is already a message key passes through unchanged.
        if (e.Message.StartsWith("workshop.", StringComparison.Ordinal)
            || e.Message.StartsWith("clients.", StringComparison.Ordinal)
            || e.Message.StartsWith("agenda.", StringComparison.Ordinal)) return e.Message;
        if (e is ApiException a)
        {
            if (a.Status == 0) return "workshop.error.offline";
            if (a.Message.Contains("too many requests", StringComparison.OrdinalIgnoreCase)) return "workshop.error.tooMany";
        }
        return "workshop.error.generic";
    }

    // Sign-in failures, keyed by the Auth error code: expired, consumed or mistyped codes
    // say "wrong", distinct from "failed" for the send path.
    public static string OfAuth(Exception e, bool sending)
    {
        if (e is not ApiException a) return sending ? "native.auth.error.sendFailed" : "native.auth.error.wrongCode";
        if (a.Status == 0) return "native.auth.error.offline";
        switch (a.Code)
        {
            case "otp_expired": return "native.auth.error.wrongCode";
            case "over_request_rate_limit":
            case "over_email_send_rate_limit":
            case "over_sms_send_rate_limit":
                return "native.auth.error.rateLimited";
            // During verify this falls through to the 429 check and then to "wrongCode".
            case "validation_failed": if (sending) return "native.auth.error.invalidContact"; break;
            case "email_provider_disabled":
            case "provider_disabled":
            case "otp_disabled":
            case "signup_disabled":
                return "native.auth.error.methodUnavailable";
            case "user_banned": return "native.auth.error.blocked";
        }
        // Catches a 429 whose code is not listed above.
        if (a.Status == 429) return "native.auth.error.rateLimited";
        return sending ? "native.auth.error.sendFailed" : "native.auth.error.wrongCode";
    }

    // A failed password sign-in gets its own wording: a rejected pair is reported as
    // "those details were not recognised", without saying whether the account exists.
    public static string OfPassword(Exception e)
    {
        if (e is ApiException a)
        {
            if (a.Status == 0) return "workshop.error.offline";
            // Auth sends invalid_credentials for every rejection of the pair: a wrong password, no such account, or an unconfirmed
            // email are all the same response, so this names what is then true.
            if (a.Code is "invalid_credentials" or "invalid_grant" || a.Message.Contains("credentials", StringComparison.OrdinalIgnoreCase))
                return "workshop.password.wrong";
            // Checked after the credentials test, so a message containing both words still reads
            // as "wrong".
            if (a.Message.Contains("same", StringComparison.OrdinalIgnoreCase)) return "workshop.password.same";
            if (a.Code == "weak_password") return "workshop.password.short";
        }
        return "workshop.error.generic";
    }
}

// One row pairing a client vehicle with its colour.
public sealed class ColourRow
{
    public string ClientVehicleId { get; set; } = "";
    public string Colour { get; set; } = "";
}
