namespace VelviRo.Core.Audio;

/// <summary>
/// Lets dictation code request start/stop/error sound playback. The host sets the
/// resolvers and the sounds directory at startup; tests can set them directly.
/// </summary>
public static class DictationSounds
{
    /// <summary>Whether dictation sounds are enabled in user settings.</summary>
    public static Func<bool>? EnabledResolver { get; set; }

    /// <summary>Whether playback should be suppressed right now. Checked at every play.</summary>
    public static Func<bool>? SuppressResolver { get; set; }

    /// <summary>Absolute directory containing the .wav files; null until initialized.</summary>
    public static string? SoundsDirectory { get; set; }

    public static void PlayStart() => Play("dictation-start.wav");
    public static void PlayStop() => Play("dictation-stop.wav");
    public static void PlayError() => Play("dictation-error.wav");

    static void Play(string fileName)
    {
        // Sounds stay off unless the enabled resolver is set and returns true.
        if (EnabledResolver?.Invoke() != true) return;
        // An unset suppress resolver never suppresses.
        if (SuppressResolver?.Invoke() == true) return;
        var dir = SoundsDirectory;
        // Each missing precondition returns silently, so an uninitialized host plays nothing
        // rather than throwing.
        if (dir == null) return;
        var path = System.IO.Path.Combine(dir, fileName);
        if (!System.IO.File.Exists(path)) return;
        // Fire-and-forget: the player and reader are disposed once playback has stopped, or
        // straight away when playback cannot start.
        NAudio.Wave.AudioFileReader? reader = null;
        NAudio.Wave.WaveOutEvent? output = null;
        try
        {
            reader = new NAudio.Wave.AudioFileReader(path);
            output = new NAudio.Wave.WaveOutEvent();
            // The handler keeps output and reader alive until playback ends; without it both would
            // leak.
            output.PlaybackStopped += (_, _) =>
            {
                // Dispose errors are ignored so the handler never throws on the playback thread.
                try { output.Dispose(); reader.Dispose(); } catch { }
            };
            output.Init(reader);
            output.Play();
        }
        catch
        {
            // Swallowed — sounds are non-critical.
            try { output?.Dispose(); reader?.Dispose(); } catch { }
        }
    }
}
