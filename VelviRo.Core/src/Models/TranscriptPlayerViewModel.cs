/*
 * Tracks a media playback position against transcript segments sorted by start time and reports
 * which segment contains that position. Setting PositionSeconds recomputes the current segment,
 * which raises a property change and CurrentSegmentChanged. Seeking is a handshake: SeekTo posts a
 * pending target, and the player clears it with AcknowledgeSeek once applied.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VelviRo.Core.Models;

public sealed class TranscriptPlayerViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    void Notify([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    public string MediaPath { get; }
    public IReadOnlyList<DiarizedSegment> Segments { get; }

    public TranscriptPlayerViewModel(string mediaPath, IReadOnlyList<DiarizedSegment> segments)
    {
        MediaPath = mediaPath;
        // Sorting by StartTime lets UpdateCurrentSegment stop at the first segment starting after
        // the position.
        Segments = segments.OrderBy(s => s.StartTime).ToList();
    }

    double _positionSeconds;
    public double PositionSeconds
    {
        get => _positionSeconds;
        set
        {
            // Moves under 10 ms are ignored, so 12.004 after 12.000 raises nothing and keeps the
            // current segment.
            if (Math.Abs(_positionSeconds - value) < 0.010) return;
            _positionSeconds = value;
            Notify();
            UpdateCurrentSegment();
        }
    }

    Guid? _currentSegmentId;
    public Guid? CurrentSegmentId
    {
        get => _currentSegmentId;
        private set
        {
            if (_currentSegmentId == value) return;
            _currentSegmentId = value;
            Notify();
            CurrentSegmentChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<Guid?>? CurrentSegmentChanged;

    void UpdateCurrentSegment()
    {
        var t = _positionSeconds;
        Guid? id = null;
        for (int i = 0; i < Segments.Count; i++)
        {
            var s = Segments[i];
            // Start is inclusive and end exclusive, so at 5.0 with segments 0–5 and 5–9 the second
            // wins; a gap between segments yields null.
            if (t >= s.StartTime && t < s.EndTime) { id = s.Id; break; }
            if (s.StartTime > t) break;
        }
        CurrentSegmentId = id;
    }

    double? _pendingSeekSeconds;
    public double? PendingSeekSeconds
    {
        get => _pendingSeekSeconds;
        set
        {
            if (_pendingSeekSeconds == value) return;
            _pendingSeekSeconds = value;
            Notify();
        }
    }

    public void SeekTo(DiarizedSegment segment)
    {
        PendingSeekSeconds = segment.StartTime;
    }

    public void AcknowledgeSeek()
    {
        // Skips the setter's equality check, so a notification is raised even when no seek was
        // pending.
        _pendingSeekSeconds = null;
        Notify(nameof(PendingSeekSeconds));
    }

    bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set { if (_isPlaying != value) { _isPlaying = value; Notify(); } }
    }
}
