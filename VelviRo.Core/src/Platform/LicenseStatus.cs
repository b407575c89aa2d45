using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelviRo.Core.Platform;

/// <summary>
/// Immutable snapshot of license posture. Pure value — no I/O.
/// </summary>
/// <param name="Kind">Current posture.</param>
/// <param name="ExpiryUtc">License expiry (UTC) when applicable.</param>
public sealed record LicenseStatus(LicenseKind Kind, DateTimeOffset? ExpiryUtc)
{
    /// <summary>
    /// Gate predicate. Only trial and licensed states allow dictation.
    /// </summary>
    public bool CanTranscribe => Kind is LicenseKind.Trial or LicenseKind.Licensed;
}
