/*
 * Drives the licence service through a LicenseRig, whose StartedAt builds a service at a given
 * instant over the rig's shared repository, clock, machine and audit log. Calling StartedAt twice
 * on one rig therefore acts as a restart that reads back what the first start stored. The tests
 * cover the 30-day evaluation opened on first start, the caps EntitlementService enforces, the
 * lapse after 30 days, clock rollback, and anchor replicas that are stale, damaged or from another
 * machine. They also cover refused licence files, activation requests and rehost, and audit counts
 * show each event is recorded once, not once per start.
 */
using System.Text;
using System.Text.Json;
using ZennoZo.Licensing;

namespace ZennoZo.Tests.Licensing;

public sealed class LicenseServiceTests
{
    /// <summary>
    /// Every other instant in these tests is an offset in days or hours from this start time.
    /// </summary>
    static readonly DateTimeOffset T = LicenseRig.Start;

    /// <summary>
    /// Builds a paired device slot from day offsets: Phone(0, 1) is paired at T and revoked one day
    /// later, while a null revokedDay leaves the slot active.
    /// </summary>
    static DeviceSlot Phone(int pairedDay, int? revokedDay = null) =>
        new(T.AddDays(pairedDay), revokedDay is { } r ? T.AddDays(r) : null);

    [Fact]
    public async Task First_start_opens_the_30_day_evaluation_with_every_module()
    {
        var rig = new LicenseRig();
        var s = (await rig.StartedAt(T)).Current;

        // A first start reports NotLicensed yet still allows new work, and every module is
        // available under the evaluation limits.
        Assert.Equal((LicenseStatus.NotLicensed, true), (s.Status, s.NewWorkAllowed));
        Assert.All(LicenseFeatures.All, f => Assert.True(s.Has(f)));
        Assert.Equal(LicensePolicy.EvaluationLimits, s.Limits);
        Assert.Equal(1, rig.Audit.Count("license.evaluation_started"));
    }

    [Fact]
    public async Task During_the_evaluation_warehouses_and_phones_are_capped()
    {
        var entitlements = new EntitlementService(await new LicenseRig().StartedAt(T));

        entitlements.EnsureNewWork(LicenseGate.ImportOrders);
        // With three warehouses already present, the call naming "A" passes, while the new "d" is
        // refused with license.warehouse_limit.
        entitlements.EnsureWarehouse("A", ["a", "b", "c"]);
        var warehouse = Assert.Throws<LicenseRequiredException>(() => entitlements.EnsureWarehouse("d", ["a", "b", "c"]));
        // Five slots with one revoked leave four active, and pairing is allowed; five active slots
        // are refused, so revoked phones do not count against the cap.
        entitlements.EnsureCanPairDevice([Phone(0), Phone(0), Phone(0), Phone(0), Phone(0, 1)]);
        var phone = Assert.Throws<LicenseRequiredException>(() =>
            entitlements.EnsureCanPairDevice([Phone(0), Phone(0), Phone(0), Phone(0), Phone(0)]));

        Assert.Equal(("license.warehouse_limit", "license.device_limit"), (warehouse.Code, phone.Code));
        Assert.Equal(LicenseStatus.NotLicensed, phone.State);
    }

    [Fact]
    public async Task After_30_days_new_work_is_refused_across_a_restart_and_only_revoked_phones_are_replaced()
    {
        var rig = new LicenseRig();
        await rig.StartedAt(T);
        // A second start 31 days on reads the stored anchor back, so the evaluation is not
        // reopened and evaluation_started stays at one.
        var later = await rig.StartedAt(T.AddDays(31));
        var entitlements = new EntitlementService(later);

        // LapsedAt is T plus 30 days, so the evaluation runs out 30 days after the first start,
        // not at the later start.
        Assert.Equal((false, T.AddDays(30)), (later.Current.NewWorkAllowed, later.Current.LapsedAt));
        Assert.Equal(1, rig.Audit.Count("license.evaluation_started"));
        var refused = Assert.Throws<LicenseRequiredException>(() => entitlements.EnsureNewWork(LicenseGate.StartTask));
        Assert.Equal(("license.new_work_blocked", LicenseStatus.NotLicensed), (refused.Code, refused.State));
        // After the lapse, two active phones block pairing, but pairing is allowed once one of
        // them was revoked on day 31, so a lapsed install can only replace revoked devices.
        Assert.Throws<LicenseRequiredException>(() => entitlements.EnsureCanPairDevice([Phone(1), Phone(2)]));
        entitlements.EnsureCanPairDevice([Phone(1), Phone(2, 31)]);
    }

