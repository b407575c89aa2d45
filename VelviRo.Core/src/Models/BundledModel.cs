using System;
using System.IO;
using System.Linq;

namespace VelviRo.Core.Models;

/// <summary>
/// The model the installer ships, so the app can say "ready" on first run.
/// </summary>
public static class BundledModel
{
    public const string Id = "ggml-tiny";

    public const string FileName = "ggml-tiny.bin";

    /// <summary>
    /// A download that died half way leaves a file on disk with some of the
    /// bytes missing, and "the file exists" would then count it as ready.
    /// Anything under 30 MB is treated as an empty or truncated leftover.
    /// </summary>
    private const long MinValidBytes = 30_000_000L;

    /// <summary>
    /// Makes sure the bundled model is in the user's models folder, copying it
    /// from the application's folder when it is missing or too small.
    ///
    /// This is idempotent, so it can run every launch.
    ///
    /// A failed copy returns false rather than throwing.
    /// </summary>
    public static bool EnsureInstalled(string modelsDirectory)
    {
        var destination = Path.Combine(modelsDirectory, FileName);

        // A file that is present but smaller than MinValidBytes is recopied rather than trusted.
        if (File.Exists(destination) && new FileInfo(destination).Length >= MinValidBytes)
            return true;

        // The Assets subfolder is tried first, then the application folder itself.
        var source = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", FileName),
            Path.Combine(AppContext.BaseDirectory, FileName),
        }.FirstOrDefault(File.Exists);
        if (source is null)
            return false;

        try
        {
            Directory.CreateDirectory(modelsDirectory);
            // Overwrite is needed because a truncated leftover may already sit at the destination.
            File.Copy(source, destination, overwrite: true);

            // The size is checked again after the copy, so a short source file still returns
            // false.
            return File.Exists(destination)
                && new FileInfo(destination).Length >= MinValidBytes;
        }
        catch
        {
            return false;
        }
    }
}
