namespace TeltaLix.Talleres.Core;

// The journal's auth, over the real client: one Supabase session shared by every platform.
public sealed class LiveAuth : IWorkshopAuth
{
    private readonly SupabaseClient c;
    public LiveAuth(SupabaseClient c)
    {
        this.c = c;
        // Server-side revocation announces itself rather than failing requests silently.
        c.SignedOut += () => SignedOut?.Invoke();
    }

    public event Action SignedOut;
    public string UserId => c.Session?.User.Id;
    /// <summary>
    /// Users without an email show their phone number instead; both are null when signed out.
    /// </summary>
    public string Email => c.Session?.User.Email ?? c.Session?.User.Phone;

    // A live session is only "restored" if the API accepts it.
    public async Task<bool> Restore() => await c.Restore() != null;

    // The address is trimmed and lower-cased here in the one sender, so every caller sends
    // what the server matches; the code itself is passed through unchanged.
    public Task SendCode(string email) => c.SendCode(email.Trim().ToLowerInvariant());
    /// <summary>
    /// Normalised exactly as in SendCode, so the address verified is the one the code went to.
    /// </summary>
    public Task VerifyCode(string email, string code) => c.VerifyCode(email.Trim().ToLowerInvariant(), code);

    // Email and password through the real Supabase session, the same token every other
    // request uses: there is no separate offline login that could disagree with it.
    public Task SignInWithPassword(string email, string password) =>
        c.SignInWithPassword(email.Trim().ToLowerInvariant(), password);

    public Task SetPassword(string password)
    {
        // Passwords shorter than eight characters are rejected before any request is sent.
        if (password.Length < 8) throw new InvalidOperationException("workshop.password.short");
        return c.SetPassword(password);
    }

    public Task SignOut() => c.SignOut();

    // The journal WebView signs into the backend from the app's own Supabase session:
    // this is that session, as base64url-encoded JSON, so logging in here logs the view
    // in too - no second login.
    public async Task<string> WebSession()
    {
        var s = await c.FreshSession(30);
        // Without a session there is nothing to hand over, so the caller gets null instead of a
        // payload.
        if (s == null) return null;
        // expires_in is clamped at zero, so a token already past ExpiresAt never reports a
        // negative lifetime.
        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["access_token"] = s.AccessToken,
            ["refresh_token"] = "windows-app",
            ["token_type"] = "bearer",
            ["expires_at"] = s.ExpiresAt,
            ["expires_in"] = Math.Max(0L, s.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            ["user"] = new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = s.User.Id,
                ["email"] = s.User.Email,
                ["aud"] = "authenticated",
                ["role"] = "authenticated",
            },
        }.ToJsonString();
        // Standard base64 becomes the URL-safe alphabet, with '+' as '-' and '/' as '_', and the
        // '=' padding is dropped.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
