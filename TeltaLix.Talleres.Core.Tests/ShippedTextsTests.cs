/*
 * Checks that every text key the app reads has a non-blank English text. It scans the app's C# and
 * XAML sources with regular expressions, adds the keys the code builds from rule lists and
 * constants, and looks each one up in the shipped English strings. It also checks that every x:Uid
 * in the XAML has at least one property entry in the matching resw file. The repository root is
 * found by walking up from the test binary's folder, so the source tree must sit above the build
 * output.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TeltaLix.Talleres.Core.Tests;

// The app's shipped English texts against the keys its code reads.
public class ShippedTextsTests
{
    /// <summary>
    /// Resolved once per test run, when the class is first touched. App is the app project folder
    /// that both scans start from.
    /// </summary>
    static readonly string Repo = FindRepo(new DirectoryInfo(AppContext.BaseDirectory));
    static readonly string App = Path.Combine(Repo, "TeltaLix.Talleres");

    /// <summary>
    /// Climbs parent folders until one contains a TeltaLix.Talleres folder. If no ancestor has it,
    /// the recursion reaches the drive root, whose Parent is null, and the static initialisation
    /// throws.
    /// </summary>
    static string FindRepo(DirectoryInfo d) => Directory.Exists(Path.Combine(d.FullName, "TeltaLix.Talleres")) ? d.FullName : FindRepo(d.Parent!);

    /// <summary>
    /// Joins every matching file under dir, searched recursively, into one text. Any path with a
    /// bin or obj segment is skipped, with either slash style, so build outputs are not scanned.
    /// </summary>
    static string Source(string dir, string pattern) => string.Join("\n", Directory
        .EnumerateFiles(dir, pattern, SearchOption.AllDirectories)
        .Where(f => !Regex.IsMatch(f, @"[\\/](bin|obj)[\\/]")).Select(File.ReadAllText));

    /// <summary>
    /// Yields capture group 1 of each match, so every pattern passed in must put the key in its
    /// first group.
    /// </summary>
    static IEnumerable<string> Found(string text, string pattern) => Regex.Matches(text, pattern).Select(m => m.Groups[1].Value);

    [Fact]
    public void EveryKeyTheAppReadsHasAnEnglishText()
    {
        var code = Source(App, "*.cs");
        var xaml = Source(App, "*.xaml");
        // The code pattern takes any quoted literal that starts lowercase and has at least one
        // dotted segment, such as "agenda.status.x". File names of that shape, like
        // "settings.json", are then dropped by extension.
        var keys = Found(code, "\"([a-z][A-Za-z]*(?:\\.[A-Za-z0-9_]+)+)\"")
            .Where(k => !Regex.IsMatch(k, @"\.(json|dat|dll|ico|png|log)$"))
            .Concat(Found(xaml, @"\{\w+:L Key=([\w.]+)\}"))
            .Concat(Found(File.ReadAllText(Path.Combine(Repo, "TeltaLix.Talleres.Core", "SupabaseClient.cs")), "\"((?:workshop|native)\\.[\\w.]+)\""))
            // the keys the code builds from parts
            .Concat(Rules.WorkshopServices.Select(x => "workshop.service." + x))
            .Concat(Rules.BodyTypes.Select(x => "native.vehicle.bodyType." + x))
            .Concat(Enumerable.Range(0, 10).Select(i => "native.vehicle.colorFamily" + i))
            .Concat(typeof(AppointmentStatus).GetFields().Select(f => "agenda.status." + f.GetValue(null)))
            .Concat(new[] { "body", "mechanical" }.Select(a => "work.area." + a))
            .Concat(Rules.BodySteps.Concat(Rules.MechanicalSteps).Select(x => "work.step." + x))
            .Concat(Found(code, "\\(\"(\\w+)\", \"\\\\u[0-9A-F]{4}\"\\)").SelectMany(id => new[] { $"manual.{id}.title", $"manual.{id}.lead" }))
            .ToHashSet();

        // Per StringsTests, a missing key comes back as the key itself, so this one check catches
        // both absent and blank English texts.
        var s = Strings.Load(Path.Combine(App, "Strings"), "en", CultureInfo.GetCultureInfo("en-US"));
        Assert.Empty(keys.Where(k => s.T(k) == k || s.T(k).Trim().Length == 0));
        // Guards the manual-topic pattern: if it matched nothing, the emptiness check above would
        // pass without testing those keys.
        Assert.Contains("manual.windowsUpdate.lead", keys);   // the topics were found

        // x:Uid reads a property of its own name (agenda_new.Label) from the PRI.
        var uids = Found(xaml, "x:Uid=\"([\\w/]+)\"").ToList();
        // A "Devices/" uid is looked up in Devices.resw with its eight-character prefix cut off.
        // Any other uid is looked up in Resources.resw. Either way, some key must start with the
        // uid plus a dot, as in agenda_new.Label.
        var devices = Strings.Read(Path.Combine(App, "Strings", "en-US", "Devices.resw"));
        Assert.Empty(uids.Where(u => !(u.StartsWith("Devices/")
            ? devices.Keys.Any(k => k.StartsWith(u[8..] + "."))
            : Strings.Read(Path.Combine(App, "Strings", "en-US", "Resources.resw")).Keys.Any(k => k.StartsWith(u + ".")))));
    }
}
