using System.Text.RegularExpressions;

namespace ValvoLor;

/// <summary>
/// Autocorrect while typing and in smart formatting: swapped letters in common words, жи/ши, ча/ща, чу/щу,
/// a capital letter at the start of a sentence and spaces around punctuation. Returns the input when nothing changes.
/// </summary>
public static class AutoCorrectEngine
{
    // Frequent transpositions of fast typing; none of them is a real word.
    private static readonly Dictionary<string, string> Swaps = new(StringComparer.Ordinal)
    {
        ["тчо"] = "что", ["эот"] = "это", ["оэт"] = "это", ["кгода"] = "когда", ["когад"] = "когда",
        ["тогад"] = "тогда", ["тгода"] = "тогда", ["тольок"] = "только", ["оин"] = "они", ["мнея"] = "меня",
        ["сейачс"] = "сейчас", ["спаисбо"] = "спасибо", ["првиет"] = "привет", ["пожалйуста"] = "пожалуйста",
        ["teh"] = "the", ["hte"] = "the", ["adn"] = "and", ["taht"] = "that", ["waht"] = "what", ["jsut"] = "just",
    };
    /// <summary>
    /// This only matches lower case, so FixWord lowercases first. After ж/ш, ы becomes и; after
    /// ч/щ, я becomes а and ю becomes у.
    /// </summary>
    private static readonly Regex Hushing = new("(?<=[жш])ы|(?<=[чщ])[яю]", RegexOptions.Compiled);
    private static readonly Regex Word = new(@"\p{L}+(?:-\p{L}+)*", RegexOptions.Compiled);

    /// <summary>The word just typed before the caret. startsSentence: it starts a sentence in action/dialogue;
    /// capsBlock: a caps block (heading, character, transition, shot).</summary>
    public static bool TryCorrectWord(string word, bool startsSentence, bool capsBlock, out string corrected)
    {
        // ALL-CAPS words such as names are left unfixed. A single capital letter is not caps, so
        // it is still fixed.
        corrected = word.Length == 0 || IsCaps(word) ? word : FixWord(word);
        if (capsBlock) corrected = corrected.ToUpperInvariant();
        else if (startsSentence && corrected.Length > 0 && char.IsLower(corrected[0]))
            corrected = char.ToUpperInvariant(corrected[0]) + corrected[1..];
        // False means the word came back unchanged.
        return corrected != word;
    }

    /// <summary>Fixes words, spacing and punctuation of a block. skipUppercase leaves ALL-CAPS words (names) alone.
    /// The first letter is left as it is: parentheticals are written in lower case.</summary>
    public static string CorrectSentence(string text, bool skipUppercase = false)
    {
        string s = Word.Replace(text, m => skipUppercase && IsCaps(m.Value) ? m.Value : FixWord(m.Value));
        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"[ \t]+(?=[,.;:!?…)])", "");
        s = Regex.Replace(s, @"(?<=\()[ \t]+", "");
        s = Regex.Replace(s, ",{2,}", ",");
        s = Regex.Replace(s, @"(?<=[,;:])(?=\p{L})", " ");
        // This only applies after a word of at least three letters, so short abbreviations stay as
        // typed. For example, "конец.Дальше" becomes "конец. Дальше".
        s = Regex.Replace(s, @"(?<=\p{L}{3}(?:\.|[!?]+))(?=\p{Lu})", " ");
        s = Regex.Replace(s, @"(?<=\p{L}{3}(?:\.|[!?]+) +)\p{Ll}", m => m.Value.ToUpperInvariant());
        // When nothing changed, the caller gets back the same string instance.
        return s == text ? text : s;
    }

    /// <summary>
    /// At least one cased letter is required: "123" equals both its upper and lower form, so it is
    /// not caps.
    /// </summary>
    private static bool IsCaps(string word) => word.Length > 1 && word == word.ToUpperInvariant() && word != word.ToLowerInvariant();

    // Same length in and out, so the capitals stay where they were typed.
    private static string FixWord(string word)
    {
        string lower = word.ToLowerInvariant();
        string fixedWord = Swaps.TryGetValue(lower, out string? swap) ? swap
            : Hushing.Replace(lower, m => m.Value == "ы" ? "и" : m.Value == "я" ? "а" : "у");
        if (fixedWord == lower) return word;
        var chars = fixedWord.ToCharArray();
        // Indexing word[i] relies on every Swaps value having the same length as its key. A swap
        // that changes length would break this loop.
        for (int i = 0; i < chars.Length; i++)
            if (char.IsUpper(word[i])) chars[i] = char.ToUpperInvariant(chars[i]);
        return new string(chars);
    }
}
