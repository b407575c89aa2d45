using System.Linq;

namespace VelviRo.Core.Models;

/// <summary>
/// Serializes whole-file transcription jobs: a job that finds the single
/// execution slot busy is listed as queued while it waits for the slot.
/// </summary>
public sealed class PipelineJobGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<PipelineJobTicket> _queued = [];
    private System.Threading.CancellationTokenSource _queueAbort = new();

    public event Action? QueueChanged;

    /// <summary>Fired when a job begins waiting behind the active run.</summary>
    public event Action<string>? JobQueued;

    public IReadOnlyList<string> QueuedNames
    {
        get
        {
            lock (_queued) return _queued.Select(j => j.FileName).ToArray();
        }
    }

    public IReadOnlyList<PipelineJobTicket> QueuedJobs
    {
        get
        {
            lock (_queued) return [.. _queued];
        }
    }

    public int QueuedCount
    {
        get
        {
            lock (_queued) return _queued.Count;
        }
    }

    /// <summary>
    /// Waits for the single execution slot. Returns false if
    /// <paramref name="ct"/> fires or <see cref="DropQueued"/> is called while
    /// waiting (the caller must then NOT release).
    /// </summary>
    public Task<bool> AcquireAsync(string name, CancellationToken ct) =>
        AcquireAsync(new PipelineJobTicket(name), ct);

    public async Task<bool> AcquireAsync(PipelineJobTicket job, CancellationToken ct)
    {
        // This check only decides whether the job is listed as queued. The wait below is what
        // actually grants the slot.
        bool queued = _gate.CurrentCount == 0;
        if (queued)
        {
            Enqueue(job);
            JobQueued?.Invoke(job.FileName);
        }

        // Either the caller's token or DropQueued (through _queueAbort) ends the wait. A source
        // that DropQueued has already cancelled and disposed counts as a dropped wait, so the
        // finally below still takes the job off the list.
        CancellationToken abort;
        try { abort = _queueAbort.Token; } catch (ObjectDisposedException) { abort = new CancellationToken(canceled: true); }
        using var wait = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, abort);
        try
        {
            await _gate.WaitAsync(wait.Token).ConfigureAwait(false);
            // The wait can succeed just as a token fires. The slot is handed back so that a
            // cancelled caller, which will not call Release, does not hold it.
            if (wait.IsCancellationRequested)
            {
                _gate.Release();
                return false;
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // A queued job leaves the list however the wait ends: acquired, cancelled or dropped.
            if (queued)
            {
                Dequeue(job);
            }
        }
    }

    /// <summary>Releases the slot after an acquired run finishes (exactly
    /// once per successful AcquireAsync).</summary>
    public void Release() => _gate.Release();

    /// <summary>
    /// Re-arms a fresh queue (drops jobs waiting for the slot). Does NOT touch
    /// the active run and does NOT release the slot.
    /// </summary>
    public void DropQueued()
    {
        // The new source is swapped in before the old one is cancelled, so jobs arriving after
        // this call wait on the fresh token and are not dropped.
        var old = System.Threading.Interlocked.Exchange(ref _queueAbort, new System.Threading.CancellationTokenSource());
        try { old.Cancel(); } catch { }
        old.Dispose();
    }

    private void Enqueue(PipelineJobTicket job)
    {
        lock (_queued) _queued.Add(job);
        QueueChanged?.Invoke();
    }

    private void Dequeue(PipelineJobTicket job)
    {
        lock (_queued)
        {
            // Matching by reference means two jobs with the same file name are removed
            // independently.
            int i = _queued.FindIndex(j => ReferenceEquals(j, job));
            if (i >= 0) _queued.RemoveAt(i);
        }
        // Listeners are invoked outside the lock, so a handler that reads QueuedNames cannot
        // deadlock.
        QueueChanged?.Invoke();
    }
}
