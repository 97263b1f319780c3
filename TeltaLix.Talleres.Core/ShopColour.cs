using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TeltaLix.Talleres.Core;

// Maps a car colour to a swatch from a fixed palette of ten rows by ten steps:
// a hex code snaps to the nearest cell, and a free-text label is read word by
// word in English, Spanish, Portuguese or German.
//
// Invariant culture: these words and hex digits are never a culture's problem
// (Turkish dotted i, German ß, Azeri).
public static class ShopColour
{
    // Row 0 is grey; every other row is a hue at 70% saturation.
    private static readonly double?[] Hues =
        { null, 0, 24, 50, 120, 165, 195, 220, 270, 330 };

    /// <summary>
    /// Step 0 is the lightest and step 9 the darkest, so a higher step means a darker swatch.
    /// </summary>
    private static readonly double[] Lightness = { 92, 82, 70, 58, 46, 36, 26, 18, 11, 5 };

    /// <summary>
    /// Built once when the type initialises: ten rows of ten lowercase "#rrggbb" strings. Row 0
    /// uses saturation 0, so its hue does not matter. For example, lightness 92 at saturation 0
    /// gives "#ebebeb".
    /// </summary>
    public static readonly string[][] Palette = Hues
        .Select(h => Lightness
            .Select(l => h is { } hue ? HslToHex(hue, 70, l) : HslToHex(0, 0, l))
            .ToArray())
        .ToArray();

    // word -> (row, step)
    private static readonly Dictionary<string, (int Hue, int Lightness)> Words = Build(
        (0, 3, "gris grey gray grau cinza cinzento plomo plomizo"),
        (0, 7, "grafito graphite antracita anthrazit antracite"),
        (0, 1, "plata plateado silver prata prateado silber argento"),
        (0, 0, "blanco blanca white branco branca weiss blanc"),
        (0, 9, "negro negra black preto preta schwarz noir"),
        (1, 4, "rojo roja red vermelho vermelha rot colorado rubi ruby"),
        (1, 6, "bordo bordeaux bordeos granate burgundy vino vinho weinrot"),
        (7, 4, "azul blue blau"),
        (7, 7, "marino navy marinho marineblau"),
        (6, 3, "celeste sky himmelblau"),
        (4, 4, "verde green grun gruen"),
        (3, 3, "amarillo amarela amarelo yellow gelb"),
        (2, 3, "naranja naranjado orange laranja"),
        (2, 5, "marron cafe brown castanho braun chocolate bronce bronze"),
        (2, 1, "beige beis bege arena sand sable"),
        (3, 0, "crema cream creme marfil ivory elfenbein"),
        (3, 4, "dorado gold golden dourado oro"),
        (3, 1, "champagne champan champanhe champagner"),
        (8, 4, "violeta violet violett purple roxo lila morado purpura lilac"),
        (9, 3, "rosa rosado pink magenta fucsia"),
        (5, 4, "turquesa turquoise turkis teal"),
        (5, 6, "petroleo petrol")
    );

    private static readonly HashSet<string> Darker =
        new(new[] { "oscuro", "oscura", "dark", "dunkel", "escuro", "escura" });

    private static readonly HashSet<string> Lighter =
        new(new[] { "claro", "clara", "light", "hell" });

    public sealed record Swatch(
        string? Hex,
        string? Label, // the shop's own text, to print next to the chip
        int Family     // which of the ten rows it came from
    );

    // ----- public ------------------------------------------------------------

    // An exact app code wins; otherwise the shop's label is parsed, and a
    // label that is itself a hex code is not printed.
    public static Swatch? Pick(string? appHex, string? shopText)
    {
        if (Cell(appHex) is var exact && exact.HasValue)
        {
            return new Swatch(Palette[exact.Value.Family][exact.Value.Step], null, exact.Value.Family);
        }

        var namedHex = FromName(shopText);
        // namedHex is always a palette cell, so Cell finds it at distance zero and returns its
        // row. If two rows hold the same hex, the first row wins.
        if (namedHex is null || Cell(namedHex) is not { } found)
        {
            return null;
        }

        var label = (shopText ?? "").Trim();
        // A label that is only a hex code says nothing the chip doesn't already show.
        return new Swatch(namedHex, label.StartsWith('#') ? null : label, found.Family);
    }

