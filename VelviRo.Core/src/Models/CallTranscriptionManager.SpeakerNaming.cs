/*
 * Names one speaker cluster of a recording and links it to a persistent voiceprint, keeping each
 * recording's per-cluster maps in step. NameClusterVoiceprint finds the cluster's current
 * voiceprint link, derives flags from the item's confirmation maps, and then either folds into or
 * links to a print already showing the name, renames the cluster's own print, or creates a new
 * one. It then routes the result through LinkSegmentSpeaker. Cosine similarity against a fixed
 * threshold keeps a print from learning or absorbing a voice that sounds different.
 * LinkSegmentSpeaker and UnlinkCluster both call EnsureLoaded, rewrite segments and maps, save,
 * and refresh the import folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace VelviRo.Core.Models;

/// <summary>
/// Manages the collection of call transcriptions.
/// </summary>
public sealed partial class CallTranscriptionManager : ObservableObject
{
    /// <summary>
    /// Names a speaker of a recording and decides which voiceprint carries the name: the cluster's
    /// own print, a named print showing the same name, or a newly created one.
    /// </summary>
    internal VoiceprintNaming NameClusterVoiceprint(PersistentSpeakerStore store, CallTranscriptionItem item,
        int speakerId, string name, string? shownBefore)
    {
        // Cosine similarity below this counts as another voice; a null similarity compares false,
        // so "no comparison possible" never counts as unlike.
        const float SameVoiceSimilarity = 0.55f;
        var speakers = store.Speakers;
        // A confirmed link wins; otherwise the first segment of the cluster supplies it, and that
        // may be null.
        Guid? pid = item.ConfirmedClusters != null && item.ConfirmedClusters.TryGetValue(speakerId, out var link)
            ? link
            : item.Segments.FirstOrDefault(s => s.SpeakerId == speakerId)?.PersistentSpeakerId;
        var bound = pid.HasValue ? speakers.FirstOrDefault(p => p.Id == pid.Value) : null;
        // A link to a voiceprint no longer in the store is treated as no link at all.
        if (bound == null) pid = null;
        // With no stored centroid the empty array makes every similarity null and blocks teaching
        // a print.
        var centroid = item.ClusterCentroids != null && item.ClusterCentroids.TryGetValue(speakerId, out var c) ? c : Array.Empty<float>();

        // Another cluster in this recording on the same print means renaming it in place would
        // rename that speaker too.
        bool shared = pid.HasValue && item.Segments.Any(s => s.SpeakerId != speakerId && s.PersistentSpeakerId == pid);
        // Settled: a user-named print reached without this cluster being confirmed;
        // differentBinding then marks the typed name as rejecting that match.
        bool settled = bound != null && bound.UserRenamed && PersistentSpeakerStore.HasRealName(bound.DisplayName)
            && (item.ConfirmedClusters == null || !item.ConfirmedClusters.ContainsKey(speakerId));
        bool differentBinding = settled && !IsSameVoiceprintName(bound!.DisplayName, name);
        // Both flags hold only when the confirmed link equals the print the app itself recorded
        // for this cluster.
        bool confirmed = bound != null && IsRecognisedLocalConfirmation(item, speakerId);
        bool guessedByApp = bound != null && IsAutomaticMeConfirmation(item, speakerId);
        bool overridesAppMatch = (confirmed | guessedByApp) && !IsSameVoiceprintName(name, bound!.DisplayName);
        // The name shown before the edit is preferred; otherwise the bound print's own name stands
        // in.
        string? shownName = PersistentSpeakerStore.HasRealName(shownBefore) ? shownBefore : bound?.DisplayName;
        bool renamesRecognisedLocal = confirmed && IsLocalUserVoiceprint(bound)
            && PersistentSpeakerStore.HasRealName(shownName) && !IsSameVoiceprintName(shownName, LocalSpeakerLabel)
            && !IsSameVoiceprintName(name, shownName) && !IsSameVoiceprintName(name, bound!.DisplayName);
        // Local-user names are gathered only for an automatic guess, where they decide whether the
        // new name is a correction.
        var localNames = guessedByApp
            ? speakers.Where(v => IsLocalUserVoiceprint(v)).Select(v => v.DisplayName).ToList()
            : new List<string>();

        // Cosine of the angle: [1,0] vs [1,1] gives 1/sqrt(2)=0.71, the same voice; [1,0] vs [0,1]
        // gives 0. Empty, length-mismatched or zero-norm input returns null.
        static float? VoiceSimilarity(float[] voice, float[] voiceprint)
        {
            if (voice.Length == 0 || voice.Length != voiceprint.Length) return null;
            double dot = 0d, voiceNorm = 0d, printNorm = 0d;
            for (int i = 0; i < voice.Length; i++)
            {
                dot += (double)voice[i] * voiceprint[i];
                voiceNorm += (double)voice[i] * voice[i];
                printNorm += (double)voiceprint[i] * voiceprint[i];
            }
            if (voiceNorm > 0d && printNorm > 0d) return (float)(dot / Math.Sqrt(voiceNorm * printNorm));
            return null;
        }

        void LogWeakMatch(Guid voiceprint, string whose, float similarity, string action)
            => _logger.LogInformation("Speaker rename: voiceprint {Target} sounds unlike {Whose} voice (similarity {Similarity:F2}) - {Action}",
                voiceprint, whose, similarity, action);

        // A new name differing from the local label and every local-user name corrects the app's
        // guess.
        bool correctsAutomaticMe = guessedByApp && localNames.Count > 0 && !IsSameVoiceprintName(name, LocalSpeakerLabel)
            && !localNames.Any(shown => IsSameVoiceprintName(name, shown));
        bool correction = renamesRecognisedLocal | correctsAutomaticMe;
        // A print showing the local label, or one the app matched and the user now overrides, must
        // not take the new name in place.
        bool localLabel = bound != null
            && ((IsSameVoiceprintName(bound.DisplayName, LocalSpeakerLabel) && !IsSameVoiceprintName(name, LocalSpeakerLabel)) | overridesAppMatch);
        // In-place renaming needs an existing link owned by this cluster alone, with no rejected
        // match and no local label.
        bool renameInPlace = pid.HasValue && !shared && !differentBinding && !localLabel;
        // A correction means the cluster was not the local user after all, so the marker is not
        // carried over.
        bool wasLocalUser = IsLocalUserVoiceprint(bound) && !differentBinding && !correction;
        // Excludes the cluster's own print; when pid is null the comparison is always true.
        var named = speakers.FirstOrDefault(v => v.Id != pid && IsSameVoiceprintName(v.DisplayName, name));

        VoiceprintNaming naming;
        VoiceprintNameCarriers? carriers = null;
        Guid target;
        if (named != null)
        {
            target = named.Id;
            float? clusterSimilarity = VoiceSimilarity(centroid, named.Embedding);
            // The cluster's own print is compared only when it could be folded.
            float? printSimilarity = renameInPlace ? VoiceSimilarity(bound!.Embedding, named.Embedding) : null;
            bool clusterUnlike = clusterSimilarity < SameVoiceSimilarity;
            bool printUnlike = printSimilarity < SameVoiceSimilarity;
            // Folding needs both the cluster and its print to sound alike; a null similarity does
            // not stop it.
            bool fold = renameInPlace && !clusterUnlike && !printUnlike;
            // Carriers are gathered before the merge, while the old print and its name still
            // exist.
            var foldCarriers = fold ? SpeakersShowingVoiceprintName(pid!.Value, bound!.DisplayName, item.Id) : null;
            // A failed merge falls through to plain linking.
            if (fold && store.Merge(named.Id, [pid!.Value]))
            {
                RemapPersistentSpeakers([pid.Value], named.Id);
                naming = VoiceprintNaming.FoldedIntoNamed;
                carriers = foldCarriers;
            }
            else
            {
                // The named print learns this cluster's voice only when it sounds alike.
                if (centroid.Length != 0 && !clusterUnlike) store.Aggregate(named.Id, centroid);
                naming = VoiceprintNaming.LinkedToNamed;
                if (clusterUnlike)
                    LogWeakMatch(named.Id, "this cluster's", clusterSimilarity!.Value,
                        renameInPlace
                            ? $"linked without teaching it this cluster's voice, and without folding voiceprint {pid} into it, which is left as it was"
                            : "linked without teaching it this cluster's voice");
                else if (renameInPlace && printUnlike)
                    LogWeakMatch(named.Id, $"that of voiceprint {pid}, this cluster's own", printSimilarity!.Value,
                        $"linked without folding voiceprint {pid} into it, which is left as it was");
            }
        }
        else if (renameInPlace)
        {
            target = pid!.Value;
            // Carriers are collected under the old name, so they must be read before Rename.
            carriers = SpeakersShowingVoiceprintName(target, bound!.DisplayName, item.Id);
            store.Rename(target, name);
            // An existing embedding is left alone; only an empty one is seeded from the centroid.
            if (bound.Embedding.Length == 0 && centroid.Length != 0) store.Aggregate(target, centroid);
            naming = VoiceprintNaming.RenamedInPlace;
        }
        else
        {
            string storedName = name.Trim();
            // This trimmed, case-insensitive lookup does not exclude the cluster's own print.
            var sameName = speakers.FirstOrDefault(v => string.Equals((v.DisplayName ?? string.Empty).Trim(), storedName, StringComparison.OrdinalIgnoreCase));
            float? sameNameSimilarity = sameName != null ? VoiceSimilarity(centroid, sameName.Embedding) : null;
            // A same-named print that sounds unlike keeps the new print from starting with this
            // cluster's voice.
            if (sameNameSimilarity < SameVoiceSimilarity)
            {
                target = store.CreateNamed(name, Array.Empty<float>());
                LogWeakMatch(target, "this cluster's", sameNameSimilarity.Value, "linked without teaching it this cluster's voice");
            }
            else
            {
                target = store.CreateNamed(name, centroid);
            }
            naming = VoiceprintNaming.Minted;
        }

        // Whether target was in the speakers list read at the start decides a minted outcome.
        bool marksLocalUser = wasLocalUser && LocalUserMarkerAfterRename(naming, target, pid, speakers.Any(v => v.Id == target));
        if (marksLocalUser) store.MarkLocalUser(target);
        // Linking comes after the store changes so segments point at the final target.
        LinkSegmentSpeaker(item.Id, speakerId, target);
        _logger.LogInformation("Speaker rename: cluster {Cluster} {Outcome} voiceprint {Target} (was {Previous}; shared={Shared}, rejectsAutoMatch={Rejects}, localLabel={LocalLabel})",
            speakerId, naming, target, pid?.ToString() ?? "none", shared, differentBinding, localLabel);
        if (wasLocalUser)
        {
            // Re-read from the store because MarkLocalUser may just have changed it.
            bool alreadyLocal = IsLocalUserVoiceprint(store.Speakers.FirstOrDefault(p => p.Id == target));
            _logger.LogInformation("Speaker rename: cluster {Cluster} was the local user - voiceprint {Target} {Marker}",
                speakerId, target,
                marksLocalUser ? "is the local user now"
                    : alreadyLocal ? "already was the local user"
                    : "is an existing, different voiceprint - not marked as the local user");
        }
        if (correction)
        {
            string fate = IsLocalUserVoiceprint(store.Speakers.FirstOrDefault(p => p.Id == target)) ? "is the local user already - nothing marked" : "not marked as the local user";
            if (correctsAutomaticMe)
                _logger.LogInformation("Speaker rename: cluster {Cluster} was Record Call's automatic Me - a correction: voiceprint {Target} {Marker}; no longer linked to voiceprint {Previous}, which is left as it was",
                    speakerId, target, fate, pid);
            else
                _logger.LogInformation("Speaker rename: cluster {Cluster} showed the local user's name - a correction: voiceprint {Target} {Marker}; no longer linked to voiceprint {Previous}, which is left as it was",
                    speakerId, target, fate, pid);
        }
        // Only folding and in-place renaming set carriers; their followers in other recordings
        // adopt the new name.
        if (carriers != null && (carriers.Followers.Count > 0 || carriers.Kept > 0))
        {
            int followed = AdoptVoiceprintName(store, target, carriers.Followers, true);
            _logger.LogInformation("Speaker rename: in {Recordings} other recording(s) of voiceprint {Target}, {Followed} speaker(s) showing its old name took the new one, {Kept} kept a name given in that recording",
                carriers.Recordings, target, followed, carriers.Kept);
        }
        return naming;
    }

    /// <summary>Whether the voiceprint a local user's cluster ends up on after a rename is marked as the local user.</summary>
    internal static bool LocalUserMarkerAfterRename(VoiceprintNaming outcome, Guid target, Guid? previous, bool existedBefore)
        => outcome switch
        {
            VoiceprintNaming.RenamedInPlace => true,
            VoiceprintNaming.FoldedIntoNamed => true,
            VoiceprintNaming.Minted => !existedBefore || target == previous,
            _ => false,
        };

    /// <summary>
    /// Public entry: confirms a link with no app mark.
    /// </summary>
    public void LinkSegmentSpeaker(Guid itemId, int speakerId, Guid persistentSpeakerId)
        => LinkSegmentSpeaker(itemId, speakerId, persistentSpeakerId, AppRowMark.None);

    private void LinkSegmentSpeaker(Guid itemId, int speakerId, Guid persistentSpeakerId, AppRowMark mark)
    {
        EnsureLoaded();
        var item = Results.FirstOrDefault(r => r.Id == itemId);
        if (item == null) return;
        foreach (var segment in item.Segments.Where(s => s.SpeakerId == speakerId))
            segment.PersistentSpeakerId = persistentSpeakerId;
        // Confirmation is recorded for every link, so later renames treat this cluster as
        // confirmed.
        item.ConfirmedClusters ??= new Dictionary<int, Guid>();
        item.ConfirmedClusters[speakerId] = persistentSpeakerId;
        // Old marks are cleared first, so a mark survives only when this call passes one.
        ForgetAppMarks(item, speakerId);
        if (mark == AppRowMark.RecognisedLocal)
        {
            item.RecognisedLocalClusters ??= new Dictionary<int, Guid>();
            item.RecognisedLocalClusters[speakerId] = persistentSpeakerId;
        }
        else if (mark == AppRowMark.AutomaticMe)
        {
            item.AutomaticMeClusters ??= new Dictionary<int, Guid>();
            item.AutomaticMeClusters[speakerId] = persistentSpeakerId;
        }
        // A confirmed cluster no longer needs a soft suggestion.
        item.SoftSuggestedClusters?.Remove(speakerId);
        // Saved before the folder refresh so the refresh sees the new links.
        SaveResults();
        RefreshImportFolder(item, false, null, null);
    }

    /// <summary>
    /// True only when both maps hold the same voiceprint for the cluster; a later relink to another
    /// print ends it.
    /// </summary>
    internal static bool IsRecognisedLocalConfirmation(CallTranscriptionItem item, int speakerId)
        => item.RecognisedLocalClusters != null && item.RecognisedLocalClusters.TryGetValue(speakerId, out var recognised)
            && item.ConfirmedClusters != null && item.ConfirmedClusters.TryGetValue(speakerId, out var link)
            && recognised == link;

    internal static bool IsAutomaticMeConfirmation(CallTranscriptionItem item, int speakerId)
        => item.AutomaticMeClusters != null && item.AutomaticMeClusters.TryGetValue(speakerId, out var automatic)
            && item.ConfirmedClusters != null && item.ConfirmedClusters.TryGetValue(speakerId, out var link)
            && automatic == link;

    /// <summary>
    /// Empty maps go back to null, matching the null checks elsewhere.
    /// </summary>
    private static void ForgetAppMarks(CallTranscriptionItem item, int speakerId)
    {
        if (item.RecognisedLocalClusters != null)
        {
            item.RecognisedLocalClusters.Remove(speakerId);
            if (item.RecognisedLocalClusters.Count == 0) item.RecognisedLocalClusters = null;
        }
        if (item.AutomaticMeClusters != null)
        {
            item.AutomaticMeClusters.Remove(speakerId);
            if (item.AutomaticMeClusters.Count == 0) item.AutomaticMeClusters = null;
        }
    }

    /// <summary>
    /// Reverses a link: segments lose their voiceprint and the cluster loses its confirmation,
    /// marks and suggestion.
    /// </summary>
    public void UnlinkCluster(Guid itemId, int speakerId)
    {
        EnsureLoaded();
        var item = Results.FirstOrDefault(r => r.Id == itemId);
        if (item == null) return;
        foreach (var segment in item.Segments.Where(s => s.SpeakerId == speakerId))
            segment.PersistentSpeakerId = null;
        item.ConfirmedClusters?.Remove(speakerId);
        ForgetAppMarks(item, speakerId);
        item.SoftSuggestedClusters?.Remove(speakerId);
        SaveResults();
        RefreshImportFolder(item, false, null, null);
    }
}
