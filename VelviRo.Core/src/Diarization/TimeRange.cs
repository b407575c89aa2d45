namespace VelviRo.Core.Diarization;

/// <summary>A span of audio in seconds, from <paramref name="Start"/> to <paramref name="End"/>.</summary>
public readonly record struct TimeRange(double Start, double End)
{
    public double Duration => End - Start;
}