    [Fact]
    public async Task A_clock_set_back_past_the_tolerance_refuses_new_work_and_is_audited()
    {
        var rig = new LicenseRig();
        var service = await rig.StartedAt(T);
        // Advancing to day 5 and ticking makes day 5 the highest instant seen, which the later
        // starts compare against.
        rig.Clock.Now = T.AddDays(5);
        await service.TickAsync();

        // Starting 23 hours before that mark stays within the tolerance, while 25 hours back
        // exceeds it and gives ClockRollback with a single audit entry.
        var within = await rig.StartedAt(T.AddDays(5).AddHours(-23));
        Assert.True(within.Current.NewWorkAllowed);
        var back = await rig.StartedAt(T.AddDays(5).AddHours(-25));
        Assert.Equal((LicenseStatus.ClockRollback, false), (back.Current.Status, back.Current.NewWorkAllowed));
        Assert.Equal(1, rig.Audit.Count("license.clock_rollback_detected"));
    }

    [Fact]
    public async Task A_replica_from_before_a_clock_reset_does_not_bring_the_rollback_back()
    {
        var rig = new LicenseRig();
        var key = MachineBindings.MachineKey(rig.Machine);
        // The replica keeps this copy, which has day 20 as its highest time and no ClockEpoch set,
        // while the repository holds day 2 with ClockEpoch 1. Starting at day 3 is still no
        // rollback, so the higher epoch outweighs the replica's later timestamp, and the anchor
        // moves on to day 3.
        var stale = new LicenseAnchor { MachineKey = key, FirstSeenUtc = T, HighestObservedUtc = T.AddDays(20) };
        rig.Repository.State = ProtectedLicenseState.Protect(stale with { HighestObservedUtc = T.AddDays(2), ClockEpoch = 1 });

        var service = await rig.StartedAt(T.AddDays(3), rig.Replica(ProtectedLicenseState.Protect(stale)));

        Assert.Equal((LicenseStatus.NotLicensed, true), (service.Current.Status, service.Current.NewWorkAllowed));
        Assert.Equal((1, T.AddDays(3)), (service.Anchor.ClockEpoch, service.Anchor.HighestObservedUtc));
    }

    [Fact]
    public async Task Damaged_or_foreign_replicas_are_reported_and_do_not_restart_the_evaluation()
    {
        var rig = new LicenseRig();
        await rig.StartedAt(T);
        // The stored state has three dot-separated parts with Base64 JSON in the middle.
        // Re-encoding the middle part with one date changed keeps the outer parts as they were,
        // and the result reads back as Tampered.
        var parts = rig.Repository.State!.Split('.');
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
        var edited = $"{parts[0]}.{Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace("2026-03-02", "2026-03-20")))}.{parts[2]}";
        var foreign = ProtectedLicenseState.Protect(new LicenseAnchor
        {
            MachineKey = MachineBindings.MachineKey(new TestMachine("another-computer")),
            FirstSeenUtc = T.AddDays(9), HighestObservedUtc = T.AddDays(9),
        });

        // Anchors lists the repository's own anchor first, then the replicas in the order given.
        // Twenty days left at day 10 shows the evaluation still counts from T, not from the
        // foreign anchor's day 9.
        var service = await rig.StartedAt(T.AddDays(10), rig.Replica(edited), rig.Replica(foreign), rig.Replica("not a state"));

        Assert.Equal(
            [AnchorReadStatus.Ok, AnchorReadStatus.Tampered, AnchorReadStatus.OtherMachine, AnchorReadStatus.Unreadable],
            service.Anchors.Select(a => a.Status));
        Assert.Equal(20, service.Current.Evaluation!.DaysLeft);
        Assert.Equal(1, rig.Audit.Count("license.state_tampered"));
    }

