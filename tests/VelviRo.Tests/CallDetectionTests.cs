/*
 * Covers call detection: which window titles count as a call under an allowlist, which window a
 * call's audio is attributed to for a browser and for a helper process, and that disposing the
 * detector still returns when its owning thread's synchronization context never runs posted work.
 */
using VelviRo.Core.Models;
using VelviRo.Platform.Windows;
using Xunit;

namespace VelviRo.Tests;

public class CallDetectionTests
{
    [Fact]
    public void AllowlistDecidesWhichTitlesLookLikeACall()
    {
        // " huddle " matching "Team Huddle - Browser" shows the keyword is matched without regard
        // to case, and the disabled entry keeps "Daily standup" from counting.
        var allowlist = new CallDetectorAllowlist(
        [
            new CallAllowlistEntry { DisplayName = "Huddle", Kind = CallAllowlistKind.WindowTitleContains, TitleKeyword = " huddle " },
            new CallAllowlistEntry { DisplayName = "Off", Kind = CallAllowlistKind.WindowTitleContains, TitleKeyword = "standup", Enabled = false },
        ]);

        Assert.True(CallAutoDetect.TitleLooksLikeCall("Team Huddle - Browser", allowlist, out var site));
        Assert.Equal("Huddle", site);
        Assert.False(CallAutoDetect.TitleLooksLikeCall("Daily standup", allowlist, out _));
        // With no allowlist a Meet-style title still matches and reports "Google Meet".
        Assert.True(CallAutoDetect.TitleLooksLikeCall("Meet - abc-defg-hij", null, out site));
        Assert.Equal("Google Meet", site);
        Assert.True(allowlist.IsProcessAllowed("chrome.exe"));
        Assert.False(allowlist.IsProcessAllowed("Zoom"));
    }

    [Fact]
    public void BrowserWithNoCallTitleFallsBackToItsForegroundWindow()
    {
        var processes = new[] { new ProcessEntry(10, 1, "chrome.exe") };
        var windows = new[]
        {
            new TopLevelWindow(0x100, 10, "Inbox", 0),
            new TopLevelWindow(0x200, 10, "News", 1),
        };

        // Process 10 holds the audio and 0x200 is the foreground window; no title matches, so the
        // foreground window is chosen over 0x100.
        var pick = CallWindowFinder.Pick(processes, windows, 10, 0x200, _ => false);

        Assert.NotNull(pick);
        Assert.Equal(CallWindowReason.BestWindowForeground, pick.Reason);
        Assert.Equal("the chrome window 0x200 in the foreground - no chrome window's title looks like the call", pick.Describe());
    }

    [Fact]
    public void HelperAudioIsAttributedToTheMeetingWindowOfTheAppThatStartedIt()
    {
        // Zoom.exe (20) is the parent of CptHost.exe (21).
        var processes = new[] { new ProcessEntry(20, 1, "Zoom.exe"), new ProcessEntry(21, 20, "CptHost.exe") };
        var windows = new[]
        {
            new TopLevelWindow(0x300, 20, "Zoom Workplace", 0, ClassName: "ZPContentViewWndClass"),
            new TopLevelWindow(0x400, 20, "Weekly sync", 1, ClassName: "ZPContentViewWndClass"),
        };

        // The helper 21 holds the audio and nothing is in the foreground; the parent's "Weekly
        // sync" window is expected, not "Zoom Workplace".
        var pick = CallWindowFinder.Pick(processes, windows, 21, 0, null);

        Assert.NotNull(pick);
        Assert.Equal((nint)0x400, pick.Window.Handle);
        Assert.Equal(CallWindowReason.HelperApp, pick.Reason);
        Assert.Equal(CallHelperLink.Parent, pick.Link);
    }

    [Fact]
    public void DisposeOnAThreadWithASynchronizationContextEndsThePollInProgress()
    {
        using var polling = new ManualResetEventSlim();
        // The 200 ms sleep in the poll makes Dispose arrive while a poll is running.
        var detector = new CallAutoDetect(pollIntervalMs: 1)
        {
            IsSuppressedRuntime = () => { polling.Set(); Thread.Sleep(200); return true; },
        };
        var owner = new Thread(() =>
        {
            // Set before Start so anything the detector posts to this context is dropped.
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            detector.Start();
            polling.Wait();
            detector.Dispose();
        }) { IsBackground = true };
        owner.Start();

        // The 10 s bound turns a hang in Dispose into a failure instead of a stalled test run.
        Assert.True(owner.Join(TimeSpan.FromSeconds(10)));
    }

    /// <summary>A UI thread's context while that thread is blocked: posted work never runs.</summary>
    private sealed class BlockedContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
