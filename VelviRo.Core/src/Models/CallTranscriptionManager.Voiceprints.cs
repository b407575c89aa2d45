using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using VelviRo.Core.Audio;
using VelviRo.Core.Licensing;
using VelviRo.Core.State;
using VelviRo.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace VelviRo.Core.Models;

public sealed partial class CallTranscriptionManager : ObservableObject
{

    /// <summary>
    /// Writes this uploaded file's voice cache into its recording folder.
    /// A recording that already lives in its own folder is written there and
    /// no path is returned; otherwise the import folder receives it and its
    /// path is returned once written.
    /// </summary>
    private async Task<string?> WriteVoiceCacheAsync(string filePath, ImportFolderTarget? import, ISpeakerDiarizer diarizer)
    {
        // A linked recording's folder is written but its path is not returned, since it is not an
        // import folder.
        if (RecordingsLibrary.FolderFor(filePath) is { } linkedFolder)
        {
            await WriteUploadVoiceCacheAsync(linkedFolder);
            return null;
        }
        if (import is null)
        {
            return null;
        }

        var folder = import.Folder;
        if (await WriteUploadVoiceCacheAsync(folder))
        {
            _logger.LogInformation("voice cache for {FileName} written to {Folder}", Path.GetFileName(filePath), folder.Path);
            return folder.Path;
        }
        // A reused folder keeps its earlier verdict; a freshly allocated one
        // is not reported.
        return import.Allocated ? null : folder.Path;

        async Task<bool> WriteUploadVoiceCacheAsync(RecordingFolder target)
        {
            // A folder that already has speaker artifacts is refreshed rather than rediarized.
            if (target.HasSpeakerArtifacts)
            {
                await RefreshLinkedVoiceCacheAsync(target).ConfigureAwait(false);
                return true;
            }
            var written = await SpeakerTranscriptWriter
                .WriteVoiceprintedTranscriptAsync(target, filePath, diarizer, _logger)
                .ConfigureAwait(false);
            SpeakerTranscriptWriter.WriteUploadSpeakerClips(target, written, filePath, _logger);
            return written;
        }
    }

    /// <summary>
    /// Writes voiceprintId's current name onto every speaker in followers
    /// that does not show it yet, saves once, and refreshes the import
    /// folders when refreshFolders is set. Returns how many were written;
    /// nothing is written when the voiceprint has no real name.
    /// </summary>
    private int AdoptVoiceprintName(
        PersistentSpeakerStore store,
        Guid voiceprintId,
        List<(CallTranscriptionItem Item, SpeakerProfile Speaker)> followers,
        bool refreshFolders)
    {
        if (followers.Count == 0)
        {
            return 0;
        }
        var name = store.Speakers.FirstOrDefault(v => v.Id == voiceprintId)?.DisplayName;
        if (!PersistentSpeakerStore.HasRealName(name))
        {
            return 0;
        }
        // Speakers that already show the name exactly, with case compared, are not rewritten or
        // counted.
        var changed = followers
            .Where(f => !string.Equals(f.Speaker.Name, name, StringComparison.Ordinal))
            .ToList();
        if (changed.Count == 0)
        {
            // Nothing to write means nothing in the transcripts changed, so
            // there is nothing to save or refresh.
            return 0;
        }
        foreach (var (_, speaker) in changed)
        {
            speaker.Name = name!;
        }
        // Results are saved once for all changed speakers, then each affected item's folder is
        // refreshed once.
        SaveResults();
        if (refreshFolders)
        {
            foreach (var item in changed.Select(f => f.Item).Distinct())
            {
                RefreshImportFolder(item);
            }
        }
        OnPropertyChanged(nameof(Results));
        return changed.Count;
    }
}