    /// <summary>
    /// The defaults give a well-formed signed v1 licence file, and each argument breaks one part of
    /// it.
    /// </summary>
    static byte[] Envelope(string format = "zennozo.license-file.v1", bool signed = true, string? document = "e30=") =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            format,
            document,
            signature = signed ? new { keyId = "vendor-2026", algorithm = "ECDSA-P256-SHA256", value = "AAAA" } : null,
        });

    /// <summary>
    /// Each row pairs a file with the code it must be refused with. One byte over MaxBytes gives
    /// too_large, so size is checked before content. Plain text and a null document both give
    /// license.malformed.
    /// </summary>
    public static TheoryData<string, byte[]> RefusedFiles => new()
    {
        { "license.too_large", new byte[LicenseVerifier.MaxBytes + 1] },
        { "license.malformed", "ZennoZo licence"u8.ToArray() },
        { "license.format", Envelope(format: "zennozo.license-file.v0") },
        { "license.unsigned", Envelope(signed: false) },
        { "license.malformed", Envelope(document: null) },
        // The shipped key list is empty: every licence file ends here.
        { "license.unknown_key", Envelope() },
    };

    [Theory, MemberData(nameof(RefusedFiles))]
    public async Task A_licence_file_is_refused_with_its_code_and_the_refusal_is_recorded(string code, byte[] file)
    {
        var rig = new LicenseRig();
        var service = await rig.StartedAt(T);

        var refused = await Assert.ThrowsAsync<LicenseException>(() => service.InstallAsync(file, "admin@local"));

        Assert.Equal(code, refused.Code);
        // Exactly one license.rejected entry is written, carrying the actor and the same code as
        // its reason. No licence is stored, and the evaluation still allows new work.
        var rejected = Assert.Single(rig.Audit.Entries, e => e.Action == "license.rejected");
        Assert.Equal(("admin@local", code), (rejected.Actor, rig.Audit.Detail(rejected, "reason")));
        Assert.Empty(rig.Repository.Licences);
        Assert.True(service.Current.NewWorkAllowed);
    }

    [Fact]
    public async Task The_activation_request_carries_the_installation_the_machine_binding_and_the_organisation()
    {
        var rig = new LicenseRig();
        var service = await rig.StartedAt(T);
        var organisation = new LicenseCustomer("ООО «Ромашка»", "7701234567");

        var request = await service.CreateActivationRequestAsync(organisation, "1.4.0", "SKLAD-PC", "admin@local");

        // The serialized request is parsed back as plain JSON, so these checks follow its wire
        // property names, including "organization".
        var root = JsonDocument.Parse(request.Serialize()).RootElement;
        Assert.Equal("activation", root.GetProperty("kind").GetString());
        Assert.Equal(LicenseRig.InstallationId, root.GetProperty("installationId").GetString());
        Assert.Equal(organisation, root.GetProperty("organization").Deserialize<LicenseCustomer>(LicenseJson.Options));
        var binding = root.GetProperty("machineBinding").Deserialize<MachineBinding>(LicenseJson.Options)!;
        // The binding matches only when both the installation id and the machine agree; another
        // machine or a new installation id fails.
        Assert.Contains("installation-id", binding.Factors);
        Assert.True(MachineBindings.Matches(binding, LicenseRig.InstallationId, rig.Machine));
        Assert.False(MachineBindings.Matches(binding, LicenseRig.InstallationId, new TestMachine("another-computer")));
        Assert.False(MachineBindings.Matches(binding, Guid.NewGuid().ToString(), rig.Machine));
        Assert.Equal(1, rig.Audit.Count("license.activation_request_created"));
    }

    [Fact]
    public async Task Rehost_without_a_held_licence_is_refused()
    {
        // A fresh install holds only the evaluation, so there is no licence to release, and the
        // call fails with license.none.
        var service = await new LicenseRig().StartedAt(T);

        var refused = await Assert.ThrowsAsync<LicenseException>(() =>
            service.ReleaseForRehostAsync(new LicenseCustomer("ООО «Ромашка»", null), "1.4.0", "SKLAD-PC", "admin@local"));

        Assert.Equal("license.none", refused.Code);
    }
}
