namespace VelviRo.Core.Models;

/// <summary>Identifies one queued pipeline job by a process-wide increasing id.</summary>
public sealed class PipelineJobTicket
{
    private static long s_lastId;

    public PipelineJobTicket(string fileName)
    {
        FileName = fileName;
        // Interlocked keeps ids unique when tickets are created on several threads at once. The
        // first id in a process is 1.
        Id = System.Threading.Interlocked.Increment(ref s_lastId);
    }

    public long Id { get; }
    public string FileName { get; }

    public override string ToString() => $"#{Id} {FileName}";
}
