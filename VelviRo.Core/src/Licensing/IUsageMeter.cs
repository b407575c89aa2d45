/*
 * Contract for metering free-tier use. It reports a blocked state, checks and charges dictation
 * seconds, and checks, claims or charges audio or video transcriptions per key.
 */
using System.Text.Json;

namespace VelviRo.Core.Licensing;

public interface IUsageMeter
{
    bool IsBlocked { get; }

    bool HasDictationBudget();

    void ChargeDictation(double seconds);

    bool HasTranscriptionBudget(string key, TranscriptionKind kind);

    void ChargeTranscription(string key, TranscriptionKind kind);

    bool TryClaimTranscription(string key, TranscriptionKind kind);

    bool IsAlreadyCharged(string key, TranscriptionKind kind);
}
