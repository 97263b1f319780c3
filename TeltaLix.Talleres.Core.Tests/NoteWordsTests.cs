/*
 * Covers completion of words in notes. The fragment that ends at the caret is matched against
 * known words, folding accents, following the fragment's capital and dropping repeats. The chosen
 * word then replaces the fragment, adding a space only where punctuation does not follow.
 * Suggestions appear only without a selection. The file also checks how pinned close-up photos are
 * numbered within a step.
 */
namespace TeltaLix.Talleres.Core.Tests;

public class NoteWordsTests
{
    [Fact]
    public void PartialWordIsTheWordEndingAtTheCaret()
    {
        // Returns the fragment's start and text: in a 13-character note with the caret at 13, ace
        // starts at 10; a hyphen and accented letters stay part of the word.
        Assert.Equal((10, "ace"), NoteWords.PartialWord("cambio de ace", 13));
        Assert.Equal((0, "anti-óx"), NoteWords.PartialWord("anti-óx", 7));
        // A caret in the middle of a word, or past the text's end, gives null.
        Assert.Null(NoteWords.PartialWord("cambio", 3));   // inside a word
        Assert.Null(NoteWords.PartialWord("cambio", 9));
    }

    [Fact]
    public void SuggestionsFoldAccentsKeepCapitalsAndDropRepeats()
    {
        string[] words = ["aceite", "Aceite", "ace", "acelerador", "agua", "aceitera", "acero"];
        // The fragment itself and the capitalised repeat are dropped; with no limit given only
        // three come back, and a one-letter fragment gives none.
        Assert.Equal(["aceite", "acelerador", "aceitera"], NoteWords.Suggestions("ace", words));
        // A capitalised fragment capitalises the suggestions, and the limit caps their count.
        Assert.Equal(["Aceite", "Acelerador"], NoteWords.Suggestions("Ace", words, limit: 2));
        // cam finds the accented word through folding; with an accented fragment the unaccented
        // variant is dropped as a repeat.
        Assert.Equal(["cámara"], NoteWords.Suggestions("cam", ["cámara"]));
        Assert.Equal(["cámara"], NoteWords.Suggestions("cám", ["cámara", "Camara"]));
        Assert.Empty(NoteWords.Suggestions("a", words));
    }

    [Fact]
    public void CompleteAddsASpaceUnlessPunctuationFollows()
    {
        // Returns the new text and caret. ace at 10..13 becomes aceite plus a space, caret 17; a
        // following period or space is kept instead of adding another.
        Assert.Equal(("cambio de aceite ", 17), NoteWords.Complete("cambio de ace", 13, "aceite"));
        Assert.Equal(("usar aceite.", 11), NoteWords.Complete("usar ace.", 8, "aceite"));
        Assert.Equal(("aceite más", 6), NoteWords.Complete("ace más", 3, "aceite"));
        Assert.Null(NoteWords.Complete("cambio", 3, "x"));
    }

    [Fact]
    public void AtSuggestsOnlyWithoutASelection()
    {
        string[] words = NoteWords.List("Refuerzo pedido, llega el viernes").ToArray();
        Assert.Equal(["Refuerzo"], NoteWords.At("se cambió el ref", 16, 0, words));
        // A three-character selection suppresses suggestions even though ref would match.
        Assert.Empty(NoteWords.At("se cambió el ref", 13, 3, words));
    }

    [Fact]
    public void DetailNumberCountsTheStepsPinnedCloseUps()
    {
        var t = DateTimeOffset.UnixEpoch;
        var first = new WorkPhoto { Id = "a", Step = "right", Detail = true, PinX = 0.2, CreatedAt = t.AddMinutes(1) };
        var second = new WorkPhoto { Id = "b", Step = "right", Detail = true, PinX = 0.6, CreatedAt = t.AddMinutes(2) };
        var elsewhere = new WorkPhoto { Id = "c", Step = "front", Detail = true, PinX = 0.1, CreatedAt = t };
        var wide = new WorkPhoto { Id = "d", Step = "right", CreatedAt = t };
        var unpinned = new WorkPhoto { Id = "e", Step = "right", Detail = true, CreatedAt = t };
        WorkPhoto[] all = [second, elsewhere, wide, first];
        // Only photos with Detail and a PinX count. They are numbered by CreatedAt within their
        // Step, so first is 1 and second is 2 although the array lists second first.
        Assert.Equal(1, NoteWords.DetailNumber(first, all));
        Assert.Equal(2, NoteWords.DetailNumber(second, all));
        Assert.Equal(1, NoteWords.DetailNumber(elsewhere, all));
        Assert.Null(NoteWords.DetailNumber(wide, all));
        Assert.Null(NoteWords.DetailNumber(unpinned, all));
    }
}
