namespace ZennoZo.Licensing;

/// <summary>Decides whether the server may start new work: every gated action is refused while the licence is not running, and the 1С imports are refused without the 1С module. Work already started can be finished.</summary>
public sealed class EntitlementService : IEntitlements {
    private readonly LicenseService _licences;

    public EntitlementService(LicenseService licences) => _licences = licences;

    /// <summary>The current licence state.</summary>
    public LicenseSnapshot Snapshot => _licences.Current;

    /// <summary>The current status.</summary>
    public LicenseStatus State => Snapshot.Status;

    /// <summary>True while the licence is running and not lapsed.</summary>
    public bool CanStartNewWork => Snapshot.NewWorkAllowed;

    /// <summary>Whether a module is included in the licence.</summary>
    public bool HasFeature(LicenseFeature feature) => Snapshot.Has(feature);

    /// <summary>Whether the server may use a warehouse: a known warehouse always, a new one only while the count is below the licensed cap.</summary>
    public bool CanUseWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) => existingWarehouseKeys.Contains(warehouseKey, StringComparer.OrdinalIgnoreCase) || Snapshot.Limits.Warehouses is not { } cap || existingWarehouseKeys.Count < cap;

    /// <summary>Whether another mobile device may be paired.</summary>
    public bool CanPairAnotherDevice(IReadOnlyCollection<DeviceSlot> devices) => DeviceRefusal(Snapshot, devices) is null;

    /// <summary>Refuses a new-work action. Reasons: the licence is not running; the 1С imports without the 1С module.</summary>
    public void EnsureNewWork(LicenseGate gate) {
        // The snapshot is read once so the check and the message describe the same licence state.
        var s = Snapshot;
        if (!s.NewWorkAllowed) throw new LicenseRequiredException("license.new_work_blocked", NewWorkMessage(s, gate), s.Status);
        // The pattern binds first: either import gate, and then only without the 1С module.
        if (gate is LicenseGate.ImportTasks or LicenseGate.ImportOrders && !s.Has(LicenseFeature.OneC))
            throw new LicenseRequiredException("license.feature_missing", "Модуль «1С» не входит в лицензию СкладСкан — задания и заказы из 1С не загружаются. Обратитесь к администратору.", s.Status);
    }

    /// <summary>Refuses a new warehouse beyond the licensed cap.</summary>
    public void EnsureWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) {
        var s = Snapshot;
        if (!CanUseWarehouse(warehouseKey, existingWarehouseKeys))
            throw new LicenseRequiredException("license.warehouse_limit", $"По лицензии СкладСкан можно обслуживать складов: {s.Limits.Warehouses}. Новый склад не добавлен — расширьте лицензию.", s.Status);
    }

    /// <summary>Refuses pairing by the cap.</summary>
    public void EnsureCanPairDevice(IReadOnlyCollection<DeviceSlot> devices) {
        var s = Snapshot;
        var refusal = DeviceRefusal(s, devices);
        // The code tells a cap refusal apart from a blocked licence, since DeviceRefusal returns
        // text for both.
        if (refusal is not null) throw new LicenseRequiredException(s.NewWorkAllowed ? "license.device_limit" : "license.new_work_blocked", refusal, s.Status);
    }

    // "Current" = paired and not revoked. "Active" at the lapse = paired at or before the lapse and, when revoked, revoked only after it. After a lapse a phone may only replace one revoked since, and never beyond the cap.
    private static string? DeviceRefusal(LicenseSnapshot s, IReadOnlyCollection<DeviceSlot> devices) {
        // Revoked phones free their slot, so only unrevoked ones count toward the cap.
        var current = devices.Count(d => d.RevokedAt is null);
        // A missing cap means no limit on phones while the licence runs.
        if (s.NewWorkAllowed) return s.Limits.MobileDevices is { } cap && current >= cap ? $"По лицензии СкладСкан можно подключить телефонов: {cap}. Отключите неиспользуемый телефон («Телефоны» → «Отозвать») или расширьте лицензию." : null;
        // Without a known lapse time there is nothing to replace against, so pairing is always
        // refused while new work is blocked.
        if (s.LapsedAt is not { } lapsed) return $"{Lead(s)} — новые телефоны не подключаются. Подключённые телефоны работают.";
        // Counts phones active at the lapse. For example, 3 active then and one revoked since
        // leaves current 2 < 3, so one replacement is allowed; after it, current 3 is not below 3
        // and pairing is refused.
        var active = devices.Count(d => d.PairedAt <= lapsed && (d.RevokedAt is null || d.RevokedAt > lapsed));
        // Replacement must also stay below the cap, so a licence whose cap is lower than the
        // phones active at the lapse still refuses.
        return current < active && (s.Limits.MobileDevices is not { } then || current < then) ? null : $"{Lead(s)} — можно только заменить отозванный телефон, новых подключений сверх прежних нет. Установите новую лицензию.";
    }

    /// <summary>
    /// Gates not listed fall back to the generic task wording.
    /// </summary>
    private static string NewWorkMessage(LicenseSnapshot s, LicenseGate gate) => Lead(s) + " — " + gate switch {
        LicenseGate.ImportTasks => "новые задания из 1С не загружаются",
        LicenseGate.StartTask => "новые задания недоступны",
        LicenseGate.CreateShipment => "новые отгрузки недоступны",
        LicenseGate.ReleaseShipment => "новые отгрузки не выпускаются на склад",
        LicenseGate.ImportOrders => "заказы из 1С не загружаются",
        LicenseGate.PairDevice => "новые телефоны не подключаются",
        LicenseGate.AddWarehouse => "новые склады не добавляются",
        _ => "новые задания недоступны",
    } + ". Начатую работу можно завершить. Обратитесь к администратору.";

    private static string Lead(LicenseSnapshot s) => s.Status switch {
        LicenseStatus.Expired => "Лицензия СкладСкан истекла",
        LicenseStatus.Invalid => "Лицензия СкладСкан недействительна",
        LicenseStatus.ClockRollback => "Часы компьютера с СкладСканом переведены назад",
        LicenseStatus.MachineMismatch => "Лицензия СкладСкан выписана для другого компьютера",
        LicenseStatus.NotLicensed when s.ReleasedLicenseId is not null => "Лицензия СкладСкан перенесена на другой компьютер",
        LicenseStatus.NotLicensed => "Пробный период СкладСкан закончился",
        _ => "Лицензия СкладСкан не позволяет это сделать",
    };
}

/// <summary>A licence refusal carrying an operator-readable message.</summary>
public sealed class LicenseRequiredException(string code, string message, LicenseStatus state) : Exception(message) {
    /// <summary>The refusal code.</summary>
    public string Code { get; } = code;

    /// <summary>
    /// The licence status at the moment of refusal.
    /// </summary>
    public LicenseStatus State { get; } = state;
}
