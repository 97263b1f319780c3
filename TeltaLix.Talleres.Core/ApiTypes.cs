/*
 * Holds an error that carries a numeric status and a string code next to its message, and a
 * session with access and refresh tokens, expiry values and the signed-in user.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TeltaLix.Talleres.Core;

// Types shared with the backend.
public sealed class ApiException : Exception
{
    public int Status { get; }
    public string Code { get; }

    public ApiException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }
}

public sealed class AuthUser
{
    public string Id { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
}

public sealed class Session
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";

    // Absolute expiry and lifetime, as they arrive.
    public long ExpiresAt { get; set; }
    public long ExpiresIn { get; set; }

    /// <summary>
    /// Defaults to an empty AuthUser, so a new Session has a user object whose Id is an empty
    /// string.
    /// </summary>
    public AuthUser User { get; set; } = new();
}
