using Microsoft.Extensions.Logging;

namespace VelviRo.Core.Models;

/// <summary>Writes a recording folder's speaker artifacts: the voice cache the diarizer's last run left.</summary>
public static class SpeakerTranscriptWriter
{
    /// <summary>Writes the diarizer's embeddings and their manifest into the folder; false when there were none to write.</summary>
    public static async Task<bool> WriteVoiceprintedTranscriptAsync(RecordingFolder folder, string filePath, ISpeakerDiarizer diarizer, ILogger logger)
    {
        try
        {
            bool written = await diarizer.WriteEmbeddingsSidecarAsync(folder.Path).ConfigureAwait(false);
            if (!written) logger.LogInformation("voice cache for {FileName}: the diarizer had no embeddings to write", Path.GetFileName(filePath));
            return written;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "voice cache for {FileName} not written to {Folder}", Path.GetFileName(filePath), folder.Path);
            return false;
        }
    }

    /// <summary>Logs what an upload's folder holds for its speakers once the cache was written.</summary>
    public static void WriteUploadSpeakerClips(RecordingFolder folder, bool written, string filePath, ILogger logger)
    {
        if (!written) return;
        logger.LogInformation("upload {FileName}: speaker voice cache in {Folder} (embeddings {Present})",
            Path.GetFileName(filePath), folder.Path, folder.HasSpeakerArtifacts ? "present" : "missing");
    }
}
