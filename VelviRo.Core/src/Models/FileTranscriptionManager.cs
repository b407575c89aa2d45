using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

/// <summary>The language choices a whole-file transcription makes before it decodes.</summary>
public static class FileTranscriptionManager
{
    /// <summary>
    /// The language to decode in, the languages the engine is held to, and the candidates a vote
    /// picks from (null when there is nothing to vote on).
    /// </summary>
    public sealed record LanguagePlan(string Language, IReadOnlyList<string> EngineLimit, IReadOnlyList<string>? VoteSet);

    /// <summary>
    /// One picked language is decoded as it is; several are voted on, the engine held to them; none
    /// leaves the model's setting and preferred languages.
    /// </summary>
    public static LanguagePlan PlanLanguage(IReadOnlyList<string> picked, string settingLanguage, IReadOnlyList<string> preferred)
    {
        var codes = picked.Where(c => !string.IsNullOrWhiteSpace(c) && c != "auto")
            .Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return codes.Count switch
        {
            0 => new LanguagePlan(string.IsNullOrWhiteSpace(settingLanguage) ? "auto" : settingLanguage, preferred.ToList(), null),
            1 => new LanguagePlan(codes[0], codes, null),
            _ => new LanguagePlan("auto", codes, codes),
        };
    }

    /// <summary>One line for the log: what was picked, what was planned, what the vote said and what is decoded.</summary>
    public static string DescribeLanguage(IReadOnlyList<string> picked, LanguagePlan plan, string voteOutcome, TranscriptionOptions options) =>
        $"picked [{string.Join(", ", picked)}], planned {plan.Language}" +
        (plan.VoteSet is { } set ? $", vote over [{string.Join(", ", set)}]: {voteOutcome}" : "") +
        $"; decoding as {options.Language}" +
        (options.PreferredLanguages.Count > 0 ? $" within [{string.Join(", ", options.PreferredLanguages)}]" : "");
}
