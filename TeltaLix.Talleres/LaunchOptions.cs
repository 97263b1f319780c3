using System.Text.RegularExpressions;

namespace TeltaLix.Talleres;

/// <summary>
/// What the command line asks of the window: <c>--theme light|dark|system</c>, <c>--page NAME</c>
/// (a page the shell opens on) and <c>--size WIDTHxHEIGHT</c>. An option that does not parse is left unset.
/// </summary>
public sealed record LaunchOptions(string? Theme, string? Page, (int Width, int Height)? Size)
{
    // The names ShellPage switches on.
    private static readonly string[] Pages =
    [
        "home", "agenda", "gantt", "book", "appointment", "clients", "newclient", "client", "inshop", "history",
        "historico", "devices", "dispositivos", "worklog", "homelists", "settings", "help",
    ];

    public static LaunchOptions Parse(IReadOnlyList<string> args)
    {
        var list = args.ToList();
        string? Value(string flag)
        {
            var i = list.IndexOf(flag);
            // Uses the first occurrence of the flag; a flag given as the last argument has no
            // value.
            return i >= 0 && i + 1 < list.Count ? list[i + 1] : null;
        }

        // Matching is exact and case-sensitive; any other value leaves Theme null.
        var theme = Value("--theme") is { } t && t is "light" or "dark" or "system" ? t : null;
        var page = Value("--page") is { } p && Pages.Contains(p) ? p : null;
        // Takes 2–5 digits on each side with a lowercase x, as in "1280x800". Five digits can't
        // overflow int.Parse.
        var size = Regex.Match(Value("--size") ?? "", @"^(\d{2,5})x(\d{2,5})$");
        return new LaunchOptions(theme, page,
            size.Success ? (int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value)) : null);
    }
}
