using System.Globalization;
using System.Text.RegularExpressions;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Judges whether a timestamped decode covered the speech the diarizer found, and whether a
/// no-timestamps retry carries enough words to replace it. Both use one bar: at least
/// <see cref="MinWords"/> words and <see cref="MinWordsPerSpeechSecond"/> words per second of speech.
/// </summary>
public static class CoverageGuard
{
    public const int MinWords = 3;
    public const double MinWordsPerSpeechSecond = 0.6;
    /// <summary>Below this much speech a thin decode is not second-guessed.</summary>
    public const double MinSpeechSeconds = 10.0;

    /// <summary>A stretch of detected speech, in seconds.</summary>
    public readonly record struct TimeRange(double Start, double End);

    public readonly record struct Verdict(bool Retry, int Words, double SpeechSeconds)
    {
        public string Describe() => string.Create(CultureInfo.InvariantCulture,
            $"covered {Words} word(s) over {SpeechSeconds:F0}s of detected speech ({(SpeechSeconds > 0 ? Words / SpeechSeconds : 0):F2}/s)");
    }

    public readonly record struct RetryVerdict(bool Keep, int Words, double PerSecond)
    {
        public string Describe() => string.Create(CultureInfo.InvariantCulture, $"{Words} word(s), {PerSecond:F2} per second of speech");
    }

    /// <summary>Whether the decode came with segment times: a Whisper decode, not a plain-text result.</summary>
    public static bool IsTimedDecode(ITranscriptionEngine engine, TranscriptionResult result) =>
        engine is WhisperEngine && (result.Segments.Count > 0 || string.IsNullOrWhiteSpace(result.Text));

    /// <summary>A timed decode of enough speech that falls below the bar is retried.</summary>
    public static Verdict Judge(IEnumerable<string> texts, bool timedDecode, IEnumerable<TimeRange> speech)
    {
        int words = Words(texts);
        double seconds = SpeechSeconds(speech);
        bool retry = timedDecode && seconds >= MinSpeechSeconds && !MeetsBar(words, seconds);
        return new Verdict(retry, words, seconds);
    }

    public static RetryVerdict JudgeRetry(IEnumerable<string> texts, double speechSeconds)
    {
        int words = Words(texts);
        return new RetryVerdict(MeetsBar(words, speechSeconds), words, speechSeconds > 0 ? words / speechSeconds : 0);
    }

    /// <summary>What a decoder writes over silence: nothing, only punctuation, or one bracketed tag such as [BLANK_AUDIO].</summary>
    public static bool IsSilenceFallback(string? text)
    {
        var t = text?.Trim() ?? string.Empty;
        return !t.Any(char.IsLetterOrDigit) || Regex.IsMatch(t, @"^(\[[^\[\]]*\]|\([^()]*\)|\*[^*]*\*)$");
    }

    private static bool MeetsBar(int words, double seconds) => words >= MinWords && words >= MinWordsPerSpeechSecond * seconds;

    private static int Words(IEnumerable<string> texts) =>
        texts.Where(t => !IsSilenceFallback(t)).Sum(t => t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>The length of the union of the ranges, so overlapping speakers are not counted twice.</summary>
    private static double SpeechSeconds(IEnumerable<TimeRange> speech)
    {
        double total = 0, end = double.NegativeInfinity;
        foreach (var r in speech.Where(r => r.End > r.Start).OrderBy(r => r.Start))
        {
            if (r.End <= end) continue;
            total += r.End - Math.Max(r.Start, end);
            end = r.End;
        }
        return total;
    }
}
