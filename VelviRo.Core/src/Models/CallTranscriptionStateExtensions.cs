namespace VelviRo.Core.Models;

/// <summary>Fixed values the status strip reads for call transcription states.</summary>
public static class CallTranscriptionStateExtensions
{
    /// <summary>The fraction the strip holds while a job is stopping: the bar stays full until it is gone.</summary>
    public const double ProgressAtCancel = 1.0;
}
