/*
 * Stores one speaker's voice embedding, name and sighting times; Id and FirstSeen are set once at
 * creation while the rest stay mutable.
 */
using System;
using System.Text.Json.Serialization;

namespace VelviRo.Core.Models
{
    public sealed class PersistentSpeaker
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string DisplayName { get; set; } = string.Empty;
        public float[] Embedding { get; set; } = Array.Empty<float>();
        public int ConfidenceCount { get; set; } = 1;
        public DateTimeOffset FirstSeen { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Omitted from the JSON when false, so only a speaker marked as the local user carries
        /// this property.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsLocalUser { get; set; }

        public bool UserRenamed { get; set; }

        public string? LastRecordingTitle { get; set; }
    }
}
