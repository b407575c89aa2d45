/*
 * Checks that the status view model maps a phase's progress onto the whole job and raises Percent
 * when only State changes.
 */
using VelviRo.Core.Models;
using Xunit;

namespace VelviRo.Tests;

public class TranscriptionStatusTests
{
    [Fact]
    public void PercentFollowsThePhaseWithinTheWholeJob()
    {
        var status = new TranscriptionStatusViewModel { State = CallTranscriptionState.Transcribing, PhaseFraction = 1.0 };
        var raised = new List<string?>();
        status.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // A finished transcribing phase stands at 70 percent. With the fraction still 1.0,
        // switching to speaker identification gives 100.
        Assert.Equal(70, status.Percent);
        status.State = CallTranscriptionState.IdentifyingSpeakers;

        Assert.Equal(100, status.Percent);
        Assert.Contains(nameof(TranscriptionStatusViewModel.Percent), raised);
        Assert.Equal("Identifying speakers...", status.Label);
    }
}
