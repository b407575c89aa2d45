/*
 * Backs a transcription progress display: one headline state with a fractional phase progress,
 * plus an expandable list of per-job rows. Percent, Label and IsCancelling are derived from State
 * and PhaseFraction, so those setters also announce the derived properties. UpdateJob inserts or
 * updates a row by id and RemoveJob drops it, and both refresh QueueCountText. Cancellation is
 * only requested outward through CancelRequested; the view model does not change any state itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using VelviRo.Core.Models;

namespace VelviRo.Core.Models;

public sealed class TranscriptionStatusViewModel : INotifyPropertyChanged
{
    bool _visible;
    CallTranscriptionState _state;
    double _phaseFraction;
    bool _isExpanded;

    public event PropertyChangedEventHandler? PropertyChanged;
    void Notify([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    public bool Visible
    {
        get => _visible;
        set { if (_visible != value) { _visible = value; Notify(); } }
    }

    public CallTranscriptionState State
    {
        get => _state;
        set
        {
            if (_state != value)
            {
                _state = value;
                Notify();
                // The derived properties have no setters, so bindings to them would go stale
                // without these extra notifications.
                Notify(nameof(Label));
                Notify(nameof(Percent));
                Notify(nameof(IsCancelling));
            }
        }
    }

    public double PhaseFraction
    {
        get => _phaseFraction;
        // Changes smaller than 1e-6 are treated as no change and raise nothing.
        set { if (Math.Abs(_phaseFraction - value) >= 1e-6) { _phaseFraction = value; Notify(); Notify(nameof(Percent)); } }
    }

    /// <summary>
    /// The fraction is scaled and rounded, so a computed 0.456 shows as 46.
    /// </summary>
    public int Percent =>
        (int)Math.Round(UnifiedProgress.Compute(_state, _phaseFraction, CallTranscriptionStateExtensions.ProgressAtCancel) * 100);
    public string Label => UnifiedProgress.Label(_state);
    public bool IsCancelling => _state == CallTranscriptionState.Cancelling;

    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; Notify(); } }
    }

    public ObservableCollection<JobRow> Jobs { get; } = new();

    /// <summary>
    /// With three jobs this reads "+2 more"; with zero or one it is empty.
    /// </summary>
    public string QueueCountText => Jobs.Count > 1 ? $"+{Jobs.Count - 1} more" : string.Empty;
    public event EventHandler<Guid>? CancelRequested;

    public void ToggleExpanded() => IsExpanded = !IsExpanded;

    public void RequestCancel(Guid jobId) => CancelRequested?.Invoke(this, jobId);

    public void UpdateJob(Guid id, string label, int percent, CallTranscriptionState state)
    {
        var row = Jobs.FirstOrDefault(j => j.Id == id);
        if (row is null)
        {
            Jobs.Add(new JobRow { Id = id, Label = label, Percent = percent, State = state });
        }
        else
        {
            row.Update(label, percent, state);
        }
        // QueueCountText is computed and collection changes do not announce it, so it is raised
        // after every add or update.
        Notify(nameof(QueueCountText));
    }

    public void RemoveJob(Guid id)
    {
        var row = Jobs.FirstOrDefault(j => j.Id == id);
        if (row is not null)
            Jobs.Remove(row);
        // Raised even when no row had the id.
        Notify(nameof(QueueCountText));
    }

    /// <summary>
    /// Each row raises its own notifications, so list items refresh in place without being
    /// replaced.
    /// </summary>
    public sealed class JobRow : INotifyPropertyChanged
    {
        public required Guid Id { get; init; }
        public string Label { get => _label; set { if (_label != value) { _label = value; Notify(nameof(Label)); } } }
        public int Percent { get => _percent; set { if (_percent != value) { _percent = value; Notify(nameof(Percent)); } } }
        public CallTranscriptionState State { get => _state; set { if (_state != value) { _state = value; Notify(nameof(State)); Notify(nameof(IsCancelling)); } } }

        int _percent;
        CallTranscriptionState _state;

        public bool IsCancelling => _state == CallTranscriptionState.Cancelling;

        public event PropertyChangedEventHandler? PropertyChanged;
        void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        string _label = string.Empty;
        /// <summary>
        /// Each setter compares first, so only the fields that actually changed raise
        /// notifications.
        /// </summary>
        internal void Update(string label, int percent, CallTranscriptionState state)
        {
            Label = label;
            Percent = percent;
            State = state;
        }
    }
}
