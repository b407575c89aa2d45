namespace VelviRo.Core.Models;

/// <summary>
/// Works out which event was lost when a click on an entry picked nothing.
///
/// Each press and each release carries a count of the presses seen before it. A release whose
/// count matches the current count belongs to the click still in progress. A release with an
/// older count belongs to a click that a later press or reopen has already replaced.
/// </summary>
public sealed class ClipboardRowClick
{
    private int _clicks;
    private bool _pressed;
    private bool _pressedOnRow;
    private bool _itemClicked;
    private bool _picked;

    /// <summary>
    /// The panel reopened. This starts a fresh click. A press on a row that is still unreleased
    /// and picked nothing is reported as a loss.
    /// </summary>
    public ClipboardRowClickLoss? Opened()
    {
        // The loss is judged before the state is reset, because the reset clears the pending press
        // it depends on.
        var loss = Unreleased();
        _clicks++;
        _pressed = false;
        _pressedOnRow = false;
        _itemClicked = false;
        _picked = false;
        return loss;
    }

    public ClipboardRowClickLoss? Pressed(bool mouseOnRow)
    {
        var loss = Unreleased();
        _clicks++;
        _pressed = true;
        _pressedOnRow = mouseOnRow;
        _itemClicked = false;
        _picked = false;
        return loss;
    }

    private ClipboardRowClickLoss? Unreleased()
    {
        // Only a press that landed on a row and picked nothing counts; a press off the rows, or
        // one already picked, ends silently.
        if (_pressed && _pressedOnRow && !_picked) return ClipboardRowClickLoss.ReleaseNotSeen;
        return null;
    }

    /// <summary>
    /// ListBox.ItemClick fired for this click - an entry picked.
    /// </summary>
    public void ItemClicked()
    {
        _itemClicked = true;
        _picked = true;
    }

    /// <summary>
    /// A finished press-and-release on an entry. It picks the entry unless this click has
    /// already picked one.
    /// </summary>
    public bool Tapped(bool onRow)
    {
        // ItemClick and a tap can both fire for one click; whichever comes first picks, and the
        // other returns false.
        if (!onRow || _itemClicked || _picked) return false;
        _picked = true;
        return true;
    }

    /// <summary>
    /// A release. It records the current click count, whether it ended on a row and whether a
    /// press was pending, then drops the pending press.
    /// </summary>
    public ClipboardRowRelease Released(bool onRow)
    {
        // The count is taken before anything changes, so a later Pressed or Opened raises _clicks
        // and makes this release stale in Ended.
        var release = new ClipboardRowRelease(_clicks, onRow, _pressed);
        _pressed = false;
        _pressedOnRow = false;
        return release;
    }

    /// <summary>
    /// Attributes the click a release ended. Nothing is lost if the release belongs to an
    /// earlier click, ended off the rows, or the click picked an entry. Otherwise PressSeen
    /// tells whether the press reached the list.
    /// </summary>
    public ClipboardRowClickLoss? Ended(ClipboardRowRelease release)
    {
        // A release from before a later press or reopen belongs to a click that already ended.
        if (release.Click != _clicks) return null;
        // _picked is read and cleared here, so a second release with the same count finds nothing
        // picked and can report a loss.
        var laterClick = _picked;
        _picked = false;
        if (!release.OnRow || laterClick) return null;
        return release.PressSeen ? ClipboardRowClickLoss.PressSeen : ClipboardRowClickLoss.PressNotSeen;
    }

    /// <summary>
    /// Any value other than PressSeen or ReleaseNotSeen falls through to the press-not-seen text.
    /// </summary>
    public static string Describe(ClipboardRowClickLoss loss) => loss switch
    {
        ClipboardRowClickLoss.PressSeen =>
            "clipboard panel: a click on an entry picked nothing - its press and release reached " +
            "the list, and neither ItemClick nor a tap came",
        ClipboardRowClickLoss.ReleaseNotSeen =>
            "clipboard panel: a click on an entry picked nothing - its press reached the list, its release never did",
        _ =>
            "clipboard panel: a click on an entry picked nothing - its release reached the list, its press did not",
    };
}

/// <summary>
/// A release as the observer saw it. It holds the number of presses seen before it, whether it
/// ended on a row, and whether a press was still pending when it came.
/// </summary>
public readonly record struct ClipboardRowRelease(int Click, bool OnRow, bool PressSeen);
