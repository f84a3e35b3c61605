/*
 * Supplies LicenseRig and the in-memory parts it wires into LicenseService: a repository holding
 * licences and the protected state string, a settable clock, a fixed machine and installation, and
 * an audit that records its entries. Service always puts the repository-backed anchor store first
 * and any extra stores after it. StartedAt sets the clock before building and initialising, so
 * InitializeAsync sees that time. Replica gives an anchor store over a separate repository
 * preloaded with a state text, acting as another copy of the anchor.
 */
using ZennoZo.Licensing;

namespace ZennoZo.Tests.Licensing;

/// <summary>In-memory seams around LicenseService: repository, audit, clock, machine, installation.</summary>
sealed class LicenseRig
{
    /// <summary>
    /// Shared start time; LicenseEvaluatorTests counts its days from it.
    /// </summary>
    public static readonly DateTimeOffset Start = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Every Document is issued for this installation id, the same one Service hands to
    /// TestInstallation.
    /// </summary>
    public const string InstallationId = "6f1c2a7e-3d4b-4c8e-9a51-0b2d7e4f8c10";

    public readonly MemoryLicenseRepository Repository = new();
    public readonly TestClock Clock = new(Start);
    public readonly TestAudit Audit = new();
    public readonly TestMachine Machine = new("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    /// <summary>
    /// The database anchor store always comes first and shares the rig's repository and clock.
    /// </summary>
    public LicenseService Service(params ILicenseAnchorStore[] more) =>
        new(Repository, LicenseTrust.Embedded, Machine, new TestInstallation(InstallationId),
            [new DatabaseLicenseAnchorStore(Repository, Clock), .. more], Audit, Clock);

    /// <summary>A well-formed licence document for this installation (never signed: tests hold no key).</summary>
    public static LicenseDocument Document(string id, DateTimeOffset from, int days) => new()
    {
        Schema = "zennozo.license.v1", LicenseId = id, InstallationId = InstallationId,
        MachineBinding = new(new string('a', 64), ["installation-id", "machine-guid"]),
        Customer = new("ООО «Ромашка»", "7701234567"),
        IssuedAt = from, ValidFrom = from, ValidUntil = from.AddDays(days),
        Features = ["WAREHOUSE", "ONEC"], Limits = new(Warehouses: 2, MobileDevices: 4), KeyId = "vendor-2026",
    };

    /// <summary>
    /// Anchor store over its own repository whose state starts as the given text; null means no
    /// state is stored.
    /// </summary>
    public ILicenseAnchorStore Replica(string? text) =>
        new DatabaseLicenseAnchorStore(new MemoryLicenseRepository { State = text }, Clock);

    public async Task<LicenseService> StartedAt(DateTimeOffset now, params ILicenseAnchorStore[] more)
    {
        // The clock is set before the service is built, so initialisation runs at now.
        Clock.Now = now;
        var service = Service(more);
        await service.InitializeAsync();
        return service;
    }
}

/// <summary>
/// Time moves only when a test assigns Now.
/// </summary>
sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

sealed record TestMachine(string MachineGuid, string TpmEndorsementKeySha256 = "") : IMachineIdentitySource;

sealed record TestInstallation(string InstallationId) : ILicenseInstallation;

sealed class TestAudit : ILicenseAudit
{
    /// <summary>
    /// Every write in call order, as actor, action and details.
    /// </summary>
    public readonly List<(string Actor, string Action, object Details)> Entries = new();
    public int Count(string action) => Entries.Count(e => e.Action == action);

    /// <summary>
    /// Reads a named property of an entry's details by reflection, returning null when the details
    /// type has no such property.
    /// </summary>
    public object? Detail((string Actor, string Action, object Details) entry, string name) =>
        entry.Details.GetType().GetProperty(name)?.GetValue(entry.Details);

    public Task WriteAsync(string actor, string action, object details, CancellationToken ct = default)
    {
        Entries.Add((actor, action, details));
        return Task.CompletedTask;
    }
}

sealed class MemoryLicenseRepository : ILicenseRepository
{
    public readonly List<StoredLicense> Licences = new();
    public string? State;

    /// <summary>
    /// Returns a copy, so later inserts do not change a list already handed out.
    /// </summary>
    public Task<IReadOnlyList<StoredLicense>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<StoredLicense>>(Licences.ToList());

    public Task<bool> InsertAsync(StoredLicense licence, CancellationToken ct = default)
    {
        // A second document with the same hash is refused with false and nothing is added.
        if (Licences.Any(l => l.DocumentSha256 == licence.DocumentSha256)) return Task.FromResult(false);
        // Seq is replaced by the 1-based position: the first insert gets 1, the second 2, whatever
        // value the caller passed.
        Licences.Add(licence with { Seq = Licences.Count + 1 });
        return Task.FromResult(true);
    }

    public Task<string?> ReadStateAsync(CancellationToken ct = default) => Task.FromResult(State);

    /// <summary>
    /// Only the latest state text is kept; the at value is not stored.
    /// </summary>
    public Task WriteStateAsync(string protectedState, DateTimeOffset at, CancellationToken ct = default)
    {
        State = protectedState;
        return Task.CompletedTask;
    }
}
