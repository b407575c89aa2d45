using VelviRo.Core.Diarization;
using Xunit;

namespace VelviRo.Tests;

public class OverlapDetectionTests
{
    [Fact]
    public void AWindowThatIsFirstAndLastOwnsItsFramesToTheEnd()
    {
        // Ten seconds or less of audio make one window; a longer recording's first window hands
        // its last 2.5 s to the next one.
        Assert.True(PyannoteOverlapDetector.WindowOwnsFrame(0, 10, 9.0, 0, isFirstWindow: true, isLastWindow: true));
        Assert.False(PyannoteOverlapDetector.WindowOwnsFrame(0, 10, 9.0, 0, isFirstWindow: true, isLastWindow: false));
    }
}
