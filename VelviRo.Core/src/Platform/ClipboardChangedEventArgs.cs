using System;

namespace VelviRo.Core.Platform;

/// <summary>Raised by <see cref="IClipboardService.ClipboardChanged"/> when the clipboard's content changes.</summary>
public sealed class ClipboardChangedEventArgs : EventArgs
{
}
