/*
 * Checks the free-tier usage meter through a feature gate. A license manager that always resolves
 * Free, pointed at a token file no test writes, is paired with a UsageMeter over a ledger file
 * whose protection is a pass-through. The tests share one temporary folder, but each uses its own
 * ledger name, so their claims and charges stay apart.
 */
using System.Security.Cryptography;
using VelviRo.Core.Licensing;
using Xunit;

namespace VelviRo.Tests;

public class LicensingTests
{
    private sealed class FreeTier : IEntitlementSource
    {
        public LicenseState Resolve() => LicenseState.Free;
    }

    /// <summary>
    /// Returns data unchanged both ways. With unreadable set, reading throws
    /// CryptographicException, as for a ledger that cannot be unprotected.
    /// </summary>
    private sealed class PlainProtector(bool unreadable = false) : ILedgerProtector
    {
        public byte[] Protect(byte[] data, byte[] entropy, DataProtectionScope scope) => data;
        public byte[] Unprotect(byte[] blob, byte[] entropy, DataProtectionScope scope) =>
            unreadable ? throw new CryptographicException("tampered") : blob;
    }

    private static readonly string Dir = Directory.CreateTempSubdirectory("velviro-meter").FullName;

    private static FeatureGate FreeGate(UsageMeter meter) =>
        new(new LicenseManager(new FreeTier(), new LicenseStore(() => Path.Combine(Dir, "none.token")), LicenseVerifier.Default), meter);

    [Fact]
    public void FreeTierClaimsEachSourceOnceUntilItsKindIsSpent()
    {
        var gate = FreeGate(new UsageMeter(Path.Combine(Dir, "claims.ledger"), new PlainProtector()));

        // Three audio files are claimed and a fourth refused. A.MP3 still succeeds because it
        // names a.mp3 again, compared without case. A video file draws on its own allowance, which
        // the one claim on x.mp4 spends.
        Assert.All(new[] { "a.mp3", "b.wav", "c.m4a" }, f => Assert.True(gate.TryClaimTranscriptionSource(f)));
        Assert.False(gate.TryClaimTranscriptionSource("d.mp3"));
        Assert.True(gate.TryClaimTranscriptionSource("A.MP3"));
        Assert.True(gate.TryClaimTranscriptionSource("x.mp4"));
        Assert.False(gate.CanTranscribeSource("y.mp4"));
        Assert.Equal(PaywallReason.VideoTranscriptionLimit, gate.PaywallReasonForSource("y.mp4"));
    }

    [Fact]
    public void DictationAllowanceReturnsOnlyOnALaterDay()
    {
        var now = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
        var path = Path.Combine(Dir, "dictation.ledger");
        var gate = FreeGate(new UsageMeter(path, new PlainProtector(), () => now));

        gate.ChargeDictation(UsageMeter.DictationSecondsPerDay);
        Assert.False(gate.CanDictate());

        // Each new meter rereads the same ledger file. A day before the charge the spent allowance
        // still blocks, and a day after it the allowance is back.
        now = now.AddDays(-1);
        Assert.False(FreeGate(new UsageMeter(path, new PlainProtector(), () => now)).CanDictate());
        now = now.AddDays(2);
        Assert.True(FreeGate(new UsageMeter(path, new PlainProtector(), () => now)).CanDictate());
    }

    [Fact]
    public void UnreadableLedgerIsSetAsideAndGrantsNothing()
    {
        var path = Path.Combine(Dir, "tampered.ledger");
        File.WriteAllBytes(path, [1, 2, 3]);
        // The protector throws on read, so the meter grants neither dictation nor a claim and
        // reports IsBlocked. The ledger is set aside under a name containing
        // tampered.ledger.unreadable-.
        var meter = new UsageMeter(path, new PlainProtector(unreadable: true));

        Assert.False(FreeGate(meter).CanDictate());
        Assert.False(FreeGate(meter).TryClaimTranscriptionSource("a.mp3"));
        Assert.True(meter.IsBlocked);
        Assert.Contains(Directory.GetFiles(Dir), f => f.Contains("tampered.ledger.unreadable-"));
    }

    [Fact]
    public void RecordingFolderSpendsOneCreditWithOrWithoutTrailingSeparators()
    {
        var folder = Path.Combine(Dir, "rec");

        // Trailing separators are ignored when keying a folder, so one recording folder maps to
        // one credit key.
        Assert.Equal(UsageMeter.CreditKeyForRecordingFolder(folder), UsageMeter.CreditKeyForRecordingFolder(folder + "//"));
    }
}
