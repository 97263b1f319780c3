/*
 * Runs Strings.Load against resw files written into a temporary folder unique to each test
 * instance. The folder holds an en-US set and an es-UY set. The tests cover fallback from Spanish
 * to English to the key, placeholder filling, the choice of a supported language, and
 * culture-based date formats.
 */
using System.Globalization;

namespace TeltaLix.Talleres.Core.Tests;

public sealed class StringsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "strings-" + Guid.NewGuid().ToString("N"));

    public StringsTests()
    {
        // The Spanish text puts spaces inside its braces; the test at the greet lookup expects it
        // still to be filled ("Hola Ana").
        Write("en-US", ("greet", "Hello {{name}}, {{other}}"), ("onlyEnglish", "Only here"), ("spaced", " two  spaces "));
        Write("es-UY", ("greet", "Hola {{ name }}"));
    }

    public void Dispose() => Directory.Delete(root, true);

    void Write(string folder, params (string Key, string Value)[] texts)
    {
        Directory.CreateDirectory(Path.Combine(root, folder));
        // Values go into the XML unescaped, so test texts must not contain < or &.
        var data = string.Concat(texts.Select(t => $"<data name=\"{t.Key}\" xml:space=\"preserve\"><value>{t.Value}</value></data>"));
        File.WriteAllText(Path.Combine(root, folder, "Resources.resw"), $"<?xml version=\"1.0\" encoding=\"utf-8\"?><root>{data}</root>");
    }

    [Fact]
    public void SpanishFallsBackToEnglishThenToTheKey()
    {
        var s = Strings.Load(root, "es", CultureInfo.GetCultureInfo("es-UY"));
        Assert.Equal("es", s.Language);
        Assert.Equal("Hola Ana", s.T("greet", ("name", "Ana")));
        Assert.Equal("Only here", s.T("onlyEnglish"));
        Assert.Equal("nowhere.key", s.T("nowhere.key"));
        Assert.True(s.Has("onlyEnglish"));
        Assert.False(s.Has("nowhere.key"));
    }

    [Fact]
    public void PlaceholdersWithoutAnArgumentStayAsTheyAre()
    {
        var s = Strings.Load(root, "en", CultureInfo.GetCultureInfo("en-US"));
        // A non-string argument is written out as text (3 becomes "3"). {{other}} has no argument
        // and is kept verbatim.
        Assert.Equal("Hello 3, {{other}}", s.T("greet", ("name", 3)));
        // Leading, trailing and doubled spaces survive the load.
        Assert.Equal(" two  spaces ", s.T("spaced"));
    }

    [Fact]
    public void AnUnsupportedLanguageIsEnglish()
    {
        // "fr" is not supported, so both the language and the culture fall back to English (en,
        // en-US).
        var s = Strings.Load(root, "fr", CultureInfo.GetCultureInfo("fr-FR"));
        Assert.Equal("en", s.Language);
        Assert.Equal("en-US", s.Culture.Name);
        Assert.Equal("Hello {{name}}, {{other}}", s.T("greet"));
        Assert.Equal("en", Strings.LanguageOf(CultureInfo.GetCultureInfo("fr-FR")));
        Assert.Equal("pt", Strings.LanguageOf(CultureInfo.GetCultureInfo("pt-BR")));
    }

    [Fact]
    public void DatesFollowTheCulture()
    {
        var s = Strings.Load(root, "en", CultureInfo.GetCultureInfo("en-GB"));
        // 11 December 2026 is a Friday.
        var at = new DateTime(2026, 12, 11, 15, 5, 0);
        Assert.Equal("Fri 11", s.DayShort(at));
        // Weekday numbers run Monday = 1 through Sunday = 7.
        Assert.Equal("Sunday", s.Weekday(7));
        Assert.Equal("Monday", s.Weekday(1));
        Assert.Equal("Dec 11", s.DayMonth(at));
        Assert.Equal("15:05", s.Time(at));
        Assert.Equal("Fri Dec 11, 15:05", s.When(at));
        // Only the leading day name is lower-cased for use inside a sentence.
        Assert.Equal("fri Dec 11, 15:05", s.WhenInSentence(at));
    }
}
