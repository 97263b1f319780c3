using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TeltaLix.Talleres.Core;

// Translated interface texts, read from each language's Resources.resw.
// English is the fallback for every key a language lacks, and a key missing
// everywhere comes out as its own name.
public sealed class Strings
{
    // Resource folder per supported language.
    public static readonly IReadOnlyDictionary<string, string> Folders = new Dictionary<string, string>
    {
        ["en"] = "en-US",
        ["es"] = "es-UY",
        ["pt"] = "pt-BR",
        ["de"] = "de-DE",
    };

    public string Language { get; }
    public CultureInfo Culture { get; }

    private readonly Dictionary<string, string> texts;
    private readonly Dictionary<string, string> english;

    private Strings(
        string language,
        Dictionary<string, string> texts,
        Dictionary<string, string> english,
        CultureInfo culture)
    {
        Language = language;
        this.texts = texts;
        this.english = english;
        Culture = culture;
    }

    public bool Has(string key) => texts.ContainsKey(key) || english.ContainsKey(key);

    // Looks up a key and fills its {{name}} placeholders; a placeholder with
    // no matching argument is left as it stands.
    public string T(string key, params (string Name, object Value)[] args)
    {
        var raw = texts.TryGetValue(key, out var value)
            ? value
            : english.TryGetValue(key, out var fb) ? fb : key;

        if (args.Length == 0)
        {
            return raw;
        }

        // Names are \w+ and may have spaces inside the braces, so "{{ count }}" with ("count", 3)
        // yields "3". The first argument with a matching name wins, and a null value becomes
        // empty.
        return Regex.Replace(raw, @"\{\{\s*(\w+)\s*\}\}", m =>
        {
            foreach (var (name, argValue) in args)
            {
                if (name == m.Groups[1].Value)
                {
                    return Convert.ToString(argValue, Culture) ?? "";
                }
            }
            return m.Value;
        });
    }

    // "Fri 25"
    public string DayShort(DateTime d) =>
        Capital(d.ToString("ddd", Culture).TrimEnd('.')) + " " + d.Day.ToString(Culture);

    public string WeekdayShort(DateTime d) =>
        Capital(d.ToString("ddd", Culture).TrimEnd('.'));

    // A bare weekday name; isoDay runs from 1 (Monday) to 7 (Sunday).
    public string Weekday(int isoDay) =>
        Capital(Culture.DateTimeFormat.GetDayName((DayOfWeek)(isoDay % 7)));

    // Day and month, no weekday.
    public string DayMonth(DateTime d) =>
        d.ToString(Language == "en" ? "MMM d" : "d MMM", Culture).TrimEnd('.')
        .Replace(". ", " ");

    public string Time(DateTime d) => d.ToString(Culture.DateTimeFormat.ShortTimePattern, Culture);

    // When(d) with a lowercase first letter, for use inside a sentence.
    public string WhenInSentence(DateTime d)
    {
        var s = When(d);
        return s.Length == 0 ? "" : char.ToLower(s[0], Culture) + s[1..];
    }

    public string When(DateTime d) => $"{WeekdayShort(d)} {DayMonth(d)}, {Time(d)}";

    public string Capital(string s)
    {
        if (s.Length == 0)
        {
            return s;
        }

        return char.ToUpper(s[0], Culture) + s[1..];
    }

    public static Strings Load(string root, string language, CultureInfo ui)
    {
        // An unsupported code becomes English here, so the Folders lookups below cannot miss.
        if (!Folders.ContainsKey(language))
        {
            language = "en";
        }

        var english = Read(Path.Combine(root, Folders["en"], "Resources.resw"));
        // For English both dictionaries are one instance, so the fallback adds nothing.
        var texts = language == "en"
            ? english
            : Read(Path.Combine(root, Folders[language], "Resources.resw"));

        // The display culture is the user's own when it speaks the chosen
        // language, otherwise the language's folder culture.
        var culture = ui.TwoLetterISOLanguageName == language && !ui.IsNeutralCulture
            ? ui
            : CultureInfo.GetCultureInfo(Folders[language]);

        return new Strings(language, texts, english, culture);
    }

    // The supported two-letter code for a UI culture; anything else is English.
    public static string LanguageOf(CultureInfo ui) =>
        Folders.ContainsKey(ui.TwoLetterISOLanguageName) ? ui.TwoLetterISOLanguageName : "en";

    public static Dictionary<string, string> Read(string path)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);

        // A missing file yields an empty table, and lookups then fall back to English or the key.
        if (!File.Exists(path))
        {
            return dict;
        }

        // PreserveWhitespace: the spaces inside a value are part of the text.
        var root = XDocument.Load(path, LoadOptions.PreserveWhitespace).Root;

        // Entries lacking a name or a value are skipped, and a repeated name keeps its last value.
        foreach (var data in root?.Elements("data") ?? [])
        {
            var key = data.Attribute("name")?.Value;
            var value = data.Element("value")?.Value;

            if (key is not null && value is not null)
            {
                dict[key] = value;
            }
        }

        return dict;
    }
}
