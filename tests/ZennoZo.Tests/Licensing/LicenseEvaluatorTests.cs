/*
 * Checks LicenseEvaluator.Evaluate over in-memory LoadedLicense values built from
 * LicenseRig.Document. A 100-day licence is evaluated on chosen days to walk it from active to
 * expired, and one-licence lists cover released, unverifiable and machine-mismatched licences,
 * plus a released licence superseded by a newer one.
 */
using ZennoZo.Licensing;

namespace ZennoZo.Tests.Licensing;

/// <summary>
/// Licences held here can't be signed (no key exists), so the evaluator's licence branches are
/// driven with loaded licences directly.
/// </summary>
public sealed class LicenseEvaluatorTests
{
    /// <summary>
    /// All times count from LicenseRig.Start.
    /// </summary>
    static readonly DateTimeOffset T = LicenseRig.Start;
    /// <summary>
    /// The anchor starts with its highest observed time at T; the theory moves that time forward
    /// with a with-expression so it matches now.
    /// </summary>
    static readonly LicenseAnchor Anchor = new() { MachineKey = "machine", FirstSeenUtc = T, HighestObservedUtc = T };

    /// <summary>
    /// Wraps a document as loaded and verified. The seq also forms the stored hash, so each seq
    /// gives a distinct record, and binding and released feed the mismatch and release cases.
    /// </summary>
    static LoadedLicense Held(long seq, LicenseDocument document, bool released = false, string? binding = null) =>
        new(Stored(seq, document.LicenseId), new VerifiedLicense(document, [], "sig", "sha" + seq, document.KeyId, []),
            null, binding, released);

    /// <summary>
    /// Stored record whose key id matches the KeyId of LicenseRig.Document.
    /// </summary>
    static StoredLicense Stored(long seq, string id) => new(seq, id, "vendor-2026", "sha" + seq, [], "sig", [], T, "admin@local");

    /// <summary>
    /// Days against a 100-day licence: 10 is Active, 80 ExpiringSoon, 103 Grace with new work still
    /// allowed, and by 108 it is Expired and new work is refused.
    /// </summary>
    [Theory]
    [InlineData(10, LicenseStatus.Active, true)]
    [InlineData(80, LicenseStatus.ExpiringSoon, true)]
    [InlineData(103, LicenseStatus.Grace, true)]
    [InlineData(108, LicenseStatus.Expired, false)]
    public void A_licence_runs_from_active_through_grace_to_expired(int day, LicenseStatus status, bool newWork)
    {
        var now = T.AddDays(day);

        // HighestObservedUtc is set to now, so the anchor agrees with the clock on every day
        // tested.
        var s = LicenseEvaluator.Evaluate([Held(1, LicenseRig.Document("L-1", T, 100))], Anchor with { HighestObservedUtc = now }, now);

        Assert.Equal((status, newWork), (s.Status, s.NewWorkAllowed));
        // Limits and features come from the document: 2 warehouses and 4 devices, ONEC granted,
        // and Mercury absent because the document does not list it.
        Assert.Equal(new LicenseLimits(2, 4), s.Limits);
        Assert.True(s.Has(LicenseFeature.OneC));
        Assert.False(s.Has(LicenseFeature.Mercury));
    }

    [Fact]
    public void A_released_unverifiable_or_foreign_current_licence_refuses_new_work()
    {
        var now = T.AddDays(5);
        var document = LicenseRig.Document("L-1", T, 100);

        var released = LicenseEvaluator.Evaluate([Held(1, document, released: true)], Anchor, now);
        // A loaded licence that has no verified part but has an error code must read Invalid and
        // name its id.
        var invalid = LicenseEvaluator.Evaluate([new LoadedLicense(Stored(1, "L-2"), null, "license.unknown_key", null, false)], Anchor, now);
        var foreign = LicenseEvaluator.Evaluate([Held(1, document, binding: "license.other_machine")], Anchor, now);
        // The released L-1 at seq 1 is passed over, and the newer L-3 at seq 2 becomes the current
        // licence.
        var replaced = LicenseEvaluator.Evaluate([Held(1, document, released: true), Held(2, LicenseRig.Document("L-3", T, 200))], Anchor, now);

        // Released inside the 30 days still ends the evaluation.
        Assert.Equal((LicenseStatus.NotLicensed, false, "L-1"), (released.Status, released.NewWorkAllowed, released.ReleasedLicenseId));
        Assert.Equal((LicenseStatus.Invalid, false, "L-2"), (invalid.Status, invalid.NewWorkAllowed, invalid.InvalidLicenseId));
        Assert.Equal((LicenseStatus.MachineMismatch, false), (foreign.Status, foreign.NewWorkAllowed));
        Assert.Equal((LicenseStatus.Active, "L-3"), (replaced.Status, replaced.License?.LicenseId));
    }
}