    // The palette cell nearest to a six-digit hex code, by RGB distance.
    public static (int Family, int Step)? Cell(string? hex)
    {
        var body = (hex ?? "").Trim().TrimStart('#');
        // The length check rejects "#fff" shorthand and keeps the value within 0xFFFFFF, so it
        // fits in an int.
        if (body.Length != 6 || !int.TryParse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }

        // For "#3366cc", r = 51, g = 102, b = 204.
        var r = (rgb >> 16) & 255;
        var g = (rgb >> 8) & 255;
        var b = rgb & 255;

        var best = (0, 0);
        var bestDist = long.MaxValue;

        for (var fam = 0; fam < Palette.Length; fam++)
        {
            for (var step = 0; step < Palette[fam].Length; step++)
            {
                // [1..] drops the leading '#' that HslToHex always writes.
                var cell = int.Parse(Palette[fam][step][1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var dr = r - ((cell >> 16) & 255);
                var dg = g - ((cell >> 8) & 255);
                var db = b - (cell & 255);
                // The largest distance is 3 × 255² = 195075, which fits in an int. The strict <
                // below keeps the first cell in row order on a tie.
                long dist = dr * dr + dg * dg + db * db;

                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = (fam, step);
                }
            }
        }

        // Once the code parses, a cell is always found.
        return best;
    }

    // The last named colour wins, shade words adjust whatever lands; anything
    // unrecognised comes back null rather than invented.
    public static string? FromName(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            return null;
        }

        if (t.StartsWith('#'))
        {
            return Cell(t) is var c && c.HasValue ? Palette[c.Value.Family][c.Value.Step] : null;
        }

        (int Hue, int Lightness)? hit = null;
        var nudge = 0;
        var word = new StringBuilder();

        // Words are runs of a-z after folding; a trailing space closes the
        // last word.
        foreach (var ch in Fold(t) + " ")
        {
            // After folding, digits, punctuation and any non-Latin letter all end a word, so
            // "azul/oscuro" reads as two words.
            if (ch is >= 'a' and <= 'z')
            {
                word.Append(ch);
                continue;
            }

            if (word.Length == 0)
            {
                continue;
            }

            var w = word.ToString();
            word.Clear();

            if (Words.TryGetValue(w, out var named))
            {
                // A later colour word replaces an earlier one. Shade words add up wherever they
                // appear, so "azul oscuro" gives row 7, step 6.
                hit = named;
            }
            else if (Darker.Contains(w))
            {
                nudge += 2;
            }
            else if (Lighter.Contains(w))
            {
                nudge -= 2;
            }
        }

        // The clamp keeps "blanco claro" at step 0 and "negro oscuro" at step 9.
        return hit is { } h ? Palette[h.Hue][Math.Clamp(h.Lightness + nudge, 0, 9)] : null;
    }

    // Lowercase, decompose, drop combining marks, and spell ß as ss.
    private static string Fold(string s)
    {
        // FormD splits "ü" into "u" plus a combining mark. It leaves "ß" intact, which is why the
        // Replace below exists: "weiß" becomes "weiss" and "grün" becomes "grun".
        var nfd = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var keep = new StringBuilder();

        foreach (var ch in nfd)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                keep.Append(ch);
            }
        }

        return keep.ToString().Replace("ß", "ss");
    }

    // ----- internals ---------------------------------------------------------

    private static Dictionary<string, (int Hue, int Lightness)> Build(
        params (int Hue, int Lightness, string Words)[] groups)
    {
        var dict = new Dictionary<string, (int Hue, int Lightness)>();
        foreach (var group in groups)
        {
            foreach (var w in group.Words.Split(' '))
            {
                // A word listed in two groups takes the later group's cell.
                dict[w] = (group.Hue, group.Lightness);
            }
        }

        return dict;
    }

    private static string HslToHex(double h, double s, double l)
    {
        var ld = l / 100;
        // a is half the chroma. At s = 0 it is 0, and every channel equals ld × 255.
        var a = s / 100 * Math.Min(ld, 1 - ld);

        int F(double n)
        {
            var d = (n + h / 30) % 12;
            var c = ld - a * Math.Max(Math.Min(Math.Min(d - 3, 9 - d), 1), -1);
            return (int)Math.Round(255 * c, MidpointRounding.AwayFromZero);
        }

        // F(0), F(8) and F(4) give red, green and blue; x2 writes them in lowercase.
        return $"#{F(0):x2}{F(8):x2}{F(4):x2}";
    }
}
