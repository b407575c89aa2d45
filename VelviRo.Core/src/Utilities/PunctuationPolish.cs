namespace VelviRo.Core.Utilities;

/// <summary>
/// Light polish for a transcript of bare words: capitalises the first letter and adds a
/// full stop at the end when the text has no terminal punctuation.
///
/// Nothing else is changed — no interior punctuation is inserted and no other words are
/// capitalised. Very short texts get no full stop, and languages in
/// <see cref="SkipLanguages"/> are returned trimmed but otherwise unchanged.
/// </summary>
public static class PunctuationPolish
{
    /// <summary>
    /// Languages whose scripts don't use sentence case or Latin terminal punctuation
    /// in the same way; the polish is skipped for them.
    /// </summary>
    private static readonly HashSet<string> SkipLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        // CJK: no sentence case.
        "zh", "ja", "ko",

        // Right-to-left scripts.
        "ar", "fa", "ur",

        // Thai, Lao, Burmese: no capitals.
        "th", "lo", "my",

        // Hebrew-script languages.
        "he", "yi",
    };

    private static readonly HashSet<char> SentenceEnders = ['.', '?', '!', '…'];

    /// <summary>
    /// Polish a transcript: capitalize the first letter and ensure terminal punctuation.
    /// </summary>
    public static string Apply(string text, string language)
    {
        // A null text is treated as empty, so the result is never null.
        string t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return t;
        }

        // Skip the closed set of languages that the polish doesn't suit.
        if (language != null && SkipLanguages.Contains(language))
        {
            return t;
        }

        // Sentence-initial capital only.
        if (char.IsLetter(t[0]))
        {
            char lower = t[0];
            char upper = char.ToUpperInvariant(lower);
            // Letters without a case (upper == lower) are left alone, so nothing is reallocated
            // for them.
            if (upper != lower)
            {
                char first = upper;
                t = first + t.Substring(1);
            }
        }

        // Sentence-final punctuation, only for texts longer than a few characters.
        if (t.Length > 5)
        {
            char last = t[^1];
            // After Trim the last char cannot be whitespace, so only the ender set decides whether
            // "." is added.
            if (!SentenceEnders.Contains(last) && !char.IsWhiteSpace(last))
            {
                t += ".";
            }
        }

        return t;
    }
}
