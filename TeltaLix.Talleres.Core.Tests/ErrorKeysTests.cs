/*
 * Pins how ErrorKeys turns exceptions into localisation keys. Of covers general failures, OfAuth
 * covers the one-time code flow, where the same error can mean different things when sending or
 * verifying, and OfPassword covers password changes. ApiException carries the HTTP status and the
 * server's code, and status 0 with code offline maps to an offline key in all three.
 */
namespace TeltaLix.Talleres.Core.Tests;

public class ErrorKeysTests
{
    /// <summary>
    /// The message defaults to x because most cases hinge on status and code; cases that depend on
    /// the text pass it explicitly.
    /// </summary>
    static ApiException Api(int status, string code, string message = "x") => new(status, code, message);

    [Fact]
    public void OfPassesAppKeysAndMapsTheServersFailures()
    {
        // An InvalidOperationException whose message is already a key passes that message through
        // as the result.
        Assert.Equal("workshop.password.short", ErrorKeys.Of(new InvalidOperationException("workshop.password.short")));
        Assert.Equal("agenda.endBeforeStart", ErrorKeys.Of(new InvalidOperationException("agenda.endBeforeStart")));
        Assert.Equal("workshop.error.offline", ErrorKeys.Of(Api(0, "offline")));
        // 429 maps to tooMany even with an empty code, while a 500 and an IOException fall back to
        // generic.
        Assert.Equal("workshop.error.tooMany", ErrorKeys.Of(Api(429, "", "Too Many Requests")));
        Assert.Equal("workshop.error.generic", ErrorKeys.Of(Api(500, "", "boom")));
        Assert.Equal("workshop.error.generic", ErrorKeys.Of(new IOException("disk")));
    }

    [Fact]
    public void OfAuthTellsSendingFromVerifying()
    {
        // Without a recognisable server code, the key depends on the step: sendFailed while
        // sending, wrongCode while verifying.
        Assert.Equal("native.auth.error.sendFailed", ErrorKeys.OfAuth(new Exception(), sending: true));
        Assert.Equal("native.auth.error.wrongCode", ErrorKeys.OfAuth(new Exception(), sending: false));
        Assert.Equal("native.auth.error.offline", ErrorKeys.OfAuth(Api(0, "offline"), true));
        Assert.Equal("native.auth.error.wrongCode", ErrorKeys.OfAuth(Api(403, "otp_expired"), false));
        Assert.Equal("native.auth.error.rateLimited", ErrorKeys.OfAuth(Api(400, "over_email_send_rate_limit"), true));
        // validation_failed also depends on the step: it is invalidContact while sending and
        // wrongCode when verifying.
        Assert.Equal("native.auth.error.invalidContact", ErrorKeys.OfAuth(Api(400, "validation_failed"), true));
        Assert.Equal("native.auth.error.wrongCode", ErrorKeys.OfAuth(Api(400, "validation_failed"), false));
        Assert.Equal("native.auth.error.methodUnavailable", ErrorKeys.OfAuth(Api(422, "signup_disabled"), true));
        Assert.Equal("native.auth.error.blocked", ErrorKeys.OfAuth(Api(403, "user_banned"), false));
        // A 429 is rateLimited whatever its code; an unknown code with 500 while sending falls
        // back to sendFailed.
        Assert.Equal("native.auth.error.rateLimited", ErrorKeys.OfAuth(Api(429, "other"), false));
        Assert.Equal("native.auth.error.sendFailed", ErrorKeys.OfAuth(Api(500, "other"), true));
    }

    [Fact]
    public void OfPasswordNamesRejectedPairsSameAndWeakPasswords()
    {
        Assert.Equal("workshop.error.offline", ErrorKeys.OfPassword(Api(0, "offline")));
        Assert.Equal("workshop.password.wrong", ErrorKeys.OfPassword(Api(400, "invalid_credentials")));
        // A null code with the login failure message still maps to wrong, and an empty code with
        // the same-password message maps to same, so the text is read when the code is missing.
        Assert.Equal("workshop.password.wrong", ErrorKeys.OfPassword(Api(400, null!, "Invalid login credentials")));
        Assert.Equal("workshop.password.same", ErrorKeys.OfPassword(Api(422, "", "Password is the same as before")));
        Assert.Equal("workshop.password.short", ErrorKeys.OfPassword(Api(422, "weak_password")));
        Assert.Equal("workshop.error.generic", ErrorKeys.OfPassword(Api(500, "unexpected")));
        // A plain Exception is generic even though its message mentions credentials.
        Assert.Equal("workshop.error.generic", ErrorKeys.OfPassword(new Exception("credentials")));
    }
}
