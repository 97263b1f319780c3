using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// The pure arithmetic behind the authenticated device pulse, pinned here so
/// `dotnet test` keeps it true. Standard `Version.Major` is process identity
/// only; Windows rewrites it to 10 for an app without a compatibility manifest,
/// so `OsName` reads the kernel's real revision (Build) instead.
/// </summary>
public static class DeviceStats
{
    /// <summary>
    /// A pause this long means a new sitting, not one this morning and another
    /// tonight. It is what keeps "first of the day" meaningful.
    /// </summary>
    public static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Two reports this close apart are the same sitting, so a React effect that
    /// fires twice on mount cannot count one open as several.
    /// </summary>
    public static readonly TimeSpan SameStart = TimeSpan.FromSeconds(10);

    /// <summary>
    /// "TeltaLixTalleres/1.0 (Windows NT 10.0; ...)". The weekly roll-up counts
    /// the operating systems it finds in this string, so its canonical form lives
    /// here and nowhere else.
    /// </summary>
    public static string UserAgent(string version, Version os, Architecture arch) =>
        $"TeltaLixTalleres/{version} (Windows NT {os.Major}.{os.Minor}; {(arch == Architecture.Arm64 ? "ARM64" : "Win64; x64")})";

    /// <summary>
    /// True when this report opens a sitting after a long absence. A report with
    /// no previous time does not count.
    /// </summary>
    public static bool StartsSession(DateTimeOffset? awaySince, DateTimeOffset now) =>
        awaySince is { } since && now - since >= SessionGap;

    /// <summary>Windows 11 is 22000 and up, Windows 10 is everything older.</summary>
    public static string OsName(Version os) => os.Build >= 22000 ? "Windows 11" : "Windows 10";

    /// <summary>
    /// Falls back to "Computer" for null, blank or any name that fails the pattern; otherwise
    /// returns the trimmed name, so surrounding spaces never reach the report.
    /// </summary>
    public static string Model(string raw) =>
        raw is not null && ModelPattern.IsMatch(raw.Trim()) ? raw.Trim() : "Computer";

    /// <summary>Keep the ISO-3166 alpha-2 shape.</summary>
    public static string Region(string twoLetters) =>
        twoLetters is { Length: 2 } && Regex.IsMatch(twoLetters, "^[A-Za-z]{2}$")
            ? twoLetters.ToUpperInvariant()
            : "";

    /// <summary>
    /// The first character must be a letter or digit, and the whole name is 1 to 60 characters, so
    /// "HP ProBook 450 G8" passes and "-x" does not.
    /// </summary>
    private static readonly Regex ModelPattern = new(@"^[A-Za-z0-9][A-Za-z0-9 ,._()+/-]{0,59}$");

    /// <summary>
    /// Montevideo has no DST, so it is UTC-3 year-round. windows-latest carries
    /// both zone ids and no ICU, so the string conversion runs on either.
    /// </summary>
    private static readonly TimeZoneInfo? Montevideo =
        Find("America/Montevideo") ?? Find("Montevideo Standard Time");

    /// <summary>
    /// Only a missing or invalid zone yields null, so the lookup chain can try the next id and then
    /// the fixed UTC-3. Any other exception escapes the static initializer and makes the whole
    /// class unusable.
    /// </summary>
    private static TimeZoneInfo? Find(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Null sends MontevideoDay to the constant -3 hour offset.
            return null;
        }
    }

    /// <summary>"2025-06-08" in Montevideo, the day the weekly users card counts.</summary>
    public static string MontevideoDay(DateTimeOffset at) => (Montevideo is null
            ? at.ToOffset(TimeSpan.FromHours(-3))
            : TimeZoneInfo.ConvertTime(at, Montevideo))
        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>
/// The body for `PUT /me/device`.
/// </summary>
public sealed record DeviceReport(
    string Os, string Model, string AppVersion,
    string Region, string Language, string Theme, string ThemeSource, bool First);
