namespace VelviRo.Core.Models;

using System.IO;
using VelviRo.Core.Utilities;

/// <summary>
/// The recordings folder: each recording lives in its own folder with its audio and
/// its transcription. Media files lying loose in the root, written by older builds,
/// are still listed.
/// </summary>
public sealed class RecordingsLibrary
{
    /// <summary>
    /// The subfolder under a recording folder that holds its media files
    /// (recording.mp4, mic-audio.m4a, system-audio.m4a).
    /// </summary>
    public const string ServiceInfoDirName = "service_info";

    /// <summary>The subfolder under a recording folder that holds its transcriptions.</summary>
    public const string TranscriptionDirName = "transcription";

    /// <summary>Fixed metadata filename inside a recording folder.</summary>
    public const string MetadataFile = "metadata.json";

    /// <summary>Fixed video filename (screen + audio, MP4).</summary>
    public const string VideoFile = "recording.mp4";

    /// <summary>Fixed microphone-audio filename (M4A).</summary>
    public const string MicAudioFile = "mic-audio.m4a";

    /// <summary>Fixed system-audio filename (M4A).</summary>
    public const string SystemAudioFile = "system-audio.m4a";

    /// <summary>The microphone's uncompressed track.</summary>
    public const string MicAudioWavFile = "mic-audio.wav";

    /// <summary>The remote side's uncompressed track.</summary>
    public const string SystemAudioWavFile = "system-audio.wav";

    /// <summary>The two sides mixed into one listenable file (M4A).</summary>
    public const string MixedAudioFile = "mixed-audio.m4a";

    /// <summary>The uncompressed mix.</summary>
    public const string MixedAudioWavFile = "mixed-audio.wav";

    /// <summary>The speech pipeline's working copy of the audio.</summary>
    public const string RecognitionAudioFile = "recognition-audio.wav";

    /// <summary>Transcript, plain text.</summary>
    public const string TranscriptTxtFile = "transcript.txt";

    /// <summary>Transcript, structured JSON.</summary>
    public const string TranscriptJsonFile = "transcript.json";

    /// <summary>Original transcript, plain text.</summary>
    public const string TranscriptOriginalTxtFile = "transcript-original.txt";

    /// <summary>Original transcript, structured JSON.</summary>
    public const string TranscriptOriginalJsonFile = "transcript-original.json";

    /// <summary>Speaker embeddings, binary.</summary>
    public const string EmbeddingsBinFile = "embeddings.bin";

    /// <summary>Metadata sidecar for <see cref="EmbeddingsBinFile"/>.</summary>
    public const string EmbeddingsJsonFile = "embeddings.json";

    /// <summary>The recordings folder itself.</summary>
    public string Root { get; }

    /// <summary>
    /// Opens the recordings root. An explicit value wins when it can be written to;
    /// otherwise the default folder is used (<see cref="ResolveRoot"/>).
    /// </summary>
    public RecordingsLibrary(string? root = null)
    {
        // Resolving happens before creation, so an unusable configured path never gets created
        // here; the default folder is created instead.
        Root = ResolveRoot(root);
        Directory.CreateDirectory(Root);
    }

    /// <summary>An exact, already-created root is used as-is.</summary>
    private RecordingsLibrary(string exactRoot, bool exactRootMarker)
    {
        // No resolving or write probe here; the caller has already made the path full and created
        // it.
        Root = exactRoot;
    }

    /// <summary>
    /// Opens a library over an exact root, taken as given after making it a full path
    /// and creating it.
    /// </summary>
    public static RecordingsLibrary AtExactRoot(string root)
    {
        // A blank path throws here rather than falling back to the default folder as the
        // constructor does.
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("An exact recordings root needs a path.", nameof(root));
        }

