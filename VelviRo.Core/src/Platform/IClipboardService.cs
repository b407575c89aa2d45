/*
 * Clipboard contract: raises change events, reads and writes text and PNG image bytes, and reads
 * file lists.
 */
using System;
using System.Collections.Generic;

namespace VelviRo.Core.Platform;

public interface IClipboardService : IDisposable
{
    event EventHandler<ClipboardChangedEventArgs> ClipboardChanged;

    string GetText();

    void SetText(string text);

    byte[] GetImage();

    void SetImage(byte[] pngBytes);

    IReadOnlyList<string> GetFiles();
}
