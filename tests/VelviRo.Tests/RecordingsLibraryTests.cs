/*
 * Checks that EnumerateFinishedRecordings returns only recording folders holding a media file,
 * with that file's path and the folder's metadata. Two folders are allocated for the same minute
 * under a fresh root, and only the first gets a microphone WAV, so the second must be skipped. The
 * root is deleted at the end.
 */
using VelviRo.Core.Models;
using Xunit;

namespace VelviRo.Tests;

public class RecordingsLibraryTests
{
    [Fact]
    public void FinishedRecordingsListOnlyFoldersWithMediaAndReadTheirMetadata()
    {
        var library = RecordingsLibrary.AtExactRoot(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var finished = library.AllocateFolder(new DateTime(2026, 7, 2, 14, 30, 0));
        library.AllocateFolder(new DateTime(2026, 7, 2, 14, 30, 0));   // same minute: "-2", no media
        File.WriteAllBytes(Path.Combine(finished.Path, RecordingsLibrary.MicAudioWavFile), [1]);
        // Writes metadata with a speaker count of 2, which the enumeration must read back.
        finished.WriteDerivedMetadata(DateTimeOffset.Now, 12, 2, "en", "base", null, null, attemptedTranscription: true);

        var found = Assert.Single(RecordingsLibrary.EnumerateFinishedRecordings(library.Root));

        Assert.Equal(finished.Path, found.Folder.Path);
        Assert.EndsWith(RecordingsLibrary.MicAudioWavFile, found.MediaPath);
        Assert.Equal(2, found.Metadata.SpeakerCount);
        Assert.True(found.HasTranscriptEvidence);
        Directory.Delete(library.Root, recursive: true);
    }
}
