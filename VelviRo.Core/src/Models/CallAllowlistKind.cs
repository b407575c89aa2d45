/*
 * Defines two kinds of call allowlist entry: a native app or a browser site.
 */
using VelviRo.Core.Platform;

namespace VelviRo.Core.Models;

public enum CallAllowlistKind
{
    NativeApp = 0,
    BrowserSite = 1,
}
