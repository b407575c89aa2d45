/*
 * Covers pure helpers of the screen recorder: the record button's label, placing and interleaving
 * audio with video in a remux, and checking reused capture samples. It also covers removing paused
 * time from the video timeline and moving overlapping sample times forward. Times are 100-ns
 * ticks, 10,000,000 per second, and audio is at 16 kHz.
 */
using VelviRo.Core.Audio;
using VelviRo.Platform.Windows;
using Xunit;

namespace VelviRo.Tests;

public class ScreenRecordingTests
{
    [Fact]
    public void RecordButtonNamesTheCallScreenOnlyWithSeveralDisplays()
    {
        var screen = new ScreenRecorder.MonitorInfo(1, "Display 2 (2560x1440)", false, 2560, 1440);

        // With two displays the label names the display without its resolution. With one display
        // it falls back to the plain label.
        Assert.Equal("Record Video (Display 2)", CallPromptVideoButton.Label(CallPromptVideoButton.ScreenToName(screen, 2)));
        Assert.Equal(CallPromptVideoButton.Plain, CallPromptVideoButton.Label(CallPromptVideoButton.ScreenToName(screen, 1)));
    }

    [Fact]
    public void MergeWritesAudioChunksBeforeTheVideoThatFollowsThem()
    {
        // 2.5 s of audio placed at 0.5 s meets four one-second frames. Each chunk of up to a
        // second is written right after the frame that starts before it, and the last half-second
        // chunk holds half the bytes.
        var audio = new float[16_000 * 2 + 8_000];
        var placement = AudioVideoSync.Place(TimeSpan.FromSeconds(0.5), audio.Length, 16_000);
        var video = Enumerable.Range(0, 4).Select(i => (i * 10_000_000L, 10_000_000L, $"v{i}"));
        var order = new List<string>();

        var counts = VideoRemux.Interleave(video, VideoRemux.AudioChunks(audio, placement), order.Add,
            chunk => order.Add($"a{chunk.Timestamp / 10_000_000.0}:{chunk.Bytes}"));

        Assert.Equal(new[] { "v0", "a0.5:96000", "v1", "a1.5:96000", "v2", "a2.5:48000", "v3" }, order);
        // Four frames and three audio chunks, with both end figures at 4 s, where the last frame
        // ends.
        Assert.Equal(new RemuxCounts(4, 3, 40_000_000, 40_000_000), counts);
        Assert.Null(VideoRemux.Check(1000, 1, 1, true, counts.EndTicks - 1_000_000, counts.EndTicks).Problem);
        // Only the third argument differs from the check above, and zero there yields a problem.
        Assert.NotNull(VideoRemux.Check(1000, 1, 0, true, counts.EndTicks, counts.EndTicks).Problem);
        // A one-second gap between the two video end times is reported as a problem.
        Assert.NotNull(VideoRemux.CheckCopiedVideo(counts.VideoEndTicks, counts.VideoEndTicks + 10_000_000).Problem);
    }

    [Fact]
    public void RestOfCaptureFollowsTheReaderOnlyWhenItsLengthsMatch()
    {
        var samples = Enumerable.Range(0, 5).Select(i => new CaptureSample(i, 0, 100 + i, i * 10L, 10, i == 0)).ToList();
        (long, long)? Lengths(CaptureSample s) => (s.Size, s.Size + 20);
        string? refused = null;

        // Lengths offers each sample's size and its size plus 20. 101 is sample 1's size and 122
        // is sample 2's size plus 20, so both match and samples 3 and 4 follow.
        var rest = VideoRemux.RestAfter(samples, 3, 30, why => refused = why, [101, 122], Lengths).ToList();
        Assert.Equal(new long[] { 3, 4 }, rest.Select(s => s.Index));
        Assert.Null(refused);

        // 999 matches neither candidate for sample 2, so nothing is returned and the refusal names
        // that sample.
        Assert.Empty(VideoRemux.RestAfter(samples, 3, 30, why => refused = why, [101, 999], Lengths));
        Assert.Contains("sample 2 was 999 bytes", refused);
    }

    [Fact]
    public void PausedSpansAreLeftOutOfTheVideoTimeline()
    {
        var pause = new VideoPauseTimeline();
        pause.Pause(1_000);
        Assert.Null(pause.Place(1_500, 0));
        pause.Resume(3_000);

        // A time before the pause is unchanged. After resuming at 3,000, the 2,000 paused ticks
        // are subtracted, so 4,000 lands at 2,000.
        Assert.Equal(900, pause.Place(900, 0));
        Assert.Equal(2_000, pause.Place(4_000, 0));
        Assert.Equal(2_000, pause.PausedTicks);
        // The same subtraction places a keep-alive at 4,500 at 2,500.
        Assert.Equal(2_500, pause.KeepAliveAt(1_000, 1_000, 4_500, 0));
        Assert.Null(pause.KeepAliveAt(2_000, 1_000, 4_500, 0));
    }

    [Fact]
    public void SamplesPlacedBehindTheirPredecessorMoveToWhereItEnds()
    {
        var times = new SampleTimeRepair();

        // The third sample starts at 10 while its predecessor ends at 20, so it moves to 20. The
        // fourth starts at 5 and moves to 30, the largest correction at 25 ticks. The fifth is
        // already clear.
        var placed = new[] { (0L, 10L), (10L, 10L), (10L, 10L), (5L, 10L), (50L, 10L) }.Select(s => times.Next(s.Item1, s.Item2)).ToList();

        Assert.Equal(new long[] { 0, 10, 20, 30, 50 }, placed);
        Assert.Equal(2, times.Repaired);
        Assert.Equal(2, times.FirstRepairedIndex);
        Assert.Equal(25, times.LargestCorrectionTicks);
    }
}
