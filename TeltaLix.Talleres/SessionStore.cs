/*
 * Keeps the login session and the device preferences in AppState.DataFolder across restarts. The
 * session is JSON sealed with Windows DPAPI for the current user, while preferences are stored as
 * plain JSON. Every read and write catches I/O, access, crypto and (when reading) JSON failures,
 * so a bad session file loads as null and bad preferences load as defaults.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeltaLix.Talleres.Core;

namespace TeltaLix.Talleres;

/// <summary>The session persisted across restarts, sealed with DPAPI. Reads and
/// writes are best-effort: a session that can't be read simply means a fresh
/// login.</summary>
public sealed class SessionStore : ISessionStore
{
    /// <summary>
    /// The same entropy goes to Protect and Unprotect, and CurrentUser scope binds the file to one
    /// Windows user, so a file from another user or other entropy fails to unprotect and counts as
    /// no session.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TeltaLix Talleres session");
    private static string FilePath => Path.Combine(AppState.DataFolder, "session.dat");

    public Session? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // The file is unsealed before it is deserialized, so tampered or foreign bytes fail at
            // this step rather than in the JSON parser.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Session>(plain, Core.Json.Options);
        }
        catch (Exception e) when (e is IOException or CryptographicException
            or JsonException or UnauthorizedAccessException)
        {
            Log.Write($"session: {e.Message}");
            return null;
        }
    }

    public void Save(Session? session)
    {
        try
        {
            // Passing null is how a session is cleared: the file is deleted rather than rewritten.
            if (session is null)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }

            Directory.CreateDirectory(AppState.DataFolder);
            var json = JsonSerializer.SerializeToUtf8Bytes(session, Core.Json.Options);
            // Only the sealed bytes ever reach disk; the plain JSON stays in memory.
            File.WriteAllBytes(FilePath,
                ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is IOException or CryptographicException
            or UnauthorizedAccessException)
        {
            Log.Write($"session: {e.Message}");
        }
    }
}

/// <summary>Device preferences, kept in local storage only.</summary>
public sealed class Preferences
{
    public string Theme { get; set; } = "system";

    public string AgendaView { get; set; } = "calendar";

    public List<string> WeekStates { get; set; } = new() { "scheduled", "in_shop", "done" };

    /// <summary>The shop this device works.</summary>
    public string? ShopId { get; set; }

    public string? DeviceDay { get; set; }

    public DateTime? LastUsed { get; set; }

    private static string FilePath => Path.Combine(AppState.DataFolder,
        "preferences.json");

    public static Preferences Load()
    {
        try
        {
            // This uses the serializer's default options, not Core.Json.Options, so names stay as
            // declared. Properties missing from the file keep their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Preferences>(
                    File.ReadAllText(FilePath)) ?? new Preferences();
        }
        catch (Exception e) when (e is IOException or JsonException
            or UnauthorizedAccessException)
        {
        }
        return new Preferences();
    }

    /// <summary>
    /// Save failures are dropped without logging, unlike session failures.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppState.DataFolder);
            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(FilePath, json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
