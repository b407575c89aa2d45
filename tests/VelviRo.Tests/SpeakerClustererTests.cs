/*
 * Checks that VBx clustering splits twenty synthetic embeddings from two alternating voices into
 * exactly two speakers. SpeakerDiarizer.Diagnostic is watched for a note that the clusters
 * collapsed.
 */
using VelviRo.Core.Diarization;
using VelviRo.Core.Models;
using Xunit;

namespace VelviRo.Tests;

public class SpeakerClustererTests
{
    [Fact]
    public void VbxSeparatesTwoVoicesIntoTwoSpeakers()
    {
        var random = new Random(7);
        var embeddings = Enumerable.Range(0, 20).Select(i =>
        {
            // Seed 7 fixes the noise of up to 0.2 per dimension, so every run clusters the same
            // vectors.
            var vector = Enumerable.Range(0, 16).Select(_ => (float)(random.NextDouble() * 0.2)).ToArray();
            vector[i % 2 == 0 ? 0 : 8] += 1f;   // alternating turns of two voices
            return new SpeakerEmbedding(i, i, i + 1, vector);
        }).ToList();

        var notes = new List<string>();
        // Diagnostic is static, so it is reset to null once clustering returns, keeping other
        // tests from writing into this list.
        SpeakerDiarizer.Diagnostic = notes.Add;
        var result = new SpeakerClusterer().Cluster(embeddings, DiarizationMethod.Vbx);
        SpeakerDiarizer.Diagnostic = null;
        Assert.DoesNotContain(notes, n => n.Contains("collapsed"));

        Assert.Equal(2, result.SpeakerCount);
        Assert.All(Enumerable.Range(0, 20), i => Assert.Equal(result.SpeakerAssignments[i % 2], result.SpeakerAssignments[i]));
        Assert.NotEqual(result.SpeakerAssignments[0], result.SpeakerAssignments[1]);
    }
}
