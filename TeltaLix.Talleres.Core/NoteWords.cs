using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeltaLix.Talleres.Core;

/// <summary>
/// Word autocomplete: suggests completions for the word being typed from words
/// you've used before.
/// </summary>
public static class NoteWords
{
    /// <summary>Splits stored text into its words.</summary>
    public static List<string> List(string source)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
        // it, so blank text gives an empty list.
        return source.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Strips accents so accent-insensitive matching works.</summary>
    public static string Fold(string s)
    {
        // FormD splits accented letters into base plus nonspacing marks, which \p{Mn} removes;
        // FormC then recomposes, so "Café" folds to "cafe".
        return Regex.Replace(s.ToLowerInvariant().Normalize(NormalizationForm.FormD), "\\p{Mn}+", "")
            .Normalize(NormalizationForm.FormC);
    }

    private static bool IsWordChar(char c)
    {
        return char.IsLetter(c) || c == '-';
    }

    /// <summary>
    /// The word the cursor is typing: start in the text and the partial word (null
    /// if the cursor isn't at the end of one). Hyphenated words count.
    /// </summary>
    public static (int start, string partial)? PartialWord(string text, int caret)
    {
        if (caret < 0 || caret > text.Length) return null;
        // A letter or hyphen under the caret means it is mid-word, so nothing is suggested.
        if (caret < text.Length && IsWordChar(text[caret])) return null;
        var i = caret;
        while (i > 0 && IsWordChar(text[i - 1])) i--;
        return (i, text.Substring(i, caret - i));
    }

    /// <summary>
    /// Completions for a partial word, in the order of the given words, capitalized
    /// when the typed word is, at most <paramref name="limit"/> (default 3).
    /// </summary>
    public static List<string> Suggestions(string partial, IReadOnlyList<string> words, int limit = 3)
    {
        var output = new List<string>();
        // One letter or none gives no suggestions.
        if (partial.Length < 2) return output;
        var folded = Fold(partial);
        // Only an uppercase first letter counts; a leading hyphen compares equal and reads as
        // lowercase.
        var capitalized = partial[0] != char.ToLowerInvariant(partial[0]);
        var seen = new HashSet<string>();
        foreach (var w in words)
        {
            var fw = Fold(w);
            // Folded prefix match, so "cafe" suggests "Café"; the typed word itself is skipped.
            if (!fw.StartsWith(folded, StringComparison.Ordinal) || fw == folded) continue;
            // Duplicates by folded form are dropped; the first one listed wins.
            if (!seen.Add(fw)) continue;
            output.Add(capitalized ? char.ToUpperInvariant(w[0]) + w.Substring(1) : w);
            // A limit of zero or below never equals the count, so every match is returned.
            if (output.Count == limit) break;
        }
        return output;
    }

    /// <summary>
    /// Replace the partial word with <paramref name="word"/> and a space to keep typing (or
    /// nothing more if there's already punctuation or a space under the cursor).
    /// Returns the new text and where the cursor lands.
    /// </summary>
    public static (string text, int caret)? Complete(string text, int caret, string word)
    {
        if (PartialWord(text, caret) is not var (start, _)) return null;
        var caught = caret < text.Length &&
            (char.IsWhiteSpace(text[caret]) || ".,;:!?)".Contains(text[caret]));
        var insert = word + (caught ? "" : " ");
        var newText = text.Substring(0, start) + insert + text.Substring(caret);
        // For "hola mu", caret 7 and "mundo": text becomes "hola mundo " and the caret lands at
        // 11.
        return (newText, start + insert.Length);
    }

    /// <summary>
    /// Suggestions for a text field's current state (the text, and the caret or
    /// selection), to show above it.
    /// </summary>
    public static List<string> At(string text, int selectionStart, int selectionLength,
                                  IReadOnlyList<string> words)
    {
        if (selectionLength != 0) return new List<string>();
        if (PartialWord(text, selectionStart) is not var (_, partial)) return new List<string>();
        return Suggestions(partial, words);
    }

    /// <summary>
    /// The detail number for a photo: its spot among the same step's
    /// detail photos, oldest first, numbering from 1. Null for photos that
    /// aren't pointing at something.
    /// </summary>
    public static int? DetailNumber(WorkPhoto photo, IEnumerable<WorkPhoto> all)
    {
        if (!photo.Detail || !photo.PinX.HasValue) return null;
        // Unpinned detail photos still take a number slot; OrderBy is stable, so equal times keep
        // input order.
        var same = all.Where(x => x.Step == photo.Step && x.Detail)
            .OrderBy(x => x.CreatedAt)
            .ToList();
        var i = same.FindIndex(x => x.Id == photo.Id);
        // A photo missing from the list gets null.
        if (i >= 0) return i + 1;
        return null;
    }
}
