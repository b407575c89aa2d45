using VelviRo.Core.Utilities;

namespace VelviRo.Core.Licensing;

/// <summary>
/// Durability for a file this machine cannot make again — read and write.
/// </summary>
/// <remarks>
/// <para>
/// A fresh copy is built completely beside the real file and forced to disk before it is moved over
/// the real path, so no reader ever observes a partially written file.
/// </para>
/// <para>
/// And a file that will not read, whatever the reason, cannot be left where its only copy was:
/// the next save replaces it. Set it aside first.
/// </para>
/// </remarks>
internal static class ProtectedBlobFile
{
    /// <summary>
    /// The infix a set-aside is recognised by.
    /// </summary>
    internal const string SetAsideInfix = ".unreadable-";

    /// <summary>
    /// The file a fresh copy is built in before it replaces <paramref name="path"/>.
    /// </summary>
    internal static string TempPathFor(string path) => path + ".tmp";

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="path"/> so that a failure anywhere in the
    /// write leaves the previous file exactly as it was.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Build completely first.</b> Next to the real file under a suffix nothing else reads, and
    /// forced all the way to disk with <see cref="JsonPersistence.WriteDurably"/>.
    /// </para>
    /// <para>
    /// <b>Then swap.</b> <see cref="System.IO.File.Move(string,string,bool)"/> with overwrite; both
    /// files are always in <paramref name="path"/>'s own directory.
    /// </para>
    /// </remarks>
    internal static void Write(string path, byte[] bytes)
    {
        // A bare file name has no directory part; the file then goes in the working directory and
        // nothing needs creating.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp name is fixed per path, so two writers to the same path would share it; the
        // lock below keeps them apart within this process.
        var temp = TempPathFor(path);

        lock (WriteGate)
        {
            // A leftover tmp can only come from an earlier write that threw part way.
            try
            {
                // Cleared first so a stale leftover from an earlier failed write never mixes with
                // this one.
                File.Delete(temp);
                JsonPersistence.WriteDurably(temp, bytes);
                // Same directory means the move is a rename on one volume, so readers see either
                // the old file or the new one, never half of either.
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                // Best effort only; a leftover .tmp is deleted at the start of the next write.
                try { File.Delete(temp); } catch { }
                // The caller still learns of the failure; the previous file at path is untouched
                // because the move never ran.
                throw;
            }
        }
    }

    /// <summary>
    /// Preserves an unreadable <paramref name="path"/> as a sibling, keeping the original's
    /// last-modified and created times on the copy.
    /// </summary>
    /// <remarks>
    /// Never a move: the original stays where it is. A set-aside that already holds the same bytes
    /// is returned instead of writing another one.
    /// </remarks>
    internal static string SetAside(string path, byte[] bytes, DateTimeOffset now)
    {
        // Resolved to a full path so the directory is never empty and the enumeration below looks
        // in the right folder.
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException("No folder for " + path);
        // Matching on the file name plus the infix keeps set-asides of other files in the same
        // folder out of the comparison.
        var stem = Path.GetFileName(fullPath) + SetAsideInfix;

        // One instant, to the second, UTC.
        var stamp = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        // Keep the times of the original on the copy, not the moment we noticed.
        DateTime? originalWritten = null, originalCreated = null;
        try
        {
            // The original may already be gone; then the copy simply keeps its own times.
            if (File.Exists(fullPath))
            {
                originalWritten = File.GetLastWriteTimeUtc(fullPath);
                originalCreated = File.GetCreationTimeUtc(fullPath);
            }
        }
        catch
        {
            // Falling back to the copy's own times loses precision, not the evidence.
        }

        // Shares the write lock so a set-aside and a save of the same file never interleave.
        lock (WriteGate)
        {
            // An existing copy of the same bytes is returned as it is.
            foreach (var candidate in Directory.EnumerateFiles(directory))
            {
                if (!Path.GetFileName(candidate).StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // The length check first avoids reading every candidate in full; an unreadable
                    // candidate is skipped, not fatal.
                    if (new FileInfo(candidate).Length == bytes.Length &&
                        File.ReadAllBytes(candidate).AsSpan().SequenceEqual(bytes))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }

            // Several set-asides within the same second get -2, -3 and so on; for example a stamp
            // of 20240101T120000Z gives name.unreadable-20240101T120000Z, then ...-2.
            for (var sequence = 1; sequence <= 100; sequence++)
            {
                var aside = Path.Combine(
                    directory,
                    stem + stamp + (sequence == 1 ? "" : "-" + sequence));
                // A cheap probe; the race between it and the write is handled by NameTaken below.
                if (File.Exists(aside))
                {
                    continue;
                }

                try
                {
                    JsonPersistence.WriteDurably(aside, bytes);
                }
                catch (Exception ex) when (NameTaken(ex, aside))
                {
                    // The name was taken between the probe and the write; try the next one.
                    continue;
                }
                catch
                {
                    // A partial set-aside must not be taken for a complete one later.
                    try { File.Delete(aside); } catch { }
                    throw;
                }

                // Restoring times is cosmetic, so any failure here still returns the complete
                // copy.
                try
                {
                    if (originalWritten is { } tOriginal)
                    {
                        File.SetLastWriteTimeUtc(aside, tOriginal);
                    }
                    if (originalCreated is { } cOriginal)
                    {
                        File.SetCreationTimeUtc(aside, cOriginal);
                    }
                }
                catch
                {
                }

                return aside;
            }
        }

        // Reached only when all 100 names for this second are taken.
        throw new IOException("No free set-aside name for " + path);
    }

    /// <summary>
    /// Whether <paramref name="ex"/> from creating the next capture means the name is already taken.
    /// </summary>
    private static bool NameTaken(Exception ex, string aside)
    {
        // Windows reports an existing file by HResult, while other systems surface errno 17; an
        // access error counts only when the name is a folder.
        return ex switch
        {
            IOException { HResult: -2147024816 or -2147024713 } => true, // FILE_EXISTS / ALREADY_EXISTS
            UnauthorizedAccessException => Directory.Exists(aside),
            IOException { HResult: 17 } // EEXIST outside Windows
                when !OperatingSystem.IsWindows() => true,
            _ => false,
        };
    }

    private static readonly object WriteGate = new();
}
