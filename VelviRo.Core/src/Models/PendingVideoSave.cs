using System;

namespace VelviRo.Core.Models
{
    /// <summary>
    /// A saved video waiting on local audio transcription.
    /// </summary>
    public sealed class PendingVideoSave
    {
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>The recording folder the saved video lives in.</summary>
        public required string RecordingFolderPath { get; init; }

        /// <summary>The video's file name within that folder.</summary>
        public required string FileName { get; init; }

        /// <summary>
        /// Recorded in UTC when the record is created.
        /// </summary>
        public DateTime StartedAt { get; init; } = DateTime.UtcNow;

        /// <summary>
        /// Free-text status shown to the user, starting at a processing label until updated.
        /// </summary>
        public string Status { get; set; } = "Processing…";

        /// <summary>Null while progress is indeterminate.</summary>
        public double? Progress { get; set; }
    }
}