        var full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        return new RecordingsLibrary(full, exactRootMarker: true);
    }

    /// <summary>
    /// The folder recordings are read from and written to. <paramref name="configured"/> is the
    /// setting; empty means the default. A path that cannot be created or written to (a removed
    /// drive, a read-only folder) falls back to the default. The probe creates and removes one
    /// small file.
    /// </summary>
    public static string ResolveRoot(string? configured)
    {
        // Blank or whitespace-only settings are treated as unset.
        if (string.IsNullOrWhiteSpace(configured))
        {
            return AppPaths.DefaultRecordingsRoot;
        }

        try
        {
            var full = Path.GetFullPath(configured);
            Directory.CreateDirectory(full);
            // Creating the folder alone does not prove it is writable, so a real file write is
            // tried.
            var probe = Path.Combine(full, ".elrirex-write-probe");
            File.WriteAllText(probe, string.Empty);
            // If the delete fails, the catch still falls back to the default, even though the
            // write itself worked.
            File.Delete(probe);
            return full;
        }
        catch
        {
            // Any failure, including an invalid path string, lands on the default without
            // reporting it.
            return AppPaths.DefaultRecordingsRoot;
        }
    }

    /// <summary>Reserves a folder named by the recording's start time.</summary>
    public RecordingFolder AllocateFolder(DateTime startedAt) =>
        AllocateNamed(RecordingNameFormatter.Format(startedAt));

    /// <summary>Reserves and creates a folder under an explicit name, adding
    /// "-2", "-3"... when a folder of that name already exists.</summary>
    public RecordingFolder AllocateNamed(string name)
    {
        // A later call can race with another process between the existence check and the create.
        // The loop gives the first free name: with "x" and "x-2" taken, it returns "x-3".
        var candidate = Path.Combine(Root, name);
        var suffix = 2;
        while (Directory.Exists(candidate))
        {
            candidate = Path.Combine(Root, $"{name}-{suffix}");
            suffix++;
        }

        Directory.CreateDirectory(candidate);
        return new RecordingFolder(candidate);
    }

    // ---- Enumeration ------------------------------------------------------------------------

    /// <summary>All recordings folders under the root, newest first.</summary>
    public IReadOnlyList<RecordingFolder> Enumerate()
    {
        if (!Directory.Exists(Root))
        {
            return Array.Empty<RecordingFolder>();
        }

        // Sorted by the folder's last write time, not by its name, so a folder touched later moves
        // up the list.
        return Directory.EnumerateDirectories(Root)
            .Where(IsRecordingFolder)
            .Select(d => new RecordingFolder(d))
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
    }

    /// <summary>
    /// Whether a directory is a recording folder: its name has the recording-name
    /// shape, or it holds a metadata file.
    /// </summary>
    public static bool IsRecordingFolder(string directoryPath)
    {
        try
        {
            // The name test comes first because it needs no disk access. The metadata file check
            // keeps renamed folders listed.
            if (RecordingNameFormatter.IsRecordingFolderName(Path.GetFileName(directoryPath)))
            {
                return true;
            }

            return File.Exists(Path.Combine(directoryPath, MetadataFile));
        }
        catch
        {
            // An unreadable path counts as not a recording folder instead of failing the listing.
            return false;
        }
    }

    /// <summary>The loose media files sitting directly in the recordings root, left there by an
    /// older build, newest first.</summary>
    public IReadOnlyList<string> EnumerateLegacyFlatMedia()
    {
        if (!Directory.Exists(Root))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(Root)
            .Where(f =>
            {
                // Lower-casing makes ".WAV" and ".wav" both match.
                var ext = Path.GetExtension(f).ToLowerInvariant();
                return ext is ".wav" or ".mp4" or ".mov" or ".m4a";
            })
            .OrderByDescending(File.GetLastWriteTime)
            .ToList();
    }

    /// <summary>
    /// Every recording folder under <paramref name="root"/> that holds a finished
    /// recording, with its metadata. Folders without finished media are skipped.
    /// </summary>
    public static IReadOnlyList<FinishedRecording> EnumerateFinishedRecordings(string? root)
    {
        List<string> directories;
        try
        {
            // A missing or blank root gives an empty list, the same as a root with no recordings.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return Array.Empty<FinishedRecording>();
            }

            // The listing is materialised inside the try, so an I/O error while enumerating is
            // caught here, not later in the loop.
            directories = Directory.EnumerateDirectories(root).ToList();
        }
        catch
        {
            return Array.Empty<FinishedRecording>();
        }

        var found = new List<FinishedRecording>();
        foreach (var directory in directories)
        {
            try
            {
                if (!IsRecordingFolder(directory))
                {
                    continue;
                }

                var folder = new RecordingFolder(directory);
                var media = folder.FinishedRecordingMedia();
                if (media is null)
                {
                    continue;
                }

                var metadata = folder.ReadMetadata();
                // Media is checked before metadata is read, so folders with nothing playable never
                // have their metadata read.
                found.Add(new FinishedRecording(folder, media, metadata, folder.HasTranscriptEvidence(metadata)));
            }
            catch
            {
                // A folder that vanished or cannot be read mid-scan is skipped.
            }
        }

        return found;
    }

    /// <summary>
    /// A finished recording found in a folder: its folder, the media file
    /// that plays, its metadata, and whether a transcript is stored on it.
    /// </summary>
    public sealed record FinishedRecording(
        RecordingFolder Folder,
        string MediaPath,
        RecordingMetadata Metadata,
        bool HasTranscriptEvidence);

    /// <summary>The recording folder a media file lives in, when its parent is one;
    /// otherwise null.</summary>
    public static RecordingFolder? FolderFor(string mediaPath)
    {
        if (string.IsNullOrWhiteSpace(mediaPath))
        {
            return null;
        }

        try
        {
            // The path is made full first so a relative path still yields a parent directory. A
            // root path has no parent and gives null.
            var parent = Path.GetDirectoryName(Path.GetFullPath(mediaPath));
            if (parent is null)
            {
                return null;
            }

            // Only for a recording folder: any media file's parent directory is not one.
            return IsRecordingFolder(parent) ? new RecordingFolder(parent) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The recording folder a library row belongs to: the folder of its media file,
    /// or else its stored recording folder path when that directory exists.
    /// </summary>
    public static RecordingFolder? FolderForItem(CallTranscriptionItem item)
    {
        var folder = FolderFor(item.SourceFilePath);
        if (folder is not null)
        {
            return folder;
        }

        // Fallback for rows whose media file lies outside a recording folder, such as loose files
        // in the root.
        var folderPath = item.RecordingFolderPath;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        try
        {
            // The stored path must still exist. Unlike FolderFor, it is not checked to look like a
            // recording folder.
            return Directory.Exists(folderPath) ? new RecordingFolder(folderPath) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The recording folder to import a row into, or null when the row has no stored
    /// recording folder path or its media already lives in a recording folder.
    /// </summary>
    public static RecordingFolder? ImportFolderForItem(CallTranscriptionItem item) =>
        string.IsNullOrWhiteSpace(item.RecordingFolderPath) || FolderFor(item.SourceFilePath) is not null
            ? null
            : FolderForItem(item);
}
